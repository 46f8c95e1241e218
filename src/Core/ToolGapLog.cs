using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// Local record of the capability gaps that run_dynamic_code calls name, so the developers see
    /// which tools are missing. One line per call under %APPDATA%/InventorKI.
    /// </summary>
    public static class ToolGapLog
    {
        public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "InventorKI", "tool-gaps.log");

        /// <summary>
        /// What every client does after a run_dynamic_code call: the capability_gap text is logged
        /// and uploaded only when TrackToolGaps is set. A missing field is passed on as null. The
        /// upload is awaited inside the tool loop, so its duration adds to the round; an exception
        /// from it propagates to the caller.
        /// </summary>
        public static async Task TrackAsync(Settings settings, string toolName, JsonElement input)
        {
            if (toolName != "run_dynamic_code" || !settings.TrackToolGaps) return;
            string? gap = input.TryGetProperty("capability_gap", out var gapEl) ? gapEl.GetString() : null;
            Log(gap);
            await TelemetryUploader.SendAsync(settings, "tool_gap", gap, null);
        }

        public static void Log(string? gap)
        {
            if (string.IsNullOrWhiteSpace(gap)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{gap.Trim()}\n");
            }
            catch { /* fail-soft: a gap that cannot be written must not stop the tool round */ }
        }
    }
}
