using System;
using System.Text.Json;

namespace InventorKI.AddIn.Core
{
    /// <summary>Wiederverwendbare Agent-Sprache bzw. Nudges ("Anstoesse") fuer den Agent-Loop:

    /// Plan-offen, Ablehnung, Fehlschlag, Tool-Output ohne Tool-Aufruf, zu grosse Tool-Ergebnisse.

    ///

    /// Alle Texte auf Deutsch - Tool-Namen/Parameter bleiben auf Englisch.</summary>

    public static class AgentNudges
    {
        /// <summary>Hinweis, dass noch Plan-Schritte offen sind; die offenen Schritte stehen

        /// zwischen Prefix und Suffix.</summary>

        public const string PlanStillOpenPrefix =
            "Die Aufgabe ist noch nicht abgeschlossen. Es sind noch Schritte offen:\n";

        public const string PlanStillOpenSuffix =
            "\nArbeite sie jetzt ab, verifiziere jeden mit dem passenden Lese-/Mess-Tool, schliesse ihn mit mark_step_done (inkl. Beleg) ab und rufe am Ende finish_task auf. Frage NICHT nach - ermittle fehlende Werte selbst.";

        /// <summary>Antwort ohne Tool-Aufruf, die dennoch eine erledigte Aenderung behauptet.</summary>

        public const string NoToolButClaimsCompletion =
            "Du hast in dieser Antwort KEIN einziges Tool aufgerufen, deine Formulierung klingt aber so, als sei bereits etwas in Inventor erledigt/veraendert worden. Das ist technisch unmoeglich ohne Tool-Aufruf. Fuehre die Aufgabe jetzt tatsaechlich mit den passenden Tools aus, oder erklaere explizit, warum kein Tool noetig war (z. B. weil es nur eine Frage ohne Handlungsbedarf war).";

        /// <summary>
        /// Result text handed back to the model in place of the tool output when the user rejects
        /// the action.
        /// </summary>
        public const string DeniedByUserResult = "Vom Nutzer nicht freigegeben.";

        /// <summary>Zusaetzlicher Hinweistext, wenn der Nutzer eine Aktion nicht freigegeben hat.</summary>

        public const string DeniedByUserInstruction =
            "Der Nutzer hat diese Aktion nicht freigegeben. Versuche sie NICHT automatisch erneut. Erklaere kurz, was du vorhattest, und frage nach dem weiteren Vorgehen oder schlage eine Alternative vor.";

        public const string ToolFailedInstruction =
            "Dieser Aufruf war nicht erfolgreich. Analysiere die Ursache, passe Vorgehen/Parameter an und versuche es erneut (bis zu 3 Anlaeufe). Gib nicht auf und weiche nicht auf eine blosse Erklaerung aus.";

        /// <summary>
        /// Cap in characters; at the rough 4 chars per token used elsewhere this is about 20000
        /// tokens.
        /// </summary>
        public const int MaxToolResultChars = 80000;

        /// <summary>
        /// Plain substring check on the serialized result, so any output merely containing these
        /// markers also counts as a failure.
        /// </summary>
        public static bool LooksLikeToolFailure(string serializedResult) =>
            serializedResult.Contains("[Fehler]") ||
            serializedResult.Contains("Fehler:") ||
            serializedResult.Contains("ABGELEHNT");

        /// <summary>Harte Kappung zu grosser Tool-Ergebnisse statt Zusammenfassung.</summary>

        public static string TruncateToolResultIfNeeded(string serialized)
        {
            // Results at or under the limit pass through unchanged; only longer ones are wrapped.
            if (serialized.Length <= MaxToolResultChars)
            {
                return serialized;
            }

            // The wrapper keeps the first 80000 chars plus the original length and an instruction,
            // so the final JSON is a bit longer than the cap.
            var truncation = new
            {
                _hinweis = true,
                urspruenglichZeichen = serialized.Length,
                text = serialized.Substring(0, MaxToolResultChars),
                anweisung = "Das Tool-Ergebnis war zu gross fuer eine einzelne Antwort (Sicherheitsgrenze gegen einen zu langen Prompt) und wurde gekuerzt. Grenze die Anfrage ein (z. B. einen Filter-Parameter nutzen, falls vom Tool angeboten, oder gezielt nach einem einzelnen Element statt der Gesamtmenge fragen) und versuche es erneut. Das vollstaendige Ergebnis steht im Debug-Log auf diesem Rechner."
            };

            return JsonSerializer.Serialize(truncation);
        }
    }
}
