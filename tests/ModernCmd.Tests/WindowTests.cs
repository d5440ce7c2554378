/*
 * Tests drive MainForm through its public methods: command insertion by shell kind and new-tab
 * flag, a confirmation prompt for high-risk commands, palette search over actions and commands
 * together, and saving a deletion from execution history. Each test builds a new form after
 * resetting storage. UiDriver.WithDialogs runs an action while the listed dialog steps (button
 * clicks and answers) are supplied for the dialogs it opens.
 */
namespace ModernCmd.Tests;

public sealed class WindowTests : IDisposable
{
    private readonly MainForm _form;

    public WindowTests()
    {
        // Storage is reset before MainForm is constructed, so each test starts from the same reset
        // state.
        TestEnvironment.ResetStorage();
        _form = new MainForm();
        _form.Show();
    }

    public void Dispose()
    {
        _form.Close();
        _form.Dispose();
    }

    /// <summary>
    /// Each tab page's Tag must hold its TerminalTabContext. The cast throws if it holds something
    /// else.
    /// </summary>
    private static TerminalTabContext Context(Panel page) => (TerminalTabContext)page.Tag!;

    [Fact]
    public void Insert_uses_the_current_tab_of_the_same_shell_and_never_runs()
    {
        var first = _form.Tabs.SelectedTab!;

        Assert.True(_form.InsertCommand("ipconfig /all", ShellKind.Cmd, "low", false));
        Assert.Same(first, _form.Tabs.SelectedTab);
        Assert.Equal("ipconfig /all", Context(first).Input.Text);

        Assert.True(_form.InsertCommand("Get-Date", ShellKind.PowerShell, "medium", false));
        var powerShell = _form.Tabs.SelectedTab!;
        Assert.NotSame(first, powerShell);
        Assert.Equal((ShellKind.PowerShell, "Get-Date"), (Context(powerShell).PreferredShell, Context(powerShell).Input.Text));

        // Passing true opens a third tab even though a PowerShell tab already exists. The earlier
        // tab keeps "Get-Date" in its input.
        Assert.True(_form.InsertCommand("Get-Process", ShellKind.PowerShell, "low", true));
        Assert.Equal(3, _form.Tabs.TabPages.Count);
        Assert.Equal("Get-Date", Context(powerShell).Input.Text);

        // DoEvents processes pending messages, so a command that insertion had started would show
        // up in ActiveCommandId or ExecutionHistory.
        Application.DoEvents();
        Assert.All(Enumerable.Range(0, 3), i => Assert.Null(Context(_form.Tabs.TabPages[i]).ActiveCommandId));
        Assert.Empty(_form.ExecutionHistory);
    }

    [Fact]
    public void A_high_risk_command_is_inserted_only_after_a_yes()
    {
        var page = _form.Tabs.SelectedTab!;
        bool inserted = true;

        // Answering No makes InsertCommand return false and leaves the input empty.
        UiDriver.WithDialogs(() => inserted = _form.InsertCommand("logoff 5", ShellKind.Cmd, "high", false), UiDriver.Answer(DialogResult.No));
        Assert.False(inserted);
        Assert.Equal(string.Empty, Context(page).Input.Text);

        UiDriver.WithDialogs(() => inserted = _form.InsertCommand("logoff 5", ShellKind.Cmd, "HIGH", false), UiDriver.Answer(DialogResult.Yes));
        Assert.True(inserted);
        Assert.Equal("logoff 5", Context(page).Input.Text);
    }

    [Fact]
    public void The_palette_filters_actions_and_commands_together()
    {
        using var palette = new CommandPaletteForm(_form.PaletteEntries());
        // With no search text, the palette lists every catalog command plus 10 other entries.
        Assert.Equal(AdminCommandCatalog.All.Count + 10, palette.VisibleEntries.Count);

        palette.SearchBox.Text = "HISTORIAL";
        var kinds = palette.VisibleEntries.Select(entry => (entry.Kind, entry.ActionId)).ToList();
        Assert.Contains(("Acción", "execution-history"), kinds);
        Assert.Contains(("Acción", "ai-history"), kinds);
        Assert.Contains(kinds, kind => kind.Kind == "Comando");
        // Every visible entry's SearchText must contain the term ignoring case, so "HISTORIAL"
        // keeps both action and command entries.
        Assert.All(palette.VisibleEntries, entry => Assert.Contains("historial", entry.SearchText, StringComparison.OrdinalIgnoreCase));

        palette.SearchBox.Text = "route print";
        Assert.Equal("cmd-route", Assert.Single(palette.VisibleEntries).Command!.Id);
    }

    [Fact]
    public void Deleting_an_execution_history_entry_is_saved()
    {
        var older = new ExecutedCommandItem { Command = "echo older", Status = "completed", ExitCode = 0, StartedAt = DateTime.Now.AddMinutes(-5) };
        var newer = new ExecutedCommandItem { Command = "echo newer", Status = "completed", ExitCode = 0, StartedAt = DateTime.Now };
        _form.ExecutionHistory.AddRange([older, newer]);
        // Both entries are saved before the dialog opens, so the later Load checks what the dialog
        // wrote back.
        ExecutionHistoryStore.Save(_form.ExecutionHistory, 1500);

        UiDriver.WithDialogs(() => _form.RunAction("execution-history"),
            UiDriver.Click<ExecutionHistoryForm>("Eliminar"),
            UiDriver.Answer(DialogResult.Yes),
            UiDriver.Click<ExecutionHistoryForm>("Cerrar"));

        // Only the older entry remains, so Eliminar removed the newer one.
        Assert.Equal(older.Id, Assert.Single(ExecutionHistoryStore.Load()).Id);
    }
}
