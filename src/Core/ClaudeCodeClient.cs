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
    public class ClaudeCodeClient : CliAgentClient
    {
        private string _sessionId;

        public ClaudeCodeClient(Settings settings, InventorTools tools) : base(settings, tools)
        {
        }

        public override void ResetSession() => _sessionId = null;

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

        public override async Task SendAsync(List<ChatMessage> history)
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
            Finish(history, text);
        }

        /// <summary>A one-shot run with the instruction as system prompt, no tools and no saved session.</summary>
        public override async Task<string> SummarizeAsync(string text, string instruction)
        {
            var args = new List<string> { "-p", "--output-format", "json", "--tools", "", "--strict-mcp-config", "--no-session-persistence", "--system-prompt", instruction };
            var result = await RunAsync(args, text);
            return result.TryGetProperty("result", out var r) ? r.GetString() ?? "" : "";
        }

    }
}
