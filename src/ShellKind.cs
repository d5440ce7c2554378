/*
 * Names the two shells a terminal tab can run commands through.
 */
namespace ModernCmd;

internal enum ShellKind
{
    Cmd,
    PowerShell
}
