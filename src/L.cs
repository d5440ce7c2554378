/*
 * Picks Spanish or English text from paired strings by a shared switch that Use sets, so any text
 * picked before Use runs comes out in Spanish.
 */
using System;

namespace ModernCmd
{
    internal static class L
    {
        public static bool IsEnglish { get; private set; }

        public static string CurrentCode => IsEnglish ? "en" : "es";

        public static void Use(string? language)
        {
            // Null or any value but "en" or "English", in any case, selects Spanish.
            IsEnglish = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(language, "English", StringComparison.OrdinalIgnoreCase);
        }

        public static string T(string spanish, string english) => IsEnglish ? english : spanish;

        public static string YesNo(bool value) => value ? T("Sí", "Yes") : T("No", "No");

        public static string Risk(string risk)
        {
            // Any value but "high" or "medium" shows as low, and a null risk throws.
            return risk.ToLowerInvariant() switch
            {
                "high" => T("ALTO", "HIGH"),
                "medium" => T("MEDIO", "MEDIUM"),
                _ => T("BAJO", "LOW")
            };
        }
    }
}
