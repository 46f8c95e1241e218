/*
 * Runs one chat turn, or a one-shot summary, through the codex command-line tool and turns its
 * JSON event lines back into a reply. SendAsync builds the argument list: an optional resume of
 * the kept thread, then ConfigArgs, the images, and a trailing "-", with the prompt handed to
 * CliRunner separately. RunAsync runs the tool and parses the event lines. In SendAsync, the
 * thread.started event updates the thread id and turn.completed adds the token usage. The MCP
 * activity is cleared before the run and collected by Finish afterwards, so it covers only this
 * turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// Chat client that drives the Codex CLI non-interactively (codex exec --json). The Inventor
    /// tools reach it through this client's MCP endpoint; its own shell tools stay off. The CLI's
    /// thread id is kept so the next message resumes the conversation.
    /// </summary>
    public class CodexCliClient : CliAgentClient
    {
        /// <summary>
        /// The key reaches the CLI only through this environment variable. RunAsync sets it
        /// whenever a key exists, but a custom provider names it via env_key only when BaseUrl is
        /// also set.
        /// </summary>
        private const string KeyVariable = "INVENTORKI_CODEX_API_KEY";
        /// <summary>
        /// Null until a thread.started event arrives, and ResetSession sets it back to null so the
        /// next SendAsync starts a new thread.
        /// </summary>
        private string _threadId;

        public CodexCliClient(Settings settings, InventorTools tools) : base(settings, tools)
        {
        }

        public override void ResetSession() => _threadId = null;

        /// <summary>
        /// Settings.BaseUrl, when set, becomes a Responses-API model provider (with the settings'
        /// key, if any); otherwise the CLI uses its own login and provider.
        /// </summary>
        private List<string> ConfigArgs(string instructions, bool withTools)
        {
            // The instructions are JSON-serialized so that quotes and line breaks stay inside one
            // quoted config value.
            var args = new List<string> { "--json", "--skip-git-repo-check", "--disable", "shell_tool", "--disable", "unified_exec",
                "-c", "developer_instructions=" + JsonSerializer.Serialize(instructions) };
            // Only chat turns get the Inventor MCP server, with its tools set to approve without a
            // prompt in the CLI.
            if (withTools)
                args.AddRange(new[] { "-c", $"mcp_servers.inventor={{url=\"{_mcp.Url}\",default_tools_approval_mode=\"approve\"}}" });
            if (!string.IsNullOrWhiteSpace(_settings.BaseUrl))
            {
                // Without a key, env_key is left out entirely. A trailing slash on BaseUrl is
                // trimmed before it is serialized.
                var keyPart = string.IsNullOrWhiteSpace(_settings.CurrentApiKey) ? "" : $",env_key=\"{KeyVariable}\"";
                args.AddRange(new[] { "-c", "model_provider=\"inventorki\"", "-c",
                    $"model_providers.inventorki={{name=\"InventorKI\",base_url={JsonSerializer.Serialize(_settings.BaseUrl.TrimEnd('/'))},wire_api=\"responses\"{keyPart}}}" });
            }
            return args;
        }

        /// <summary>Runs codex exec and returns the events it printed; a failed turn throws.</summary>
        private async Task<List<JsonElement>> RunAsync(List<string> args, string prompt)
        {
            var env = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(_settings.CurrentApiKey)) env[KeyVariable] = _settings.CurrentApiKey;
            var (exit, output, error) = await CliRunner.RunAsync("codex", args, env, prompt);
            // Only lines starting with "{" are parsed as events, and all other output is ignored.
            var events = output.Split('\n').Where(l => l.TrimStart().StartsWith("{")).Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();
            // A turn.failed event throws with its message even if turn.completed is also present.
            // With neither event, the exit code and error output go into the log and the
            // exception.
            var failure = events.FirstOrDefault(e => e.GetProperty("type").GetString() == "turn.failed");
            if (failure.ValueKind != JsonValueKind.Undefined)
                throw new InvalidOperationException("Codex: " + failure.GetProperty("error").GetProperty("message").GetString());
            if (!events.Any(e => e.GetProperty("type").GetString() == "turn.completed"))
            {
                DebugLog.Log(LogCategory.ApiError, $"Codex beendet mit {exit}", error);
                throw new InvalidOperationException($"Codex lieferte kein Ergebnis (Exit {exit}): {error.Trim()}");
            }
            return events;
        }

        /// <summary>
        /// Joins the text of every completed agent_message item with newlines. With no such item,
        /// the reply is empty.
        /// </summary>
        private static string ReplyOf(List<JsonElement> events) => string.Join("\n", events
            .Where(e => e.GetProperty("type").GetString() == "item.completed")
            .Select(e => e.GetProperty("item"))
            .Where(i => i.GetProperty("type").GetString() == "agent_message")
            .Select(i => i.GetProperty("text").GetString()));

        public override async Task SendAsync(List<ChatMessage> history)
        {
            Permissions.BeginRequest();
            var message = history.Last(m => m.Role == "user");
            var args = new List<string> { "exec" };
            // resume and the thread id follow exec directly, ahead of all options.
            if (_threadId != null) args.AddRange(new[] { "resume", _threadId });
            args.AddRange(ConfigArgs(ClaudeApiClient.SystemPrompt(), true));
            foreach (var image in message.ImagePaths ?? new List<string>())
                args.AddRange(new[] { "--image", image });
            args.Add("-");
            // Discards activity left from earlier calls so Finish reports only the tools run in
            // this turn.
            _mcp.TakeActivity();
            var events = await RunAsync(args, message.Text ?? "");

            foreach (var e in events)
            {
                var type = e.GetProperty("type").GetString();
                if (type == "thread.started") _threadId = e.GetProperty("thread_id").GetString();
                // Codex's cached_input_tokens fills the cache-read slot. Fields that are missing
                // count as 0 through Long.
                if (type == "turn.completed" && e.TryGetProperty("usage", out var u))
                    Usage.Add(Long(u, "input_tokens"), Long(u, "output_tokens"), Long(u, "cache_write_input_tokens"), Long(u, "cached_input_tokens"), 0);
            }
            var text = ReplyOf(events);
            Finish(history, text);
        }

        /// <summary>A one-shot run with the instruction, no Inventor tools and no saved thread.</summary>
        public override async Task<string> SummarizeAsync(string text, string instruction)
        {
            // --ephemeral and the missing Inventor tools keep summaries out of the chat thread,
            // and _threadId is left untouched.
            var args = new List<string> { "exec", "--ephemeral" };
            args.AddRange(ConfigArgs(instruction, false));
            args.Add("-");
            return ReplyOf(await RunAsync(args, text));
        }

    }
}
