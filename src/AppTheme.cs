/*
 * Immutable color palette with a lookup id and two display names; DisplayName returns NameEn when
 * L.IsEnglish is true, otherwise NameEs.
 */
using System.Drawing;

namespace ModernCmd;

internal sealed record AppTheme(
    string Id,
    string NameEs,
    string NameEn,
    Color TerminalBackground,
    Color DialogBackground,
    Color Panel,
    Color Surface,
    Color Input,
    Color SelectedSurface,
    Color HeaderStart,
    Color HeaderEnd,
    Color Border,
    Color Hover,
    Color TextPrimary,
    Color TextMuted,
    Color Accent,
    Color PowerShellAccent,
    Color Success,
    Color Warning,
    Color Error)
{
    public string DisplayName => L.IsEnglish ? NameEn : NameEs;
}
