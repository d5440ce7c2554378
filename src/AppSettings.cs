/*
 * Holds each user setting with its default value, plus helpers that keep API keys only in
 * protected form. Properties missing from the settings JSON keep these initializer values, and
 * Copy gives an independent duplicate because every property is a string or value type.
 */
namespace ModernCmd;

internal sealed class AppSettings {
    public string Language { get; set; } = "es";
    public string ThemeName { get; set; } = "palentino";
    public string AiProvider { get; set; } = "Ollama";
    public string OllamaEndpoint { get; set; } = "http://localhost:11434";
    public string OllamaModel { get; set; } = "qwen3:4b";
    public string OpenAiModel { get; set; } = "gpt-4.1-mini";
    /// <summary>
    /// SetOpenAiApiKey stores the base64 text from WindowsDataProtector here rather than the plain
    /// key; empty means no key is set.
    /// </summary>
    public string ProtectedOpenAiApiKey { get; set; } = string.Empty;
    public string OpenRouterEndpoint { get; set; } = "https://openrouter.ai/api/v1";
    public string OpenRouterModel { get; set; } = "openrouter/auto";
    public string ProtectedOpenRouterApiKey { get; set; } = string.Empty;
    public string OpenRouterAppUrl { get; set; } = "https://terminal-site.example";
    public string OpenRouterAppTitle { get; set; } = "Modern Terminal AI";
    public double WindowOpacity { get; set; } = 0.94;
    public bool AiPanelVisible { get; set; } = true;
    public string DefaultShell { get; set; } = "CMD";
    public float TerminalFontSize { get; set; } = 11f;
    public bool ShowWelcomeBanner { get; set; } = true;
    public bool CommandHistoryEnabled { get; set; } = true;
    public bool ExecutionHistoryEnabled { get; set; } = true;
    public bool AiHistoryEnabled { get; set; } = true;
    /// <summary>
    /// HistoryStore clamps the limits it is handed, to 10..2000 for commands and 10..1000 for AI
    /// entries, so values outside those ranges are not used as written.
    /// </summary>
    public int MaxCommandHistory { get; set; } = 300;
    public int MaxExecutionHistory { get; set; } = 1500;
    public int MaxAiHistory { get; set; } = 100;
    public bool ConfirmHighRiskCommands { get; set; } = true;

    /// <summary>
    /// Copies property by property, so a new setting must also be added here or it resets to its
    /// default in copies.
    /// </summary>
    public AppSettings Copy() => new() {
        Language = Language,
        ThemeName = ThemeName,
        AiProvider = AiProvider,
        OllamaEndpoint = OllamaEndpoint,
        OllamaModel = OllamaModel,
        OpenAiModel = OpenAiModel,
        ProtectedOpenAiApiKey = ProtectedOpenAiApiKey,
        OpenRouterEndpoint = OpenRouterEndpoint,
        OpenRouterModel = OpenRouterModel,
        ProtectedOpenRouterApiKey = ProtectedOpenRouterApiKey,
        OpenRouterAppUrl = OpenRouterAppUrl,
        OpenRouterAppTitle = OpenRouterAppTitle,
        WindowOpacity = WindowOpacity,
        AiPanelVisible = AiPanelVisible,
        DefaultShell = DefaultShell,
        TerminalFontSize = TerminalFontSize,
        ShowWelcomeBanner = ShowWelcomeBanner,
        CommandHistoryEnabled = CommandHistoryEnabled,
        ExecutionHistoryEnabled = ExecutionHistoryEnabled,
        AiHistoryEnabled = AiHistoryEnabled,
        MaxCommandHistory = MaxCommandHistory,
        MaxExecutionHistory = MaxExecutionHistory,
        MaxAiHistory = MaxAiHistory,
        ConfirmHighRiskCommands = ConfirmHighRiskCommands
    };

    /// <summary>
    /// Returns empty both when no key is stored and when decryption fails, for instance when the
    /// stored text is not valid base64 or was protected for another user.
    /// </summary>
    public string GetOpenAiApiKey() {
        if (string.IsNullOrWhiteSpace(ProtectedOpenAiApiKey)) return string.Empty;
        try { return WindowsDataProtector.Unprotect(ProtectedOpenAiApiKey); }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Null or whitespace-only input clears the stored key; otherwise the trimmed key is protected,
    /// and a protection failure throws to the caller.
    /// </summary>
    public void SetOpenAiApiKey(string apiKey) {
        ProtectedOpenAiApiKey = string.IsNullOrWhiteSpace(apiKey) ? string.Empty : WindowsDataProtector.Protect(apiKey.Trim());
    }

    public string GetOpenRouterApiKey() {
        if (string.IsNullOrWhiteSpace(ProtectedOpenRouterApiKey)) return string.Empty;
        try { return WindowsDataProtector.Unprotect(ProtectedOpenRouterApiKey); }
        catch { return string.Empty; }
    }

    public void SetOpenRouterApiKey(string apiKey) {
        ProtectedOpenRouterApiKey = string.IsNullOrWhiteSpace(apiKey) ? string.Empty : WindowsDataProtector.Protect(apiKey.Trim());
    }
}
