/*
 * Shows saved AI assistant suggestions in a dialog, with past requests listed on the left and the
 * selected entry's command and details on the right. The constructor sorts a copy of the items
 * newest first, builds the controls, then fills the list. Every handler maps the list's selected
 * index straight into that sorted copy, so the two must keep the same order. Choosing a use button
 * stores the entry's command, risk, shell and the new-tab choice in the public properties and
 * closes with OK, and callers read those properties after that result.
 */
namespace ModernCmd;

internal sealed class AiHistoryForm : Form {
    private readonly List<AiHistoryItem> _items;
    private readonly ListBox _list = new();
    private readonly TextBox _command = new();
    private readonly RichTextBox _details = new();

    public ShellKind SelectedShell { get; private set; }
    public bool OpenInNewTab { get; private set; }
    public string SelectedCommand { get; private set; } = string.Empty;
    public string SelectedRisk { get; private set; } = "low";

    public AiHistoryForm(List<AiHistoryItem> items) {
        // OrderByDescending plus ToList builds a new list, so the caller's list keeps its order;
        // rows are added in this order, so row i always shows _items[i].
        _items = items.OrderByDescending(item => item.CreatedAt).ToList();
        InitializeForm();
        BuildInterface();
        // Must run after BuildInterface, because selecting row 0 raises SelectedIndexChanged,
        // which fills the command and details panes through ShowSelected.
        LoadItems();
    }

    private void InitializeForm() {
        Text = L.T("Historial del asistente IA", "AI assistant history");
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(930, 620);
        MinimumSize = new Size(760, 500);
        BackColor = ThemeManager.Current.DialogBackground;
        ForeColor = ThemeManager.Current.TextPrimary;
        Font = new Font("Segoe UI", 9.5f);
    }

    private void BuildInterface() {
        var split = new SplitContainer {
            Dock = DockStyle.Fill,
            SplitterDistance = 350,
            BackColor = ThemeManager.Current.Border
        };

        _list.Dock = DockStyle.Fill;
        _list.BackColor = ThemeManager.Current.Surface;
        _list.ForeColor = ForeColor;
        _list.BorderStyle = BorderStyle.None;
        _list.SelectedIndexChanged += (_, _) => ShowSelected();
        split.Panel1.Padding = new Padding(12);
        split.Panel1.Controls.Add(_list);

        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) };
        var commandLabel = new Label {
            Dock = DockStyle.Top,
            Height = 26,
            Text = L.T("Comando propuesto", "Proposed command"),
            Font = new Font(Font, FontStyle.Bold)
        };

        _command.Dock = DockStyle.Top;
        _command.Height = 82;
        _command.Multiline = true;
        _command.ReadOnly = true;
        _command.BackColor = ThemeManager.Current.Input;
        _command.ForeColor = ForeColor;
        _command.Font = new Font("Cascadia Mono", 10.5f);

        _details.Dock = DockStyle.Fill;
        _details.ReadOnly = true;
        _details.BorderStyle = BorderStyle.None;
        _details.BackColor = ThemeManager.Current.DialogBackground;
        _details.ForeColor = ThemeManager.Current.TextMuted;

        var actions = new FlowLayoutPanel {
            Dock = DockStyle.Bottom,
            Height = 50,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 8, 0, 0)
        };

        var useHere = CreateButton(L.T("Usar comando", "Use command"), true);
        useHere.Click += (_, _) => UseSelected(false);
        var useTab = CreateButton(L.T("Usar en nueva pestaña", "Use in new tab"), false);
        useTab.Click += (_, _) => UseSelected(true);
        var close = CreateButton(L.T("Cerrar", "Close"), false);
        close.DialogResult = DialogResult.Cancel;
        // With right-to-left flow the first button added sits rightmost, giving Use command, Use
        // in new tab and Close from right to left.
        actions.Controls.Add(useHere);
        actions.Controls.Add(useTab);
        actions.Controls.Add(close);

        // Docked controls are laid out from the last added to the first, so the bottom button bar
        // is placed first, then the label and command box stack at the top, and the details box
        // fills what is left.
        panel.Controls.Add(_details);
        panel.Controls.Add(_command);
        panel.Controls.Add(commandLabel);
        panel.Controls.Add(actions);
        split.Panel2.Controls.Add(panel);
        Controls.Add(split);
        // Enter triggers Use command and Escape triggers Close, whose Cancel result ends the
        // dialog without setting the Selected properties.
        AcceptButton = useHere;
        CancelButton = close;
    }

    private void LoadItems() {
        // Each row reads as date · risk · request, with the request cut to 52 characters.
        foreach (var item in _items)
            _list.Items.Add($"{item.CreatedAt:g} · {L.Risk(item.Risk)} · {Truncate(item.Request, 52)}");
        if (_list.Items.Count > 0)
            _list.SelectedIndex = 0;
    }

    private void ShowSelected() {
        // Guards against no selection (-1) and any index past the sorted items.
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _items.Count) return;
        var item = _items[_list.SelectedIndex];
        _command.Text = item.Command;
        // Warnings become a bulleted block after a blank line, e.g. two warnings give a Warnings:
        // line followed by "- a" and "- b" lines; with none, nothing is appended.
        var warnings = item.Warnings.Count == 0
            ? string.Empty
            : Environment.NewLine + Environment.NewLine + L.T("Advertencias:", "Warnings:") + Environment.NewLine + "- " + string.Join(Environment.NewLine + "- ", item.Warnings);
        _details.Text = L.T("Petición:", "Request:") + Environment.NewLine + item.Request
            + Environment.NewLine + Environment.NewLine + L.T("Explicación:", "Explanation:") + Environment.NewLine + item.Explanation
            + Environment.NewLine + Environment.NewLine + "Shell: " + item.Shell + Environment.NewLine + L.T("Riesgo", "Risk") + ": " + L.Risk(item.Risk)
            + Environment.NewLine + L.T("Administrador", "Administrator") + ": " + L.YesNo(item.RequiresAdmin) + warnings;
    }

    private void UseSelected(bool openInNewTab) {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _items.Count) return;
        var item = _items[_list.SelectedIndex];
        SelectedCommand = item.Command;
        SelectedRisk = item.Risk;
        SelectedShell = ParseShell(item.Shell);
        OpenInNewTab = openInNewTab;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Only a case-insensitive "powershell" maps to PowerShell; any other or empty value falls back
    /// to Cmd.
    /// </summary>
    private static ShellKind ParseShell(string shellName) => string.Equals(shellName, "powershell", StringComparison.OrdinalIgnoreCase) ? ShellKind.PowerShell : ShellKind.Cmd;
    /// <summary>
    /// Longer strings keep the first max characters plus an ellipsis, e.g. a 60-character request
    /// shows 52 characters and "…".
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max] + "…";

    /// <summary>
    /// Builds a flat, borderless, auto-sized button; primary buttons take the theme accent colour
    /// and the rest a fixed dark fill.
    /// </summary>
    private static Button CreateButton(string text, bool primary) {
        var button = new Button {
            Text = text,
            AutoSize = true,
            Height = 34,
            Padding = new Padding(14, 0, 14, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? ThemeManager.Current.Accent : Color.FromArgb(43, 43, 58),
            ForeColor = Color.White
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }
}
