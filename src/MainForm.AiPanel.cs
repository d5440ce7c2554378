using System.Drawing;

namespace ModernCmd;

/// <summary>
/// The AI assistant panel on the right of the main window: a request gives one proposed command,
/// which goes to a tab through the window's insert path, never run.
/// </summary>
internal sealed partial class MainForm
{
    private readonly Panel _aiPanel;
    private readonly TextBox _aiRequest = new();
    private readonly Button _aiGenerate = new();
    private readonly Label _aiProvider = new();
    private readonly Label _aiStatus = new();
    private readonly TextBox _aiCommand = new();
    private readonly Label _aiRisk = new();
    private readonly RichTextBox _aiDetails = new();
    private readonly Button _aiUse = new();
    private readonly Button _aiUseInNewTab = new();
    private CancellationTokenSource? _aiCancellation;
    private CommandProposal? _proposal;

    internal CommandProposal? Proposal => _proposal;
    internal TextBox AiRequest => _aiRequest;
    internal Label AiStatus => _aiStatus;

    private Panel BuildAiPanel()
    {
        Panel panel = new()
        {
            Dock = DockStyle.Right,
            Width = 380,
            Padding = new Padding(14, 12, 14, 12),
            BackColor = ThemeManager.Current.Panel,
            Visible = _settings.AiPanelVisible
        };

        Label title = new()
        {
            Dock = DockStyle.Top,
            Height = 30,
            Text = L.T("Asistente IA", "AI assistant"),
            Font = new Font("Segoe UI", 12.5F, FontStyle.Bold),
            ForeColor = ThemeManager.Current.TextPrimary
        };
        _aiProvider.Dock = DockStyle.Top;
        _aiProvider.Height = 24;
        _aiProvider.ForeColor = ThemeManager.Current.TextMuted;

        _aiRequest.Dock = DockStyle.Top;
        _aiRequest.Height = 92;
        _aiRequest.Multiline = true;
        _aiRequest.ScrollBars = ScrollBars.Vertical;
        _aiRequest.BorderStyle = BorderStyle.FixedSingle;
        _aiRequest.BackColor = ThemeManager.Current.Input;
        _aiRequest.ForeColor = ThemeManager.Current.TextPrimary;
        _aiRequest.PlaceholderText = L.T("Describe lo que quieres hacer (Ctrl+Intro genera)", "Describe what you want to do (Ctrl+Enter generates)");
        _aiRequest.KeyDown += async (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await GenerateProposalAsync();
            }
        };

        StyleAiButton(_aiGenerate, L.T("Generar propuesta", "Generate proposal"), true);
        _aiGenerate.Dock = DockStyle.Top;
        _aiGenerate.Click += async (_, _) => await GenerateProposalAsync();

        _aiStatus.Dock = DockStyle.Top;
        _aiStatus.Height = 52;
        _aiStatus.Padding = new Padding(0, 6, 0, 0);
        _aiStatus.ForeColor = ThemeManager.Current.TextMuted;

        _aiCommand.Dock = DockStyle.Top;
        _aiCommand.Height = 78;
        _aiCommand.Multiline = true;
        _aiCommand.ReadOnly = true;
        _aiCommand.ScrollBars = ScrollBars.Vertical;
        _aiCommand.BorderStyle = BorderStyle.FixedSingle;
        _aiCommand.BackColor = ThemeManager.Current.Surface;
        _aiCommand.ForeColor = ThemeManager.Current.TextPrimary;
        _aiCommand.Font = new Font("Cascadia Mono", 10F);

        _aiRisk.Dock = DockStyle.Top;
        _aiRisk.Height = 28;
        _aiRisk.TextAlign = ContentAlignment.MiddleLeft;
        _aiRisk.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

