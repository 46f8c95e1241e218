/*
 * Holds the fixed catalogue of selectable models with provider, wire format, tool-loop rating, key
 * requirement and default endpoint, and answers lookups by model id and by provider.
 */
using System.Collections.Generic;
using System.Linq;

namespace InventorKI.AddIn.Core
{
    /// <summary>Wire format of a model entry; ChatClientFactory picks the client by it.</summary>
    public enum ApiFormat
    {
        Anthropic,
        OpenAI,
        AzureOpenAI,
        ClaudeCodeCli,
        CodexCli,
    }

    /// <summary>How well the model handles the agentic tool loop.</summary>
    public enum Compatibility
    {
        Good,
        Limited,
        Basic,
    }

    public class ModelInfo
    {
        public string Provider { get; set; } = "";
        /// <summary>Id sent to the service; for Azure the deployment name follows "azure/".</summary>
        public string ModelId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        /// <summary>
        /// OpenAiApiClient uses the format to choose between the Azure URL shape with an api-key
        /// header and the plain chat/completions URL.
        /// </summary>
        public ApiFormat Format { get; set; }
        public Compatibility Compatibility { get; set; }
        /// <summary>
        /// False for the local server and both CLI entries; OpenAiApiClient then sends no bearer
        /// header.
        /// </summary>
        public bool NeedsApiKey { get; set; } = true;
        /// <summary>
        /// Used when Settings.BaseUrl is blank; the Azure entry's default is empty, so its address
        /// comes only from Settings.BaseUrl.
        /// </summary>
        public string? DefaultBaseUrl { get; set; }
        public bool Implemented { get; set; } = true;

        /// <summary>
        /// Models rated Good show only their name; others get the rating appended, for example
        /// "Claude Haiku 4.5 (Limited)".
        /// </summary>
        public string ModelDropdownLabel => Compatibility == Compatibility.Good ? DisplayName : $"{DisplayName} ({Compatibility})";
    }

    public static class ModelRegistry
    {
        /// <summary>The first entry is the default model.</summary>
        public static List<ModelInfo> Models { get; } = new List<ModelInfo>
        {
            new ModelInfo { Provider = "Anthropic", ModelId = "claude-sonnet-4-5", DisplayName = "Claude Sonnet 4.5", Format = ApiFormat.Anthropic, Compatibility = Compatibility.Good },
            new ModelInfo { Provider = "Anthropic", ModelId = "claude-opus-4-1", DisplayName = "Claude Opus 4.1", Format = ApiFormat.Anthropic, Compatibility = Compatibility.Good },
            new ModelInfo { Provider = "Anthropic", ModelId = "claude-haiku-4-5", DisplayName = "Claude Haiku 4.5", Format = ApiFormat.Anthropic, Compatibility = Compatibility.Limited },
            new ModelInfo { Provider = "OpenAI", ModelId = "gpt-4.1", DisplayName = "GPT-4.1", Format = ApiFormat.OpenAI, Compatibility = Compatibility.Good, DefaultBaseUrl = "https://api.openai.com/v1" },
            new ModelInfo { Provider = "Azure OpenAI", ModelId = "azure/gpt-4.1", DisplayName = "GPT-4.1 (Azure)", Format = ApiFormat.AzureOpenAI, Compatibility = Compatibility.Good, DefaultBaseUrl = "" },
            new ModelInfo { Provider = "Lokal", ModelId = "llama3.1", DisplayName = "Lokales Modell (llama3.1)", Format = ApiFormat.OpenAI, Compatibility = Compatibility.Basic, NeedsApiKey = false, DefaultBaseUrl = "http://localhost:11434/v1" },
            new ModelInfo { Provider = "Claude Code", ModelId = "claude-code", DisplayName = "Claude Code (CLI)", Format = ApiFormat.ClaudeCodeCli, Compatibility = Compatibility.Good, NeedsApiKey = false },
            new ModelInfo { Provider = "Codex", ModelId = "codex", DisplayName = "Codex (CLI)", Format = ApiFormat.CodexCli, Compatibility = Compatibility.Good, NeedsApiKey = false },
        };

        /// <summary>An unknown id falls back to the default model.</summary>
        public static ModelInfo FindById(string id) => Models.Find(m => m.ModelId == id) ?? Models[0];

        /// <summary>
        /// Distinct lists each provider once, although the first provider has three entries.
        /// </summary>
        public static List<string> Providers() => Models.Select(m => m.Provider).Distinct().ToList();

        /// <summary>
        /// An unknown provider gives an empty list, not null.
        /// </summary>
        public static List<ModelInfo> ModelsForProvider(string provider) => Models.FindAll(m => m.Provider == provider);
    }
}
