/*
 * Checks the AI proposal service against a local fake server for each provider: what request is
 * sent, how replies are parsed and normalized, and which failures turn into which messages. It
 * then drives the main window's AI panel end to end. Each test starts with empty storage and
 * Spanish texts, set in the constructor, and the server is closed on dispose. Generate builds a
 * new AiCommandService for each call, with the given settings, a fixed folder and a cancellation
 * token that never fires.
 */
using System.Text.Json;

namespace ModernCmd.Tests;

public sealed class AiTests : IDisposable
{
    private readonly FakeAiServer _server = new();

    public AiTests()
    {
        TestEnvironment.ResetStorage();
        // The assertions compare exact Spanish messages and expect the prompt to ask for Spanish,
        // so the language is set before any service is built.
        L.Use("es");
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// A well-formed reply with every field, used as the model's message content by several tests.
    /// </summary>
    private const string Proposal = "{\"command\":\"dir /b\",\"explanation\":\"Lista los archivos.\",\"risk\":\"low\",\"warnings\":[],\"shell\":\"cmd\",\"requiresAdmin\":false}";

    private Task<CommandProposal> Generate(AppSettings settings, string request = "list the files", string shell = "cmd")
        => new AiCommandService(settings).GenerateProposalAsync(request, "C:\\Work", shell, CancellationToken.None);

    /// <summary>
    /// The endpoint keeps a trailing slash, yet the first test expects the request path to be
    /// exactly /api/chat.
    /// </summary>
    private AppSettings Ollama() => new() { OllamaEndpoint = _server.BaseUrl + "/", OllamaModel = "tiny:1b" };

    [Fact]
    public async Task An_ollama_request_sends_model_and_prompts_and_parses_the_proposal()
    {
        _server.Reply = FakeAiServer.OllamaReply(Proposal);

        // The requested shell is powershell while the reply says cmd; the assertion below shows
        // that the proposal keeps the shell from the reply.
        var proposal = await Generate(Ollama(), shell: "powershell");

        Assert.Equal("/api/chat", _server.Path);
        using var sent = JsonDocument.Parse(_server.Body!);
        Assert.Equal("tiny:1b", sent.RootElement.GetProperty("model").GetString());
        Assert.False(sent.RootElement.GetProperty("stream").GetBoolean());
        var messages = sent.RootElement.GetProperty("messages");
        Assert.Equal("system", messages[0].GetProperty("role").GetString());
        Assert.Contains("Propose exactly one command for powershell.", messages[0].GetProperty("content").GetString());
        Assert.Contains("in Spanish", messages[0].GetProperty("content").GetString());
        Assert.Equal("User request: list the files\nCurrent console directory: C:\\Work\nTarget system: Windows 10/11 or Windows Server.", messages[1].GetProperty("content").GetString());
        // Warnings is blanked with `with` because record equality would compare the two lists by
        // reference, not by content, so it is checked on its own below.
        Assert.Equal(new CommandProposal("dir /b", "Lista los archivos.", "low", [], "cmd", false, "Ollama"), proposal with { Warnings = [] });
        Assert.Empty(proposal.Warnings);
    }

    [Fact]
    public async Task An_openrouter_request_carries_key_and_app_headers_and_reads_string_or_parts()
    {
        // The model has surrounding spaces and the app title is empty, to show that the model is
        // trimmed and that an empty title falls back to a default header value.
        var settings = new AppSettings { AiProvider = "openrouter", OpenRouterEndpoint = _server.BaseUrl + "/api/v1/", OpenRouterModel = "  some/model ", OpenRouterAppUrl = "http://app.local", OpenRouterAppTitle = "" };
        settings.SetOpenRouterApiKey("or-key-1");
        _server.Reply = JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = Proposal } } } });

        var proposal = await Generate(settings);

        Assert.Equal("/api/v1/chat/completions", _server.Path);
        Assert.Equal("Bearer or-key-1", _server.Headers!["Authorization"]);
        Assert.Equal("http://app.local", _server.Headers["HTTP-Referer"]);
        Assert.Equal("Modern Terminal AI", _server.Headers["X-OpenRouter-Title"]);
        Assert.Equal("some/model", JsonDocument.Parse(_server.Body!).RootElement.GetProperty("model").GetString());
        Assert.Equal(("dir /b", "OpenRouter"), (proposal.Command, proposal.Provider));

        // Here the content is an array of text parts that only form the JSON once joined, with no
        // shell and a Spanish risk word; the parts are joined, "medio" maps to medium and the
        // shell defaults to cmd.
        _server.Reply = JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = new object[] { new { type = "text", text = "{\"command\":\"ver\"," }, new { type = "text", text = "\"risk\":\"medio\"}" } } } } } });
        proposal = await Generate(settings);
        Assert.Equal(("ver", "medium", "cmd"), (proposal.Command, proposal.Risk, proposal.Shell));
    }

    [Fact]
    public async Task Replies_are_read_from_fences_with_string_booleans_and_local_risk()
    {
        // The JSON sits in a fenced block after prose, its Command key is capitalized,
        // requiresAdmin is a string and warnings is one string. The reply's low risk comes back as
        // high with an added local warning.
        _server.Reply = FakeAiServer.OllamaReply("Here it is:\n```json\n{\"Command\":\"Remove-Item C:\\\\Temp\\\\x -Recurse\",\"risk\":\"low\",\"requiresAdmin\":\"true\",\"warnings\":\"Borra archivos\",\"shell\":\"PowerShell\"}\n```");

        var proposal = await Generate(Ollama());

        Assert.Equal("Remove-Item C:\\Temp\\x -Recurse", proposal.Command);
        Assert.Equal(("high", true, "powershell"), (proposal.Risk, proposal.RequiresAdmin, proposal.Shell));
        Assert.Equal(2, proposal.Warnings.Count);
        Assert.Equal("Borra archivos", proposal.Warnings[0]);
        Assert.Contains("Revísalo", proposal.Warnings[1]);
        // The reply has no explanation, so a default text is filled in.
        Assert.Equal("Propuesta generada por la IA.", proposal.Explanation);
    }

    [Fact]
    public async Task Unusable_replies_and_http_errors_become_clear_errors()
    {
        // Truncated JSON, then a blank command, then an HTTP 500 whose message carries the
        // provider, the status code and the error field's text.
        _server.Reply = FakeAiServer.OllamaReply("{\"command\": dir");
        var invalid = await Assert.ThrowsAsync<InvalidOperationException>(() => Generate(Ollama()));
        Assert.Equal("La IA no devolvió JSON válido. Prueba de nuevo o utiliza otro modelo.", invalid.Message);

        _server.Reply = FakeAiServer.OllamaReply("{\"command\":\"  \",\"risk\":\"low\"}");
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => Generate(Ollama()));
        Assert.Equal("La IA no incluyó ningún comando.", empty.Message);

        _server.Status = 500;
        _server.Reply = "{\"error\":\"model not loaded\"}";
        var http = await Assert.ThrowsAsync<InvalidOperationException>(() => Generate(Ollama()));
        Assert.Equal("Ollama HTTP 500: model not loaded", http.Message);

        // A blank request fails with ArgumentException rather than the InvalidOperationException
        // of the other cases.
        await Assert.ThrowsAsync<ArgumentException>(() => Generate(Ollama(), request: "   "));
    }

    [Fact]
    public async Task OpenAI_and_OpenRouter_refuse_to_start_without_a_key()
    {
        // OpenRouter points at the fake server here, so a Path still null at the end shows that no
        // request went out for either provider.
        var openAi = await Assert.ThrowsAsync<InvalidOperationException>(() => Generate(new AppSettings { AiProvider = "OpenAI" }));
        Assert.Equal("No hay una clave API de OpenAI guardada. Abre Configuración.", openAi.Message);
        var openRouter = await Assert.ThrowsAsync<InvalidOperationException>(() => Generate(new AppSettings { AiProvider = "OpenRouter", OpenRouterEndpoint = _server.BaseUrl }));
        Assert.Equal("No hay una clave API de OpenRouter guardada. Abre Configuración.", openRouter.Message);
        Assert.Null(_server.Path);
    }

    [Fact]
    public void The_panel_shows_a_proposal_keeps_it_in_history_and_inserts_it()
    {
        _server.Reply = FakeAiServer.OllamaReply(Proposal);
        // Settings are saved before the window is built so that the panel talks to the fake
        // server.
        SettingsStore.Save(Ollama());
        using var form = new MainForm();
        form.Show();
        // The loop context makes awaits inside GenerateProposalAsync resume on the window's
        // message loop while Pump runs DoEvents.
        using var loop = UiDriver.ResumeOn(form);

        form.AiRequest.Text = "list the files";
        var generation = form.GenerateProposalAsync();
        UiDriver.Pump(() => generation.IsCompleted);

        Assert.Equal("dir /b", form.Proposal!.Command);
        var saved = Assert.Single(HistoryStore.LoadAiHistory());
        Assert.Equal(("list the files", "dir /b", "cmd"), (saved.Request, saved.Command, saved.Shell));
        Assert.Single(form.AiHistory);
        // The use button only fills the selected tab's input and runs nothing, so execution
        // history stays empty.
        UiDriver.Descendants(form).OfType<Button>().First(button => button.Text == "Usar comando").PerformClick();
        Assert.Equal("dir /b", ((TerminalTabContext)form.Tabs.SelectedTab!.Tag!).Input.Text);
        Assert.Empty(form.ExecutionHistory);

        // An empty request ends as a status text in the theme's error color, not as an exception.
        form.AiRequest.Text = "";
        generation = form.GenerateProposalAsync();
        UiDriver.Pump(() => generation.IsCompleted);
        Assert.Equal("Describe primero lo que quieres hacer.", form.AiStatus.Text);
        Assert.Equal(ThemeManager.Current.Error, form.AiStatus.ForeColor);
        form.Close();
    }
}
