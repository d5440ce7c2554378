/*
 * A dialog for browsing the admin command catalog, filtering it, and handing one chosen command
 * back to the caller. The constructor builds the controls, fills the filter boxes from
 * AdminCommandCatalog, picks the requested category and runs ApplyFilter. ApplyFilter rebuilds
 * _visibleCommands and rebinds the grid, and each grid selection change runs ShowSelected to fill
 * the detail pane. The use, copy and favorite actions all read the grid's current row through
 * CurrentCommand. Favorites and recent ids come from AdminToolboxStore when the form is created
 * and are written back whenever they change.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ModernCmd;

/// <summary>
/// Operational command library. It only inserts command text into the active
/// console input; it never executes a command without the user editing and pressing Enter.
/// </summary>
internal sealed class AdminToolboxForm : Form
{
    private readonly TextBox _searchBox = new();
    private readonly ModernComboBox _viewBox = new();
    private readonly ModernComboBox _shellBox = new();
    private readonly ModernComboBox _categoryBox = new();
    private readonly DataGridView _grid = new();
    private readonly TextBox _commandBox = new();
    private readonly RichTextBox _descriptionBox = new();
    private readonly Label _metaLabel = new();
    private readonly Label _countLabel = new();
    /// <summary>
    /// Created in the constructor rather than in BuildDetails because the Ctrl+D path and
    /// ShowSelected also relabel it, and BuildDetails only wires its Click and places it.
    /// </summary>
    private readonly Button _favoriteButton;
    private readonly string? _initialCategory;
    /// <summary>
    /// Holds command Ids. ToggleFavorite changes this set in place and saves the whole set after
    /// each toggle.
    /// </summary>
    private HashSet<string> _favorites = AdminToolboxStore.LoadFavorites();
    /// <summary>
    /// Gives the order of the Recent view. It is reloaded from the store after each AddRecent, so
    /// it matches whatever the store keeps.
    /// </summary>
    private List<string> _recentIds = AdminToolboxStore.LoadRecent();
    /// <summary>
    /// Replaced with a new list on every ApplyFilter and bound to the grid. CurrentCommand reads
    /// rows back out of it through DataBoundItem.
    /// </summary>
    private List<AdminCommand> _visibleCommands = [];

    /// <summary>
    /// These are properties rather than fields, so each use reads ThemeManager.Current at the
    /// moment a control is styled.
    /// </summary>
    private static Color Background => ThemeManager.Current.DialogBackground;
    private static Color Surface => ThemeManager.Current.Surface;
    private static Color InputSurface => ThemeManager.Current.Input;
    private static Color Accent => ThemeManager.Current.Accent;
    private static Color TextPrimary => ThemeManager.Current.TextPrimary;
    private static Color TextMuted => ThemeManager.Current.TextMuted;
    private static Color Success => ThemeManager.Current.Success;
    private static Color Warning => ThemeManager.Current.Warning;
    private static Color Error => ThemeManager.Current.Error;

    /// <summary>Text to insert into the selected console.</summary>
    public string SelectedCommand { get; private set; } = string.Empty;

    /// <summary>Shell associated with the chosen command.</summary>
    public ShellKind SelectedShell { get; private set; }

    /// <summary>Whether the caller should open a new console tab before inserting text.</summary>
    public bool OpenInNewTab { get; private set; }

    /// <summary>Risk level associated with the chosen command (used for confirmation).</summary>
    public string SelectedRisk { get; private set; } = "low";

    /// <summary>
    /// The order matters. _favoriteButton must exist before BuildDetails adds it, and LoadFilters
    /// must fill _categoryBox before SelectCategory can match a name, because SelectCategory
    /// returns early when the box is empty.
    /// </summary>
    public AdminToolboxForm(string? initialCategory = null)
    {
        _initialCategory = initialCategory;
        _favoriteButton = CreateButton(L.T("☆ Añadir a favoritos", "☆ Add to favorites"), false);
        InitializeForm();
        BuildInterface();
        LoadFilters();
        SelectCategory(initialCategory);
        ApplyFilter();
    }

    private void InitializeForm()
    {
        Text = L.T("Herramientas del administrador · Modern Terminal AI",
                   "Administrator Toolbox · Modern Terminal AI");
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1120, 720);
        MinimumSize = new Size(900, 580);
        BackColor = Background;
        ForeColor = TextPrimary;
        Font = new Font("Segoe UI", 9.5F);
        KeyPreview = true;
        // KeyPreview lets these shortcuts work while the grid or search box has focus.
        // SuppressKeyPress stops the keystroke from also reaching the focused control.
        KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.F)
            {
                _searchBox.Focus();
                _searchBox.SelectAll();
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.D)
            {
                ToggleFavorite();
                e.SuppressKeyPress = true;
            }
        };
    }

    private void BuildInterface()
    {
        // The Fill-docked split is added first so it is docked last and takes whatever space the
        // top bars leave. From top to bottom the result is header, featured sections, filter bar,
        // then the split.
        Controls.Add(BuildMainSplit());
        Controls.Add(BuildFilterBar());
        Controls.Add(BuildFeaturedSectionsBar());
        // Add the header last: WinForms docks controls in reverse Controls order.
        Controls.Add(BuildHeader());
    }

    private Control BuildHeader()
    {
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 78,
            BackColor = ThemeManager.Current.HeaderStart,
            Padding = new Padding(22, 11, 22, 8)
        };

        var title = new Label
        {
            Dock = DockStyle.Top,
            Height = 31,
            Text = L.T("Caja de herramientas del administrador", "Administrator Toolbox"),
            Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            ForeColor = TextPrimary
        };

        var subtitle = new Label
        {
            Dock = DockStyle.Fill,
            Text = L.T("Red, discos, sistema, RDP y Active Directory · plantillas, favoritos y recientes",
                       "Network, disks, system, RDP and Active Directory · templates, favorites and recent items"),
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleLeft
        };

        // The subtitle is added before the title so that the title, docked Top, is laid out first
        // and the subtitle fills the remaining height.
        header.Controls.Add(subtitle);
        header.Controls.Add(title);
        return header;
    }

    private Control BuildFeaturedSectionsBar()
    {
        var bar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 92,
            BackColor = ThemeManager.Current.Panel,
            Padding = new Padding(18, 8, 18, 8)
        };

        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            BackColor = Color.Transparent,
            Padding = Padding.Empty
        };

        var label = new Label
        {
            AutoSize = false,
            Width = 150,
            Height = 36,
            Text = L.T("SECCIONES DESTACADAS", "FEATURED SECTIONS"),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 8.25F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };

        // Each button passes a category name to SelectCategory. That name must equal a catalog
        // category, ignoring case, or the filter falls back to all categories. The button text and
        // the argument use the same L.T pair, so both follow the current language.
        var all = CreateSectionButton(L.T("Todos los comandos", "All commands"), delegate { SelectCategory(null); });
        var rdp = CreateSectionButton(L.T("RDP y acceso remoto", "RDP and remote access"), delegate { SelectCategory(L.T("RDP y acceso remoto", "RDP and remote access")); });
        var ad = CreateSectionButton("Active Directory", delegate { SelectCategory("Active Directory"); });
        var network = CreateSectionButton(L.T("Diagnóstico de red", "Network diagnostics"), delegate { SelectCategory(L.T("Diagnóstico de red", "Network diagnostics")); });
        var disk = CreateSectionButton(L.T("Salud de discos", "Disk health"), delegate { SelectCategory(L.T("Salud de discos", "Disk health")); });
        var system = CreateSectionButton(L.T("Estado del sistema", "System status"), delegate { SelectCategory(L.T("Estado del sistema", "System status")); });

        flow.Controls.Add(label);
        flow.Controls.Add(all);
        flow.Controls.Add(rdp);
        flow.Controls.Add(ad);
        flow.Controls.Add(network);
        flow.Controls.Add(disk);
        flow.Controls.Add(system);
        bar.Controls.Add(flow);
        return bar;
    }

    private Control BuildFilterBar()
    {
        var bar = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 66,
            BackColor = Background,
            Padding = new Padding(18, 10, 18, 8),
            ColumnCount = 5,
            RowCount = 1
        };
        // The search box takes all the width left after the four fixed columns of 150, 145, 190
        // and 78 pixels.
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78F));

        _searchBox.Dock = DockStyle.Fill;
        _searchBox.BackColor = InputSurface;
        _searchBox.ForeColor = TextPrimary;
        _searchBox.BorderStyle = BorderStyle.FixedSingle;
        _searchBox.Font = new Font("Segoe UI", 10F);
        _searchBox.PlaceholderText = L.T("Buscar por nombre, descripción, categoría o texto del comando…",
                                         "Search by name, description, category or command text…");
        // Every keystroke reruns ApplyFilter. There is no delay or batching.
        _searchBox.TextChanged += (_, _) => ApplyFilter();

        _viewBox.Dock = DockStyle.Fill;
        _viewBox.Margin = new Padding(10, 0, 0, 0);
        // Setting SelectedIndex from code, as LoadFilters and SelectCategory do, also raises these
        // handlers, so ApplyFilter can run several times during construction.
        _viewBox.SelectedIndexChanged += (_, _) => ApplyFilter();

        _shellBox.Dock = DockStyle.Fill;
        _shellBox.Margin = new Padding(10, 0, 0, 0);
        _shellBox.SelectedIndexChanged += (_, _) => ApplyFilter();

        _categoryBox.Dock = DockStyle.Fill;
        _categoryBox.Margin = new Padding(10, 0, 0, 0);
        _categoryBox.SelectedIndexChanged += (_, _) => ApplyFilter();

        _countLabel.Dock = DockStyle.Fill;
        _countLabel.TextAlign = ContentAlignment.MiddleRight;
        _countLabel.ForeColor = TextMuted;

        bar.Controls.Add(_searchBox, 0, 0);
        bar.Controls.Add(_viewBox, 1, 0);
        bar.Controls.Add(_shellBox, 2, 0);
        bar.Controls.Add(_categoryBox, 3, 0);
        bar.Controls.Add(_countLabel, 4, 0);
        return bar;
    }

    private Control BuildMainSplit()
    {
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            SplitterDistance = 565,
            SplitterWidth = 6,
            BackColor = Color.FromArgb(51, 51, 68)
        };

        BuildGrid(split.Panel1);
        BuildDetails(split.Panel2);
        return split;
    }

    /// <summary>
    /// AutoGenerateColumns is off, so only the three columns below, bound through DataPropertyName,
    /// appear. Single full-row selection keeps CurrentRow equal to the one command the actions work
    /// on.
    /// </summary>
    private void BuildGrid(Control host)
    {
        host.Padding = new Padding(14, 10, 6, 14);
        host.BackColor = Background;

        _grid.Dock = DockStyle.Fill;
        _grid.BackgroundColor = Surface;
        _grid.BorderStyle = BorderStyle.None;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.RowHeadersVisible = false;
        _grid.AutoGenerateColumns = false;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersHeight = 36;
        _grid.RowTemplate.Height = 34;
        _grid.DefaultCellStyle.BackColor = Surface;
        _grid.DefaultCellStyle.ForeColor = TextPrimary;
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(75, 54, 111);
        _grid.DefaultCellStyle.SelectionForeColor = Color.White;
        _grid.DefaultCellStyle.Font = new Font("Segoe UI", 9.25F);
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(45, 45, 61);
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = TextPrimary;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        // Header cells report RowIndex -1, so double-clicking a column header does not use a
        // command.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) UseSelected(); };
        // This also fires when ApplyFilter rebinds and selects the first row, so the detail pane
        // tracks every filter change.
        _grid.SelectionChanged += (_, _) => ShowSelected();

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = L.T("Comando", "Command"),
            DataPropertyName = nameof(AdminCommand.Name),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 52
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = L.T("Motor", "Shell"),
            DataPropertyName = nameof(AdminCommand.ShellName),
            Width = 92
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = L.T("Categoría", "Category"),
            DataPropertyName = nameof(AdminCommand.Category),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 36
        });

        host.Controls.Add(_grid);
    }

    private void BuildDetails(Control host)
    {
        host.Padding = new Padding(12, 10, 14, 14);
        host.BackColor = Background;

        // Row 3 is the only percentage row, so the description box absorbs all extra height when
        // the dialog is resized. The other rows keep fixed heights.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            BackColor = Background
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 122F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));

        var heading = new Label
        {
            Dock = DockStyle.Fill,
            Text = L.T("Comando listo para revisar", "Command ready for review"),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            ForeColor = TextPrimary,
            TextAlign = ContentAlignment.BottomLeft
        };

        _commandBox.Dock = DockStyle.Fill;
        _commandBox.Multiline = true;
        _commandBox.ReadOnly = true;
        _commandBox.ScrollBars = ScrollBars.Vertical;
        _commandBox.BackColor = Surface;
        _commandBox.ForeColor = TextPrimary;
        _commandBox.BorderStyle = BorderStyle.FixedSingle;
        _commandBox.Font = new Font("Cascadia Mono", 10.25F);

        _metaLabel.Dock = DockStyle.Fill;
        _metaLabel.ForeColor = TextMuted;
        _metaLabel.TextAlign = ContentAlignment.MiddleLeft;
        _metaLabel.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

        _descriptionBox.Dock = DockStyle.Fill;
        _descriptionBox.ReadOnly = true;
        _descriptionBox.BorderStyle = BorderStyle.None;
        _descriptionBox.BackColor = Background;
        _descriptionBox.ForeColor = TextMuted;
        _descriptionBox.Font = new Font("Segoe UI", 9.5F);

        var note = new Label
        {
            Dock = DockStyle.Fill,
            Text = L.T("La herramienta inserta el comando en la consola; no lo ejecuta automáticamente.",
                       "The toolbox inserts the command into the console; it never executes it automatically."),
            ForeColor = TextMuted,
            BackColor = Surface,
            Padding = new Padding(12, 8, 12, 8),
            TextAlign = ContentAlignment.MiddleLeft
        };

        // With RightToLeft flow the first control added, "Use command", sits at the far right and
        // Close ends up at the left.
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 8, 0, 0)
        };
        var use = CreateButton(L.T("Usar comando", "Use command"), primary: true);
        use.Click += (_, _) => UseSelected();
        var useInNewTab = CreateButton(L.T("Usar en nueva pestaña", "Use in new tab"), false);
        useInNewTab.Click += (_, _) => UseSelected(openInNewTab: true);
        _favoriteButton.Click += (_, _) => ToggleFavorite();
        var copy = CreateButton(L.T("Copiar", "Copy"), false);
        copy.Click += (_, _) => CopySelected();
        var close = CreateButton(L.T("Cerrar", "Close"), false);
        // Close returns Cancel without touching the Selected* properties, which keep their
        // defaults.
        close.DialogResult = DialogResult.Cancel;

        actions.Controls.Add(use);
        actions.Controls.Add(useInNewTab);
        actions.Controls.Add(copy);
        actions.Controls.Add(_favoriteButton);
        actions.Controls.Add(close);

        layout.Controls.Add(heading, 0, 0);
        layout.Controls.Add(_commandBox, 0, 1);
        layout.Controls.Add(_metaLabel, 0, 2);
        layout.Controls.Add(_descriptionBox, 0, 3);
        layout.Controls.Add(note, 0, 4);
        layout.Controls.Add(actions, 0, 5);
        host.Controls.Add(layout);

        // Enter anywhere in the form clicks "Use command" and runs UseSelected. Escape triggers
        // Close.
        AcceptButton = use;
        CancelButton = close;
    }

    /// <summary>
    /// Item positions carry meaning. ApplyFilter switches on view indexes 1, 2 and 3 (Favorites,
    /// Recent, Templates), and index 0 in the shell and category boxes means no filter.
    /// </summary>
    private void LoadFilters()
    {
        _viewBox.Items.Clear();
        _viewBox.Items.AddRange(new object[]
        {
            L.T("Todos", "All"), L.T("★ Favoritos", "★ Favorites"),
            L.T("Recientes", "Recent"), L.T("Plantillas", "Templates")
        });
        _viewBox.SelectedIndex = 0;

        _shellBox.Items.Clear();
        // "CMD" and "PowerShell" are matched against AdminCommand.ShellName, ignoring case, so
        // they must equal those values.
        _shellBox.Items.AddRange(new object[] { L.T("Todos los motores", "All shells"), "CMD", "PowerShell" });
        _shellBox.SelectedIndex = 0;

        _categoryBox.Items.Clear();
        _categoryBox.Items.Add(L.T("Todas las categorías", "All categories"));
        // Categories differing only by case collapse into one entry, the first one seen.
        // ApplyFilter compares with the same case-insensitive rule, so that entry still matches
        // every variant.
        foreach (string category in AdminCommandCatalog.All.Select(command => command.Category)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value))
        {
            _categoryBox.Items.Add(category);
        }
        _categoryBox.SelectedIndex = 0;
    }

    /// <summary>
    /// A null or blank name selects "All categories". Otherwise the search starts at 1 so the "All"
    /// entry is never matched by name, and an unknown name also falls back to index 0. Every path
    /// reruns ApplyFilter.
    /// </summary>
    private void SelectCategory(string? category)
    {
        if (_categoryBox.Items.Count == 0)
            return;

        if (string.IsNullOrWhiteSpace(category))
        {
            _categoryBox.SelectedIndex = 0;
            ApplyFilter();
            return;
        }

        for (int i = 1; i < _categoryBox.Items.Count; i++)
        {
            string value = _categoryBox.Items[i]?.ToString() ?? string.Empty;
            if (value.Equals(category, StringComparison.CurrentCultureIgnoreCase))
            {
                _categoryBox.SelectedIndex = i;
                ApplyFilter();
                return;
            }
        }

        _categoryBox.SelectedIndex = 0;
        ApplyFilter();
    }

    /// <summary>
    /// The view box picks the source set, then shell, category and text filters narrow it. The text
    /// query is trimmed first, so a query of only spaces matches everything.
    /// </summary>
    private void ApplyFilter()
    {
        string query = _searchBox.Text.Trim();
        string? shell = _shellBox.SelectedIndex > 0 ? _shellBox.SelectedItem?.ToString() : null;
        string? category = _categoryBox.SelectedIndex > 0 ? _categoryBox.SelectedItem?.ToString() : null;

        IEnumerable<AdminCommand> source = AdminCommandCatalog.All;
        source = _viewBox.SelectedIndex switch
        {
            1 => source.Where(command => _favorites.Contains(command.Id)),
            2 => _recentIds.Select(id => AdminCommandCatalog.All.FirstOrDefault(command => command.Id.Equals(id, StringComparison.OrdinalIgnoreCase))).Where(command => command != null).Cast<AdminCommand>(),
            3 => source.Where(command => command.IsTemplate),
            _ => source
        };

        _visibleCommands = source
            .Where(command => shell == null || command.ShellName.Equals(shell, StringComparison.OrdinalIgnoreCase))
            .Where(command => category == null || command.Category.Equals(category, StringComparison.CurrentCultureIgnoreCase))
            .Where(command => string.IsNullOrWhiteSpace(query)
                || command.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || command.Description.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || command.Category.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || command.Keywords.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || command.Command.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(command => _viewBox.SelectedIndex == 2 ? _recentIds.IndexOf(command.Id) : int.MaxValue)
            .ThenBy(command => command.Category)
            .ThenBy(command => command.Name)
            .ToList();

        // Setting DataSource to null before assigning the new list makes the grid rebind fully
        // each time.
        _grid.DataSource = null;
        _grid.DataSource = _visibleCommands;
        // Shows visible commands against the catalog total, for example "12/80".
        _countLabel.Text = $"{_visibleCommands.Count}/{AdminCommandCatalog.All.Count}";
        // Setting CurrentCell as well as Selected gives CurrentRow a value, so CurrentCommand and
        // the action buttons work without a click. When no rows remain the pane is cleared here,
        // because ShowSelected returns early without a command and would leave old text showing.
        if (_grid.Rows.Count > 0)
        {
            _grid.ClearSelection();
            _grid.Rows[0].Selected = true;
            _grid.CurrentCell = _grid.Rows[0].Cells[0];
        }
        else
        {
            _commandBox.Clear();
            _descriptionBox.Text = L.T("No hay comandos que coincidan con el filtro.",
                                       "No commands match the filter.");
            _metaLabel.Text = string.Empty;
        }
    }

    /// <summary>
    /// Returns null when the grid has no current row.
    /// </summary>
    private AdminCommand? CurrentCommand() => _grid.CurrentRow?.DataBoundItem as AdminCommand;

    /// <summary>
    /// Fills the command box, the description and a meta line such as "PowerShell · Network
    /// diagnostics · RISK … · ADMINISTRATOR REQUIRED". It also relabels the favorite button to
    /// match the current state.
    /// </summary>
    private void ShowSelected()
    {
        AdminCommand? command = CurrentCommand();
        if (command == null)
            return;

        _commandBox.Text = command.Command;
        _descriptionBox.Text = command.Name + Environment.NewLine + Environment.NewLine + command.Description;
        _metaLabel.Text =
            $"{command.ShellName}  ·  {command.Category}  ·  {L.T("RIESGO", "RISK")} {L.Risk(command.Risk)}" +
            (command.RequiresAdmin ? "  ·  " + L.T("REQUIERE ADMINISTRADOR", "ADMINISTRATOR REQUIRED") : string.Empty) +
            (command.IsTemplate ? "  ·  " + L.T("PLANTILLA CON PARÁMETROS", "PARAMETER TEMPLATE") : string.Empty);
        _favoriteButton.Text = _favorites.Contains(command.Id) ? L.T("★ Quitar favorito", "★ Remove favorite") : L.T("☆ Añadir a favoritos", "☆ Add to favorites");
        // The match is exact and case-sensitive. Only "high" and "medium" get warning colors, and
        // any other value, including "low", shows in the success color.
        _metaLabel.ForeColor = command.Risk switch
        {
            "high" => Error,
            "medium" => Warning,
            _ => Success
        };
    }

    /// <summary>
    /// Resolves the template with this form as the owner. If the resolved text is blank, the dialog
    /// stays open and nothing is recorded. Otherwise the command is stored as recent, the Selected*
    /// properties are set, and DialogResult becomes OK, so the caller can read them after
    /// ShowDialog returns.
    /// </summary>
    private void UseSelected(bool openInNewTab = false)
    {
        AdminCommand? command = CurrentCommand();
        if (command == null)
            return;

        string resolved = CommandTemplateResolver.Resolve(this, command);
        if (string.IsNullOrWhiteSpace(resolved))
            return;

        AdminToolboxStore.AddRecent(command.Id);
        _recentIds = AdminToolboxStore.LoadRecent();
        SelectedCommand = resolved;
        SelectedShell = command.Shell;
        SelectedRisk = command.Risk;
        OpenInNewTab = openInNewTab;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Same resolve and recent recording as UseSelected, but the dialog stays open. The
    /// confirmation replaces the meta line until the next selection change redraws it.
    /// </summary>
    private void CopySelected()
    {
        AdminCommand? command = CurrentCommand();
        if (command == null)
            return;

        string resolved = CommandTemplateResolver.Resolve(this, command);
        if (string.IsNullOrWhiteSpace(resolved))
            return;

        AdminToolboxStore.AddRecent(command.Id);
        _recentIds = AdminToolboxStore.LoadRecent();
        Clipboard.SetText(resolved);
        _metaLabel.Text = L.T("Comando copiado al portapapeles.", "Command copied to the clipboard.");
        _metaLabel.ForeColor = Success;
    }

    /// <summary>
    /// HashSet.Add returns false when the Id is already present, and that case removes it, so one
    /// call flips membership. ShowSelected then refreshes the button label.
    /// </summary>
    private void ToggleFavorite()
    {
        AdminCommand? command = CurrentCommand();
        if (command == null)
            return;
        if (!_favorites.Add(command.Id))
            _favorites.Remove(command.Id);
        AdminToolboxStore.SaveFavorites(_favorites);
        ShowSelected();
        // In the Favorites view the list is rebuilt so a removed command disappears. This also
        // moves the selection back to the first row.
        if (_viewBox.SelectedIndex == 1)
            ApplyFilter();
    }

    /// <summary>
    /// TabStop is false, so Tab moves straight between the filters, grid and actions without
    /// stopping on the section buttons. AutoSize lets each button grow to fit its text plus
    /// padding.
    /// </summary>
    private static Button CreateSectionButton(string text, EventHandler click)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 34,
            Padding = new Padding(13, 0, 13, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(46, 42, 64),
            ForeColor = TextPrimary,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 8.75F, FontStyle.Bold),
            Margin = new Padding(0, 0, 8, 0),
            TabStop = false
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(87, 67, 126);
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(69, 52, 103);
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Primary buttons get the accent background and bold text, and all others use the panel color.
    /// The left margin spaces buttons apart inside the right-to-left action row.
    /// </summary>
    private static Button CreateButton(string text, bool primary)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 36,
            Padding = new Padding(14, 0, 14, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : ThemeManager.Current.Panel,
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 9F, primary ? FontStyle.Bold : FontStyle.Regular),
            Margin = new Padding(8, 0, 0, 0)
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }
}
