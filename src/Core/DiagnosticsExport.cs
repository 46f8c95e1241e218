/*
 * Builds the diagnostics report in memory from the settings, the debug log snapshot, tool usage
 * counts and the beta log file, masks the configured keys, then writes it as a timestamped
 * Markdown file in the beta log folder and returns that path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// Writes one Markdown file for support: version and settings overview, this session's debug
    /// log, the beta diagnostics file and the tool usage stats. Configured keys are blanked out.
    /// </summary>
    public static class DiagnosticsExport
    {
        public static string Export(Settings settings)
        {
            var sb = new StringBuilder();
            sb.Append("# InventorKI Diagnose\n\n");
            sb.Append($"Erstellt: {DateTime.Now:yyyy-MM-dd HH:mm:ss}  \nVersion: {UpdateCheck.GetLocalVersionNumber()}  \n");
            sb.Append($"Modell: {settings.Model} ({settings.Provider})  \nAgent-Modus: {settings.AgentModeEnabled}  \nBeta-Daten: {settings.ShareBetaData}\n\n");

            sb.Append("## Debug-Log\n\n");
            foreach (var entry in DebugLog.Recent)
            {
                sb.Append($"[{entry.Timestamp:HH:mm:ss}] {entry.Category} {entry.Summary}\n");
                if (!string.IsNullOrEmpty(entry.Detail)) sb.Append(entry.Detail).Append('\n');
            }

            sb.Append("\n## Werkzeug-Nutzung\n\n");
            foreach (var (name, count, chars) in BetaLog.UsageStats())
                sb.Append($"- {name}: {count} Aufrufe, {chars} Zeichen\n");

            sb.Append("\n## Beta-Diagnostik\n\n");
            // A missing beta diagnostics file yields a placeholder line instead of an exception.
            sb.Append(File.Exists(BetaLog.FilePath) ? File.ReadAllText(BetaLog.FilePath) : "(keine)\n");

            var text = sb.ToString();
            // Masking runs over the finished text, so a key is replaced wherever it appears,
            // including inside log details and the beta file; blank keys are left out.
            foreach (var key in settings.ApiKeysByProvider.Values.Append(settings.WebSearchApiKey).Where(k => !string.IsNullOrWhiteSpace(k)))
                text = text.Replace(key, "***");

            // The folder is created first so the write also works when the beta log folder does
            // not exist yet.
            Directory.CreateDirectory(BetaLog.FolderPath);
            var path = Path.Combine(BetaLog.FolderPath, $"diagnose-{DateTime.Now:yyyyMMdd-HHmmss}.md");
            File.WriteAllText(path, text);
            return path;
        }
    }
}
