using System;
using System.IO;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// Local record of the capability gaps that run_dynamic_code calls name, so the developers see
    /// which tools are missing. One line per call under %APPDATA%/InventorKI.
    /// </summary>
    public static class ToolGapLog
    {
        public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "InventorKI", "tool-gaps.log");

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
