/*
 * Persists the app's settings and histories as JSON files in one per-user application-data folder,
 * and protects secrets with the Windows data protection API. SettingsStore and HistoryStore create
 * the folder before writing and fall back to defaults or empty lists when a file is missing or
 * cannot be read. HistoryStore trims each list to its last entries before saving, and
 * WindowsDataProtector turns a string into base64 text tied to the current Windows user.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ModernCmd;

internal static class StoragePaths {
    /// <summary>
    /// A get-only property with an initializer, so the folder path is resolved once and reused by
    /// every file path below.
    /// </summary>
    public static string DirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ModernCmd");

    public static string SettingsFile => Path.Combine(DirectoryPath, "settings.json");
    public static string CommandHistoryFile => Path.Combine(DirectoryPath, "command_history.json");
    public static string ExecutionHistoryFile => Path.Combine(DirectoryPath, "execution_history.dat");
    public static string AiHistoryFile => Path.Combine(DirectoryPath, "ai_history.json");

    public static void EnsureDirectory() => Directory.CreateDirectory(DirectoryPath);
}

internal static class SettingsStore {
    private static readonly JsonSerializerOptions JsonOptions = new() {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static AppSettings Load() {
        try {
            // A missing file, unreadable or malformed JSON, or a file holding only null each give
            // a fresh default settings object.
            if (!File.Exists(StoragePaths.SettingsFile)) return new AppSettings();
            var json = File.ReadAllText(StoragePaths.SettingsFile, System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
        } catch {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings) {
        StoragePaths.EnsureDirectory();
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        // Written as UTF-8 without a byte-order mark; unlike HistoryStore, write errors propagate
        // to the caller.
        File.WriteAllText(StoragePaths.SettingsFile, json, new System.Text.UTF8Encoding(false));
    }
}

internal sealed class AiHistoryItem {
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string Request { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Explanation { get; set; } = string.Empty;
    public string Risk { get; set; } = "low";
    public string Shell { get; set; } = "cmd";
    public bool RequiresAdmin { get; set; }
    public List<string> Warnings { get; set; } = [];
}

internal static class HistoryStore {
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static List<string> LoadCommands() => Load<List<string>>(StoragePaths.CommandHistoryFile) ?? [];

    public static void SaveCommands(IEnumerable<string> commands, int maxItems = 300) {
        // The requested limit is clamped to 10..2000 (e.g. 5 becomes 10, 5000 becomes 2000), and
        // TakeLast keeps the entries at the end of the sequence.
        var limited = Math.Clamp(maxItems, 10, 2000);
        Save(StoragePaths.CommandHistoryFile, commands.TakeLast(limited).ToList());
    }

    public static List<AiHistoryItem> LoadAiHistory() => Load<List<AiHistoryItem>>(StoragePaths.AiHistoryFile) ?? [];

    public static void SaveAiHistory(IEnumerable<AiHistoryItem> items, int maxItems = 100) {
        // Same trimming, with a 10..1000 range.
        var limited = Math.Clamp(maxItems, 10, 1000);
        Save(StoragePaths.AiHistoryFile, items.TakeLast(limited).ToList());
    }

    /// <summary>
    /// Each file is deleted independently, so a failure on one does not stop the others.
    /// </summary>
    public static void ClearHistories() {
        TryDelete(StoragePaths.CommandHistoryFile);
        TryDelete(StoragePaths.ExecutionHistoryFile);
        TryDelete(StoragePaths.AiHistoryFile);
    }

    private static void TryDelete(string path) {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Returns default, which is null for the list types used here, on a missing file or any read
    /// or parse error; callers replace that with an empty list.
    /// </summary>
    private static T? Load<T>(string path) {
        try {
            if (!File.Exists(path)) return default;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path, System.Text.Encoding.UTF8), JsonOptions);
        } catch {
            return default;
        }
    }

    /// <summary>
    /// Any error while creating the folder, serializing or writing is swallowed, and the caller is
    /// not told.
    /// </summary>
    private static void Save<T>(string path, T value) {
        try {
            StoragePaths.EnsureDirectory();
            File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions), new System.Text.UTF8Encoding(false));
        } catch {
        }
    }
}

internal static class WindowsDataProtector {
    public static string Protect(string plainText) {
        var input = CreateBlob(System.Text.Encoding.UTF8.GetBytes(plainText));
        var output = new DataBlob();
        try {
            // The description string is stored inside the protected blob, the UI-forbidden flag
            // makes the call fail rather than prompt, and no extra entropy is passed, so Unprotect
            // needs none.
            if (!CryptProtectData(ref input, "Modern Terminal AI protected data", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out output))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return Convert.ToBase64String(ReadBlob(output));
        } finally {
            FreeBlob(input, false);
            // The input buffer came from AllocHGlobal and goes back through FreeHGlobal, while the
            // output buffer is allocated by the API and must go through LocalFree; output starts
            // zeroed, so nothing is freed when the call fails.
            FreeBlob(output, true);
        }
    }

    public static string Unprotect(string protectedText) {
        // Invalid base64 throws FormatException here, before any native memory is allocated.
        var input = CreateBlob(Convert.FromBase64String(protectedText));
        var output = new DataBlob();
        try {
            if (!CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out output))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return System.Text.Encoding.UTF8.GetString(ReadBlob(output));
        } finally {
            FreeBlob(input, false);
            FreeBlob(output, true);
        }
    }

    private const int CryptProtectUiForbidden = 1;

    [System.Runtime.InteropServices.DllImport("Crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob pDataIn, string szDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

    [System.Runtime.InteropServices.DllImport("Crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

    [System.Runtime.InteropServices.DllImport("Kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    private static DataBlob CreateBlob(byte[] bytes) {
        var blob = new DataBlob { CbData = bytes.Length, PbData = Marshal.AllocHGlobal(bytes.Length) };
        Marshal.Copy(bytes, 0, blob.PbData, bytes.Length);
        return blob;
    }

    private static byte[] ReadBlob(DataBlob blob) {
        // A null pointer or a non-positive size yields an empty array instead of a copy.
        if (blob.PbData == IntPtr.Zero || blob.CbData <= 0) return [];
        var bytes = new byte[blob.CbData];
        Marshal.Copy(blob.PbData, bytes, 0, blob.CbData);
        return bytes;
    }

    private static void FreeBlob(DataBlob blob, bool localFree) {
        if (blob.PbData == IntPtr.Zero) return;
        if (localFree) LocalFree(blob.PbData);
        else Marshal.FreeHGlobal(blob.PbData);
    }

    /// <summary>
    /// Mirrors the native DATA_BLOB layout: a byte count followed by a pointer to the bytes.
    /// </summary>
    private struct DataBlob {
        public int CbData;
        public IntPtr PbData;
    }
}
