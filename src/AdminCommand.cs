/*
 * Immutable record for one shell command entry, holding paired text fields, a risk label and
 * flags, with read-only properties that derive display values from those pairs on every access.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;

namespace ModernCmd;

internal sealed record AdminCommand(
    string Id,
    ShellKind Shell,
    string CategoryEs,
    string CategoryEn,
    string NameEs,
    string NameEn,
    string DescriptionEs,
    string DescriptionEn,
    string Command,
    string Risk = "low",
    bool RequiresAdmin = false,
    bool Quick = false,
    string KeywordsEs = "",
    string KeywordsEn = "")
{
    public string Category => L.T(CategoryEs, CategoryEn);
    public string Name => L.T(NameEs, NameEn);
    public string Description => L.T(DescriptionEs, DescriptionEn);
    /// <summary>
    /// Any Shell value other than PowerShell is shown as "CMD".
    /// </summary>
    public string ShellName => Shell == ShellKind.PowerShell ? "PowerShell" : "CMD";
    public string Keywords => L.T(KeywordsEs, KeywordsEn);
    /// <summary>
    /// Recomputed from Command on each read rather than stored.
    /// </summary>
    public bool IsTemplate => CommandTemplateResolver.HasParameters(Command);
}
