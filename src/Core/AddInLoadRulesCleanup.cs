/*
 * Removes, once per settings store, every segment whose key is Id and whose value is StaleGuid
 * from the AddInLoadRules files found under version folders in roaming app data. RunOnce drives
 * the pass and marks it done, and FindAddInLoadRulesFiles yields the paths lazily. CleanupFile
 * parses the entire file before any write and gives up on the first unexpected byte. Otherwise it
 * backs the file up and rewrites it as the header plus the kept segments. Its bounds-checked
 * readers advance a shared position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace InventorKI.AddIn.Core
{
    /// <summary>Einmalige, fail-soft Bereinigung eines veralteten Add-In-GUID-Eintrags

    /// ({66666666-7777-8888-9999-000000000000}) aus den Inventor-eigenen AddInLoadRules-Dateien.

    /// Die Datei wird nur angefasst, wenn ihr Format vollstaendig verstanden wird; alle anderen

    /// Eintraege bleiben unveraendert. Gibt es keinen stale Eintrag, wird die Datei nicht neu

    /// geschrieben. Vorher ein Backup der Originaldatei.</summary>

    internal static class AddInLoadRulesCleanup
    {
        private const string StaleGuid = "{66666666-7777-8888-9999-000000000000}";

        private static readonly byte[] ExpectedHeader = { 0x7F, 0x7E, 0x01, 0x00, 0x00, 0x00 };
        private static readonly byte[] OpenMarker = { 0x7B, 0x7A };          // '{','z'
        private static readonly byte[] CloseMarker = { 0x7D, 0x7C };         // '}','|'

        /// <summary>
        /// The flag is set in finally, so a pass that throws still counts as done and is never
        /// retried; the inner try keeps one failing file from stopping the rest.
        /// </summary>
        public static void RunOnce(Settings settings)
        {
            if (settings.AddInLoadRulesCleanupDone)
            {
                return;
            }
            try
            {
                foreach (var file in FindAddInLoadRulesFiles())
                {
                    try { CleanupFile(file); } catch { }
                }
            }
            catch
            {
                // fail-soft
            }
            finally
            {
                settings.AddInLoadRulesCleanupDone = true;
                try { settings.Save(); } catch { }
            }
        }

        /// <summary>
        /// Runs lazily inside RunOnce's loop; a failing folder lookup simply ends the sequence.
        /// </summary>
        private static IEnumerable<string> FindAddInLoadRulesFiles()
        {
            string roaming;
            try
            {
                roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk");
            }
            catch
            {
                yield break;
            }

            if (!Directory.Exists(roaming)) yield break;

            IEnumerable<string> versionDirs = Array.Empty<string>();
            try { versionDirs = Directory.GetDirectories(roaming, "Inventor *"); } catch { yield break; }

            foreach (var vDir in versionDirs)
            {
                string file = Path.Combine(vDir, "Addins", "AddInLoadRules");
                if (File.Exists(file)) yield return file;
            }
        }

        private static void CleanupFile(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < ExpectedHeader.Length) return;
            for (int i = 0; i < ExpectedHeader.Length; i++)
            {
                if (bytes[i] != ExpectedHeader[i]) return; // unbekannter Layout -> nicht anfassen
            }

            // Segment-Grenzen: jeweils (Offset, Laenge inkl. Marker) - gesammelt, BEVOR irgendetwas
            // geloescht wird (strikt read-all-then-write).
            var segments = new List<(int Start, int Length)>();
            bool foundStale = false;
            int pos = ExpectedHeader.Length;

            // Segment layout is open marker, key char count, 4 flag bytes, UTF-16 key, value char
            // count, 4 flag bytes, UTF-16 value, 4 trailer bytes, close marker; key Id with a
            // 5-char value takes 2+4+4+4+4+4+10+4+2 = 38 bytes.
            while (pos < bytes.Length)
            {
                // Any mismatch, including stray bytes after the last segment, leaves the file
                // unwritten.
                if (!MatchesAt(bytes, pos, OpenMarker)) return;           // alles verstanden bis hierher?
                int segStart = pos;
                pos += OpenMarker.Length;

                if (!TryReadInt32(bytes, ref pos, out int keyCharCount)) return;
                pos += 4;                                                 // 2 Flags, unveraendert gelassen
                if (!TryReadUtf16(bytes, ref pos, keyCharCount, out string key)) return;

                if (!TryReadInt32(bytes, ref pos, out int valueCharCount)) return;
                pos += 4;
                if (!TryReadUtf16(bytes, ref pos, valueCharCount, out string value)) return;

                pos += 4;                                                 // 4 Trailer-Bytes
                if (!MatchesAt(bytes, pos, CloseMarker)) return;
                pos += CloseMarker.Length;

                int segLength = pos - segStart;
                // Only matching segments are dropped; all others are later copied byte for byte in
                // their original order.
                if (key == "Id" && value == StaleGuid)
                {
                    foundStale = true; // weglassen
                }
                else
                {
                    segments.Add((segStart, segLength));
                }
            }

            if (!foundStale) return;

            // Backup VOR dem Schreiben der bereinigen Datei (eigene Kopie - Original bleibt unangetastet).
            try { File.Copy(path, path + ".bak_obnolor_migration", overwrite: false); } catch { }

            // Strikt: EIN WriteAllBytes auf dieselbe Datei.
            using var ms = new MemoryStream();
            // The backup copy above ignores failures such as an existing backup with overwrite
            // false, so this rewrite still happens; output is the original header followed by the
            // kept segments.
            ms.Write(bytes, 0, ExpectedHeader.Length);
            foreach (var (start, len) in segments)
            {
                ms.Write(bytes, start, len);
            }
            File.WriteAllBytes(path, ms.ToArray());
        }

        private static bool MatchesAt(byte[] bytes, int pos, byte[] marker)
        {
            if (pos + marker.Length > bytes.Length) return false;
            for (int i = 0; i < marker.Length; i++)
            {
                if (bytes[pos + i] != marker[i]) return false;
            }
            return true;
        }

        private static bool TryReadInt32(byte[] bytes, ref int pos, out int value)
        {
            value = 0;
            if (pos + 4 > bytes.Length) return false;
            // BitConverter uses machine byte order, little-endian on x86 and x64; a negative count
            // fails the read and the caller abandons the file.
            value = BitConverter.ToInt32(bytes, pos);
            pos += 4;
            return value >= 0;
        }

        private static bool TryReadUtf16(byte[] bytes, ref int pos, int charCount, out string value)
        {
            value = null;
            // The 4096-character cap rejects corrupt counts before allocating; a longer key or
            // value leaves the whole file alone.
            if (charCount < 0 || charCount > 4096) return false; // fail-soft gegen unplausible Laengen
            int byteCount = charCount * 2;
            if (pos + byteCount > bytes.Length) return false;
            value = Encoding.Unicode.GetString(bytes, pos, byteCount);
            pos += byteCount;
            return true;
        }
    }
}
