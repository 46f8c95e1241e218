/*
 * Keeps a bounded, lock-guarded in-memory list of categorized log entries that any thread can
 * append to and the diagnostics export reads back as a snapshot.
 */
using System;
using System.Collections.Generic;

namespace InventorKI.AddIn.Core
{
    public enum LogCategory
    {
        Info,
        ApiError,
        ToolCall,
        ToolError,
        Permission,
    }

    public class DebugLogEntry
    {
        public DateTime Timestamp { get; set; }
        public LogCategory Category { get; set; }
        public string Summary { get; set; } = "";
        public string? Detail { get; set; }
    }

    /// <summary>
    /// In-memory log of this session for the diagnostics window; the oldest entries drop out past
    /// MaxEntries.
    /// </summary>
    public static class DebugLog
    {
        private const int MaxEntries = 500;
        private static readonly object Lock = new object();
        private static readonly List<DebugLogEntry> Entries = new List<DebugLogEntry>();

        public static IReadOnlyList<DebugLogEntry> Recent
        {
            // Returns a copy taken under the lock, so callers can enumerate it while other threads
            // keep logging.
            get { lock (Lock) { return Entries.ToArray(); } }
        }

        public static void Log(LogCategory category, string summary, string? detail = null)
        {
            lock (Lock)
            {
                Entries.Add(new DebugLogEntry { Timestamp = DateTime.Now, Category = category, Summary = summary, Detail = detail });
                // Each add can overshoot the limit by at most one, so removing the first entry
                // keeps the count at 500: the 501st entry pushes out the oldest.
                if (Entries.Count > MaxEntries) Entries.RemoveAt(0);
            }
        }

        public static void Clear()
        {
            lock (Lock) { Entries.Clear(); }
        }
    }
}
