/*
 * Fills in parameterized command templates through a modal dialog, and keeps a history of executed
 * commands on disk. Templates hold tokens such as {{HOST}} or {{HOST|localhost}}. The resolver
 * finds these tokens and builds a dialog with one text box per distinct token and a live preview,
 * and it returns the filled-in text only when the user accepts with every field filled. History
 * items are serialized to indented JSON, passed through WindowsDataProtector and written via a
 * temporary file. Loading accepts plain JSON arrays as well as protected text, marks unfinished
 * runs as interrupted, and swallows storage errors.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Reflection;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace ModernCmd;

internal static partial class CommandTemplateResolver
{
    /// <summary>
    /// Token names may contain only uppercase letters, digits and underscores, and a default runs
    /// from the pipe to the first closing brace. For example, "ping {{HOST|localhost}}" yields
    /// token HOST with default "localhost". A lowercase "{{host}}" does not match and stays literal
    /// text.
    /// </summary>
    private static readonly Regex ParameterPattern = new(@"\{\{(?<token>[A-Z0-9_]+)(?:\|(?<default>[^}]*))?\}\}", RegexOptions.Compiled);
    private static Regex ParameterRegex() => ParameterPattern;

    public static bool HasParameters(string command)
    {
        return !string.IsNullOrWhiteSpace(command) && ParameterRegex().IsMatch(command);
    }

    public static IReadOnlyList<CommandParameter> GetParameters(string command)
    {
        // Repeated tokens collapse to their first occurrence, and rows keep first-appearance
        // order. For "{{X|1}} {{X|2}}" this gives one X with default "1", and the second default
        // is never shown.
        return ParameterRegex().Matches(command).Cast<Match>()
            .Select(match => new CommandParameter(
                match.Groups["token"].Value,
                match.Groups["default"].Success ? match.Groups["default"].Value : string.Empty))
            .GroupBy(item => item.Token, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    public static string? Resolve(IWin32Window owner, AdminCommand command)
    {
        // A command with no tokens skips the dialog and comes back unchanged. A null result means
        // the user cancelled.
        if (!HasParameters(command.Command))
        {
            return command.Command;
        }

        using CommandTemplateDialog dialog = new(command);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.ResolvedCommand : null;
    }

    public static string Replace(string command, IReadOnlyDictionary<string, string> values)
    {
        return ParameterRegex().Replace(command, match =>
        {
            string token = match.Groups["token"].Value;
            // Every occurrence of a token gets the same typed value, and template defaults are not
            // applied here. A token missing from the dictionary keeps its original {{...}} text.
            return values.TryGetValue(token, out string? value) ? value : match.Value;
        });
    }
}

internal sealed class CommandTemplateDialog : Form
{
    private readonly AdminCommand _command;
    private static Color Background => ThemeManager.Current.DialogBackground;
    private static Color Surface => ThemeManager.Current.Surface;
    private static Color InputSurface => ThemeManager.Current.Input;
    private static Color Accent => ThemeManager.Current.Accent;
    private static Color TextPrimary => ThemeManager.Current.TextPrimary;
    private static Color TextMuted => ThemeManager.Current.TextMuted;
    /// <summary>
    /// Holds one input per distinct token, keyed by token name, and feeds both the preview and the
    /// empty-field check.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = new(StringComparer.OrdinalIgnoreCase);
    private readonly TextBox _preview = new();

    public string ResolvedCommand { get; private set; } = string.Empty;

    public CommandTemplateDialog(AdminCommand command)
    {
        _command = command;
        InitializeForm();
        BuildInterface();
        // Runs after BuildInterface so the preview already shows the defaults when the dialog
        // opens.
        UpdatePreview();
    }

    private void InitializeForm()
    {
        Text = L.T("Completar parámetros del comando", "Complete command parameters");
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 560);
        MinimumSize = new Size(650, 480);
        BackColor = Background;
        ForeColor = TextPrimary;
        Font = new Font("Segoe UI", 9.5F);
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
    }

    private void BuildInterface()
    {
        Panel header = new()
        {
            Dock = DockStyle.Top,
            Height = 78,
            BackColor = ThemeManager.Current.HeaderStart,
            Padding = new Padding(22, 11, 22, 8)
        };
        // The Fill description is added before the Top name label so that the name takes the top
        // strip and the description fills the rest.
        header.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = _command.Description,
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleLeft
        });
        header.Controls.Add(new Label
        {
            Dock = DockStyle.Top,
            Height = 31,
            Text = _command.Name,
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            ForeColor = TextPrimary
        });

        TableLayoutPanel form = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(22, 16, 22, 16),
            BackColor = Background,
            ColumnCount = 2,
            RowCount = 0
        };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        int row = 0;
        // Adds one fixed 52-pixel row per distinct parameter, with the label in column 0 and the
        // input in column 1.
        foreach (CommandParameter parameter in CommandTemplateResolver.GetParameters(_command.Command))
        {
            form.RowCount++;
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));

            Label label = new()
            {
                Dock = DockStyle.Fill,
                Text = parameter.Label,
                ForeColor = TextPrimary,
                Font = new Font("Segoe UI", 9.25F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 0, 12, 0)
            };
            TextBox input = new()
            {
                Dock = DockStyle.Fill,
                Text = parameter.DefaultValue,
                BackColor = InputSurface,
                ForeColor = TextPrimary,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Cascadia Mono", 10F),
                Margin = new Padding(0, 9, 0, 9)
            };
            // Rebuilds the whole preview on every keystroke in any field.
            input.TextChanged += (_, _) => UpdatePreview();
            _fields[parameter.Token] = input;

            form.Controls.Add(label, 0, row);
            form.Controls.Add(input, 1, row);
            row++;
        }

        // The preview caption and the preview box span both columns. The box's percent row takes
        // whatever height the parameter rows leave.
        form.RowCount++;
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        Label previewLabel = new()
        {
            Dock = DockStyle.Fill,
            Text = L.T("Vista previa", "Preview"),
            ForeColor = Accent,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            TextAlign = ContentAlignment.BottomLeft
        };
        form.Controls.Add(previewLabel, 0, row);
        form.SetColumnSpan(previewLabel, 2);
        row++;

        form.RowCount++;
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _preview.Dock = DockStyle.Fill;
        _preview.Multiline = true;
        _preview.ReadOnly = true;
        _preview.ScrollBars = ScrollBars.Vertical;
        _preview.BackColor = Surface;
        _preview.ForeColor = TextPrimary;
        _preview.Font = new Font("Cascadia Mono", 10F);
        _preview.BorderStyle = BorderStyle.FixedSingle;
        form.Controls.Add(_preview, 0, row);
        form.SetColumnSpan(_preview, 2);

        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(18, 13, 18, 12),
            BackColor = ThemeManager.Current.Panel
        };
        Button acceptButton = CreateButton(L.T("Insertar comando", "Insert command"), true);
        // The accept button has no DialogResult of its own, so Accept can keep the dialog open
        // when a field is empty.
        acceptButton.Click += (_, _) => Accept();
        Button cancelButton = CreateButton(L.T("Cancelar", "Cancel"), false);
        // Setting DialogResult closes the modal dialog with Cancel without running any code.
        cancelButton.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(acceptButton);
        buttons.Controls.Add(cancelButton);

        // The Fill layout is added first so that the buttons and header claim their edges and the
        // form fills the remaining space.
        Controls.Add(form);
        Controls.Add(buttons);
        Controls.Add(header);
        // Enter runs Accept and Escape cancels.
        AcceptButton = acceptButton;
        CancelButton = cancelButton;
    }

    private void UpdatePreview()
    {
        // Copies the current text of every field into a case-insensitive map for Replace.
        Dictionary<string, string> values = _fields.ToDictionary(pair => pair.Key, pair => pair.Value.Text, StringComparer.OrdinalIgnoreCase);
        _preview.Text = CommandTemplateResolver.Replace(_command.Command, values);
    }

    private void Accept()
    {
        // Whitespace-only text counts as empty. The first empty field found gets focus and the
        // dialog stays open.
        TextBox? empty = _fields.Values.FirstOrDefault(field => string.IsNullOrWhiteSpace(field.Text));
        if (empty is not null)
        {
            MessageBox.Show(this, L.T("Completa todos los campos antes de continuar.", "Complete all fields before continuing."), L.T("Parámetro pendiente", "Missing parameter"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            empty.Focus();
            return;
        }

        // Refreshes the preview before reading it so that ResolvedCommand matches the fields
        // exactly.
        UpdatePreview();
        ResolvedCommand = _preview.Text;
        DialogResult = DialogResult.OK;
        Close();
    }

    private static Button CreateButton(string text, bool primary)
    {
        Button button = new()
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

/// <summary>
/// Each new item gets a fresh Id and StartedAt and starts in "running" status until it is
/// completed.
/// </summary>
internal sealed class ExecutedCommandItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime StartedAt { get; set; } = DateTime.Now;
    public DateTime? CompletedAt { get; set; }
    public string Command { get; set; } = string.Empty;
    public string Shell { get; set; } = "cmd";
    public string Directory { get; set; } = string.Empty;
    public string TabName { get; set; } = string.Empty;
    public string Status { get; set; } = "running";
    public int? ExitCode { get; set; }
    public double DurationSeconds { get; set; }

    /// <summary>
    /// Any Shell value other than "powershell" (case-insensitive) maps to Cmd.
    /// </summary>
    public ShellKind ShellType => Shell.Equals("powershell", StringComparison.OrdinalIgnoreCase) ? ShellKind.PowerShell : ShellKind.Cmd;
}

internal static class ExecutionHistoryStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static List<ExecutedCommandItem> Load()
    {
        try
        {
            if (!File.Exists(StoragePaths.ExecutionHistoryFile))
            {
                return [];
            }

            string raw = File.ReadAllText(StoragePaths.ExecutionHistoryFile, Encoding.UTF8);
            // Text whose first non-blank character is '[' is parsed as plain JSON, and anything
            // else is unprotected first. A null deserialization result becomes an empty list.
            List<ExecutedCommandItem> items = JsonSerializer.Deserialize<List<ExecutedCommandItem>>(raw.TrimStart().StartsWith("[", StringComparison.Ordinal) ? raw : WindowsDataProtector.Unprotect(raw), Options) ?? [];
            bool recoveredInterruptedRuns = false;
            // A run still marked running at load time did not finish in a previous session. It
            // becomes "interrupted", with CompletedAt falling back to StartedAt, while
            // DurationSeconds is left as stored.
            foreach (ExecutedCommandItem interrupted in items.Where(item => item.Status.Equals("running", StringComparison.OrdinalIgnoreCase)))
            {
                interrupted.Status = "interrupted";
                interrupted.CompletedAt ??= interrupted.StartedAt;
                recoveredInterruptedRuns = true;
            }
            if (recoveredInterruptedRuns)
            {
                // Writes the recovered statuses back, asking for at least 1000 items. Save still
                // caps the file at 10000, so with 12000 items the file keeps the newest 10000
                // while the returned list keeps all 12000.
                Save(items, Math.Max(1000, items.Count));
            }
            return items;
        }
        catch
        {
            // Any read, unprotect or parse failure makes the history look empty rather than
            // raising an error.
            return [];
        }
    }

    public static void Save(IEnumerable<ExecutedCommandItem> items, int maxItems)
    {
        try
        {
            // Keeps the cap between 50 and 10000, so 20 becomes 50 and 20000 becomes 10000.
            int limit = Math.Clamp(maxItems, 50, 10000);
            // Sorts oldest first and keeps the last limit entries, so the most recent runs survive
            // trimming.
            List<ExecutedCommandItem> ordered = items.OrderBy(item => item.StartedAt).TakeLast(limit).ToList();
            StoragePaths.EnsureDirectory();
            string temporaryFile = StoragePaths.ExecutionHistoryFile + ".tmp";
            string raw = WindowsDataProtector.Protect(JsonSerializer.Serialize(ordered, Options));
            // Writes UTF-8 without a BOM to the temporary file first. The history file is replaced
            // only after the full content has been written.
            File.WriteAllText(temporaryFile, raw, new UTF8Encoding(false));
            File.Move(temporaryFile, StoragePaths.ExecutionHistoryFile, true);
        }
        catch
        {
        }
    }

    public static void Clear()
    {
        try
        {
            // Deletes the history file if it exists. A missing file is a no-op, and delete errors
            // are ignored.
            if (File.Exists(StoragePaths.ExecutionHistoryFile))
            {
                File.Delete(StoragePaths.ExecutionHistoryFile);
            }
        }
        catch
        {
        }
    }
}
