namespace ModernCmd;

/// <summary>
/// The Tag of each terminal tab page: its shell, its working folder and the run it is busy with.
/// </summary>
internal sealed class TerminalTabContext
{
    public ShellKind PreferredShell { get; set; }
    public string CurrentDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Id of the ExecutedCommandItem running in the tab, or null while the tab is idle.
    /// </summary>
    public Guid? ActiveCommandId { get; set; }
}
