using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// Chat client that drives the Claude Code CLI non-interactively (JSON output). The Inventor
    /// tools reach it through this client's MCP endpoint; its own file and shell tools stay off.
    /// The CLI's session id is kept so the next message resumes the conversation.
    /// </summary>
    public class ClaudeCodeClient : IChatClient, IDisposable
    {
        private readonly Settings _settings;
        private readonly McpToolEndpoint _mcp;
        private string _sessionId;

        public event Action<string> OnAssistantText;
        public event Action<string> OnIntermediateNote;
        public event Action<string, string> OnToolCall;
        public PermissionManager Permissions { get; } = new PermissionManager();
        public TokenUsageStats Usage { get; } = new TokenUsageStats();

        public ClaudeCodeClient(Settings settings, InventorTools tools)
        {
            _settings = settings;
            Permissions.ConfirmReadToolsToo = settings.ConfirmReadToolsToo;
            Permissions.AgentModeEnabled = settings.AgentModeEnabled;
            Permissions.OnDecision += (toolName, risk, decision) =>
                DebugLog.Log(LogCategory.Permission, $"{toolName} ({risk}): {decision}", null);
            _mcp = new McpToolEndpoint(tools, Permissions, (name, input) => OnToolCall?.Invoke(name, input));
        }

        /// <summary>The next message starts a new CLI conversation.</summary>
        public void ResetSession() => _sessionId = null;

        /// <summary>
        /// The model service comes from Settings.BaseUrl when set, the key from the settings when
        /// there is one; otherwise the CLI uses its own login. Tool search stays off so every
        /// Inventor tool is directly callable.
        /// </summary>
        private Dictionary<string, string> Environment()
        {
            var env = new Dictionary<string, string> { ["ENABLE_TOOL_SEARCH"] = "false" };
            if (!string.IsNullOrWhiteSpace(_settings.BaseUrl)) env["ANTHROPIC_BASE_URL"] = _settings.BaseUrl.TrimEnd('/');
            if (!string.IsNullOrWhiteSpace(_settings.CurrentApiKey)) env["ANTHROPIC_API_KEY"] = _settings.CurrentApiKey;
            return env;
        }

        private async Task<JsonElement> RunAsync(List<string> args, string prompt)
        {
            var (exit, output, error) = await CliRunner.RunAsync("claude", args, Environment(), prompt);
            var line = output.Split('\n').LastOrDefault(l => l.TrimStart().StartsWith("{"));
            if (line == null)
            {
                DebugLog.Log(LogCategory.ApiError, $"Claude Code beendet mit {exit}", error);
                throw new InvalidOperationException($"Claude Code lieferte kein Ergebnis (Exit {exit}): {error.Trim()}");
            }
            var result = JsonDocument.Parse(line).RootElement.Clone();
            if (result.TryGetProperty("is_error", out var isError) && isError.GetBoolean())
                throw new InvalidOperationException("Claude Code: " + (result.TryGetProperty("result", out var r) ? r.GetString() : output));
            return result;
        }

        public async Task SendAsync(List<ChatMessage> history)
        {
            Permissions.BeginRequest();
            var message = history.Last(m => m.Role == "user");
            var prompt = message.Text ?? "";
            if (message.ImagePaths?.Count > 0)
                prompt += "\n\nAngehaengte Bilder: " + string.Join(", ", message.ImagePaths);

            var mcpConfig = JsonSerializer.Serialize(new { mcpServers = new { inventor = new { type = "http", url = _mcp.Url } } });
            var args = new List<string>
            {
                "-p", "--output-format", "json", "--tools", "", "--strict-mcp-config", "--mcp-config", mcpConfig,
                "--allowedTools", "mcp__inventor", "--system-prompt", ClaudeApiClient.SystemPrompt(),
            };
            if (_sessionId != null) args.AddRange(new[] { "--resume", _sessionId });
            _mcp.TakeActivity();
            var result = await RunAsync(args, prompt);

            _sessionId = result.GetProperty("session_id").GetString();
            if (result.TryGetProperty("usage", out var u))
                Usage.Add(Long(u, "input_tokens"), Long(u, "output_tokens"), Long(u, "cache_creation_input_tokens"), Long(u, "cache_read_input_tokens"), 0);
            var text = result.TryGetProperty("result", out var r) ? r.GetString() ?? "" : "";
            OnAssistantText?.Invoke(text);
            var activity = _mcp.TakeActivity();
            if (activity.Count > 0)
                history.Add(new ChatMessage { Role = "activity", Text = JsonSerializer.Serialize(activity) });
            history.Add(new ChatMessage { Role = "assistant", Text = text });
        }

        /// <summary>A one-shot run with the instruction as system prompt, no tools and no saved session.</summary>
        public async Task<string> SummarizeAsync(string text, string instruction)
        {
            var args = new List<string> { "-p", "--output-format", "json", "--tools", "", "--strict-mcp-config", "--no-session-persistence", "--system-prompt", instruction };
            var result = await RunAsync(args, text);
            return result.TryGetProperty("result", out var r) ? r.GetString() ?? "" : "";
        }

        private static long Long(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

        public void Dispose() => _mcp.Dispose();
    }
}
