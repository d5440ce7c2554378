using System.Diagnostics;

namespace ModernCmd;

/// <summary>
/// The Tag of each terminal tab page: its shell, its working folder, the run it is busy with and
/// the controls the main window drives.
/// </summary>
internal sealed class TerminalTabContext
{
    public ShellKind PreferredShell { get; set; }
    public string CurrentDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Id of the ExecutedCommandItem running in the tab, or null while the tab is idle.
    /// </summary>
    public Guid? ActiveCommandId { get; set; }

    public RichTextBox Output { get; } = new();
    public TextBox Input { get; } = new();
    public Label Prompt { get; } = new();
    public Button StopButton { get; } = new();

    /// <summary>The run in progress and its process, or null while the tab is idle.</summary>
    public ExecutedCommandItem? RunningItem { get; set; }
    public Process? Process { get; set; }
    /// <summary>Set by Stop, so the end of the run is recorded as "stopped".</summary>
    public bool StopRequested { get; set; }
    /// <summary>Position in the command history while Up and Down walk it.</summary>
    public int HistoryPosition { get; set; }
}