        _aiDetails.Dock = DockStyle.Fill;
        _aiDetails.ReadOnly = true;
        _aiDetails.BorderStyle = BorderStyle.None;
        _aiDetails.BackColor = ThemeManager.Current.Panel;
        _aiDetails.ForeColor = ThemeManager.Current.TextMuted;

        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 6, 0, 0)
        };
        StyleAiButton(_aiUse, L.T("Usar comando", "Use command"), true);
        _aiUse.Click += (_, _) => UseProposal(false);
        StyleAiButton(_aiUseInNewTab, L.T("Usar en nueva pestaña", "Use in new tab"), false);
        _aiUseInNewTab.Click += (_, _) => UseProposal(true);
        actions.Controls.Add(_aiUse);
        actions.Controls.Add(_aiUseInNewTab);

        // Docked controls are laid out in reverse order of adding: the top-docked parts stack from
        // the title down, the actions take the bottom, and the details fill what is left.
        panel.Controls.Add(_aiDetails);
        panel.Controls.Add(actions);
        panel.Controls.Add(_aiRisk);
        panel.Controls.Add(_aiCommand);
        panel.Controls.Add(_aiStatus);
        panel.Controls.Add(_aiGenerate);
        panel.Controls.Add(_aiRequest);
        panel.Controls.Add(_aiProvider);
        panel.Controls.Add(title);

        UpdateAiProvider();
        ShowProposal(null);
        return panel;
    }

    private static void StyleAiButton(Button button, string text, bool primary)
    {
        button.Text = text;
        button.AutoSize = true;
        button.Height = 34;
        button.Padding = new Padding(10, 0, 10, 0);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = primary ? ThemeManager.Current.Accent : ThemeManager.Current.Surface;
        button.ForeColor = Color.White;
        button.Cursor = Cursors.Hand;
    }

    /// <summary>Names the provider and model that a request goes to, as AiCommandService picks them.</summary>
    private void UpdateAiProvider()
    {
        string provider = _settings.AiProvider ?? string.Empty;
        _aiProvider.Text = provider.Equals("OpenAI", StringComparison.OrdinalIgnoreCase) ? "OpenAI · " + _settings.OpenAiModel
            : provider.Equals("OpenRouter", StringComparison.OrdinalIgnoreCase) ? "OpenRouter · " + _settings.OpenRouterModel
            : "Ollama · " + _settings.OllamaModel;
    }

    /// <summary>
    /// Asks the AI service for one proposal for the current tab's shell and folder. While a request
    /// is waiting, the same button cancels it; every failure is shown in the panel.
    /// </summary>
    internal async Task GenerateProposalAsync()
    {
        if (_aiCancellation is not null)
        {
            _aiCancellation.Cancel();
            return;
        }

        TerminalTabContext? context = CurrentContext;
        string shell = context?.PreferredShell == ShellKind.PowerShell ? "powershell" : "cmd";
        string request = _aiRequest.Text.Trim();
        using CancellationTokenSource cancellation = new();
        _aiCancellation = cancellation;
        _aiGenerate.Text = L.T("Cancelar", "Cancel");
        ShowAiStatus(L.T("Generando propuesta…", "Generating proposal…"), ThemeManager.Current.TextMuted);
        try
        {
            CommandProposal proposal = await new AiCommandService(_settings).GenerateProposalAsync(request, context?.CurrentDirectory ?? string.Empty, shell, cancellation.Token);
            ShowProposal(proposal);
            ShowAiStatus(L.T("Propuesta de ", "Proposal from ") + proposal.Provider + L.T(". Revísala antes de ejecutarla.", ". Review it before running it."), ThemeManager.Current.TextMuted);
            if (_settings.AiHistoryEnabled)
            {
                _aiHistory.Add(new AiHistoryItem
                {
                    Request = request,
                    Command = proposal.Command,
                    Explanation = proposal.Explanation,
                    Risk = proposal.Risk,
                    Shell = proposal.Shell,
                    RequiresAdmin = proposal.RequiresAdmin,
                    Warnings = proposal.Warnings.ToList()
                });
                HistoryStore.SaveAiHistory(_aiHistory, _settings.MaxAiHistory);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            ShowAiStatus(L.T("Petición cancelada.", "Request cancelled."), ThemeManager.Current.Warning);
        }
        catch (Exception ex)
        {
            ShowAiStatus(ex.Message, ThemeManager.Current.Error);
        }
        finally
        {
            _aiCancellation = null;
            _aiGenerate.Text = L.T("Generar propuesta", "Generate proposal");
        }
    }

    private void ShowAiStatus(string text, Color color)
    {
        _aiStatus.Text = text;
        _aiStatus.ForeColor = color;
    }

    private void ShowProposal(CommandProposal? proposal)
    {
        _proposal = proposal;
        _aiUse.Enabled = _aiUseInNewTab.Enabled = proposal is not null;
        if (proposal is null)
        {
            _aiCommand.Clear();
            _aiRisk.Text = string.Empty;
            _aiDetails.Clear();
            return;
        }

        _aiCommand.Text = proposal.Command;
        _aiRisk.Text = L.T("RIESGO ", "RISK ") + L.Risk(proposal.Risk) + "  ·  " + (proposal.Shell == "powershell" ? "PowerShell" : "CMD")
            + "  ·  " + L.T("Administrador: ", "Administrator: ") + L.YesNo(proposal.RequiresAdmin);
        _aiRisk.ForeColor = proposal.Risk switch
        {
            "high" => ThemeManager.Current.Error,
            "medium" => ThemeManager.Current.Warning,
            _ => ThemeManager.Current.Success
        };
        string warnings = proposal.Warnings.Count == 0
            ? string.Empty
            : Environment.NewLine + Environment.NewLine + L.T("Advertencias:", "Warnings:") + Environment.NewLine + "- " + string.Join(Environment.NewLine + "- ", proposal.Warnings);
        _aiDetails.Text = proposal.Explanation + warnings;
    }

    private void UseProposal(bool openInNewTab)
    {
        if (_proposal is not null)
        {
            InsertCommand(_proposal.Command, _proposal.Shell == "powershell" ? ShellKind.PowerShell : ShellKind.Cmd, _proposal.Risk, openInNewTab);
        }
    }
}
