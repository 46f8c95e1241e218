/*
 * Runs one chat request against a Chat Completions endpoint as an agent loop. SendAsync rebuilds
 * the conversation from the history behind the shared system prompt, posts it with the tools in
 * scope, runs the tool calls the model asks for, feeds the results back and repeats until the
 * model answers without tools and no nudge applies. BuildRequest and PostAsync shape URL, headers
 * and error handling for each endpoint kind, and UserContent turns text and image files into
 * message content. _unlockedTools carries tools found by search_tools into later rounds and
 * requests of the same client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// Chat client for the OpenAI Chat Completions format: OpenAI itself, Azure OpenAI (the user's
    /// resource URL, api-key header) and local OpenAI-compatible servers (no key). The agent loop
    /// follows the same rules as <see cref="ClaudeApiClient"/>.
    /// </summary>
    public class OpenAiApiClient : IChatClient
    {
        /// <summary>
        /// Sent as the api-version query parameter on every Azure request.
        /// </summary>
        private const string AzureApiVersion = "2024-10-21";
        /// <summary>
        /// The timeout covers the whole response; when it expires the send throws and PostAsync
        /// reports it as a connection failure.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        private readonly Settings _settings;
        private readonly InventorTools _tools;
        /// <summary>
        /// Names returned by search_tools; they stay unlocked for the life of this client, across
        /// requests, and widen what FilterByScope lets through.
        /// </summary>
        private readonly HashSet<string> _unlockedTools = new HashSet<string>();

        public event Action<string> OnAssistantText;
        public event Action<string> OnIntermediateNote;
        public event Action<string, string> OnToolCall;
        public PermissionManager Permissions { get; }
        public TokenUsageStats Usage { get; } = new TokenUsageStats();

        public OpenAiApiClient(Settings settings, InventorTools tools)
        {
            _settings = settings;
            _tools = tools;
            Permissions = PermissionManager.FromSettings(settings);
        }

        /// <summary>
        /// Azure: {resource}/openai/deployments/{deployment}/chat/completions with the api-key
        /// header; otherwise {BaseUrl or the model's default}/chat/completions with a bearer key,
        /// which a model that needs no key (a local server) does not get.
        /// </summary>
        private HttpRequestMessage BuildRequest(ModelInfo model, object body)
        {
            var baseUrl = (string.IsNullOrWhiteSpace(_settings.BaseUrl) ? model.DefaultBaseUrl ?? "" : _settings.BaseUrl).TrimEnd('/');
            var req = new HttpRequestMessage(HttpMethod.Post, model.Format == ApiFormat.AzureOpenAI
                ? $"{baseUrl}/openai/deployments/{DeploymentOf(model)}/chat/completions?api-version={AzureApiVersion}"
                : $"{baseUrl}/chat/completions")
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            if (model.Format == ApiFormat.AzureOpenAI)
                req.Headers.Add("api-key", _settings.CurrentApiKey);
            else if (model.NeedsApiKey)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.CurrentApiKey);
            return req;
        }

        /// <summary>
        /// Strips the "azure/" prefix: "azure/gpt-4.1" becomes the deployment "gpt-4.1"; other ids
        /// pass unchanged and are also what goes into the body's model field.
        /// </summary>
        private static string DeploymentOf(ModelInfo model) => model.ModelId.StartsWith("azure/") ? model.ModelId.Substring(6) : model.ModelId;

        private async Task<JsonDocument> PostAsync(ModelInfo model, object body, string errorLabel)
        {
            var req = BuildRequest(model, body);
            HttpResponseMessage resp;
            // Network failures and timeouts are logged with the target URL and rethrown as
            // InvalidOperationException with the original as inner exception.
            try { resp = await _http.SendAsync(req); }
            catch (Exception ex)
            {
                DebugLog.Log(LogCategory.ApiError, "Verbindungsfehler", $"{req.RequestUri}\n\n{ex}");
                throw new InvalidOperationException($"Verbindung zu {req.RequestUri} fehlgeschlagen: {ex.Message}", ex);
            }
            var text = await resp.Content.ReadAsStringAsync();
            // Each request and response body goes to the beta log before the status is checked, so
            // failed exchanges are included too.
            BetaLog.LogRawExchange(await req.Content!.ReadAsStringAsync(), text);
            if (!resp.IsSuccessStatusCode)
            {
                DebugLog.Log(LogCategory.ApiError, $"HTTP {resp.StatusCode}", text);
                throw new InvalidOperationException($"{errorLabel} ({resp.StatusCode}): {text}");
            }
            return JsonDocument.Parse(text);
        }

        /// <summary>Images go as data URLs next to the text; without images the content is plain text.</summary>
        private static object UserContent(string text, IEnumerable<string> imagePaths)
        {
            var parts = new List<object>();
            // An empty text adds no text part, so a message can consist of images only.
            if (!string.IsNullOrEmpty(text)) parts.Add(new { type = "text", text });
            foreach (var path in imagePaths ?? Array.Empty<string>())
            {
                // Missing files are skipped; the media type follows the extension, anything other
                // than .jpg or .jpeg counting as PNG.
                if (!File.Exists(path)) continue;
                var mediaType = path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "image/png";
                parts.Add(new { type = "image_url", image_url = new { url = $"data:{mediaType};base64,{Convert.ToBase64String(File.ReadAllBytes(path))}" } });
            }
            // A null list returns the plain string; any list, even one whose files are all
            // missing, returns the parts array.
            return imagePaths == null ? text : parts;
        }

        public async Task SendAsync(List<ChatMessage> history)
        {
            // Called once per user request, before any tool call of it is authorized.
            Permissions.BeginRequest();
            var model = ModelRegistry.FindById(_settings.Model);
            var messages = new List<object> { new { role = "system", content = ClaudeApiClient.SystemPrompt() } };
            foreach (var m in history)
            {
                // Activity and other roles are left out; only user and assistant turns are
                // replayed, and user turns with images become content arrays.
                if (m.Role != "user" && m.Role != "assistant") continue;
                messages.Add(new { role = m.Role, content = m.Role == "user" && m.ImagePaths?.Count > 0 ? UserContent(m.Text, m.ImagePaths) : m.Text });
            }

            // A negative budget never runs out because it is only decremented while positive; zero
            // turns plan auto-continue off, and 2 allows two extra rounds.
            int autoContinueBudget = _settings.AutoContinueBudget;
            int noToolNudgeCount = 0;
            var assistantReplyParts = new List<string>();
            var activityEntries = new List<ActivityEntry>();
            bool anyToolCalledThisRequest = false;
            while (true)
            {
                // Rebuilt every round because the active document and the unlocked set can change
                // between rounds.
                var tools = ToolRegistry.BuildOpenAiToolsPayload(ToolRegistry.FilterByScope(_tools.GetActiveDocScope(), _unlockedTools));
                using var doc = await PostAsync(model, new { model = DeploymentOf(model), messages, tools }, "OpenAI-API-Fehler");
                if (doc.RootElement.TryGetProperty("usage", out var usage))
                {
                    // Cached prompt tokens come from prompt_tokens_details when present and go
                    // into the cache-read slot; the cache-creation slot gets 0.
                    long cached = usage.TryGetProperty("prompt_tokens_details", out var details) && details.TryGetProperty("cached_tokens", out var c) ? c.GetInt64() : 0;
                    Usage.Add(ReadLong(usage, "prompt_tokens"), ReadLong(usage, "completion_tokens"), 0, cached, 0);
                }

                var message = doc.RootElement.GetProperty("choices")[0].GetProperty("message");
                var text = message.TryGetProperty("content", out var contentEl) && contentEl.ValueKind == JsonValueKind.String ? contentEl.GetString() : null;
                var toolCalls = message.TryGetProperty("tool_calls", out var callsEl) && callsEl.ValueKind == JsonValueKind.Array ? callsEl.Clone() : default;
                bool hasCalls = toolCalls.ValueKind == JsonValueKind.Array && toolCalls.GetArrayLength() > 0;
                if (hasCalls) anyToolCalledThisRequest = true;

                // Text sent with tool calls is shown as an intermediate note and recorded as
                // activity; text without calls is the reply shown to the user. Both are kept for
                // the final history entry.
                if (!string.IsNullOrEmpty(text))
                {
                    if (hasCalls)
                    {
                        OnIntermediateNote?.Invoke(text);
                        activityEntries.Add(new ActivityEntry { Kind = "note", Text = text });
                    }
                    else
                    {
                        OnAssistantText?.Invoke(text);
                    }
                    assistantReplyParts.Add(text);
                }

                if (!hasCalls)
                {
                    // The answer is added to the conversation so a following nudge reads as a
                    // reply to it.
                    messages.Add(new { role = "assistant", content = text ?? "" });
                    // While a plan still has open steps and budget remains, the model is sent the
                    // open steps and asked to go on instead of stopping.
                    if (_tools.Plan.Active && !_tools.Plan.AllDone && autoContinueBudget != 0)
                    {
                        if (autoContinueBudget > 0) autoContinueBudget--;
                        messages.Add(new { role = "user", content = AgentNudges.PlanStillOpenPrefix + _tools.Plan.OpenStepsSummary() + AgentNudges.PlanStillOpenSuffix });
                        continue;
                    }
                    // If no tool ran during this whole request and the text claims the work is
                    // done, the model is nudged once to actually use the tools.
                    if (!anyToolCalledThisRequest && noToolNudgeCount < 1 && ClaudeApiClient.LooksLikeCompletionClaim(text))
                    {
                        noToolNudgeCount++;
                        messages.Add(new { role = "user", content = AgentNudges.NoToolButClaimsCompletion });
                        continue;
                    }
                    break;
                }

                // The assistant message carries its tool_calls so the following tool messages can
                // refer to them by tool_call_id.
                messages.Add(new { role = "assistant", content = text, tool_calls = JsonNode.Parse(toolCalls.GetRawText()) });
                var pictures = new List<string>();
                foreach (var call in toolCalls.EnumerateArray())
                {
                    var toolId = call.GetProperty("id").GetString();
                    var toolName = call.GetProperty("function").GetProperty("name").GetString();
                    var arguments = call.GetProperty("function").GetProperty("arguments").GetString();
                    JsonElement input;
                    // Arguments arrive as a JSON string; blank or malformed arguments become an
                    // empty object instead of ending the loop.
                    try { input = JsonDocument.Parse(string.IsNullOrWhiteSpace(arguments) ? "{}" : arguments).RootElement.Clone(); }
                    catch (JsonException) { input = JsonDocument.Parse("{}").RootElement.Clone(); }
                    OnToolCall?.Invoke(toolName, input.GetRawText());
                    activityEntries.Add(new ActivityEntry { Kind = "tool", Name = toolName, Input = input.GetRawText() });

                    // A denied call still gets a tool message, so every tool_call_id is answered,
                    // and the loop moves on to the next call.
                    if (!await Permissions.AuthorizeAsync(toolName, input.GetRawText(), ToolRegistry.RiskOf(toolName)))
                    {
                        messages.Add(new { role = "tool", tool_call_id = toolId, content = JsonSerializer.Serialize(new { error = AgentNudges.DeniedByUserResult, guidance = AgentNudges.DeniedByUserInstruction }) });
                        continue;
                    }

                    var stopwatch = Stopwatch.StartNew();
                    var toolResult = await ToolRegistry.Dispatch(_tools, toolName, input);
                    stopwatch.Stop();
                    var resultPayload = JsonSerializer.Serialize(toolResult);
                    bool toolFailed = AgentNudges.LooksLikeToolFailure(resultPayload);
                    if (toolFailed)
                        DebugLog.Log(LogCategory.ToolCall, $"{toolName} ({stopwatch.ElapsedMilliseconds} ms, FEHLER)", $"Input:\n{input.GetRawText()}\n\nErgebnis:\n{resultPayload}");
                    BetaLog.LogToolCall(toolName, stopwatch.ElapsedMilliseconds, !toolFailed, resultPayload.Length);

                    // Each name in the search_tools result is added to the unlocked set, making
                    // those tools available from the next round on.
                    if (toolName == "search_tools" && toolResult is List<object>)
                        foreach (var item in JsonDocument.Parse(resultPayload).RootElement.EnumerateArray())
                            if (item.TryGetProperty("name", out var n)) _unlockedTools.Add(n.GetString());

                    await ToolGapLog.TrackAsync(_settings, toolName, input);

                    // The pictures cannot go into a tool message; they follow in one extra user message.
                    if (toolName == "capture_views")
                    {
                        // The screenshot paths are collected for one image message after all
                        // calls; the tool message itself gets the untruncated payload.
                        foreach (var shot in JsonDocument.Parse(resultPayload).RootElement.GetProperty("screenshots").EnumerateArray())
                            if (shot.TryGetProperty("screenshot_path", out var p)) pictures.Add(p.GetString());
                        messages.Add(new { role = "tool", tool_call_id = toolId, content = resultPayload });
                        continue;
                    }

                    // Failed results are wrapped with guidance for the model before the text is
                    // truncated when needed.
                    if (toolFailed)
                        resultPayload = JsonSerializer.Serialize(new { result = toolResult, agent_guidance = AgentNudges.ToolFailedInstruction });
                    messages.Add(new { role = "tool", tool_call_id = toolId, content = AgentNudges.TruncateToolResultIfNeeded(resultPayload) });
                }
                // The image message follows all tool messages of the round, so the tool replies
                // stay directly behind the assistant message.
                if (pictures.Count > 0)
                    messages.Add(new { role = "user", content = UserContent("Bilder aus capture_views (in dieser Reihenfolge):", pictures) });
            }

            // If the model produced no text at all, nothing is added to the history, not even the
            // activity entry.
            if (assistantReplyParts.Count > 0)
            {
                if (activityEntries.Count > 0)
                    history.Add(new ChatMessage { Role = "activity", Text = JsonSerializer.Serialize(activityEntries) });
                // All text parts, intermediate notes included, are joined with newlines into one
                // assistant message.
                history.Add(new ChatMessage { Role = "assistant", Text = string.Join("\n", assistantReplyParts) });
            }
        }

        /// <summary>One request with the instruction as system message, no tools and no history.</summary>
        public async Task<string> SummarizeAsync(string text, string instruction)
        {
            var model = ModelRegistry.FindById(_settings.Model);
            var messages = new object[] { new { role = "system", content = instruction }, new { role = "user", content = text } };
            using var doc = await PostAsync(model, new { model = DeploymentOf(model), messages }, "Zusammenfassung fehlgeschlagen");
            var content = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content");
            return content.ValueKind == JsonValueKind.String ? content.GetString() : "";
        }

        /// <summary>
        /// A missing property counts as 0; a present non-number value makes GetInt64 throw.
        /// </summary>
        private static long ReadLong(JsonElement root, string prop) => root.TryGetProperty(prop, out var a) ? a.GetInt64() : 0;
    }
}
