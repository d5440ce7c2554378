using System.Windows.Forms;

namespace ModernCmd;

internal sealed partial class TerminalWorkspaceTabs
{
    /// <summary>
    /// A page is running while its TerminalTabContext holds the id of an active command.
    /// </summary>
    private static bool PageIsRunning(Panel page) => page.Tag is TerminalTabContext { ActiveCommandId: not null };
}
