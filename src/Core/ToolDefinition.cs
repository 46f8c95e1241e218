using System;
using System.Text.Json;

namespace InventorKI.AddIn.Core
{
    /// <summary>Risk level of a tool; it decides whether the user is asked before the call.</summary>
    public enum ToolRisk
    {
        ReadOnly,
        Modify,
        Delete,
        Internal,
    }

    /// <summary>Document types a tool applies to, as a bit set.</summary>
    [Flags]
    public enum DocScope
    {
        Part = 1,
        Assembly = 2,
        Drawing = 4,
        Any = Part | Assembly | Drawing,
    }

    public class ToolDefinition
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public JsonElement InputSchema { get; set; }
        public ToolRisk Risk { get; set; }
    }
}
