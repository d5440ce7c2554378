/*
 * Palette item whose SearchText joins its fields and command text with spaces for matching.
 */
namespace ModernCmd;

internal sealed record PaletteEntry(string Title, string Description, string Kind, string ActionId, AdminCommand? Command = null) {
    public string SearchText => $"{Title} {Description} {Kind} {ActionId} {Command?.Command} {Command?.Keywords}";
}
