using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    public enum PermissionDecision
    {
        Denied,
        AllowedOnce,
        AllowedForRequest,
        AllowedForSession,
        /// <summary>Passed without asking: a read or internal tool, or agent mode.</summary>
        AutoAllowed,
    }

    public class PermissionRequest
    {
        public string ToolName { get; set; } = "";
        public string InputJson { get; set; } = "";
        public ToolRisk Risk { get; set; }
    }

    /// <summary>
    /// Decides whether a tool call may run. Read and internal tools pass unless ConfirmReadToolsToo;
    /// agent mode passes everything; otherwise AskUser decides, and a grant for the request lasts
    /// until the next BeginRequest, one for the session until ResetSession. Without AskUser nothing
    /// that needs asking passes.
    /// </summary>
    public class PermissionManager
    {
        private readonly HashSet<string> _grantedForRequest = new HashSet<string>();
        private readonly HashSet<string> _grantedForSession = new HashSet<string>();

        public bool ConfirmReadToolsToo { get; set; }
        public bool AgentModeEnabled { get; set; }
        public Func<PermissionRequest, Task<PermissionDecision>>? AskUser { get; set; }

        /// <summary>Reports every decision: tool name, risk, decision.</summary>
        public event Action<string, ToolRisk, PermissionDecision>? OnDecision;

        /// <summary>
        /// A client's manager: the settings are copied once when the client is built, so changing
        /// them later does not reach it; every decision goes to the debug log.
        /// </summary>
        public static PermissionManager FromSettings(Settings settings)
        {
            var permissions = new PermissionManager { ConfirmReadToolsToo = settings.ConfirmReadToolsToo, AgentModeEnabled = settings.AgentModeEnabled };
            permissions.OnDecision += (toolName, risk, decision) =>
                DebugLog.Log(LogCategory.Permission, $"{toolName} ({risk}): {decision}", null);
            return permissions;
        }

        public void BeginRequest() => _grantedForRequest.Clear();

        public void ResetSession()
        {
            _grantedForRequest.Clear();
            _grantedForSession.Clear();
        }

        public async Task<bool> AuthorizeAsync(string toolName, string inputJson, ToolRisk risk)
        {
            var decision = await DecideAsync(toolName, inputJson, risk);
            if (decision == PermissionDecision.AllowedForRequest) _grantedForRequest.Add(toolName);
            if (decision == PermissionDecision.AllowedForSession) _grantedForSession.Add(toolName);
            OnDecision?.Invoke(toolName, risk, decision);
            return decision != PermissionDecision.Denied;
        }

        private async Task<PermissionDecision> DecideAsync(string toolName, string inputJson, ToolRisk risk)
        {
            bool readOrInternal = risk == ToolRisk.ReadOnly || risk == ToolRisk.Internal;
            if (AgentModeEnabled || (readOrInternal && !ConfirmReadToolsToo))
                return PermissionDecision.AutoAllowed;
            if (_grantedForSession.Contains(toolName))
                return PermissionDecision.AllowedForSession;
            if (_grantedForRequest.Contains(toolName))
                return PermissionDecision.AllowedForRequest;
            if (AskUser == null)
                return PermissionDecision.Denied;
            return await AskUser(new PermissionRequest { ToolName = toolName, InputJson = inputJson, Risk = risk });
        }
    }
}
