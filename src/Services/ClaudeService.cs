/*
 * Sends the task text and a JSON copy of the RevitContext to the Claude Messages API and turns the
 * reply into DraftingAction records. The key and optional base URL are read from the environment
 * on every call. A missing key, a transport failure, a timeout, an error status or a reply of the
 * wrong shape comes out as ClaudeApiException. The reply is parsed twice: first the Messages
 * envelope, then the text of its first content block as the actions object.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using RevitAI.Models;

namespace RevitAI.Services;

/// <summary>
/// Asks the Claude Messages API for drafting actions. The key comes from ANTHROPIC_API_KEY; the
/// endpoint from ANTHROPIC_BASE_URL when set, else the public API.
/// </summary>
internal sealed class ClaudeService
{
    private const string Model = "claude-sonnet-4-5";
    /// <summary>
    /// A reply cut off at this cap is incomplete JSON, so it fails parsing below and comes out as
    /// ClaudeApiException.
    /// </summary>
    private const int MaxTokens = 1024;
    private const string DefaultBaseUrl = "https://api.anthropic.com";
    private const string ApiVersion = "2023-06-01";

    /// <summary>One client for the add-in's lifetime, so sockets are reused between commands.</summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// The reply shape fixed here is the one that the parsing below and DraftingAction's JSON names
    /// expect, so these must change together.
    /// </summary>
    private static readonly string SystemPrompt =
        $"You are a drafting assistant inside Autodesk Revit {RevitInfo.Version}. " +
        "Answer only with a JSON object of the form {\"actions\":[...]} and no other text. " +
        "Each action is {\"type\":\"create_text\",\"text\":<note text>,\"x\":<number>,\"y\":<number>}, " +
        "where x and y are in feet, in model coordinates.";

    private readonly FileLogger _logger;

    public ClaudeService(FileLogger logger)
    {
        _logger = logger;
    }

    /// <exception cref="ClaudeApiException">No key, no answer, an error status, or a reply that is not the actions JSON.</exception>
    public async Task<DraftingAction[]> GetDraftingActionsAsync(RevitContext context, string taskIntent)
    {
        string apiKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new ClaudeApiException("ANTHROPIC_API_KEY is not set.");

        string baseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
        // A base URL with or without a trailing slash gives the same endpoint, because the slash
        // is trimmed before /v1/messages is added.
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = DefaultBaseUrl;

        // The context is serialized on its own and embedded as text in the user message, so it
        // reaches the model as a JSON string inside the request JSON.
        string body = JsonSerializer.Serialize(new
        {
            model = Model,
            max_tokens = MaxTokens,
            system = SystemPrompt,
            messages = new[]
            {
                new { role = "user", content = $"Task: {taskIntent}\n\nRevit context:\n{JsonSerializer.Serialize(context)}" },
            },
        });

        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/v1/messages");
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("anthropic-version", ApiVersion);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        string reply;
        try
        {
            _logger.Info($"Claude request to {request.RequestUri}.");
            using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
            // The body is read before the status check, so an error reply's text can go into the
            // exception message.
            reply = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new ClaudeApiException($"The Claude API returned {(int)response.StatusCode} {response.StatusCode}: {reply}");
        }
        catch (HttpRequestException ex)
        {
            throw new ClaudeApiException("The Claude API could not be reached: " + ex.Message, ex);
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient reports its 60-second timeout as TaskCanceledException; no cancellation
            // token is passed here.
            throw new ClaudeApiException("The Claude API did not answer in time.", ex);
        }

        try
        {
            using JsonDocument envelope = JsonDocument.Parse(reply);
            // Only the first content block is read. A missing property, an empty or non-array
            // content, a null text or a non-object root each throws one of the types that the
            // filter below catches.
            string text = envelope.RootElement.GetProperty("content")[0].GetProperty("text").GetString();
            using JsonDocument actionsJson = JsonDocument.Parse(text);
            DraftingAction[] actions = actionsJson.RootElement.GetProperty("actions").Deserialize<DraftingAction[]>()
                ?? throw new JsonException("\"actions\" is null.");
            _logger.Info($"Claude returned {actions.Length} action(s).");
            return actions;
        }
        catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException
                                   || ex is IndexOutOfRangeException || ex is ArgumentNullException)
        {
            throw new ClaudeApiException("Claude's reply was not the expected {\"actions\":[...]} JSON: " + ex.Message, ex);
        }
    }
}
