using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace InventorKI.AddIn.Core
{
    public class OpenAiApiClient : IChatClient { public OpenAiApiClient(Settings s, InventorTools t) {} public event Action<string> OnAssistantText, OnIntermediateNote; public event Action<string,string> OnToolCall; public PermissionManager Permissions {get;} = new(); public TokenUsageStats Usage {get;} = new(); public Task SendAsync(List<ChatMessage> h) => throw new NotSupportedException(); public Task<string> SummarizeAsync(string a, string b) => throw new NotSupportedException(); }
    public class ClaudeCodeClient : OpenAiApiClient { public ClaudeCodeClient(Settings settings, InventorTools t) : base(settings, t) {} public void ResetSession() {} }
    public class CodexCliClient : OpenAiApiClient { public CodexCliClient(Settings settings, InventorTools t) : base(settings, t) {} public void ResetSession() {} }
}
