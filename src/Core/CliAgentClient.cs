using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// What the command-line agent clients share: the permission setup, the MCP endpoint through
    /// which the CLI reaches the Inventor tools, and how a finished run enters the chat history.
    /// </summary>
    public abstract class CliAgentClient : IChatClient, IDisposable
    {
        protected readonly Settings _settings;
        protected readonly McpToolEndpoint _mcp;

        public event Action<string> OnAssistantText;
        public event Action<string> OnIntermediateNote;
        public event Action<string, string> OnToolCall;
        public PermissionManager Permissions { get; }
        public TokenUsageStats Usage { get; } = new TokenUsageStats();

        protected CliAgentClient(Settings settings, InventorTools tools)
        {
            _settings = settings;
            Permissions = PermissionManager.FromSettings(settings);
            _mcp = new McpToolEndpoint(tools, Permissions, settings, (name, input) => OnToolCall?.Invoke(name, input));
        }

        public abstract Task SendAsync(List<ChatMessage> history);

        public abstract Task<string> SummarizeAsync(string text, string instruction);

        /// <summary>The next message starts a new CLI conversation.</summary>
        public abstract void ResetSession();

        /// <summary>Reports the reply and adds it, after an activity entry when tools ran, to the history.</summary>
        protected void Finish(List<ChatMessage> history, string text)
        {
            OnAssistantText?.Invoke(text);
            var activity = _mcp.TakeActivity();
            if (activity.Count > 0)
                history.Add(new ChatMessage { Role = "activity", Text = JsonSerializer.Serialize(activity) });
            history.Add(new ChatMessage { Role = "assistant", Text = text });
        }

        protected static long Long(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

        public void Dispose() => _mcp.Dispose();
    }
}
