/*
 * Stores a case-insensitive set of favorite IDs and a newest-first list of recent IDs as indented
 * UTF-8 JSON files in the shared storage directory. Loads fall back to empty collections when a
 * file is missing or unreadable. Saves swallow every failure, so callers never see I/O or JSON
 * errors.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ModernCmd;

internal static class AdminToolboxStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static string FavoritesFile => Path.Combine(StoragePaths.DirectoryPath, "admin_favorites.json");
    private static string RecentFile => Path.Combine(StoragePaths.DirectoryPath, "admin_recent.json");

    public static HashSet<string> LoadFavorites()
        => new(Load<List<string>>(FavoritesFile) ?? [], System.StringComparer.OrdinalIgnoreCase);

    public static void SaveFavorites(IEnumerable<string> ids)
        => Save(FavoritesFile, ids.Distinct(System.StringComparer.OrdinalIgnoreCase).OrderBy(id => id).ToList());

    public static List<string> LoadRecent()
        => Load<List<string>>(RecentFile) ?? [];

    public static void AddRecent(string id)
    {
        var current = LoadRecent();
        // Any case-insensitive match is moved to the front, and the list is capped at 40. For
        // example, ["b","A"] plus "a" gives ["a","b"].
        current.RemoveAll(value => value.Equals(id, System.StringComparison.OrdinalIgnoreCase));
        current.Insert(0, id);
        Save(RecentFile, current.Take(40).ToList());
    }

    private static T? Load<T>(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), JsonOptions)
                : default;
        }
        catch
        {
            return default;
        }
    }

    private static void Save<T>(string path, T value)
    {
        try
        {
            StoragePaths.EnsureDirectory();
            File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions), new UTF8Encoding(false));
        }
        catch
        {
        }
    }
}
