/*
 * Keeps chat history under a size budget by estimating tokens at four characters each. Once the
 * estimate reaches the level's threshold, the oldest messages are summarised through the chat
 * client. They are replaced in place by a user message carrying the summary plus a fixed assistant
 * acknowledgement. A recent tail worth about the level's keep budget stays verbatim.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    public static class ChatCompactor
    {
        /// <summary>
        /// Returns token threshold, tail tokens to keep and the summary prompt; any level other
        /// than Light and Aggressive gets the middle values.
        /// </summary>
        private static (int thresh, int keep, string prompt) Config(ChatCompressionLevel level) => level switch
        {
            ChatCompressionLevel.Light => (24000, 8000, "Fasse die folgende Unterhaltung zwischen einem Nutzer und einem Inventor-CAD-KI-Assistenten zusammen. WICHTIG: Erhalte ALLE technischen Fakten, Entscheidungen, Messwerte, bearbeiteten Dateien/Bauteile und offenen Punkte vollstaendig - kuerze NUR Konversations-Fuelllaute, Wiederholungen und Nebensaechlichkeiten. Ruhig ausfuehrlich, kein Informationsverlust bei fachlich relevanten Inhalten."),
            ChatCompressionLevel.Aggressive => (6000, 2500, "Fasse die folgende Unterhaltung zwischen einem Nutzer und einem Inventor-CAD-KI-Assistenten zusammen. Nenne NUR die wichtigsten Ergebnisse, Entscheidungen, bearbeiteten Dateien/Bauteile und offenen Punkte in knappen Stichpunkten - so kurz wie moeglich, ohne fachlich relevante Substanz zu verlieren."),
            _ => (12000, 5000, "Fasse die folgende Unterhaltung zwischen einem Nutzer und einem Inventor-CAD-KI-Assistenten zusammen. Erhalte alle technischen Fakten, Entscheidungen, bearbeiteten Dateien/Bauteile und offenen Punkte vollstaendig, aber kompakt statt ausfuehrlich nacherzaehlt. Kuerze Fuelllaute/Nebensaechlichkeiten.")
        };

        /// <summary>
        /// Only Text counts; images and null text add nothing.
        /// </summary>
        private static int EstimateTokens(IEnumerable<ChatMessage> messages)
        {
            var total = 0;
            foreach (var message in messages)
            {
                total += message.Text?.Length ?? 0;
            }
            return total / 4;
        }

        public static (int tokens, int threshold) GetContextInfo(List<ChatMessage> history, ChatCompressionLevel level)
        {
            var (thresh, _, _) = Config(level);
            return (EstimateTokens(history), thresh);
        }

        /// <summary>Prueft ob der Gespraechshistorie-Umfang die Schwelle ueberschreitet und komprimiert

        /// sie gegebenenfalls. Veraendert <paramref name="history"/> ggf. in place. Gibt die Anzahl

        /// zusammengefasster Nachrichten zurueck, oder null falls nicht noetig bzw. fehlgeschlagen.</summary>

        public static async Task<int?> CompactIfNeeded(List<ChatMessage> history, ChatCompressionLevel level, IChatClient client)
        {
            var (thresh, keep, compactPrompt) = Config(level);
            if (EstimateTokens(history) < thresh)
            {
                return null;
            }

            // Mindestens IMMER die allerletzte Nachricht behalten.

            int keepTail = 0;
            {
                int acc = 0;
                // The tail takes messages from the end until it holds at least keep tokens, and
                // always at least one since acc starts at 0; with keep 5000, last messages of
                // 12000 and 10000 chars (3000 and 2500 tokens) give keepTail 2.
                for (int i = history.Count - 1; i >= 0 && acc < keep; i--)
                {
                    acc += (history[i].Text?.Length ?? 0) / 4;
                    keepTail++;
                }
            }

            int cutoff = history.Count - keepTail;

            // An odd cutoff moves one message back into the tail so the summarised prefix has an
            // even count, e.g. 7 becomes 6.
            if (cutoff % 2 != 0)
            {
                cutoff--;
            }

            // Nothing to summarise, e.g. a single long message or a history that fits in the tail;
            // history stays unchanged.
            if (cutoff <= 0)
            {
                return null;
            }

            var toCompact = history.GetRange(0, cutoff);

            var sb = new StringBuilder();
            foreach (var message in toCompact)
            {
                // Roles other than user and error are labelled as the assistant.
                var prefix = message.Role == "user" ? "Nutzer: " : message.Role == "error" ? "Fehler: " : "KI: ";
                sb.Append(prefix).Append(message.Text).Append("\n\n");
            }

            string summary;
            try
            {
                summary = await client.SummarizeAsync(sb.ToString(), compactPrompt);
            }
            catch
            {
                // Removal happens only after a successful summary, so on failure the history is
                // untouched.
                return null;
            }

            history.RemoveRange(0, cutoff);
            // The history shrinks by cutoff minus 2; with cutoff 6 and 10 messages it ends at 6.
            history.InsertRange(0, new[]
            {
                new ChatMessage
                {
                    Role = "user",
                    Text = $"[Automatisch komprimierter bisheriger Gespraechsverlauf - fasst {toCompact.Count} fruehere Nachrichten zusammen:]\n\n{summary}"
                },
                new ChatMessage
                {
                    Role = "assistant",
                    Text = "Verstanden, ich habe den bisherigen Kontext uebernommen."
                }
            });

            return toCompact.Count;
        }
    }
}
