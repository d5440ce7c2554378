/*
 * Shows the command history list passed in by the caller and lets the user search it, filter it,
 * inspect it, trim it and pick a command from it. Typing in the search box or changing either
 * filter combo calls RefreshGrid, which rebuilds the grid newest-first. Each row's Tag holds its
 * ExecutedCommandItem, so details, copy, delete and accept work from the selected row, not from an
 * index into the list. Delete and clear change the caller's list in place and set HistoryChanged.
 * Accepting fills SelectedCommand, SelectedShell and OpenInNewTab and closes with DialogResult.OK,
 * while CSV export writes every entry whatever the filters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ModernCmd;

internal sealed class ExecutionHistoryForm : Form
{
    /// <summary>
    /// This is the caller's own list object, not a copy, so the Remove and Clear calls below change
    /// the caller's history directly; HistoryChanged is the flag that tells the caller it happened.
    /// </summary>
    private readonly List<ExecutedCommandItem> _items;

    /// <summary>
    /// Each colour property reads ThemeManager.Current on every access rather than caching it, so
    /// controls get the colours of whatever theme is current when they are built.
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

    /// <summary>
    /// These four are set only by AcceptSelected, DeleteSelected and ClearAll. HistoryChanged can
    /// be true even when the dialog ends with Cancel, because deletions take effect immediately.
    /// </summary>
    public string SelectedCommand { get; private set; } = string.Empty;
    public ShellKind SelectedShell { get; private set; }
    public bool OpenInNewTab { get; private set; }
    public bool HistoryChanged { get; private set; }

    private readonly TextBox _searchBox = new();
    private readonly ModernComboBox _shellBox = new();
    private readonly ModernComboBox _statusBox = new();
    private readonly DataGridView _grid = new();
    private readonly RichTextBox _details = new();
    private readonly Label _countLabel = new();

    public ExecutionHistoryForm(List<ExecutedCommandItem> items)
    {
        _items = items;

        // BuildInterface must come first because it creates the combos and wires their change
        // handlers. LoadFilters then selects index 0 (all shells, all statuses) in both combos
        // before the final RefreshGrid, so the first listing is unfiltered.
        InitializeForm();
        BuildInterface();
        LoadFilters();
        RefreshGrid();
    }

    private void InitializeForm()
    {
        Text = L.T("Historial de comandos ejecutados · Modern Terminal AI", "Executed command history · Modern Terminal AI");
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1120, 700);
        MinimumSize = new Size(900, 560);
        BackColor = Background;
        ForeColor = TextPrimary;
        Font = new Font("Segoe UI", 9.5f);
        ShowInTaskbar = false;
        // KeyPreview lets the form see Ctrl+F before the focused grid or details box does.
        // SuppressKeyPress keeps the keystroke from reaching that control as well.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.F)
            {
                _searchBox.Focus();
                _searchBox.SelectAll();
                e.SuppressKeyPress = true;
            }
        };
    }

    private void BuildInterface()
    {
        // WinForms docks controls from the last added back to the first. The header, added last,
        // takes the top edge first and the filter bar docks beneath it. The footer takes the
        // bottom, and the body, added first, fills whatever space is left; reordering these calls
        // changes that stacking.
        Controls.Add(BuildBody());
        Controls.Add(BuildFooter());
        Controls.Add(BuildFilterBar());
        Controls.Add(BuildHeader());
    }

    private Control BuildHeader()
    {
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 82,
            BackColor = ThemeManager.Current.HeaderStart,
            Padding = new Padding(22, 10, 22, 8)
        };

        var title = new Label
        {
            Dock = DockStyle.Top,
            Height = 31,
            Text = L.T("Historial persistente de ejecuciones", "Persistent execution history"),
            Font = new Font("Segoe UI", 15f, FontStyle.Bold),
            ForeColor = TextPrimary
        };

        var subtitle = new Label
        {
            Dock = DockStyle.Fill,
            Text = L.T(
                "Fecha, motor, carpeta, duración, código de salida y estado. Se conserva después de cerrar la aplicación.",
                "Date, shell, folder, duration, exit code and status. It is preserved after the application closes."),
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleLeft
        };

        // The title is added last, so it docks to the top first, and the subtitle fills the rest
        // of the header below it.
        header.Controls.Add(subtitle);
        header.Controls.Add(title);
        return header;
    }

    private Control BuildFilterBar()
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 62,
            Padding = new Padding(18, 11, 18, 9),
            BackColor = Background,
            ColumnCount = 4,
            RowCount = 1
        };

        // The search column takes all the width left after the three fixed columns of 150, 160 and
        // 100 pixels.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));

        _searchBox.Dock = DockStyle.Fill;
        _searchBox.BackColor = InputSurface;
        _searchBox.ForeColor = TextPrimary;
        _searchBox.BorderStyle = BorderStyle.FixedSingle;
        _searchBox.PlaceholderText = L.T("Buscar comando, carpeta, pestaña o fecha…", "Search command, folder, tab or date…");
        // Every keystroke rebuilds the whole grid from _items.
        _searchBox.TextChanged += (_, _) => RefreshGrid();

        _shellBox.Dock = DockStyle.Fill;
        _shellBox.Margin = new Padding(10, 0, 0, 0);
        _shellBox.SelectedIndexChanged += (_, _) => RefreshGrid();

        _statusBox.Dock = DockStyle.Fill;
        _statusBox.Margin = new Padding(10, 0, 0, 0);
        _statusBox.SelectedIndexChanged += (_, _) => RefreshGrid();

        _countLabel.Dock = DockStyle.Fill;
        _countLabel.ForeColor = TextMuted;
        _countLabel.TextAlign = ContentAlignment.MiddleRight;

        table.Controls.Add(_searchBox, 0, 0);
        table.Controls.Add(_shellBox, 1, 0);
        table.Controls.Add(_statusBox, 2, 0);
        table.Controls.Add(_countLabel, 3, 0);

        return table;
    }

    private Control BuildBody()
    {
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            SplitterWidth = 7,
            BackColor = ThemeManager.Current.Border,
            Orientation = Orientation.Vertical
        };

        ConfigureGrid();
        split.Panel1.Padding = new Padding(14, 0, 8, 12);
        split.Panel1.Controls.Add(_grid);

        _details.Dock = DockStyle.Fill;
        _details.ReadOnly = true;
        _details.BorderStyle = BorderStyle.None;
        _details.BackColor = Surface;
        _details.ForeColor = TextPrimary;
        _details.Font = new Font("Cascadia Mono", 9.5f);
        split.Panel2.Padding = new Padding(8, 0, 14, 12);
        split.Panel2.Controls.Add(_details);

        // The splitter layout waits until the form is shown and is then posted with BeginInvoke.
        // By then the split container has a handle and its final client width, and the distances
        // are computed from that width.
        Shown += (_, _) => BeginInvoke(new Action(() => ConfigureHistorySplitter(split)));

        return split;
    }

    private static void ConfigureHistorySplitter(SplitContainer split)
    {
        if (split.IsDisposed || !split.IsHandleCreated)
        {
            return;
        }

        var available = split.ClientSize.Width - split.SplitterWidth;
        // With fewer than 260 usable pixels nothing is changed, and the split keeps whatever
        // distance and minimums it already has.
        if (available < 260)
        {
            return;
        }

        // Both minimums are reset before SplitterDistance is set. SplitContainer throws when
        // the distance breaks a current minimum, and the old minimums may not suit the new width.
        split.Panel1MinSize = 0;
        split.Panel2MinSize = 0;

        // Example with 1000 usable pixels: the table gets Clamp(420, 250, 520) = 420 and the
        // details Clamp(220, 180, 280) = 220. Their sum, 640, fits, so the distance becomes
        // Clamp(700, 420, 780) = 700.
        var preferredTable = Math.Clamp((int)(available * 0.42), 250, 520);
        var preferredDetails = Math.Clamp((int)(available * 0.22), 180, 280);

        // Example with 400 usable pixels: the first estimates are 250 and 180, which sum to 430
        // and do not fit. The table becomes Max(130, 266) = 266 and the details Max(100, 134) =
        // 134, so the distance ends up clamped to exactly 266.
        if (preferredTable + preferredDetails > available)
        {
            preferredTable = Math.Max(130, available * 2 / 3);
            preferredDetails = Math.Max(100, available - preferredTable);
        }

        // Math.Max keeps maximumDistance at or above preferredTable, so the Math.Clamp on the next
        // line never gets a minimum above its maximum, which would throw.
        var maximumDistance = Math.Max(preferredTable, available - preferredDetails);
        var desiredDistance = Math.Clamp((int)(available * 0.70), preferredTable, maximumDistance);
        split.SplitterDistance = desiredDistance;

        // The minimums are put back only after the distance is set, and each is capped by the size
        // its panel actually got. In the 1000-pixel example, Panel2MinSize = Min(220, 300) = 220.
        split.Panel1MinSize = Math.Min(preferredTable, split.SplitterDistance);
        split.Panel2MinSize = Math.Min(preferredDetails, available - split.SplitterDistance);
    }

    private void ConfigureGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.BackgroundColor = Surface;
        _grid.BorderStyle = BorderStyle.None;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = ThemeManager.Current.Panel;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = TextPrimary;
        _grid.DefaultCellStyle.BackColor = Surface;
        _grid.DefaultCellStyle.ForeColor = TextPrimary;
        _grid.DefaultCellStyle.SelectionBackColor = ThemeManager.Current.SelectedSurface;
        _grid.DefaultCellStyle.SelectionForeColor = TextPrimary;
        _grid.GridColor = ThemeManager.Current.Border;
        _grid.RowHeadersVisible = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // The columns are defined by hand, and RefreshGrid fills cells by position in this order.
        // Index 2 is the Status column that it colours.
        _grid.AutoGenerateColumns = false;
        _grid.ReadOnly = true;
        _grid.ColumnHeadersHeight = 34;
        _grid.RowTemplate.Height = 31;

        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("Fecha", "Date"), Width = 135 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("Motor", "Shell"), Width = 90 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("Estado", "Status"), Width = 100 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("Código", "Code"), Width = 65 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("Duración", "Duration"), Width = 80 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("Comando", "Command"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });

        // The details pane follows the selection. Because RefreshGrid selects the first row, the
        // details update after every filter change as well.
        _grid.SelectionChanged += (_, _) => ShowSelectedDetails();
        _grid.CellDoubleClick += (_, e) =>
        {
            // A RowIndex of -1 means the column header, so double-clicking a header does not
            // accept anything.
            if (e.RowIndex >= 0)
            {
                AcceptSelected(false);
            }
        };
    }

    private Control BuildFooter()
    {
        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 70,
            BackColor = ThemeManager.Current.Panel,
            Padding = new Padding(16, 15, 16, 15)
        };

        var left = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            Width = 560,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };

        var copy = CreateButton(L.T("Copiar", "Copy"), false);
        copy.Click += (_, _) => CopySelected();
        var export = CreateButton(L.T("Exportar CSV", "Export CSV"), false);
        export.Click += (_, _) => ExportCsv();
        var delete = CreateButton(L.T("Eliminar", "Delete"), false);
        delete.Click += (_, _) => DeleteSelected();
        var clear = CreateButton(L.T("Vaciar historial", "Clear history"), false);
        clear.Click += (_, _) => ClearAll();

        left.Controls.Add(copy);
        left.Controls.Add(export);
        left.Controls.Add(delete);
        left.Controls.Add(clear);

        var useCommand = CreateButton(L.T("Usar comando", "Use command"), true);
        useCommand.Dock = DockStyle.Right;
        useCommand.Width = 130;
        useCommand.Click += (_, _) => AcceptSelected(false);

        var newTab = CreateButton(L.T("Nueva pestaña", "New tab"), false);
        newTab.Dock = DockStyle.Right;
        newTab.Width = 125;
        newTab.Click += (_, _) => AcceptSelected(true);

        var close = CreateButton(L.T("Cerrar", "Close"), false);
        close.Dock = DockStyle.Right;
        close.Width = 92;
        // A button with a DialogResult closes the dialog without needing a Click handler. As the
        // CancelButton, it also responds to Esc.
        close.DialogResult = DialogResult.Cancel;

        // Right-docked buttons stack from the edge inward in reverse order of adding. Use command
        // ends up rightmost, then New tab, then Close.
        footer.Controls.Add(close);
        footer.Controls.Add(newTab);
        footer.Controls.Add(useCommand);
        footer.Controls.Add(left);
        // Pressing Enter runs Use command, which accepts the selected entry into the current tab
        // rather than a new one.
        AcceptButton = useCommand;
        CancelButton = close;

        return footer;
    }

    private void LoadFilters()
    {
        // RefreshGrid depends on this index order: 1 means CMD and 2 means PowerShell.
        _shellBox.Items.AddRange(new object[] { L.T("Todos los motores", "All shells"), "CMD", "PowerShell" });
        _shellBox.SelectedIndex = 0;

        // Indices 1 to 4 here match the cases of the status switch in RefreshGrid, so the two
        // lists must stay in the same order.
        _statusBox.Items.AddRange(new object[]
        {
            L.T("Todos los estados", "All statuses"),
            L.T("Correctos", "Successful"),
            L.T("Con error", "Failed"),
            L.T("Detenidos", "Stopped"),
            L.T("Interrumpidos", "Interrupted")
        });
        _statusBox.SelectedIndex = 0;
    }

    private void RefreshGrid()
    {
        var filter = _searchBox.Text.Trim();
        // The query sorts newest first. Each filter below is chained lazily, and nothing is
        // evaluated until ToList.
        IEnumerable<ExecutedCommandItem> query = _items.OrderByDescending(item => item.StartedAt);

        if (_shellBox.SelectedIndex == 1)
        {
            query = query.Where(item => item.ShellType == ShellKind.Cmd);
        }
        else if (_shellBox.SelectedIndex == 2)
        {
            query = query.Where(item => item.ShellType == ShellKind.PowerShell);
        }

        // Case 2 also matches completed entries whose ExitCode is null, because null != 0 is true
        // for a nullable int. Entries with any other status, which show as Running, appear only
        // under "all statuses".
        query = _statusBox.SelectedIndex switch
        {
            1 => query.Where(item => item.Status == "completed" && item.ExitCode == 0),
            2 => query.Where(item => item.Status == "completed" && item.ExitCode != 0),
            3 => query.Where(item => item.Status == "stopped"),
            4 => query.Where(item => item.Status == "interrupted"),
            _ => query
        };

        if (!string.IsNullOrWhiteSpace(filter))
        {
            // This is a culture-aware substring match without case on SearchText. For example, the
            // filter "ps1" matches any entry whose command, folder or tab name contains those
            // characters.
            query = query.Where(item => SearchText(item).Contains(filter, StringComparison.CurrentCultureIgnoreCase));
        }

        var results = query.ToList();

        // Layout is suspended so that clearing and re-adding every row does not re-layout the grid
        // once per row.
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var item in results)
        {
            // Cell values follow the column order. A null exit code shows an em dash, and a
            // duration of 1.234 shows as "1.23 s", while 0 or less shows a dash even though the
            // details pane prints "0.00 s".
            var rowIndex = _grid.Rows.Add(item.StartedAt.ToString("g"), item.ShellType == ShellKind.PowerShell ? "PowerShell" : "CMD", StatusText(item), item.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "—", item.DurationSeconds > 0 ? $"{item.DurationSeconds:0.00} s" : "—", item.Command);
            var row = _grid.Rows[rowIndex];
            // The item kept in Tag is what SelectedItem reads back, so the link between row and
            // item survives sorting and filtering.
            row.Tag = item;

            // Only the status cell is coloured. Completed with exit 0 gets Success, completed with
            // any other or null exit gets Error, and stopped, interrupted or any unknown status
            // gets Warning.
            if (item.Status == "completed" && item.ExitCode == 0)
            {
                row.Cells[2].Style.ForeColor = Success;
            }
            else if (item.Status == "completed")
            {
                row.Cells[2].Style.ForeColor = Error;
            }
            else
            {
                row.Cells[2].Style.ForeColor = Warning;
            }
        }
        _grid.ResumeLayout();

        // The label counts only the rows that passed the filters, not everything in _items.
        _countLabel.Text = results.Count.ToString(CultureInfo.InvariantCulture);
        // The newest matching row becomes both selected and current. With no rows the details box
        // is cleared directly rather than through a selection event.
        if (_grid.Rows.Count > 0)
        {
            _grid.Rows[0].Selected = true;
            _grid.CurrentCell = _grid.Rows[0].Cells[0];
        }
        else
        {
            _details.Clear();
        }
    }

    private void ShowSelectedDetails()
    {
        var item = SelectedItem();
        if (item is null)
        {
            _details.Clear();
            return;
        }

        // The pane shows the full date format, always shows the duration, adds tab and folder, and
        // puts the whole command after a blank line so long commands are easy to read.
        _details.Text =
            $"{L.T("Fecha", "Date")}: {item.StartedAt:F}\r\n" +
            $"{L.T("Motor", "Shell")}: {(item.ShellType == ShellKind.PowerShell ? "PowerShell" : "CMD")}\r\n" +
            $"{L.T("Estado", "Status")}: {StatusText(item)}\r\n" +
            $"{L.T("Código de salida", "Exit code")}: {item.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "—"}\r\n" +
            $"{L.T("Duración", "Duration")}: {item.DurationSeconds:0.00} s\r\n" +
            $"{L.T("Pestaña", "Tab")}: {item.TabName}\r\n" +
            $"{L.T("Carpeta", "Folder")}: {item.Directory}\r\n\r\n" +
            item.Command;
    }

    private ExecutedCommandItem? SelectedItem()
    {
        // With MultiSelect off and full-row selection there is at most one selected row. The as
        // cast returns null if a row's Tag is not an ExecutedCommandItem.
        return _grid.SelectedRows.Count > 0
            ? _grid.SelectedRows[0].Tag as ExecutedCommandItem
            : null;
    }

    private void AcceptSelected(bool openInNewTab)
    {
        var item = SelectedItem();
        if (item is null)
        {
            return;
        }

        // The caller reads these three properties after the dialog returns OK, and Close then ends
        // the dialog.
        SelectedCommand = item.Command;
        SelectedShell = item.ShellType;
        OpenInNewTab = openInNewTab;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void CopySelected()
    {
        var item = SelectedItem();
        if (item is not null)
        {
            Clipboard.SetText(item.Command);
        }
    }

    private void DeleteSelected()
    {
        var item = SelectedItem();
        if (item is null)
        {
            return;
        }

        // Button2 (No) is the default, so pressing Enter at the prompt keeps the entry.
        var answer = MessageBox.Show(
            this,
            L.T("¿Eliminar esta entrada del historial?", "Delete this history entry?"),
            L.T("Eliminar entrada", "Delete entry"),
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (answer != DialogResult.Yes)
        {
            return;
        }

        // The entry is removed from the caller's list immediately and the grid is rebuilt, which
        // selects the new top row.
        _items.Remove(item);
        HistoryChanged = true;
        RefreshGrid();
    }

    private void ClearAll()
    {
        // An empty history returns at once without asking anything.
        if (_items.Count == 0)
        {
            return;
        }

        var answer = MessageBox.Show(
            this,
            L.T("Se eliminará todo el historial detallado de comandos.\r\n\r\n¿Continuar?", "The complete detailed command history will be deleted.\r\n\r\nContinue?"),
            L.T("Vaciar historial", "Clear history"),
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (answer != DialogResult.Yes)
        {
            return;
        }

        _items.Clear();
        HistoryChanged = true;
        RefreshGrid();
    }

    private void ExportCsv()
    {
        using var dialog = new SaveFileDialog
        {
            Title = L.T("Exportar historial de comandos", "Export command history"),
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"modern_terminal_history_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var csv = new StringBuilder();
        csv.AppendLine("StartedAt,CompletedAt,Shell,Status,ExitCode,DurationSeconds,Tab,Directory,Command");
        // The export covers all entries in _items, newest first, whatever the grid is currently
        // filtering.
        foreach (var item in _items.OrderByDescending(item => item.StartedAt))
        {
            // Timestamps use "O", the round-trip ISO 8601 format. Numbers use the invariant
            // culture, so the decimal separator is always a dot and never a comma that could be
            // mistaken for a column break.
            csv.AppendLine(string.Join(",",
                Csv(item.StartedAt.ToString("O")),
                Csv(item.CompletedAt?.ToString("O") ?? string.Empty),
                Csv(item.Shell),
                Csv(item.Status),
                Csv(item.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? string.Empty),
                Csv(item.DurationSeconds.ToString("0.00", CultureInfo.InvariantCulture)),
                Csv(item.TabName),
                Csv(item.Directory),
                Csv(item.Command)));
        }

        // UTF8Encoding(true) writes a byte-order mark at the start of the file, and
        // File.WriteAllText replaces any file already at that path.
        File.WriteAllText(dialog.FileName, csv.ToString(), new UTF8Encoding(true));
    }

    private static string SearchText(ExecutedCommandItem item)
    {
        // This is the text the search box is matched against. A null ExitCode adds nothing, and
        // Status is the raw stored value such as "completed", not the translated label shown in
        // the grid.
        return $"{item.StartedAt:g} {item.Command} {item.Shell} {item.Status} {item.Directory} {item.TabName} {item.ExitCode}";
    }

    private static string StatusText(ExecutedCommandItem item)
    {
        // The guarded "completed" case must come before the plain one; anything unrecognised is
        // reported as Running.
        return item.Status switch
        {
            "completed" when item.ExitCode == 0 => L.T("Correcto", "Successful"),
            "completed" => L.T("Error", "Failed"),
            "stopped" => L.T("Detenido", "Stopped"),
            "interrupted" => L.T("Interrumpido", "Interrupted"),
            _ => L.T("En ejecución", "Running")
        };
    }

    private static string Csv(string value)
    {
        // Every field is quoted and inner quotes are doubled, so commas and line breaks stay
        // inside the field. For example, echo "a,b" becomes "echo ""a,b""".
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    private static Button CreateButton(string text, bool primary)
    {
        // TabStop is off, so the keyboard reaches these buttons only through AcceptButton (Enter)
        // and CancelButton (Esc).
        var button = new Button
        {
            Text = text,
            Height = 36,
            AutoSize = true,
            MinimumSize = new Size(90, 36),
            Padding = new Padding(12, 0, 12, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : ThemeManager.Current.Panel,
            ForeColor = TextPrimary,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 9f, primary ? FontStyle.Bold : FontStyle.Regular),
            Margin = new Padding(0, 0, 8, 0),
            TabStop = false
        };

        button.FlatAppearance.BorderColor = ThemeManager.Current.Border;
        // A primary button is drawn without a border and relies on its accent fill; other buttons
        // get a one-pixel border.
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.MouseOverBackColor = primary ? ThemeManager.Current.SelectedSurface : ThemeManager.Current.Hover;

        return button;
    }
}
