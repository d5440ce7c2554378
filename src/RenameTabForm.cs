/*
 * Modal dialog that asks for a tab name, starting from the current one and colored from
 * ThemeManager.Current. The caller shows it and checks for DialogResult.OK, which comes from Save
 * or the Enter key. Cancel or Escape give DialogResult.Cancel instead. After OK, the caller reads
 * TabName.
 */
namespace ModernCmd;

internal sealed class RenameTabForm : Form
{
    /// <summary>
    /// Trimmed on every read, so input made only of whitespace yields an empty string, which the
    /// caller has to handle.
    /// </summary>
    public string TabName => _nameBox.Text.Trim();

    private readonly TextBox _nameBox = new();

    public RenameTabForm(string currentName)
    {
        Text = L.T("Renombrar pestaña", "Rename tab");
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(430, 145);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // Theme colors are read once, here in the constructor, so a theme switch while the dialog
        // is open does not restyle it.
        BackColor = ThemeManager.Current.DialogBackground;
        ForeColor = ThemeManager.Current.TextPrimary;
        Font = new Font("Segoe UI", 9.5f);

        Label label = new()
        {
            Dock = DockStyle.Top,
            Height = 42,
            Text = L.T("Nombre de la pestaña", "Tab name"),
            Padding = new Padding(18, 15, 18, 0),
            ForeColor = ThemeManager.Current.TextMuted
        };

        _nameBox.SetBounds(18, 48, 394, 30);
        _nameBox.Text = currentName;
        _nameBox.BackColor = ThemeManager.Current.Input;
        _nameBox.ForeColor = ThemeManager.Current.TextPrimary;
        _nameBox.BorderStyle = BorderStyle.FixedSingle;

        Button ok = new()
        {
            Text = L.T("Guardar", "Save"),
            DialogResult = DialogResult.OK,
            FlatStyle = FlatStyle.Flat,
            BackColor = ThemeManager.Current.Accent,
            ForeColor = Color.White
        };
        ok.FlatAppearance.BorderSize = 0;
        ok.SetBounds(226, 94, 90, 34);

        Button cancel = new()
        {
            Text = L.T("Cancelar", "Cancel"),
            DialogResult = DialogResult.Cancel,
            FlatStyle = FlatStyle.Flat,
            BackColor = ThemeManager.Current.Panel,
            ForeColor = Color.White
        };
        cancel.FlatAppearance.BorderSize = 0;
        cancel.SetBounds(322, 94, 90, 34);

        Controls.Add(label);
        Controls.Add(_nameBox);
        Controls.Add(ok);
        Controls.Add(cancel);
        // These two assignments are what make Enter close the dialog with OK and Escape close it
        // with Cancel.
        AcceptButton = ok;
        CancelButton = cancel;

        // Focus and selection wait for Shown because the box cannot take focus before the form is
        // visible. Selecting all lets the first keystroke replace the old name.
        Shown += (_, _) =>
        {
            _nameBox.Focus();
            _nameBox.SelectAll();
        };
    }
}
