/*
 * Checks how command templates with double-brace tokens, each with an optional default after a
 * bar, are listed and filled.
 */
namespace ModernCmd.Tests;

public class TemplateTests
{
    [Fact]
    public void Parameters_are_listed_once_with_the_first_default()
    {
        // HOST appears twice but is listed once with its first default, localhost; COUNT has no
        // default, so it gets an empty one; USER_NAME gets the label "User name".
        var parameters = CommandTemplateResolver.GetParameters("ping {{HOST|localhost}} -n {{COUNT}} && echo {{HOST|other}} {{USER_NAME|admin}}");

        Assert.Equal(new[] { "HOST", "COUNT", "USER_NAME" }, parameters.Select(p => p.Token));
        Assert.Equal(new[] { "localhost", "", "admin" }, parameters.Select(p => p.DefaultValue));
        Assert.Equal("User name", parameters[2].Label);
        Assert.False(CommandTemplateResolver.HasParameters("ipconfig /all"));
    }

    [Fact]
    public void Replace_fills_known_tokens_and_leaves_unknown_ones()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["host"] = "server1" };

        // "host" matches HOST through the dictionary's case-insensitive comparer; COUNT has no
        // value, so its token stays as written, default included.
        Assert.Equal("ping server1 -n {{COUNT|4}} server1", CommandTemplateResolver.Replace("ping {{HOST|x}} -n {{COUNT|4}} {{HOST}}", values));
    }
}
