namespace ModernCmd;

/// <summary>
/// One placeholder of a command template, such as {{USER_NAME|admin}}.
/// </summary>
internal sealed record CommandParameter(string Token, string DefaultValue)
{
    /// <summary>
    /// The token as words with only the first capitalised: HOST gives "Host" and USER_NAME gives
    /// "User name".
    /// </summary>
    public string Label
    {
        get
        {
            string words = Token.Replace('_', ' ').Trim().ToLowerInvariant();
            return words.Length == 0 ? Token : char.ToUpperInvariant(words[0]) + words[1..];
        }
    }
}
