namespace ModernCmd;

/// <summary>
/// One searchable list of the main window's actions and the catalog's commands. The caller reads
/// SelectedEntry after an OK result.
/// </summary>
internal sealed class CommandPaletteForm : Form
{
    private readonly IReadOnlyList<PaletteEntry> _entries;
    private readonly TextBox _searchBox = new();
    private readonly ListBox _list = new();
    private List<PaletteEntry> _visible = [];

    public PaletteEntry? SelectedEntry { get; private set; }

    public CommandPaletteForm(IReadOnlyList<PaletteEntry> entries)
    {
        _entries = entries;
        InitializeForm();
        BuildInterface();
        ApplyFilter();
    }

    internal TextBox SearchBox => _searchBox;
    internal IReadOnlyList<PaletteEntry> VisibleEntries => _visible;

    private void InitializeForm()
    {
        Text = L.T("Paleta de comandos", "Command palette");
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(760, 480);
        MinimumSize = new Size(560, 360);
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        KeyPreview = true;
        BackColor = ThemeManager.Current.DialogBackground;
        ForeColor = ThemeManager.Current.TextPrimary;
        Font = new Font("Segoe UI", 9.5f);
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                Pick();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                e.SuppressKeyPress = true;
            }
            else if (_searchBox.Focused && (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up) && _list.Items.Count > 0)
            {
                // Up and Down in the search box move through the list without leaving the box.
                int step = e.KeyCode == Keys.Down ? 1 : -1;
                _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + step, 0, _list.Items.Count - 1);
                e.SuppressKeyPress = true;
            }
        };
    }

    private void BuildInterface()
    {
        var top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(16, 14, 16, 8), BackColor = ThemeManager.Current.HeaderStart };
        _searchBox.Dock = DockStyle.Fill;
        _searchBox.BorderStyle = BorderStyle.FixedSingle;
        _searchBox.BackColor = ThemeManager.Current.Input;
        _searchBox.ForeColor = ThemeManager.Current.TextPrimary;
        _searchBox.Font = new Font("Segoe UI", 11f);
        _searchBox.PlaceholderText = L.T("Escribe para buscar acciones y comandos…", "Type to search actions and commands…");
        _searchBox.TextChanged += (_, _) => ApplyFilter();
        top.Controls.Add(_searchBox);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 16) };
        _list.Dock = DockStyle.Fill;
        _list.BorderStyle = BorderStyle.None;
        _list.BackColor = ThemeManager.Current.Surface;
        _list.ForeColor = ThemeManager.Current.TextPrimary;
        _list.IntegralHeight = false;
        _list.DoubleClick += (_, _) => Pick();
        body.Controls.Add(_list);

        // Docked controls are laid out in reverse order of adding: the search bar takes the top
        // and the list fills the rest.
        Controls.Add(body);
        Controls.Add(top);
        Shown += (_, _) => _searchBox.Focus();
    }

    private void ApplyFilter()
    {
        string query = _searchBox.Text.Trim();
        _visible = _entries
            .Where(entry => query.Length == 0 || entry.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (PaletteEntry entry in _visible)
        {
            _list.Items.Add($"{entry.Kind} · {entry.Title} — {entry.Description}");
        }
        _list.EndUpdate();
        if (_list.Items.Count > 0)
        {
            _list.SelectedIndex = 0;
        }
    }

    private void Pick()
    {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _visible.Count)
        {
            return;
        }

        SelectedEntry = _visible[_list.SelectedIndex];
        DialogResult = DialogResult.OK;
        Close();
    }
}
