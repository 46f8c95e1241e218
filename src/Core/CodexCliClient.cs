using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace InventorKI.AddIn.Core
{
    public class CodexCliClient : OpenAiApiClient { public CodexCliClient(Settings settings, InventorTools t) : base(settings, t) {} public void ResetSession() {} }
}
