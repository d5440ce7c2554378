namespace ModernCmd;

/// <summary>
/// TextBox.PlaceholderText does not exist on .NET Framework 4.8 or Mono; there the hint is shown
/// as the box's tooltip.
/// </summary>
internal static class TextBoxCompat
{
    private static readonly ToolTip Hints = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Hints.GetToolTip(box);
            set => Hints.SetToolTip(box, value);
        }
    }
}
