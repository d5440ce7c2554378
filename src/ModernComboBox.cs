using System.Drawing;

namespace ModernCmd;

/// <summary>
/// The themed drop-down list used by the dialogs' filters: a fixed list of choices in the current
/// theme's input colours.
/// </summary>
internal sealed class ModernComboBox : ComboBox
{
    public ModernComboBox()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        BackColor = ThemeManager.Current.Input;
        ForeColor = ThemeManager.Current.TextPrimary;
        Font = new Font("Segoe UI", 9.5F);
    }
}
