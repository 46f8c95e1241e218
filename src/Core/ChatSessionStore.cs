/*
 * Saves each chat session as an indented JSON file named after its id in a chats folder under
 * roaming app data. ListAll reads every file and orders the sessions newest-used first, which
 * LoadMostRecent relies on. File errors are swallowed: Save and Delete then do nothing, Load
 * returns null and ListAll skips the bad file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace InventorKI.AddIn.Core
{
    public class ChatSessionRecord
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public DateTime CreatedUtc { get; set; }
        public DateTime LastUsedUtc { get; set; }
        public List<ChatMessage> Messages { get; set; } = new();
    }

    public static class ChatSessionStore
    {
        /// <summary>
        /// IncludeFields is needed because ChatMessage stores role, text and image paths in public
        /// fields, which System.Text.Json otherwise skips.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            IncludeFields = true
        };

        private static string ChatsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "InventorKI", "chats");

        public static string NewSessionId()
        {
            // A UTC timestamp to the millisecond plus eight hex digits of a new GUID, so file
            // names sort by creation time and ids made in the same millisecond are very unlikely
            // to collide.
            return DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static string DefaultName(DateTime createdLocal)
        {
            // Day, month and time only, without year.
            return "Chat vom " + createdLocal.ToString("dd.MM. HH:mm");
        }

        public static void Save(ChatSessionRecord session)
        {
            try
            {
                Directory.CreateDirectory(ChatsDir);
                File.WriteAllText(Path.Combine(ChatsDir, session.Id + ".json"), JsonSerializer.Serialize(session, JsonOptions));
            }
            catch { }
        }

        public static List<ChatSessionRecord> ListAll()
        {
            var result = new List<ChatSessionRecord>();
            try
            {
                if (!Directory.Exists(ChatsDir))
                {
                    return result;
                }
                foreach (var file in Directory.GetFiles(ChatsDir, "*.json"))
                {
                    try
                    {
                        // A file that fails to parse is skipped without affecting the rest.
                        var session = JsonSerializer.Deserialize<ChatSessionRecord>(File.ReadAllText(file), JsonOptions);
                        if (session != null)
                        {
                            result.Add(session);
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // Newest LastUsedUtc first; sessions are not filtered, so every readable file appears.
            return result.OrderByDescending(r => r.LastUsedUtc).ToList();
        }

        public static ChatSessionRecord LoadMostRecent()
        {
            var list = ListAll();
            return list.Count > 0 ? list[0] : null;
        }

        public static ChatSessionRecord? Load(string id)
        {
            try
            {
                // The id becomes the file name unchanged.
                var path = Path.Combine(ChatsDir, id + ".json");
                if (!File.Exists(path))
                {
                    return null;
                }
                return JsonSerializer.Deserialize<ChatSessionRecord>(File.ReadAllText(path), JsonOptions);
            }
            catch
            {
                return null;
            }
        }

        public static void Delete(string id)
        {
            try
            {
                var path = Path.Combine(ChatsDir, id + ".json");
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
        }
    }
}
