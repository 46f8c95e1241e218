/*
 * Writes an opt-in diagnostics log as Markdown sections appended to a file under roaming app data,
 * and keeps per-tool call counts and result sizes in memory. Nothing is recorded while Enabled is
 * false. TryUploadAsync sends only the part of the file after a stored character offset and
 * advances that offset only after a successful send. ClearFile restarts the file, the counters and
 * the offset together. I/O errors are swallowed so logging never stops the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    public static class BetaLog
    {
        public static bool Enabled { get; set; } = false;

        /// <summary>
        /// Guards both ToolUsage and the writes to the log file.
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        /// Per tool name: number of calls and sum of result characters.
        /// </summary>
        private static readonly Dictionary<string, (int count, long chars)> ToolUsage = new();

        public static string FolderPath
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "InventorKI");
            }
        }

        public static string FilePath => System.IO.Path.Combine(FolderPath, "beta-diagnostics.md");
        private static string OffsetFilePath => System.IO.Path.Combine(FolderPath, "beta-diagnostics.offset");

        public static void LogChatMessage(string role, string text)
        {
            if (!Enabled || string.IsNullOrEmpty(text)) return;
            Append($"Chat ({role})", text);
        }

        public static void LogToolCall(string toolName, long elapsedMs, bool success, int resultChars = 0)
        {
            if (!Enabled) return;
            lock (Lock)
            {
                // For a first call TryGetValue leaves stats at (0, 0), so the entry becomes (1,
                // resultChars).
                ToolUsage.TryGetValue(toolName, out var stats);
                ToolUsage[toolName] = (stats.count + 1, stats.chars + resultChars);
            }
            // Tokens are estimated as chars / 4 with integer division, e.g. 2000 result chars show
            // as ~500.
            Append($"Tool-Aufruf: {toolName} ({elapsedMs} ms, {(success ? "ok" : "FEHLER")}, ~{resultChars / 4} Tokens)", null);
        }

        public static void LogError(string source, string message, string detail)
        {
            if (!Enabled) return;
            Append($"FEHLER [{source}]: {message}", detail);
        }

        /// <summary>
        /// Each entry is a level-2 heading with local timestamp and heading text, then the trimmed
        /// body if any, then a blank line; only the file write is under the lock.
        /// </summary>
        private static void Append(string heading, string? body)
        {
            try
            {
                System.IO.Directory.CreateDirectory(FolderPath);
                var sb = new StringBuilder();
                sb.Append("## ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(" - ").Append(heading).Append('\n');
                if (!string.IsNullOrEmpty(body))
                {
                    sb.Append(body.Trim()).Append('\n');
                }
                sb.Append('\n');
                lock (Lock) { System.IO.File.AppendAllText(FilePath, sb.ToString()); }
            }
            catch { /* Logging darf App niemals scheitern lassen */ }
        }

        public static IReadOnlyList<(string name, int count, long chars)> UsageStats()
        {
            lock (Lock)
            {
                // ToList materialises the snapshot inside the lock; entries come sorted by total
                // result characters, largest first.
                return ToolUsage
                    .OrderByDescending(kv => kv.Value.chars)
                    .Select(kv => (kv.Key, kv.Value.count, kv.Value.chars))
                    .ToList();
            }
        }

        public static void LogRawExchange(string requestJson, string responseJson)
        {
            if (!Enabled) return;
            Append(
                "API-Rohdaten",
                "### Anfrage\n```json\n" + requestJson + "\n```\n\n### Antwort\n```json\n" + responseJson + "\n```");
        }

        public static async Task TryUploadAsync(Settings settings)
        {
            if (!Enabled || !TelemetryUploader.IsConfigured(settings))
            {
                return;
            }

            string content;
            try
            {
                content = System.IO.File.Exists(FilePath) ? System.IO.File.ReadAllText(FilePath) : "";
            }
            catch
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            // The offset counts characters of the file text, not bytes; one beyond the content,
            // e.g. after the file was cleared or replaced, restarts from the beginning.
            long offset = ReadOffset();
            if (offset < 0 || offset > content.Length)
            {
                offset = 0;
            }

            string newPart = content.Substring((int)offset);
            if (string.IsNullOrWhiteSpace(newPart))
            {
                return;
            }

            // On a failed send the offset stays, so the same part is sent again next time together
            // with anything appended since.
            bool sent = await TelemetryUploader.SendAsync(settings, "beta_diagnostics", newPart);
            if (sent)
            {
                WriteOffset(content.Length);
            }
        }

        private static long ReadOffset()
        {
            try
            {
                if (!System.IO.File.Exists(OffsetFilePath))
                {
                    return 0;
                }

                var text = System.IO.File.ReadAllText(OffsetFilePath).Trim();
                // A missing, unreadable or non-numeric offset file means start from 0.
                return long.TryParse(text, out var value) ? value : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static void WriteOffset(long value)
        {
            try
            {
                System.IO.Directory.CreateDirectory(FolderPath);
                System.IO.File.WriteAllText(OffsetFilePath, value.ToString());
            }
            catch { }
        }

        public static void ClearFile()
        {
            try
            {
                // Replacing the content with a fresh header drops all earlier entries; the offset
                // is reset to 0 so the next upload starts at that header.
                lock (Lock) { System.IO.Directory.CreateDirectory(FolderPath); System.IO.File.WriteAllText(FilePath, $"# Obnolor Beta-Diagnostik\nBegonnen: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\n"); }
                lock (Lock) { ToolUsage.Clear(); }
                WriteOffset(0);
            }
            catch { }
        }
    }
}
