using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// A model back end as the chat pane drives it: SendAsync runs one user request to its end and
    /// appends the reply (and an activity entry) to the history; the events report progress.
    /// </summary>
    public interface IChatClient
    {
        event Action<string> OnAssistantText;
        event Action<string> OnIntermediateNote;
        event Action<string, string> OnToolCall;

        PermissionManager Permissions { get; }
        TokenUsageStats Usage { get; }

        Task SendAsync(List<ChatMessage> history);

        /// <summary>One request without tools and without the chat history, e.g. for compaction.</summary>
        Task<string> SummarizeAsync(string text, string instruction);
    }
}
