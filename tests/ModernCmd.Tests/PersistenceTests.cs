/*
 * Checks the storage layer on disk: settings with a protected API key, protected execution history
 * and how each reads back after damage, and the admin toolbox's recent and favorite lists. Every
 * test starts from emptied storage.
 */
namespace ModernCmd.Tests;

public class PersistenceTests
{
    public PersistenceTests() => TestEnvironment.ResetStorage();

    [Fact]
    public void Settings_round_trip_with_the_key_only_in_protected_form()
    {
        var settings = new AppSettings { Language = "en", ThemeName = "ocean", MaxAiHistory = 42 };
        settings.SetOpenAiApiKey("  sk-test-123  ");
        SettingsStore.Save(settings);

        string file = File.ReadAllText(StoragePaths.SettingsFile);
        // The saved file must not hold the key in plain text, while loading gives it back without
        // the surrounding spaces.
        Assert.DoesNotContain("sk-test-123", file);
        var loaded = SettingsStore.Load();
        Assert.Equal("en", loaded.Language);
        Assert.Equal("ocean", loaded.ThemeName);
        Assert.Equal(42, loaded.MaxAiHistory);
        Assert.Equal("sk-test-123", loaded.GetOpenAiApiKey());
    }

    [Fact]
    public void A_corrupt_or_foreign_key_reads_back_empty()
    {
        var settings = new AppSettings();
        settings.SetOpenRouterApiKey("secret");
        byte[] tampered = Convert.FromBase64String(settings.ProtectedOpenRouterApiKey);
        // Changing the last byte makes the protected value fail to unprotect; all three cases must
        // read back as empty instead of throwing.
        tampered[tampered.Length - 1] ^= 0x5A;

        Assert.Equal(string.Empty, new AppSettings { ProtectedOpenRouterApiKey = Convert.ToBase64String(tampered) }.GetOpenRouterApiKey());
        Assert.Equal(string.Empty, new AppSettings { ProtectedOpenAiApiKey = "not base64!" }.GetOpenAiApiKey());
        Assert.Equal(string.Empty, new AppSettings { ProtectedOpenAiApiKey = Convert.ToBase64String(new byte[40]) }.GetOpenAiApiKey());
    }

    [Fact]
    public void Execution_history_is_saved_protected_and_running_entries_load_as_interrupted()
    {
        // Left without completion, as a run still in progress would be.
        var running = new ExecutedCommandItem { Command = "echo busy", StartedAt = DateTime.Now.AddMinutes(-1) };
        var done = new ExecutedCommandItem { Command = "echo done", Status = "completed", ExitCode = 0, CompletedAt = DateTime.Now };
        ExecutionHistoryStore.Save([running, done], 1500);

        string raw = File.ReadAllText(StoragePaths.ExecutionHistoryFile);
        Assert.DoesNotContain("echo", raw);
        var loaded = ExecutionHistoryStore.Load();
        Assert.Equal(2, loaded.Count);
        var interrupted = loaded.Single(item => item.Id == running.Id);
        Assert.Equal("interrupted", interrupted.Status);
        // An interrupted entry takes its start time as its end time.
        Assert.Equal(interrupted.StartedAt, interrupted.CompletedAt);
        Assert.Equal("completed", loaded.Single(item => item.Id == done.Id).Status);
    }

    [Fact]
    public void A_corrupt_execution_history_loads_empty()
    {
        StoragePaths.EnsureDirectory();
        // Bytes that cannot be unprotected make Load return an empty list instead of failing.
        File.WriteAllText(StoragePaths.ExecutionHistoryFile, Convert.ToBase64String(new byte[64]));

        Assert.Empty(ExecutionHistoryStore.Load());
    }

    [Fact]
    public void Recent_moves_a_repeated_id_to_the_front_and_keeps_forty()
    {
        // Adding cmd-0 to cmd-44 keeps the newest 40, cmd-44 down to cmd-5. CMD-10 then matches
        // cmd-10 ignoring case, so cmd-10 is removed and CMD-10 goes to the front, still 40
        // entries.
        for (int i = 0; i < 45; i++)
        {
            AdminToolboxStore.AddRecent("cmd-" + i);
        }
        AdminToolboxStore.AddRecent("CMD-10");

        var recent = AdminToolboxStore.LoadRecent();
        Assert.Equal(40, recent.Count);
        Assert.Equal("CMD-10", recent[0]);
        Assert.Equal("cmd-44", recent[1]);
        Assert.DoesNotContain("cmd-10", recent);
        Assert.DoesNotContain("cmd-4", recent);
    }

    [Fact]
    public void Favorites_differing_only_in_case_are_kept_once()
    {
        AdminToolboxStore.SaveFavorites(["cmd-route", "CMD-ROUTE", "ps-uptime"]);

        var favorites = AdminToolboxStore.LoadFavorites();
        Assert.Equal(2, favorites.Count);
        // Contains matches a third spelling, so the loaded collection compares ids ignoring case.
        Assert.Contains("Cmd-Route", favorites);
    }
}
