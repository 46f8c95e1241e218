using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace InventorKI.AddIn.Core
{
    public class ClaudeCodeClient : OpenAiApiClient { public ClaudeCodeClient(Settings settings, InventorTools t) : base(settings, t) {} public void ResetSession() {} }
    public class CodexCliClient : OpenAiApiClient { public CodexCliClient(Settings settings, InventorTools t) : base(settings, t) {} public void ResetSession() {} }
}
