/*
 * Holds a fixed list of five built-in palettes and the palette currently in use, which forms read
 * when they build their controls. Current is shared static state that changes only through Use.
 * Nothing here notifies forms that are already built. Use and IndexOf both match ids without
 * regard to case, and both fall back to the first palette when no id matches, so the index and the
 * active palette stay in step.
 */
using System.Drawing;

namespace ModernCmd;

internal static class ThemeManager
{
    /// <summary>
    /// Each entry passes its colors in AppTheme constructor order: terminal background, dialog
    /// background, panel, surface, input, selected surface, header start and end, border, hover,
    /// primary and muted text, accent, PowerShell accent, success, warning, error. Position 0 also
    /// serves as the default.
    /// </summary>
    public static IReadOnlyList<AppTheme> Themes { get; } = new List<AppTheme>
    {
        new(
            "syvania",
            "Syvania morado",
            "Syvania purple",
            Color.FromArgb(18, 18, 26), Color.FromArgb(24, 24, 34), Color.FromArgb(27, 27, 39), Color.FromArgb(35, 35, 49), Color.FromArgb(42, 42, 57),
            Color.FromArgb(71, 53, 105), Color.FromArgb(45, 31, 68), Color.FromArgb(27, 27, 39), Color.FromArgb(58, 58, 76), Color.FromArgb(55, 55, 73),
            Color.FromArgb(236, 236, 244), Color.FromArgb(165, 164, 181), Color.FromArgb(142, 89, 255), Color.FromArgb(63, 169, 245), Color.FromArgb(105, 219, 173), Color.FromArgb(255, 190, 92), Color.FromArgb(255, 104, 104)),
        new(
            "ocean",
            "Océano azul",
            "Ocean blue",
            Color.FromArgb(12, 20, 29), Color.FromArgb(17, 28, 39), Color.FromArgb(21, 34, 47), Color.FromArgb(28, 44, 59), Color.FromArgb(34, 53, 70),
            Color.FromArgb(35, 79, 108), Color.FromArgb(17, 58, 84), Color.FromArgb(21, 34, 47), Color.FromArgb(50, 76, 96), Color.FromArgb(39, 61, 79),
            Color.FromArgb(232, 242, 249), Color.FromArgb(155, 178, 194), Color.FromArgb(45, 164, 232), Color.FromArgb(113, 202, 255), Color.FromArgb(77, 214, 164), Color.FromArgb(255, 190, 92), Color.FromArgb(255, 107, 120)),
        new(
            "emerald",
            "Esmeralda",
            "Emerald",
            Color.FromArgb(13, 23, 21), Color.FromArgb(18, 31, 28), Color.FromArgb(22, 39, 35), Color.FromArgb(29, 50, 44), Color.FromArgb(35, 60, 53),
            Color.FromArgb(41, 91, 75), Color.FromArgb(20, 67, 55), Color.FromArgb(22, 39, 35), Color.FromArgb(49, 79, 70), Color.FromArgb(41, 69, 61),
            Color.FromArgb(232, 245, 240), Color.FromArgb(157, 187, 176), Color.FromArgb(45, 201, 145), Color.FromArgb(68, 170, 255), Color.FromArgb(90, 225, 159), Color.FromArgb(255, 194, 92), Color.FromArgb(255, 105, 115)),
        new(
            "amber",
            "Ámbar técnico",
            "Technical amber",
            Color.FromArgb(24, 20, 14), Color.FromArgb(32, 27, 19), Color.FromArgb(40, 34, 23), Color.FromArgb(51, 43, 29), Color.FromArgb(61, 51, 34),
            Color.FromArgb(99, 73, 31), Color.FromArgb(79, 53, 18), Color.FromArgb(40, 34, 23), Color.FromArgb(82, 67, 43), Color.FromArgb(70, 58, 39),
            Color.FromArgb(248, 241, 228), Color.FromArgb(194, 178, 148), Color.FromArgb(244, 166, 35), Color.FromArgb(77, 176, 255), Color.FromArgb(98, 218, 158), Color.FromArgb(255, 194, 92), Color.FromArgb(255, 105, 105)),
        new(
            "graphite",
            "Grafito profesional",
            "Professional graphite",
            Color.FromArgb(17, 18, 20), Color.FromArgb(23, 24, 27), Color.FromArgb(29, 30, 34), Color.FromArgb(37, 38, 43), Color.FromArgb(45, 46, 52),
            Color.FromArgb(65, 69, 78), Color.FromArgb(43, 46, 53), Color.FromArgb(29, 30, 34), Color.FromArgb(64, 66, 74), Color.FromArgb(52, 54, 61),
            Color.FromArgb(238, 239, 242), Color.FromArgb(166, 169, 177), Color.FromArgb(133, 145, 170), Color.FromArgb(71, 165, 255), Color.FromArgb(92, 218, 162), Color.FromArgb(255, 190, 92), Color.FromArgb(255, 105, 115))
    };

    /// <summary>
    /// Starts at the first entry, so forms built before any call to Use get the syvania palette.
    /// </summary>
    public static AppTheme Current { get; private set; } = Themes[0];

    public static void Use(string themeId)
    {
        // Example: Use("OCEAN") selects ocean, while Use("solarized") or a null id matches nothing
        // and selects Themes[0]. Equals with a null argument returns false, so null never throws
        // here.
        Current = Themes.FirstOrDefault(theme => theme.Id.Equals(themeId, StringComparison.OrdinalIgnoreCase)) ?? Themes[0];
    }

    /// <summary>
    /// Returns the list position of the matching palette. Example: "emerald" gives 2.
    /// </summary>
    public static int IndexOf(string themeId)
    {
        for (int i = 0; i < Themes.Count; i++)
            if (Themes[i].Id.Equals(themeId, StringComparison.OrdinalIgnoreCase))
                return i;
        // An unknown id gives 0, the same fallback Use applies. Because 0 is also the real index
        // of syvania, callers cannot tell an unknown id from that palette.
        return 0;
    }
}
