/*
 * Keeps lessons in one Markdown file under the user's application data folder. Load returns the
 * whole text, or an empty string if the file is missing or unreadable. Append adds one bulleted
 * line per lesson and creates the folder first.
 */
using System;
using System.IO;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// The agent's learning memory: lessons saved with update_memory, read into every system
    /// prompt. One Markdown file under %APPDATA%/InventorKI.
    /// </summary>
    public static class MemoryStore
    {
        public static string FolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "InventorKI");

        private static string FilePath => Path.Combine(FolderPath, "memory.md");

        public static string Load()
        {
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : ""; }
            catch { return ""; }
        }

        public static string Append(string lesson, string category)
        {
            if (string.IsNullOrWhiteSpace(lesson))
                throw new InvalidOperationException("update_memory braucht eine Lektion (lesson).");
            Directory.CreateDirectory(FolderPath);
            // For example, category "Tipp" and lesson "  Maße in mm " gives "- [Tipp] Maße in mm".
            // Line breaks inside the lesson are kept.
            File.AppendAllText(FilePath, $"- [{category}] {lesson.Trim()}\n");
            return $"Lektion gespeichert ({category}).";
        }
    }
}
