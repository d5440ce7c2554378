/*
 * Runs real commands through the main window's terminal tabs and checks output, exit codes, saved
 * history, folder changes, stopping, history recall and several PowerShell catalog commands. Run
 * types into a tab's input, calls ExecuteInput and pumps the message loop until the tab's
 * ActiveCommandId clears, which marks the end of the run. Settings with a command history limit of
 * 10 are saved before the window is built. Each test gets its own temporary folder with a child
 * folder, deleted on dispose.
 */
namespace ModernCmd.Tests;

public sealed class TerminalTests : IDisposable
{
    private readonly MainForm _form;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "moderncmd-cd-" + Guid.NewGuid().ToString("N"));

    public TerminalTests()
    {
        TestEnvironment.ResetStorage();
        SettingsStore.Save(new AppSettings { MaxCommandHistory = 10 });
        Directory.CreateDirectory(Path.Combine(_folder, "child"));
        _form = new MainForm();
        _form.Show();
    }

    public void Dispose()
    {
        _form.Close();
        _form.Dispose();
        Directory.Delete(_folder, true);
    }

    private TerminalTabContext Run(Panel page, string command, bool wait = true)
    {
        var context = (TerminalTabContext)page.Tag!;
        context.Input.Text = command;
        _form.ExecuteInput(page);
        if (wait)
        {
            UiDriver.Pump(() => context.ActiveCommandId is null);
            // One more DoEvents lets work posted just as the run ended be handled before the
            // assertions read the controls.
            Application.DoEvents();
        }
        return context;
    }

    /// <summary>
    /// Runs a catalog command in a new PowerShell tab, its template filled with token/value pairs,
    /// after functions that stand in for the Windows-only cmdlets it calls.
    /// </summary>
    private TerminalTabContext RunCatalog(string id, string windowsCmdlets, params string[] values)
    {
        // values alternates token and value, so it needs an even count.
        var filled = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < values.Length; i += 2)
        {
            filled[values[i]] = values[i + 1];
        }
        var command = AdminCommandCatalog.All.Single(c => c.Id == id).Command;
        // windowsCmdlets goes before the filled command on the same line, so the functions it
        // defines are in scope when the command runs and take precedence over cmdlets of the same
        // name.
        return Run(_form.AddTerminalTab(ShellKind.PowerShell), windowsCmdlets + CommandTemplateResolver.Replace(command, filled));
    }

    [Fact]
    public void A_cmd_command_runs_with_output_exit_code_and_saved_history()
    {
        var page = _form.Tabs.SelectedTab!;
        var context = Run(page, "echo hello from cmd && exit 3");

        Assert.Contains("hello from cmd", context.Output.Text);
        Assert.Contains("Código de salida 3", context.Output.Text);
        var item = Assert.Single(ExecutionHistoryStore.Load());
        // The first tab is the CMD tab named CMD 1; exiting with 3 is recorded as a completed run
        // that keeps its code.
        Assert.Equal(("echo hello from cmd && exit 3", "cmd", "completed", 3, "CMD 1"), (item.Command, item.Shell, item.Status, item.ExitCode, item.TabName));
        Assert.Equal(context.CurrentDirectory, item.Directory);
    }

    [Fact]
    public void A_powershell_command_runs_through_pwsh()
    {
        var page = _form.AddTerminalTab(ShellKind.PowerShell);
        var context = Run(page, "Write-Output \"sum=$(20 + 22)\"; Write-Error 'bad thing'");

        Assert.Contains("sum=42", context.Output.Text);
        Assert.Contains("bad thing", context.Output.Text);
        // No ANSI escape sequences may reach the output box.
        Assert.DoesNotContain("\u001b[", context.Output.Text);
        var item = Assert.Single(_form.ExecutionHistory);
        Assert.Equal(("powershell", "completed"), (item.Shell, item.Status));
    }

    [Fact]
    public void Folder_commands_move_only_to_existing_folders()
    {
        var cmd = _form.Tabs.SelectedTab!;
        // cd /d with an absolute path, then chdir with a relative one; a missing folder leaves the
        // folder as it was and prints an error naming it.
        var context = Run(cmd, "cd /d \"" + _folder + "\"");
        Assert.Equal(_folder, context.CurrentDirectory);
        Run(cmd, "chdir child");
        Assert.Equal(Path.Combine(_folder, "child"), context.CurrentDirectory);
        Assert.EndsWith(Path.Combine(_folder, "child") + ">", context.Prompt.Text);
        Run(cmd, "cd missing");
        Assert.Equal(Path.Combine(_folder, "child"), context.CurrentDirectory);
        Assert.Contains("missing", context.Output.Text);

        var ps = _form.AddTerminalTab(ShellKind.PowerShell);
        var psContext = Run(ps, "Set-Location " + _folder);
        Run(ps, "cd ./child");
        Assert.Equal(Path.Combine(_folder, "child"), psContext.CurrentDirectory);
        Run(ps, "cd");
        // A bare cd in the PowerShell tab prints the current folder.
        Assert.EndsWith(Path.Combine(_folder, "child") + Environment.NewLine, psContext.Output.Text);
        Run(ps, "clear");
        Assert.Equal(string.Empty, psContext.Output.Text);
        // The folder commands and clear are handled by the tab itself and are not recorded as
        // executions.
        Assert.Empty(_form.ExecutionHistory);
    }

    [Fact]
    public void Stop_ends_a_running_command_as_stopped()
    {
        var page = _form.Tabs.SelectedTab!;
        // With wait false the call returns while the command is still running; sleep is looked up
        // on PATH, where TestEnvironment puts its stubs folder first.
        var context = Run(page, "sleep 30", wait: false);
        Assert.NotNull(context.ActiveCommandId);
        Assert.True(context.StopButton.Enabled);

        var started = DateTime.Now;
        _form.StopRun(page);

        Assert.Null(context.ActiveCommandId);
        // Stopping must end the run within 5 seconds instead of waiting out the 30-second sleep.
        Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(5));
        Assert.Equal("stopped", Assert.Single(ExecutionHistoryStore.Load()).Status);
    }

    [Fact]
    public void Command_history_is_trimmed_and_recalled_newest_first()
    {
        var page = _form.Tabs.SelectedTab!;
        for (int i = 1; i <= 12; i++)
        {
            // Twelve commands with a limit of 10 keep numbers 3 to 12, inner spaces as typed, even
            // though these folders do not exist.
            Run(page, "cd   " + i);
        }

        Assert.Equal(Enumerable.Range(3, 10).Select(i => "cd   " + i), HistoryStore.LoadCommands());
        var context = (TerminalTabContext)page.Tag!;
        // Two Up presses go from the newest, 12, to 11; Down returns to 12, and Down past the
        // newest clears the input.
        _form.HandleInputKey(page, new KeyEventArgs(Keys.Up));
        _form.HandleInputKey(page, new KeyEventArgs(Keys.Up));
        Assert.Equal("cd   11", context.Input.Text);
        _form.HandleInputKey(page, new KeyEventArgs(Keys.Down));
        Assert.Equal("cd   12", context.Input.Text);
        _form.HandleInputKey(page, new KeyEventArgs(Keys.Down));
        Assert.Equal(string.Empty, context.Input.Text);
    }

    [Fact]
    public void Catalog_powershell_commands_filter_and_pipe_their_results()
    {
        File.WriteAllText(Path.Combine(_folder, "child", "long-name.log"), string.Empty);
        // The file's path is 20 characters longer than the folder (separator, child, separator,
        // long-name.log) and the child folder only 6, so a limit of folder length plus 18 falls
        // between them.
        var longPaths = RunCatalog("ps-long-paths-template", "", "PATH", _folder, "LENGTH", (_folder.Length + 18).ToString());
        Assert.Contains("long-name.log", longPaths.Output.Text);

        // The Get-WinEvent defined here returns the upper-cased fourth dash-separated part of each
        // log name, so the output shows which logs the command asked for.
        var events = RunCatalog("ps-rdp-licensing-events", "function Get-WinEvent { [CmdletBinding()] param($FilterHashtable) [pscustomobject]@{ LevelDisplayName = 'Error'; Message = $FilterHashtable.LogName.Split('-')[3].ToUpper() } }; ", "DAYS", "7");
        Assert.Contains("LICENSING/OPERATIONAL", events.Output.Text);
        Assert.Contains("REMOTECONNECTIONMANAGER/OPERATIONAL", events.Output.Text);

        // Of the two adapters, only the one whose status is Up may appear.
        var network = RunCatalog("ps-system-network-summary", "function Get-NetIPConfiguration { 'Up', 'Down' | ForEach-Object { [pscustomobject]@{ InterfaceAlias = \"adapter-$_\"; NetAdapter = [pscustomobject]@{ Status = $_ } } } }; function Get-NetConnectionProfile {}; function Get-NetRoute {}; ");
        Assert.Contains("adapter-Up", network.Output.Text);
        Assert.DoesNotContain("adapter-Down", network.Output.Text);

        var routes = RunCatalog("ps-route-destination", "function Get-NetRoute { [pscustomobject]@{ DestinationPrefix = '10.1.0.0/' + 16; PrefixLength = 16; RouteMetric = 1 } }; ", "IP", "10.1.2.3");
        Assert.Contains("10.1.0.0/16", routes.Output.Text);
    }
}
