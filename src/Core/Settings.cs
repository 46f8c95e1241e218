using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InventorKI.AddIn.Core
{
    public enum ChatCompressionLevel
    {
        Light,
        Standard,
        Aggressive,
    }

    /// <summary>
    /// User settings, stored as JSON under %APPDATA%/InventorKI. API keys are kept per provider;
    /// CurrentApiKey is the key of the selected provider.
    /// </summary>
    public class Settings
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        public static string FolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "InventorKI");

        private static string FilePath => Path.Combine(FolderPath, "settings.json");

        public string Provider { get; set; } = ModelRegistry.Models[0].Provider;
        public string Model { get; set; } = ModelRegistry.Models[0].ModelId;
        /// <summary>Server address of the model service; empty means the provider's public address.</summary>
        public string BaseUrl { get; set; } = "";
        public Dictionary<string, string> ApiKeysByProvider { get; set; } = new Dictionary<string, string>();
        public bool ConfirmReadToolsToo { get; set; }
        public bool AgentModeEnabled { get; set; }
        /// <summary>Automatic continuations while a plan has open steps; -1 = unlimited.</summary>
        public int AutoContinueBudget { get; set; } = 5;
        public ChatCompressionLevel ChatCompressionLevel { get; set; } = ChatCompressionLevel.Standard;
        public bool TrackToolGaps { get; set; } = true;
        public bool ShareBetaData { get; set; }
        public bool SaveChatHistoryLocally { get; set; } = true;
        public bool ConsentAccepted { get; set; }
        public bool AddInLoadRulesCleanupDone { get; set; }
        public string WebSearchApiKey { get; set; } = "";
        public string WebSearchUrl { get; set; } = "https://api.search.brave.com/res/v1/web/search";
        /// <summary>Upload endpoint for feedback, beta diagnostics and tool gaps; empty = not configured.</summary>
        public string TelemetryUrl { get; set; } = "";
        /// <summary>Text file holding the published version number, read by the update check.</summary>
        public string UpdateCheckUrl { get; set; } = "https://downloads.example/version.txt";
        public string WebsiteUrl { get; set; } = "";
        public string ImpressumUrl { get; set; } = "";
        public string DatenschutzUrl { get; set; } = "";

        [JsonIgnore]
        public string CurrentApiKey
        {
            get => ApiKeysByProvider.TryGetValue(Provider ?? "", out var key) ? key : "";
            set => ApiKeysByProvider[Provider ?? ""] = value ?? "";
        }

        /// <summary>A missing or broken file gives the defaults.</summary>
        public static Settings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), JsonOptions) ?? new Settings();
            }
            catch { }
            return new Settings();
        }

        public void Save()
        {
            Directory.CreateDirectory(FolderPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        }
    }
}
