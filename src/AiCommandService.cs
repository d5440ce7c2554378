/*
 * Turns a plain-language request into one proposed shell command by asking a chat model and
 * checking its reply. GenerateProposalAsync picks one of three provider calls from the settings,
 * and each call sends the same system and user prompts. Each call returns the model's raw text.
 * ParseProposal then cuts the JSON object out of that text, reads its fields loosely, and raises
 * the stated risk using a local pattern scan of the command. All three providers share one static
 * HttpClient, and the request headers are set per request.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ModernCmd;

/// <summary>
/// Holds no state of its own beyond the injected settings, which are read on every call, so changed
/// settings take effect on the next request.
/// </summary>
internal sealed class AiCommandService
{
    /// <summary>
    /// One client is shared by all instances and providers. The 120-second timeout covers each
    /// whole request, including slow local model generation.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(120)
    };

    private readonly AppSettings _settings;

    public AiCommandService(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Rejects a blank request before any network traffic. It routes by the normalized provider
    /// name and passes that name and the target shell on to ParseProposal, which records the
    /// provider and uses the shell when the model omits one.
    /// </summary>
    public async Task<CommandProposal> GenerateProposalAsync(string request, string currentDirectory, string targetShell, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request))
        {
            throw new ArgumentException(L.T("Describe primero lo que quieres hacer.", "Describe what you want to do first."));
        }

        // Any setting other than OpenAI or OpenRouter, in any letter case, goes to Ollama. For
        // example, "openrouter" maps to "OpenRouter", while "" or "Local" map to "Ollama".
        var provider = NormalizeProvider(_settings.AiProvider);
        var raw = provider switch
        {
            "OpenAI" => await QueryOpenAiAsync(request, currentDirectory, targetShell, cancellationToken),
            "OpenRouter" => await QueryOpenRouterAsync(request, currentDirectory, targetShell, cancellationToken),
            _ => await QueryOllamaAsync(request, currentDirectory, targetShell, cancellationToken)
        };

        return ParseProposal(raw, provider, targetShell);
    }

    /// <summary>
    /// Returns the canonical spelling, because the switch in GenerateProposalAsync matches those
    /// exact strings.
    /// </summary>
    private static string NormalizeProvider(string value)
    {
        if (value.Equals("OpenAI", StringComparison.OrdinalIgnoreCase)) return "OpenAI";
        if (value.Equals("OpenRouter", StringComparison.OrdinalIgnoreCase)) return "OpenRouter";
        return "Ollama";
    }

    private async Task<string> QueryOllamaAsync(string request, string currentDirectory, string targetShell, CancellationToken cancellationToken)
    {
        var endpoint = _settings.OllamaEndpoint.TrimEnd('/') + "/api/chat";
        // stream=false makes the reply a single JSON body, format="json" asks the model for JSON
        // output, and the low temperature keeps answers close to deterministic.
        var payload = new
        {
            model = _settings.OllamaModel,
            stream = false,
            format = "json",
            messages = new object[]
            {
                new { role = "system", content = BuildSystemPrompt(targetShell) },
                new { role = "user", content = BuildUserPrompt(request, currentDirectory) }
            },
            options = new { temperature = 0.1 }
        };

        using var response = await HttpClient.PostAsync(endpoint, JsonContent(payload), cancellationToken);
        // The body is read before the status check so the error text can go into the exception
        // message.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Ollama HTTP {(int)response.StatusCode}: {ExtractError(body)}");
        }

        // A non-JSON body throws JsonException here, outside ParseProposal's catch, so it reaches
        // the caller unwrapped.
        using var json = JsonDocument.Parse(body);
        if (json.RootElement.TryGetProperty("message", out var message) &&
            message.TryGetProperty("content", out var content))
        {
            // A null content becomes "", which later fails to parse and surfaces as the
            // invalid-JSON error from ParseProposal.
            return content.GetString() ?? string.Empty;
        }

        throw new InvalidOperationException(L.T("Ollama no devolvió una propuesta reconocible.", "Ollama did not return a recognizable proposal."));
    }

    private async Task<string> QueryOpenAiAsync(string request, string currentDirectory, string targetShell, CancellationToken cancellationToken)
    {
        var key = _settings.GetOpenAiApiKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidOperationException(L.T("No hay una clave API de OpenAI guardada. Abre Configuración.", "No OpenAI API key is saved. Open Settings."));
        }

        var endpoint = "https://api.openai.com/v1/responses";
        // The Responses format carries the system prompt as instructions and the user prompt as
        // input, with no messages array.
        var payload = new
        {
            model = _settings.OpenAiModel,
            instructions = BuildSystemPrompt(targetShell),
            input = BuildUserPrompt(request, currentDirectory)
        };

        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent(payload)
        };
        // The key is attached to this request only, not to the shared client's default headers, so
        // other providers never send it.
        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);

        using var response = await HttpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"OpenAI HTTP {(int)response.StatusCode}: {ExtractError(body)}");
        }

        using var json = JsonDocument.Parse(body);
        var text = ExtractOpenAiText(json.RootElement);
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException(L.T("OpenAI no devolvió texto utilizable.", "OpenAI did not return usable text."));
        }

        return text;
    }

    private async Task<string> QueryOpenRouterAsync(string request, string currentDirectory, string targetShell, CancellationToken cancellationToken)
    {
        var key = _settings.GetOpenRouterApiKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidOperationException(L.T("No hay una clave API de OpenRouter guardada. Abre Configuración.", "No OpenRouter API key is saved. Open Settings."));
        }

        // A blank endpoint setting falls back to the built-in base URL. A set one has trailing
        // slashes removed before the path is appended.
        var baseUrl = string.IsNullOrWhiteSpace(_settings.OpenRouterEndpoint)
            ? "https://openrouter.ai/api/v1"
            : _settings.OpenRouterEndpoint.TrimEnd('/');
        var endpoint = baseUrl + "/chat/completions";
        // A blank model setting becomes the auto-routing model id. A set one is trimmed.
        var payload = new
        {
            model = string.IsNullOrWhiteSpace(_settings.OpenRouterModel) ? "openrouter/auto" : _settings.OpenRouterModel.Trim(),
            messages = new object[]
            {
                new { role = "system", content = BuildSystemPrompt(targetShell) },
                new { role = "user", content = BuildUserPrompt(request, currentDirectory) }
            },
            temperature = 0.1,
            stream = false
        };

        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent(payload)
        };
        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);

        // The referer header is sent only when an app URL is configured. TryAddWithoutValidation
        // skips header-format checks and does not throw on odd values.
        if (!string.IsNullOrWhiteSpace(_settings.OpenRouterAppUrl))
        {
            requestMessage.Headers.TryAddWithoutValidation("HTTP-Referer", _settings.OpenRouterAppUrl.Trim());
        }

        // The title header always goes out, and a fixed title is used when none is configured.
        requestMessage.Headers.TryAddWithoutValidation("X-OpenRouter-Title", string.IsNullOrWhiteSpace(_settings.OpenRouterAppTitle) ? "Modern Terminal AI" : _settings.OpenRouterAppTitle.Trim());
        requestMessage.Headers.TryAddWithoutValidation("X-OpenRouter-Categories", "cli-agent");

        using var response = await HttpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"OpenRouter HTTP {(int)response.StatusCode}: {ExtractError(body)}");
        }

        using var json = JsonDocument.Parse(body);
        var text = ExtractChatCompletionText(json.RootElement);
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException(L.T("OpenRouter no devolvió texto utilizable.", "OpenRouter did not return usable text."));
        }

        return text;
    }

    /// <summary>
    /// UTF8Encoding(false) writes no byte-order mark, which keeps a stray BOM out of the JSON body.
    /// </summary>
    private static StringContent JsonContent(object payload)
    {
        var json = JsonSerializer.Serialize(payload);
        return new StringContent(json, new UTF8Encoding(false), "application/json");
    }

    /// <summary>
    /// The JSON shape requested here is exactly the set of fields ParseProposal reads. In the $$
    /// raw string, single braces stay literal and {{…}} interpolates.
    /// </summary>
    private static string BuildSystemPrompt(string targetShell)
    {
        var language = L.IsEnglish ? "English" : "Spanish";
        return $$"""
You are a senior Windows systems administrator specialized in safe commands.
Propose exactly one command for {{targetShell}}.
Never execute anything and never claim that you executed it.
Prefer read-only diagnosis and inventory commands.
If the user explicitly requests a destructive action, comply only when explicit
and classify the risk as high.
Write explanation and warnings in {{language}}.
Return ONLY valid JSON, without Markdown, with exactly this structure:
{
  "command": "complete command ready to copy",
  "explanation": "clear and concise explanation",
  "risk": "low|medium|high",
  "warnings": ["warning 1"],
  "shell": "cmd|powershell",
  "requiresAdmin": false
}
Do not include alternative commands. Escape JSON backslashes and quotes correctly.
""";
    }

    private static string BuildUserPrompt(string request, string currentDirectory)
    {
        // The three lines give the model the request, the working directory and the target OS. The
        // request is inserted verbatim.
        return $"User request: {request}\nCurrent console directory: {currentDirectory}\nTarget system: Windows 10/11 or Windows Server.";
    }

    /// <summary>
    /// Prefers a top-level output_text string. Otherwise it joins, with no separator, every string
    /// "text" part found in the content arrays of the output items. It returns null when neither
    /// shape exists, and "" when output holds no text. The caller treats both as a failure.
    /// </summary>
    private static string? ExtractOpenAiText(JsonElement root)
    {
        if (root.TryGetProperty("output_text", out var directText) && directText.ValueKind == JsonValueKind.String)
        {
            return directText.GetString();
        }

        if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var builder = new StringBuilder();
        foreach (var item in output.EnumerateArray())
        {
            if (!item.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var part in content.EnumerateArray())
            {
                if (part.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                {
                    builder.Append(text.GetString());
                }
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Reads only the first choice. Message content may be a plain string or an array of parts
    /// whose "text" strings are joined. Any other shape yields null.
    /// </summary>
    private static string? ExtractChatCompletionText(JsonElement root)
    {
        if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
        {
            return null;
        }

        var first = choices[0];
        if (!first.TryGetProperty("message", out var message) || !message.TryGetProperty("content", out var content))
        {
            return null;
        }

        if (content.ValueKind == JsonValueKind.String)
        {
            return content.GetString();
        }

        if (content.ValueKind == JsonValueKind.Array)
        {
            var builder = new StringBuilder();
            foreach (var part in content.EnumerateArray())
            {
                if (part.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                {
                    builder.Append(text.GetString());
                }
            }

            return builder.ToString();
        }

        return null;
    }

    /// <summary>
    /// The flow is: extract the JSON object, require a non-blank command, read the optional fields,
    /// merge the model's risk with the local scan, and add a local warning when needed. Only
    /// JsonException is converted here. The missing-command exception passes through unchanged.
    /// </summary>
    private static CommandProposal ParseProposal(string rawResponse, string provider, string fallbackShell)
    {
        var jsonText = ExtractJsonObject(rawResponse);
        try
        {
            using var document = JsonDocument.Parse(jsonText);
            var root = document.RootElement;
            var command = GetString(root, "command");
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new InvalidOperationException(L.T("La IA no incluyó ningún comando.", "The AI did not include a command."));
            }

            var explanation = GetString(root, "explanation");
            var risk = NormalizeRisk(GetString(root, "risk"));
            var shell = GetString(root, "shell");
            var requiresAdmin = GetBoolean(root, "requiresAdmin");
            var warnings = GetWarnings(root);

            // The shell is always lowercased. When the model gives none, the caller's target shell
            // is used, for example "PowerShell" becomes "powershell".
            shell = string.IsNullOrWhiteSpace(shell) ? fallbackShell.ToLowerInvariant() : shell.ToLowerInvariant();
            var localRisk = LocalRiskLevel(command);
            // The local scan can only raise the risk, never lower it. For example, the model says
            // "low" for "Remove-Item .\old", the scan returns "high", and the result is "high".
            risk = MaxRisk(risk, localRisk);

            // The extra warning is added only for locally detected high risk, and only if no
            // existing warning already contains "revis" or "review". This covers both languages,
            // so one already written by the model is not duplicated.
            if (localRisk == "high" && warnings.All(w => !w.Contains("revis", StringComparison.OrdinalIgnoreCase) && !w.Contains("review", StringComparison.OrdinalIgnoreCase)))
            {
                warnings.Add(L.T("Modern Terminal ha detectado patrones potencialmente destructivos. Revísalo con especial cuidado.", "Modern Terminal detected potentially destructive patterns. Review it very carefully."));
            }

            return new CommandProposal(
                command.Trim(),
                string.IsNullOrWhiteSpace(explanation) ? L.T("Propuesta generada por la IA.", "AI-generated proposal.") : explanation.Trim(),
                risk,
                warnings,
                shell,
                requiresAdmin,
                provider);
        }
        catch (JsonException ex)
        {
            // The parser exception is kept as the inner exception. The message is the same whether
            // the reply was empty, prose, or malformed JSON.
            throw new InvalidOperationException(L.T("La IA no devolvió JSON válido. Prueba de nuevo o utiliza otro modelo.", "The AI did not return valid JSON. Try again or use another model."), ex);
        }
    }

    /// <summary>
    /// Removes Markdown code fences wherever they appear, then keeps the text from the first '{' to
    /// the last '}'. For example, "Sure:\n```json\n{\"command\":\"dir\"}\n```" becomes
    /// {"command":"dir"}. With no such brace pair, the trimmed text is returned and parsing then
    /// fails.
    /// </summary>
    private static string ExtractJsonObject(string text)
    {
        var trimmed = text.Trim();
        trimmed = trimmed.Replace("```json", string.Empty, StringComparison.OrdinalIgnoreCase)
                         .Replace("```", string.Empty, StringComparison.OrdinalIgnoreCase)
                         .Trim();
        var start = trimmed.IndexOf('{');
        var end = trimmed.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return trimmed;
        }

        return trimmed[start..(end + 1)];
    }

    /// <summary>
    /// Names match case-insensitively. A matching property with a non-string value is skipped and
    /// the scan continues. The first string match wins, and "" is the default.
    /// </summary>
    private static string GetString(JsonElement root, string name)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            if (property.Value.ValueKind == JsonValueKind.String)
            {
                return property.Value.GetString() ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts JSON true/false or a string that bool.TryParse reads, such as "True". Anything else,
    /// or a missing property, gives false.
    /// </summary>
    private static bool GetBoolean(JsonElement root, string name)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            if (property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return property.Value.GetBoolean();
            }
            if (property.Value.ValueKind == JsonValueKind.String && bool.TryParse(property.Value.GetString(), out var parsed))
            {
                return parsed;
            }
        }

        return false;
    }

    /// <summary>
    /// The first "warnings" property that is an array or a string decides the result. From an
    /// array, only non-blank strings are kept. A single string becomes a one-item list. The list
    /// returned is new and mutable, because ParseProposal may append to it.
    /// </summary>
    private static List<string> GetWarnings(JsonElement root)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!property.Name.Equals("warnings", StringComparison.OrdinalIgnoreCase)) continue;
            if (property.Value.ValueKind == JsonValueKind.Array)
            {
                return property.Value.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString() ?? string.Empty)
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .ToList();
            }

            if (property.Value.ValueKind == JsonValueKind.String)
            {
                var item = property.Value.GetString() ?? string.Empty;
                return string.IsNullOrWhiteSpace(item) ? new List<string>() : new List<string> { item };
            }
        }

        return new List<string>();
    }

    private static string NormalizeRisk(string risk)
    {
        // English and Spanish labels are both accepted. Anything else, including "" or "critical",
        // counts as low.
        return risk.Trim().ToLowerInvariant() switch
        {
            "high" or "alto" => "high",
            "medium" or "medio" => "medium",
            _ => "low"
        };
    }

    /// <summary>
    /// Matches lowercase substrings anywhere in the command, with high patterns checked first. A
    /// command such as "taskkill /f /im x &amp; rd /s /q tmp" matches both lists and is rated
    /// "high". Patterns ending in a space need that space to follow the word.
    /// </summary>
    private static string LocalRiskLevel(string command)
    {
        var normalized = command.ToLowerInvariant();
        string[] highPatterns =
        [
            "format ", "format-volume", "clear-disk", "diskpart", "del /s", "erase /s",
            "rd /s", "rmdir /s", "remove-item", "reg delete", "bcdedit", "cipher /w",
            "shutdown /s", "shutdown /r", "stop-computer", "restart-computer", "robocopy /mir",
            "wbadmin delete", "vssadmin delete"
        ];

        if (highPatterns.Any(normalized.Contains))
        {
            return "high";
        }

        string[] mediumPatterns =
        [
            "netsh ", "reg add", "sc stop", "sc delete", "taskkill", "move ", "ren ",
            "rename-item", "setx ", "icacls ", "takeown ", "chkdsk /f", "sfc /scannow",
            "dism /online", "restart-service", "stop-service", "start-service", "clear-dnsclientcache", "gpupdate"
        ];

        return mediumPatterns.Any(normalized.Contains) ? "medium" : "low";
    }

    /// <summary>
    /// Unknown labels rank as low, and on a tie the first argument is kept. For example,
    /// MaxRisk("low", "medium") returns "medium".
    /// </summary>
    private static string MaxRisk(string first, string second)
    {
        int Rank(string risk) => risk switch
        {
            "high" => 3,
            "medium" => 2,
            _ => 1
        };
        return Rank(first) >= Rank(second) ? first : second;
    }

    /// <summary>
    /// Looks for "error" as a string or as an object with "message". Any parse failure, or a
    /// non-string message, is swallowed by the catch and falls back to the raw body.
    /// </summary>
    private static string ExtractError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.String) return error.GetString() ?? L.T("Error desconocido", "Unknown error");
                if (error.TryGetProperty("message", out var message)) return message.GetString() ?? L.T("Error desconocido", "Unknown error");
            }
        }
        catch
        {
            // Fall through to raw text.
        }

        // Long bodies such as HTML error pages are cut to 300 characters plus an ellipsis. A
        // 1000-character page yields 300 characters and "…".
        return json.Length > 300 ? json[..300] + "…" : json;
    }
}
