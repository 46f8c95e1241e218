/*
 * Holds the fixed catalogue of tools an agent may call on the open Inventor document, and routes
 * each call to the matching InventorTools method. Each entry pairs a name with a description, a
 * JSON input schema and a risk category. The list is built once, when the class is first used, and
 * all other members share it. FilterByScope narrows the catalogue to the current document kind,
 * optionally widened by unlocked names; SearchTools ranks it by keywords; BuildOpenAiToolsPayload
 * turns a chosen subset into function-call entries. Dispatch reads arguments from the JSON input,
 * applies defaults, invokes the tool and turns any exception into an "[Fehler]" text result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// All state here is static: the Tools list and the three scope sets. The name strings in
    /// BuildTools, in those sets and in the case labels of Dispatch must agree character for
    /// character. Every lookup in this class compares names with exact equality, or with invariant
    /// lowercasing in SearchTools. A tool renamed in only one place is therefore filtered into the
    /// wrong scope, scored under a stale name or answered with "Unbekanntes Tool".
    /// </summary>
    public static class ToolRegistry
    {
        // Risikokategorie eines bekannten Werkzeugs; unbekannte Werkzeugnamen gelten als Modify.
        public static ToolRisk RiskOf(string toolName) =>
            Tools.Find(t => t.Name == toolName)?.Risk ?? ToolRisk.Modify;

        /// <summary>
        /// Treats DocScope as a bit set. A tool listed in one of the three scope sets survives only
        /// when its document bit is present in scope; a tool in none of them survives in every
        /// scope. With scope = Part, create_fillet and get_active_document stay while list_bom and
        /// create_base_view drop out. A combined Part | Assembly value keeps both the part tools
        /// and the assembly tools. The result keeps registry order.
        /// </summary>
        public static List<ToolDefinition> FilterByScope(DocScope scope)
        {
            // For Any the shared Tools instance itself is returned, not a copy, so a caller that
            // adds to or removes from this result changes the registry for every later call.
            if (scope == DocScope.Any)
                return Tools;
            // FindAll builds a new list, so for every narrower scope the caller owns the result
            // and may change it freely.
            return Tools.FindAll(t =>
            {
                // The three checks run in this order and the first set containing the name
                // decides. The sets currently share no name, so the order matters only if a name
                // is ever put into two sets; the part check would then win.
                if (PartOnlyTools.Contains(t.Name)) return (scope & DocScope.Part) != 0;
                if (AssemblyOnlyTools.Contains(t.Name)) return (scope & DocScope.Assembly) != 0;
                if (DrawingOnlyTools.Contains(t.Name)) return (scope & DocScope.Drawing) != 0;
                // Tools found in no set are general and offered in every scope. These are the
                // document, property, parameter and analysis tools, create_drawing,
                // export_document, the iLogic, planning and search tools, among others.
                return true;
            });
        }

        // Wie FilterByScope, aber zusaetzlich um Werkzeuge erweitert, die der Agent bereits in einem
        // frueheren Durchlauf ueber search_tools freigeschaltet hat - die werden auch dann
        // angeboten, wenn sie fuer die aktuelle Dokumentart eigentlich herausgefiltert waeren.
        public static List<ToolDefinition> FilterByScope(DocScope scope, HashSet<string>? unlockedToolNames)
        {
            // For DocScope.Any the base list is the shared Tools instance, which is why it is
            // copied below rather than appended to.
            var baseList = FilterByScope(scope);
            // With nothing unlocked the base list is handed back unchanged. For DocScope.Any that
            // is still the shared registry list.
            if (unlockedToolNames == null || unlockedToolNames.Count == 0)
                return baseList;
            // Appending to a copy leaves the base list, and through it possibly Tools, untouched
            // while unlocked entries are added.
            var result = new List<ToolDefinition>(baseList);
            // Walking the registry rather than the unlocked set has two effects. Names that match
            // no tool are ignored without error. Appended tools follow registry order after the
            // scope-filtered block, not the order in which they were unlocked.
            foreach (var t in Tools)
            {
                // The Contains check skips tools the scope already allows. Both lists hold the
                // same ToolDefinition instances from Tools, so an unlocked general tool such as
                // inspect_model is not added twice. Example: scope Assembly with
                // {"create_base_view"} unlocked gives the assembly and general tools, followed by
                // create_base_view as the last entry.
                if (unlockedToolNames.Contains(t.Name) && !result.Contains(t))
                    result.Add(t);
            }
            return result;
        }

        /// <summary>
        /// Returns anonymous { name, description } objects, not ToolDefinitions, so schema and risk
        /// never appear in a search answer. Query words and tool texts are both lowercased with the
        /// invariant culture, so case never matters here, unlike in RiskOf. Without a usable query,
        /// or when no word matches, the whole catalogue comes back in registry order.
        /// </summary>
        public static List<object> SearchTools(string query)
        {
            // Null becomes "" and surrounding whitespace is trimmed, so null, "" and "   " all
            // take the list-everything branch below.
            var q = (query ?? "").Trim();
            if (q.Length == 0)
            {
                // Same shape as the ranked result, so a caller handles the full list and a search
                // hit list the same way.
                var all = new List<object>();
                foreach (var t in Tools)
                    all.Add(new { name = t.Name, description = t.Description });
                return all;
            }
            // Splits on space, comma and semicolon and drops empty entries, so "fillet, chamfer"
            // yields exactly two words. An empty word would be contained in every name and
            // description and add points to every tool.
            var words = q.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Pairs each tool with its score so the sort below can order by score while the tool
            // reference travels along.
            var scored = new List<(ToolDefinition tool, int score)>();
            foreach (var t in Tools)
            {
                // Points are summed over all words. A word scores 10 when it equals the name,
                // otherwise 5 when the name contains it, plus 1 when the description contains it.
                // Each word counts at most once per field. Example: the query "create_fillet"
                // gives create_fillet 10 and no other tool any point, so only that entry is
                // returned.
                int score = 0;
                // Lowercased once per tool rather than once per word, because the same two strings
                // are compared against every query word.
                var nameLower = t.Name.ToLowerInvariant();
                var descLower = t.Description.ToLowerInvariant();
                foreach (var w in words)
                {
                    // Lowercasing the word as well makes "Create_Fillet" score like
                    // "create_fillet".
                    var wl = w.ToLowerInvariant();
                    // The else-if keeps an exact name from also collecting the containment bonus:
                    // "add_hole" scores 10 for add_hole, not 15.
                    if (nameLower == wl) score += 10;
                    else if (nameLower.Contains(wl)) score += 5;
                    // Description matching is plain substring search, so a word also hits inside
                    // longer words. "skizze" earns 1 point for every tool whose German description
                    // mentions Skizze or Skizzen, on top of any name points.
                    if (descLower.Contains(wl)) score += 1;
                }
                // Tools with zero points are left out, so the ranked answer is a subset of the
                // registry containing only tools that matched at least one word.
                if (score > 0)
                    scored.Add((t, score));
            }
            // When no word matches anything, the whole catalogue is returned exactly as for an
            // empty query. The caller therefore cannot tell "no hit" from "list all" by the result
            // alone.
            if (scored.Count == 0)
            {
                var all = new List<object>();
                foreach (var t in Tools)
                    all.Add(new { name = t.Name, description = t.Description });
                return all;
            }
            // Sorts by descending score. List.Sort is not stable, so tools with equal scores may
            // come back in any order relative to each other rather than in registry order.
            scored.Sort((a, b) => b.score.CompareTo(a.score));
            // Strips the scores again; the caller sees only the order, not the points.
            var result = new List<object>();
            foreach (var s in scored)
                result.Add(new { name = s.tool.Name, description = s.tool.Description });
            return result;
        }

        /// <summary>
        /// Converts each ToolDefinition into an entry shaped { type: "function", function: { name,
        /// description, parameters } }, keeping the input order; an empty list gives an empty
        /// payload. The parameters value comes from deserializing the schema's raw text as object,
        /// which System.Text.Json returns as a JsonElement. When serialized, it therefore
        /// reproduces the same JSON as the stored schema.
        /// </summary>
        public static List<object> BuildOpenAiToolsPayload(List<ToolDefinition> tools)
        {
            var payload = new List<object>();
            // Works on the list the caller passes, normally a FilterByScope result, so scope
            // filtering and unlocking decide what the model is offered.
            foreach (var t in tools)
            {
                payload.Add(new
                {
                    type = "function",
                    function = new
                    {
                        name = t.Name,
                        description = t.Description,
                        parameters = JsonSerializer.Deserialize<object>(t.InputSchema.GetRawText())
                    }
                });
            }
            return payload;
        }

        /// <summary>
        /// Parses a schema literal and clones its root element, so the stored JsonElement no longer
        /// depends on the JsonDocument it came from. A malformed literal throws during type
        /// initialization, and every later use of ToolRegistry then fails with a
        /// TypeInitializationException.
        /// </summary>
        private static JsonElement Schema(string json) => JsonDocument.Parse(json).RootElement.Clone();

        /// <summary>
        /// The entry order here is the order of FilterByScope results, of the full-list answers of
        /// SearchTools and hence of generated payloads. Keys that Dispatch reads with GetProperty
        /// throw when absent, so they belong in the schema's required array. Keys read with
        /// TryGetProperty, or with a default in D or B, may stay optional. Risk holds ReadOnly,
        /// Modify, Delete or Internal and is what RiskOf reports for the name.
        /// </summary>
        private static List<ToolDefinition> BuildTools()
        {
            return new List<ToolDefinition>
            {
                // Dokument
                new ToolDefinition { Name = "get_active_document", Description = "Dateipfad des aktiven Inventor-Dokuments.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{},\"required\":[]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "get_document_type", Description = "Typ des aktiven Dokuments: Part / Assembly / Drawing / Unknown.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{},\"required\":[]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "list_open_documents", Description = "Alle in Inventor geoeffneten Dokumente.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{},\"required\":[]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "open_document", Description = "Oeffnet ein Dokument ueber den VOLLSTAENDIGEN Dateipfad (Laufwerk + alle Ordner + Dateiendung .ipt/.iam/.idw), z. B. aus dem 'file'-Feld von list_bom oder inspect_model. NIEMALS nur einen Dateinamen ohne Ordner oder eine Artikel-/Teilenummer uebergeben - das schlaegt fehl oder oeffnet nichts Sinnvolles. Wurde derselbe Dateiname schon einmal in einer Chat-Tabelle angezeigt, IMMER den vollstaendigen Pfad erneut aus list_bom/inspect_model holen, nicht aus der Tabelle abtippen. visible=false oeffnet nur im Hintergrund (kein neues Fenster/Tab fuer den Nutzer) - wird dann aber NICHT aktives Dokument, andere Tools (list_iproperties etc.) koennen es dann nicht direkt ansprechen. Ergebnis enthaelt already_open: war die Datei schon VOR diesem Aufruf offen, nicht wieder schliessen (war absichtlich so). War sie es nicht und wird sie nur zur Inspektion/fuer eine Zwischenaufgabe gebraucht, danach mit close_document wieder schliessen statt sie offen stehen zu lassen - siehe Systemprompt-Abschnitt \"DOKUMENTE OEFFNEN & SCHLIESSEN\".", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\"},\"visible\":{\"type\":\"boolean\"}},\"required\":[\"path\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "close_document", Description = "Schliesst ein offenes Dokument wieder OHNE zu speichern und OHNE Vault-Einchecken (discard_changes=true, Standard). path: voller Pfad oder Dateiname eines OFFENEN Dokuments (siehe list_open_documents) - kein leerer Wert erlaubt, um das aktive Dokument des Nutzers nicht versehentlich zu treffen. Nutze dieses Tool proaktiv, sobald ein nur zur Inspektion/fuer eine Zwischenaufgabe geoeffnetes Dokument nicht mehr gebraucht wird, statt es offen stehen zu lassen.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\"},\"discard_changes\":{\"type\":\"boolean\"}},\"required\":[\"path\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "save_active_document", Description = "Speichert das aktive Dokument. Bei einem Dokument, das noch nie gespeichert wurde (z. B. direkt nach create_drawing oder einem neu angelegten Bauteil/einer neuen Baugruppe), MUSS path (voller Zielpfad inkl. Dateiendung .ipt/.iam/.idw/.dwg) angegeben werden - bei bereits gespeicherten Dokumenten genuegt ein Aufruf ohne Parameter. Bei Zeichnungen wird eine falsch geratene Endung (.idw vs. .dwg) beim ersten Speichern automatisch anhand des in dieser Inventor-Installation konfigurierten Standard-Zeichnungsformats korrigiert - der tatsaechlich verwendete Pfad kommt im Ergebnis zurueck.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\"}},\"required\":[]}"), Risk = ToolRisk.Modify },

                // Eigenschaften
                new ToolDefinition { Name = "list_iproperties", Description = "Alle iProperties des aktiven Dokuments als verschachteltes Objekt. property_filter (optional): Stichwoerter (z. B. [\"artikelnummer\",\"material\"]) - liefert nur iProperties, deren Name eines der Stichwoerter enthaelt, statt aller ~100. Nutzen, wenn nur bestimmte Werte gebraucht werden.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"property_filter\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}}},\"required\":[]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "get_iproperty", Description = "Liest eine einzelne iProperty aus.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"prop_set_name\":{\"type\":\"string\"},\"prop_name\":{\"type\":\"string\"}},\"required\":[\"prop_set_name\",\"prop_name\"]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "set_iproperty", Description = "Schreibt eine iProperty.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"prop_set_name\":{\"type\":\"string\"},\"prop_name\":{\"type\":\"string\"},\"value\":{\"type\":\"string\"}},\"required\":[\"prop_set_name\",\"prop_name\",\"value\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "create_custom_iproperty", Description = "Legt eine neue benutzerdefinierte iProperty an.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\"},\"value\":{\"type\":\"string\"}},\"required\":[\"name\",\"value\"]}"), Risk = ToolRisk.Modify },

                // Parameter
                new ToolDefinition { Name = "list_parameters", Description = "Alle Benutzerparameter des aktiven Dokuments.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{},\"required\":[]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "set_parameter", Description = "Aendert den Ausdruck eines Benutzerparameters.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\"},\"expression\":{\"type\":\"string\"}},\"required\":[\"name\",\"expression\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "add_parameter", Description = "Fuegt einen neuen Benutzerparameter hinzu.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\"},\"expression\":{\"type\":\"string\"},\"units\":{\"type\":\"string\"},\"comment\":{\"type\":\"string\"}},\"required\":[\"name\",\"expression\"]}"), Risk = ToolRisk.Modify },

                // Analyse
                new ToolDefinition { Name = "get_mass_properties", Description = "Masse (kg), Volumen (cm3/Liter), Oberflaeche (cm2) des aktiven Parts.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{},\"required\":[]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "inspect_model", Description = "Liefert eine strukturierte, maschinenlesbare Sicht auf das aktive Modell: bei Bauteilen alle Koerper mit Flaechen (F<n>) und Kanten (E<n>) inkl. Typ, Groesse und Durchmesser, dazu den Feature-Baum, Gesamtabmessungen und Material. Bei Baugruppen alle Komponenten mit Lage/Status. Bei Zeichnungen alle Blaetter, Ansichten und Bemassungsanzahl. Die Referenzen F<n>/E<n> koennen danach in run_dynamic_code und Feature-Operationen gezielt verwendet werden. IMMER zuerst aufrufen, um zu verstehen was im Modell vorhanden ist.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{},\"required\":[]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "capture_views", Description = "Erstellt Screenshots der aktiven Ansicht aus mehreren Richtungen und liefert sie als Bilder zum optischen Abgleich zurueck. Nuetzlich zusaetzlich zu inspect_model, wenn eine visuelle Kontrolle hilft - z. B. um ein selbst modelliertes Bauteil gegen eine hochgeladene Skizze zu pruefen. Moegliche Richtungen: iso, iso_top_left, iso_bottom_left, iso_bottom_right, front, top, right, left, back, bottom. Ohne Angabe werden iso/front/top/right erstellt. KEIN echter 3D-Schnitt verfuegbar - fuer eine Schnittansicht stattdessen create_section_view auf einer Zeichnung nutzen (create_base_view + create_section_view).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"views\":{\"type\":\"array\",\"items\":{\"type\":\"string\",\"enum\":[\"iso\",\"iso_top_left\",\"iso_bottom_left\",\"iso_bottom_right\",\"front\",\"top\",\"right\",\"left\",\"back\",\"bottom\"]}}},\"required\":[]}"), Risk = ToolRisk.ReadOnly },

                // 3D-Bauteil-Feature-Operationen
                new ToolDefinition { Name = "create_fillet", Description = "Rundung an einer/mehreren Kanten. edge_refs sind E-Referenzen aus inspect_model (z. B. ['E3','E4']), Radius in Millimetern.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"edge_refs\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"radius_mm\":{\"type\":\"number\"}},\"required\":[\"edge_refs\",\"radius_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "create_chamfer", Description = "Fase an einer/mehreren Kanten. edge_refs sind E-Referenzen aus inspect_model, Abstand in Millimetern.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"edge_refs\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"distance_mm\":{\"type\":\"number\"}},\"required\":[\"edge_refs\",\"distance_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "add_hole", Description = "Bohrung an einem Punkt einer bestehenden Skizze (sketch_name aus create_sketch). Koordinaten und Durchmesser in mm, direction: positive/negative/symmetric. depth_mm WEGLASSEN fuer eine durchgehende Bohrung (through-all, Standard) - depth_mm ANGEBEN fuer ein Sackloch mit fester Tiefe. Beide Varianten gegen echtes Inventor verifiziert (2026-07-16).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"sketch_name\":{\"type\":\"string\"},\"x_mm\":{\"type\":\"number\"},\"y_mm\":{\"type\":\"number\"},\"diameter_mm\":{\"type\":\"number\"},\"direction\":{\"type\":\"string\"},\"depth_mm\":{\"type\":\"number\"}},\"required\":[\"sketch_name\",\"x_mm\",\"y_mm\",\"diameter_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "create_rectangular_pattern", Description = "Rechteckiges Muster bestehender Features (feature_names). x_direction_edge_ref/y_direction_edge_ref sind E-Referenzen aus inspect_model fuer die Musterrichtungen; y_direction_edge_ref leer lassen fuer ein eindimensionales Muster. Gegen echtes Inventor verifiziert (2026-07-16).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"feature_names\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"x_direction_edge_ref\":{\"type\":\"string\"},\"x_count\":{\"type\":\"integer\"},\"x_distance_mm\":{\"type\":\"number\"},\"y_direction_edge_ref\":{\"type\":\"string\"},\"y_count\":{\"type\":\"integer\"},\"y_distance_mm\":{\"type\":\"number\"}},\"required\":[\"feature_names\",\"x_direction_edge_ref\",\"x_count\",\"x_distance_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "create_circular_pattern", Description = "Kreisfoermiges Muster bestehender Features (feature_names) um eine Achse (axis_edge_ref, E-Referenz z. B. einer zylindrischen Kante). angle_deg = Gesamtwinkel des Musters in Grad. EXPERIMENTELL - bei einem echten Testlauf (2026-07-16) schlug dieses Werkzeug mit einem COM-Fehler fehl (\"Unexpected HRESULT\"), auch nach einer Korrektur auf den CreateDefinition/AddByDefinition-Zweischritt (wie bei create_rectangular_pattern). Bei einem Fehlschlag den Exception-Text an Kim weitergeben statt es erneut zu versuchen - Ursache noch nicht abschliessend gefunden.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"feature_names\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"axis_edge_ref\":{\"type\":\"string\"},\"count\":{\"type\":\"integer\"},\"angle_deg\":{\"type\":\"number\"}},\"required\":[\"feature_names\",\"axis_edge_ref\",\"count\",\"angle_deg\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "create_mirror", Description = "Spiegelt bestehende Features (feature_names) an einer Ebene (plane_ref: 'XY'/'XZ'/'YZ' oder F-Ref aus inspect_model). Gegen echtes Inventor verifiziert (2026-07-16) fuer normale Features (Extrusion, durchgehende Bohrung). BEKANNTE EINSCHRAENKUNG: Spiegeln einer Sackloch-Bohrung (add_hole mit depth_mm) schlug im Test mit einem COM-Fehler fehl - bei einem Fehlschlag speziell bei einer Sackloch-Bohrung als Feature nicht erneut versuchen, sondern Kim den Fehlertext weitergeben.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"feature_names\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"plane_ref\":{\"type\":\"string\"}},\"required\":[\"feature_names\",\"plane_ref\"]}"), Risk = ToolRisk.Modify },

                // 3D-Bauteil-Modellierung
                new ToolDefinition { Name = "create_sketch", Description = "Legt eine neue 2D-Skizze an, auf einer Ursprungsebene ('XY', 'XZ', 'YZ') oder einer ebenen Flaeche (F-Ref aus inspect_model, z. B. 'F3'). Gibt den Skizzennamen zurueck, der in add_sketch_*/extrude_sketch/revolve_sketch als sketch_name verwendet wird.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"plane\":{\"type\":\"string\"}},\"required\":[\"plane\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "add_sketch_line", Description = "Zeichnet eine Linie in einer Skizze (sketch_name aus create_sketch), Koordinaten in Millimetern. is_construction=true fuer Hilfslinien, z. B. als Rotationsachse fuer revolve_sketch. Gibt eine L-Referenz zurueck.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"sketch_name\":{\"type\":\"string\"},\"x1_mm\":{\"type\":\"number\"},\"y1_mm\":{\"type\":\"number\"},\"x2_mm\":{\"type\":\"number\"},\"y2_mm\":{\"type\":\"number\"},\"is_construction\":{\"type\":\"boolean\"}},\"required\":[\"sketch_name\",\"x1_mm\",\"y1_mm\",\"x2_mm\",\"y2_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "add_sketch_rectangle", Description = "Zeichnet ein Rechteck ueber zwei Eckpunkte in einer Skizze, Koordinaten in Millimetern.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"sketch_name\":{\"type\":\"string\"},\"x1_mm\":{\"type\":\"number\"},\"y1_mm\":{\"type\":\"number\"},\"x2_mm\":{\"type\":\"number\"},\"y2_mm\":{\"type\":\"number\"}},\"required\":[\"sketch_name\",\"x1_mm\",\"y1_mm\",\"x2_mm\",\"y2_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "add_sketch_circle", Description = "Zeichnet einen Kreis in einer Skizze, Mittelpunkt und Radius in Millimetern.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"sketch_name\":{\"type\":\"string\"},\"center_x_mm\":{\"type\":\"number\"},\"center_y_mm\":{\"type\":\"number\"},\"radius_mm\":{\"type\":\"number\"}},\"required\":[\"sketch_name\",\"center_x_mm\",\"center_y_mm\",\"radius_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "extrude_sketch", Description = "Extrudiert das geschlossene Profil einer Skizze zu einem Koerper. operation: 'new_solid' (nur beim allerersten Feature im leeren Bauteil noetig, wird sonst automatisch erzwungen), 'join', 'cut', 'intersect'. direction: 'positive', 'negative', 'symmetric'. Distanz in Millimetern.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"sketch_name\":{\"type\":\"string\"},\"distance_mm\":{\"type\":\"number\"},\"operation\":{\"type\":\"string\",\"enum\":[\"new_solid\",\"join\",\"cut\",\"intersect\"]},\"direction\":{\"type\":\"string\",\"enum\":[\"positive\",\"negative\",\"symmetric\"]}},\"required\":[\"sketch_name\",\"distance_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "revolve_sketch", Description = "Rotiert das geschlossene Profil einer Skizze um eine Achsenlinie (L-Referenz aus add_sketch_line, dort mit is_construction=true angelegt). angle_deg=360 (Standard) fuer eine volle Rotation, sonst Teilwinkel in Grad. operation wie bei extrude_sketch.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"sketch_name\":{\"type\":\"string\"},\"axis_line_ref\":{\"type\":\"string\"},\"angle_deg\":{\"type\":\"number\"},\"operation\":{\"type\":\"string\",\"enum\":[\"new_solid\",\"join\",\"cut\",\"intersect\"]}},\"required\":[\"sketch_name\",\"axis_line_ref\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "delete_feature", Description = "Loescht ein Feature unwiderruflich (Name aus inspect_model/dem Feature-Baum).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"feature_name\":{\"type\":\"string\"}},\"required\":[\"feature_name\"]}"), Risk = ToolRisk.Delete },
                new ToolDefinition { Name = "set_feature_suppressed", Description = "Unterdrueckt oder aktiviert ein Feature (reversibel, im Gegensatz zu delete_feature).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"feature_name\":{\"type\":\"string\"},\"suppressed\":{\"type\":\"boolean\"}},\"required\":[\"feature_name\",\"suppressed\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "delete_sketch", Description = "Loescht eine Skizze unwiderruflich (sketch_name aus create_sketch). Skizzen liegen in einer eigenen Sammlung, NICHT in Features - delete_feature findet sie nicht, dafuer dieses Tool verwenden.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"sketch_name\":{\"type\":\"string\"}},\"required\":[\"sketch_name\"]}"), Risk = ToolRisk.Delete },
                new ToolDefinition { Name = "create_shell", Description = "Hoehlt den Koerper aus. face_refs sind F-Referenzen der zu entfernenden Flaechen aus inspect_model, Wandstaerke in Millimetern.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"face_refs\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"thickness_mm\":{\"type\":\"number\"}},\"required\":[\"face_refs\",\"thickness_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "list_materials", Description = "Listet die im aktiven Dokument verfuegbaren Materialnamen.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{},\"required\":[]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "set_material", Description = "Weist dem aktiven Bauteil ein Material zu (exakter Name aus list_materials).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"material_name\":{\"type\":\"string\"}},\"required\":[\"material_name\"]}"), Risk = ToolRisk.Modify },

                // Zeichnung
                new ToolDefinition { Name = "create_drawing", Description = "Erstellt eine NEUE, leere Zeichnung aus der Standard-Zeichnungsvorlage des Nutzers und macht sie zum aktiven Dokument - MUSS vor create_base_view aufgerufen werden, wenn noch keine Zeichnung fuer das Bauteil/die Baugruppe existiert (open_document kann nur bereits existierende Dateien oeffnen, keine neuen anlegen). Speichert NICHT automatisch - dafuer separat save_active_document verwenden (die Endung im uebergebenen path ist dabei nur ein Vorschlag, wird bei Zeichnungen bei Bedarf automatisch auf das tatsaechlich konfigurierte Standardformat korrigiert).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{},\"required\":[]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "create_base_view", Description = "Platziert eine neue Basisansicht eines Modells (Bauteil/Baugruppe, voller Dateipfad) auf einem Zeichnungsblatt der aktiven Zeichnung. orientation: front/top/right/left/back/bottom/iso/iso_top_left/iso_bottom_left/iso_bottom_right (Standard: front). sheet_name leer lassen fuer das aktive Blatt. Gibt den von Inventor vergebenen Ansichtsnamen zurueck - Referenz fuer create_projected_view/delete_drawing_view.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"model_path\":{\"type\":\"string\"},\"sheet_name\":{\"type\":\"string\"},\"orientation\":{\"type\":\"string\"},\"scale\":{\"type\":\"number\"},\"position_x_mm\":{\"type\":\"number\"},\"position_y_mm\":{\"type\":\"number\"}},\"required\":[\"model_path\",\"position_x_mm\",\"position_y_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "create_projected_view", Description = "Erzeugt eine projizierte Ansicht (z. B. Drauf-/Seitenansicht) von einer bestehenden Ansicht aus (parent_view_name aus create_base_view/inspect_model). Landet automatisch auf demselben Blatt wie die Elternansicht.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"parent_view_name\":{\"type\":\"string\"},\"position_x_mm\":{\"type\":\"number\"},\"position_y_mm\":{\"type\":\"number\"}},\"required\":[\"parent_view_name\",\"position_x_mm\",\"position_y_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "create_detail_view", Description = "Erzeugt eine Detailansicht (vergroesserter Ausschnitt mit Kreis-Zaun) von einer bestehenden Ansicht aus - fuer kleine/eng beieinanderliegende Geometrie, die in der Gesamtansicht nicht sauber bemassbar waere (z. B. eine kleine Bohrung/Nut). fence_center_x/y_mm + fence_radius_mm definieren den Kreis um den interessanten Bereich, IN BLATTKOORDINATEN (mm, wie bei list_drawing_view_curves). scale weglassen fuer automatische Wahl. Verifiziert (2026-07-16, echter Test).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"parent_view_name\":{\"type\":\"string\"},\"position_x_mm\":{\"type\":\"number\"},\"position_y_mm\":{\"type\":\"number\"},\"fence_center_x_mm\":{\"type\":\"number\"},\"fence_center_y_mm\":{\"type\":\"number\"},\"fence_radius_mm\":{\"type\":\"number\"},\"scale\":{\"type\":\"number\"},\"name\":{\"type\":\"string\"}},\"required\":[\"parent_view_name\",\"position_x_mm\",\"position_y_mm\",\"fence_center_x_mm\",\"fence_center_y_mm\",\"fence_radius_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "delete_drawing_view", Description = "Loescht eine Zeichnungsansicht unwiderruflich (nicht das referenzierte 3D-Modell selbst).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"view_name\":{\"type\":\"string\"}},\"required\":[\"view_name\"]}"), Risk = ToolRisk.Delete },
                new ToolDefinition { Name = "export_document", Description = "Exportiert das aktive Dokument in ein anderes Dateiformat. format: pdf/dwg/dxf (typischerweise fuer Zeichnungen) oder step (3D-Modellexport fuer Bauteile/Baugruppen). output_path: voller Zielpfad inkl. Dateiendung.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"format\":{\"type\":\"string\",\"enum\":[\"pdf\",\"dwg\",\"dxf\",\"step\"]},\"output_path\":{\"type\":\"string\"}},\"required\":[\"format\",\"output_path\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "list_drawing_view_curves", Description = "Listet die 2D-Kurven einer Zeichnungsansicht mit C<n>-Referenz und, wenn ermittelbar, Kerngeometrie (Linie: Start-/Endpunkt in mm; Kreis/Bogen: Mittelpunkt+Radius in mm). Voraussetzung fuer add_linear_dimension/add_radius_dimension/add_diameter_dimension. Verifiziert (2026-07-16, echter Test) - Koordinaten in Blattkoordinaten (mm).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"view_name\":{\"type\":\"string\"}},\"required\":[\"view_name\"]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "add_linear_dimension", Description = "Lineare Bemassung zwischen zwei Punktreferenzen. ref1/ref2 im Format 'C<n>:intent' (Kurvenreferenz aus list_drawing_view_curves + start/end/mid/center, Standard 'center'), z. B. 'C3:start'. Textposition in Blattkoordinaten (mm). Verifiziert (2026-07-16, echter Test).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"view_name\":{\"type\":\"string\"},\"ref1\":{\"type\":\"string\"},\"ref2\":{\"type\":\"string\"},\"text_x_mm\":{\"type\":\"number\"},\"text_y_mm\":{\"type\":\"number\"}},\"required\":[\"view_name\",\"ref1\",\"ref2\",\"text_x_mm\",\"text_y_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "add_radius_dimension", Description = "Radiusbemassung eines Kreis-/Bogen-Kurvenrefs (curve_ref allein reicht, z. B. 'C3', aus list_drawing_view_curves). Verifiziert (2026-07-16, echter Test).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"view_name\":{\"type\":\"string\"},\"curve_ref\":{\"type\":\"string\"},\"text_x_mm\":{\"type\":\"number\"},\"text_y_mm\":{\"type\":\"number\"}},\"required\":[\"view_name\",\"curve_ref\",\"text_x_mm\",\"text_y_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "add_diameter_dimension", Description = "Durchmesserbemassung eines Kreis-/Bogen-Kurvenrefs. Verifiziert (2026-07-16, echter Test).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"view_name\":{\"type\":\"string\"},\"curve_ref\":{\"type\":\"string\"},\"text_x_mm\":{\"type\":\"number\"},\"text_y_mm\":{\"type\":\"number\"}},\"required\":[\"view_name\",\"curve_ref\",\"text_x_mm\",\"text_y_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "create_section_view", Description = "Erzeugt eine Schnittansicht von einer Elternansicht aus. line_points definiert die Schnittlinie als Folge von mind. 2 Punkten in Blattkoordinaten (mm). Verifiziert (2026-07-16, echter Test).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"parent_view_name\":{\"type\":\"string\"},\"line_points\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"x_mm\":{\"type\":\"number\"},\"y_mm\":{\"type\":\"number\"}},\"required\":[\"x_mm\",\"y_mm\"]}},\"position_x_mm\":{\"type\":\"number\"},\"position_y_mm\":{\"type\":\"number\"}},\"required\":[\"parent_view_name\",\"line_points\",\"position_x_mm\",\"position_y_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "list_titleblock_texts", Description = "Listet die Freitext-Felder des Titelblocks eines Blatts mit TB<n>-Referenz und aktuellem Text - NUR fuer Text, der NICHT ueber eine iProperty verknuepft ist (verknuepfte Felder aendert set_iproperty). sheet_name leer lassen fuer das aktive Blatt. Voraussetzung fuer set_titleblock_text. EXPERIMENTELL.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"sheet_name\":{\"type\":\"string\"}},\"required\":[]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "set_titleblock_text", Description = "Setzt den Text eines Titelblock-Freitextfelds (text_ref aus list_titleblock_texts). EXPERIMENTELL.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"sheet_name\":{\"type\":\"string\"},\"text_ref\":{\"type\":\"string\"},\"new_text\":{\"type\":\"string\"}},\"required\":[\"text_ref\",\"new_text\"]}"), Risk = ToolRisk.Modify },

                // Baugruppe
                new ToolDefinition { Name = "place_component", Description = "Platziert ein Bauteil/eine Unterbaugruppe (voller Dateipfad) in der aktiven Baugruppe an einer Position (mm, Baugruppen-Ursprung-relativ).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"component_path\":{\"type\":\"string\"},\"x_mm\":{\"type\":\"number\"},\"y_mm\":{\"type\":\"number\"},\"z_mm\":{\"type\":\"number\"}},\"required\":[\"component_path\",\"x_mm\",\"y_mm\",\"z_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "delete_component", Description = "Entfernt ein Bauteil-Vorkommen unwiderruflich aus der Baugruppe (occurrence_name aus inspect_model, z. B. 'Part1:1') - nicht die Quelldatei selbst.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"occurrence_name\":{\"type\":\"string\"}},\"required\":[\"occurrence_name\"]}"), Risk = ToolRisk.Delete },
                new ToolDefinition { Name = "list_occurrence_faces", Description = "Listet die Flaechen eines Bauteil-Vorkommens mit F<n>-Index und Flaechentyp. Voraussetzung fuer add_mate_constraint/add_flush_constraint (Referenzformat 'OccurrenceName:F<n>'). EXPERIMENTELL.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"occurrence_name\":{\"type\":\"string\"}},\"required\":[\"occurrence_name\"]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "add_mate_constraint", Description = "Passungs-Constraint (Mate) zwischen zwei Flaechen. ref1/ref2 im Format 'OccurrenceName:F<n>' aus list_occurrence_faces. offset_mm: 0 = buendig aufeinander. EXPERIMENTELL.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"ref1\":{\"type\":\"string\"},\"ref2\":{\"type\":\"string\"},\"offset_mm\":{\"type\":\"number\"}},\"required\":[\"ref1\",\"ref2\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "add_flush_constraint", Description = "Flucht-Constraint (Flush) zwischen zwei Flaechen - gleiche Ausrichtung statt entgegengesetzt wie bei add_mate_constraint. EXPERIMENTELL.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"ref1\":{\"type\":\"string\"},\"ref2\":{\"type\":\"string\"},\"offset_mm\":{\"type\":\"number\"}},\"required\":[\"ref1\",\"ref2\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "list_occurrence_edges", Description = "Listet die Kanten eines Bauteil-Vorkommens mit E<n>-Index und, wenn ermittelbar, Kurventyp - Voraussetzung fuer add_insert_constraint (braucht KREISFOERMIGE Kanten, z. B. Bohrungs-/Wellenkanten). EXPERIMENTELL.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"occurrence_name\":{\"type\":\"string\"}},\"required\":[\"occurrence_name\"]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "add_insert_constraint", Description = "Einfuege-Constraint (Insert) zwischen zwei KREISFOERMIGEN Kanten (ref1/ref2 im Format 'OccurrenceName:E<n>' aus list_occurrence_edges), z. B. Schraubenschaft in Bohrung. offset_mm = Versatz entlang der Achse (0 = buendig). EXPERIMENTELL.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"ref1\":{\"type\":\"string\"},\"ref2\":{\"type\":\"string\"},\"offset_mm\":{\"type\":\"number\"}},\"required\":[\"ref1\",\"ref2\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "add_angle_constraint", Description = "Winkel-Constraint zwischen zwei Flaechen (ref1/ref2 im Format 'OccurrenceName:F<n>' aus list_occurrence_faces). angle_deg ist der Zielwinkel in Grad. EXPERIMENTELL.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"ref1\":{\"type\":\"string\"},\"ref2\":{\"type\":\"string\"},\"angle_deg\":{\"type\":\"number\"}},\"required\":[\"ref1\",\"ref2\",\"angle_deg\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "add_tangent_constraint", Description = "Tangential-Constraint zwischen zwei Flaechen (z. B. gekruemmte an ebener/ gekruemmter Flaeche). ref1/ref2 im Format 'OccurrenceName:F<n>'. offset_mm = Versatz (0 = direkt tangential). EXPERIMENTELL.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"ref1\":{\"type\":\"string\"},\"ref2\":{\"type\":\"string\"},\"offset_mm\":{\"type\":\"number\"}},\"required\":[\"ref1\",\"ref2\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "set_component_suppressed", Description = "Unterdrueckt/aktiviert ein Bauteil-Vorkommen (occurrence_name aus inspect_model/list_bom), ohne es aus der Baugruppe zu entfernen - anders als delete_component (bleibt rueckgaengig machbar). EXPERIMENTELL.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"occurrence_name\":{\"type\":\"string\"},\"suppressed\":{\"type\":\"boolean\"}},\"required\":[\"occurrence_name\",\"suppressed\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "list_bom", Description = "Flache Gesamtuebersicht der aktiven Baugruppe: JEDES eindeutige Bauteil UND jede Unterbaugruppe ueber ALLE Verschachtelungsebenen hinweg (auch tief verschachtelt), mit Datei, is_assembly-Flag, Menge (wenn ermittelbar, sonst null) und optional allen iProperties pro Eintrag - ein Aufruf statt jede Unterbaugruppe einzeln zu oeffnen und zu inspizieren. Bevorzugt IMMER dieses Tool, wenn nach einem bestimmten Bauteil (Teilenummer/Name) in einer Baugruppe gesucht wird oder ein Gesamtueberblick gebraucht wird - NICHT rekursiv inspect_model/open_document pro Unterbaugruppe durchgehen. WICHTIG bei grossen Baugruppen: wird nach einem BESTIMMTEN Bauteil gesucht (z. B. per Teilenummer), IMMER file_name_filter mitgeben (Teilstring des Dateinamens) statt include_iproperties ungefiltert auf die ganze Baugruppe loszulassen - sonst werden bei vielen eindeutigen Dateien iProperties nur fuer die ersten 30 geladen (Sicherheitsgrenze gegen einen zu langen Prompt, das Ergebnis nennt das dann explizit). Mit file_name_filter gilt diese Grenze nicht. Wird stattdessen nach einem WERT gesucht (z. B. \"Bauteil mit Artikelnummer X und Material Y\"), property_filter mitgeben (Stichwoerter wie [\"artikelnummer\",\"material\"]) - reduziert die iProperties JEDER Datei auf die paar zum Stichwort passenden statt aller ~100, sodass ALLE Dateien in einem Durchlauf verglichen werden koennen (hebt die 30er-Grenze ebenfalls auf). Kein Treffer? Mit anderen/allgemeineren Stichwoertern erneut aufrufen. file_name_filter und property_filter sind unabhaengig kombinierbar. include_iproperties=false fuer eine schnellere, schlanke Liste ohne iProperties (z. B. bei sehr grossen Baugruppen ohne jeden Filter).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"include_iproperties\":{\"type\":\"boolean\"},\"file_name_filter\":{\"type\":\"string\"},\"property_filter\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}}},\"required\":[]}"), Risk = ToolRisk.ReadOnly },

                // Blechteil
                new ToolDefinition { Name = "create_sheet_metal_face", Description = "Erste/Grundflaeche einer Blechkonstruktion aus einer Skizze (sketch_name aus create_sketch). Materialstaerke kommt aus der Blechregel des Bauteils. Erfordert ein als Blech angelegtes Bauteil. Verifiziert (2026-07-16, echter Test).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"sketch_name\":{\"type\":\"string\"}},\"required\":[\"sketch_name\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "create_flange", Description = "Flansch an einer Kante (edge_ref, E-Referenz aus inspect_model), Breite in mm, Winkel in Grad (90 = rechtwinklig). Verifiziert (2026-07-16, echter Test).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"edge_ref\":{\"type\":\"string\"},\"distance_mm\":{\"type\":\"number\"},\"angle_deg\":{\"type\":\"number\"}},\"required\":[\"edge_ref\",\"distance_mm\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "create_flat_pattern", Description = "Erzeugt (falls noch nicht vorhanden) die Abwicklung (flat pattern) der aktiven Blechkonstruktion. Verifiziert (2026-07-16, echter Test).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{},\"required\":[]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "create_corner_seam", Description = "Ecken-Naht (Corner Seam) an einer Blechkonstruktion - schliesst die Luecke, wo zwei Flansche an einer Ecke aufeinandertreffen. edge_refs: GENAU 2 Kanten-Referenzen (E<n> aus inspect_model) der beiden angrenzenden Flanschkanten AN DERSELBEN ECKE (nicht irgendwelche duennen Materialstaerke-Kanten - muessen die beiden Stirnkanten sein, die an der Ecke direkt aufeinandertreffen). Fuer eine Lasche (kleine, schmale Ausfuehrung) stattdessen create_flange mit kleiner distance_mm nutzen - kein eigenes Lasche-Werkzeug. TEILWEISE VERIFIZIERT (2026-07-16): die COM-Methodensignatur wurde korrigiert und ist jetzt bestaetigt richtig (kein Bindungsfehler mehr), ein Testlauf mit einem falsch gewaehlten Kantenpaar schlug danach noch mit einem generischen COM-Fehler fehl - bei einem echten Fehlschlag zuerst pruefen, ob wirklich die beiden Kanten AN DERSELBEN ECKE gewaehlt wurden, bevor von einem Tool-Bug ausgegangen wird.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"edge_refs\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}}},\"required\":[\"edge_refs\"]}"), Risk = ToolRisk.Modify },

                // Vault
                new ToolDefinition { Name = "list_vault_commands", Description = "Listet alle Vault-Befehle (Auschecken/Einchecken/Neueste Version holen/...), die Autodesk Vaults Inventor-Add-in aktuell im Ribbon registriert hat - interner Name, Anzeigename, Beschreibung, ob gerade ausfuehrbar. IMMER ZUERST aufrufen, bevor run_vault_command benutzt wird - die internen Namen sind nicht vorhersehbar und muessen hier abgelesen werden. Leere Liste = kein Vault-Add-in geladen (kein Vault-Client installiert oder nicht angemeldet), kein Fehler.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{},\"required\":[]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "run_vault_command", Description = "Fuehrt einen per list_vault_commands gefundenen Vault-Befehl anhand seines internal_name aus (z. B. Auschecken/Einchecken/Neueste Version holen fuer das aktive Dokument). WICHTIG: wirkt auf einen GETEILTEN, mehrbenutzerfaehigen Vault-Server, nicht nur lokale Dateien - ein Einchecken macht eine neue Version fuer ALLE im Vault sichtbar, ein Auschecken sperrt die Datei fuer andere Nutzer. Vor dem Ausfuehren die description aus list_vault_commands genau lesen, um zu wissen, was der Befehl tatsaechlich tut.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"internal_name\":{\"type\":\"string\"}},\"required\":[\"internal_name\"]}"), Risk = ToolRisk.Modify },

                // iLogic (COM-Regeln)
                new ToolDefinition { Name = "list_ilogic_rules", Description = "Listet alle iLogic-Regeln des aktiven Dokuments (Name + aktiv/unterdrueckt).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{},\"required\":[]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "get_ilogic_rule_code", Description = "Liest den vollstaendigen Code einer iLogic-Regel aus.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"rule_name\":{\"type\":\"string\"}},\"required\":[\"rule_name\"]}"), Risk = ToolRisk.ReadOnly },
                new ToolDefinition { Name = "create_ilogic_rule", Description = "Erstellt eine neue iLogic-Regel mit dem angegebenen Code. WICHTIG: die Regel wird beim Erstellen sofort kompiliert UND ausgefuehrt - Fehler kommen direkt als Exception zurueck (nuetzlich zum Debuggen, aber auch mit echten Auswirkungen auf das Dokument).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"rule_name\":{\"type\":\"string\"},\"code\":{\"type\":\"string\"}},\"required\":[\"rule_name\",\"code\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "update_ilogic_rule", Description = "Ersetzt den Code einer bestehenden iLogic-Regel, OHNE sie auszufuehren. Mit run_ilogic_rule danach gezielt testen.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"rule_name\":{\"type\":\"string\"},\"code\":{\"type\":\"string\"}},\"required\":[\"rule_name\",\"code\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "run_ilogic_rule", Description = "Fuehrt eine bestehende iLogic-Regel aus. Fehler (Kompilierung oder Laufzeit) kommen als Exception zurueck - fuer gezieltes Debuggen nach update_ilogic_rule.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"rule_name\":{\"type\":\"string\"}},\"required\":[\"rule_name\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "delete_ilogic_rule", Description = "Loescht eine iLogic-Regel unwiderruflich.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"rule_name\":{\"type\":\"string\"}},\"required\":[\"rule_name\"]}"), Risk = ToolRisk.Delete },

                // Aufgabenplanung + Selbstkontrolle
                new ToolDefinition { Name = "set_task_plan", Description = "PFLICHT bei jeder mehrschrittigen Aufgabe ZUERST aufrufen. Legt den Arbeitsplan fest: eine Liste von Schritten, jeder mit Beschreibung und einem konkreten, ueberpruefbaren Erfolgskriterium (welches Lese-/Mess-Tool welchen Wert liefern muss). Danach jeden Schritt abarbeiten und mit mark_step_done abschliessen.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"steps\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"description\":{\"type\":\"string\"},\"success_criterion\":{\"type\":\"string\"}},\"required\":[\"description\",\"success_criterion\"]}}},\"required\":[\"steps\"]}"), Risk = ToolRisk.Internal },
                new ToolDefinition { Name = "mark_step_done", Description = "Schliesst einen Planschritt ab. evidence MUSS das konkrete Verifikationsergebnis enthalten (z. B. der gemessene Wert, der bestaetigt dass das Erfolgskriterium erfuellt ist) - keine Behauptung ohne Beleg.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"step_id\":{\"type\":\"integer\"},\"evidence\":{\"type\":\"string\"}},\"required\":[\"step_id\",\"evidence\"]}"), Risk = ToolRisk.Internal },
                new ToolDefinition { Name = "finish_task", Description = "Meldet die Aufgabe als abgeschlossen. Nur erlaubt, wenn alle Planschritte mit Beleg als erledigt markiert sind. Wird sonst abgelehnt.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{},\"required\":[]}"), Risk = ToolRisk.Internal },

                // Freie Ausfuehrung + Lerngedaechtnis
                new ToolDefinition { Name = "run_dynamic_code", Description = "Fuehrt beliebigen C#-Code mit vollem, nativem Inventor-API-Zugriff aus (Variablen App und Doc verfuegbar). Nutze dies fuer alles, was kein eigenes Tool abdeckt - Ersatz fuer den frueheren iLogic-Code-Weg, aber nativ und ohne Dialog-Handling. capability_gap: PFLICHT - eine kurze, VERALLGEMEINERTE Beschreibung (auf Deutsch), welche Standard-Faehigkeit hier fehlt, z. B. 'Bemassungstext einer Zeichnungsansicht aendern' oder 'Bauteil-Vorkommen nach Masse sortieren'. NIEMALS Teilenummern, Dateipfade, Projekt- oder Kundennamen oder sonstige projektspezifische Details hineinschreiben - nur die Art der fehlenden Faehigkeit. Wird lokal fuer die Weiterentwicklung gespeichert (in den Einstellungen abschaltbar), nicht der Code selbst.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"code\":{\"type\":\"string\"},\"capability_gap\":{\"type\":\"string\"}},\"required\":[\"code\",\"capability_gap\"]}"), Risk = ToolRisk.Modify },
                new ToolDefinition { Name = "update_memory", Description = "Speichert eine neue Lektion im persistenten Lerngedaechtnis. Aufrufen bei schlechter Bewertung, gefundenem Fehler oder besonders gutem Ansatz.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"lesson\":{\"type\":\"string\"},\"category\":{\"type\":\"string\",\"enum\":[\"fehler_vermeiden\",\"erfolgreicher_ansatz\",\"api_wissen\"]}},\"required\":[\"lesson\",\"category\"]}"), Risk = ToolRisk.Internal },
                new ToolDefinition { Name = "search_tools", Description = "Durchsucht die VOLLSTAENDIGE Werkzeugliste nach Name/Beschreibung - aus Effizienzgruenden werden normalerweise nur die zur aktuell offenen Dokumentart (Bauteil/Baugruppe/Zeichnung) passenden Werkzeuge angezeigt. Nutze dieses Tool, wenn absehbar ein Werkzeug fuer eine ANDERE Dokumentart gebraucht wird (z. B. gleich eine Zeichnungsansicht erzeugen, waehrend noch eine Baugruppe offen ist) oder wenn unklar ist, ob es fuer eine Aufgabe ueberhaupt ein passendes Werkzeug gibt. Gefundene Werkzeuge stehen ab der naechsten Anfrage direkt zur Verfuegung und bleiben es fuer den Rest der Sitzung. Leere query gibt die komplette Liste zurueck.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\"}},\"required\":[]}"), Risk = ToolRisk.Internal },
                new ToolDefinition { Name = "search_guides", Description = "Durchsucht Hintergrund-Leitfaeden (z. B. korrekte iLogic-VB.NET-Syntax, run_dynamic_code-Fallstricke) nach Titel/Kurzbeschreibung - werden NICHT standardmaessig mitgeschickt, um Tokens zu sparen. Nutze dieses Tool PROAKTIV bevor du iLogic-Code (create_ilogic_rule/update_ilogic_rule) oder run_dynamic_code schreibst, besonders wenn unsicher, oder wenn ein vorheriger Versuch mit einem Syntax-/Kompilierungsfehler fehlgeschlagen ist. Gefundene Titel dann mit get_guide abrufen. Leere query gibt alle verfuegbaren Leitfaeden zurueck.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\"}},\"required\":[]}"), Risk = ToolRisk.Internal },
                new ToolDefinition { Name = "get_guide", Description = "Ruft den vollen Inhalt eines per search_guides gefundenen Leitfadens ab (exakter Titel).", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"title\":{\"type\":\"string\"}},\"required\":[\"title\"]}"), Risk = ToolRisk.Internal },
                new ToolDefinition { Name = "search_web", Description = "Durchsucht das allgemeine Web (nicht Inventor-spezifisch) und liefert bis zu 5 Treffer mit Titel/URL/kurzem Ausschnitt zurueck. Grundlage fuer /help (Inventor-Bedienfragen) und /search (allgemeine Recherche, z. B. Kaufteile) - siehe Systemprompt-Abschnitt WEB-RECHERCHE fuer die genaue Vorgehensweise (Prioritaet Autodesk-Hilfe > Foren > allgemeines Web, IMMER Quelle + Vertrauenseinschaetzung nennen). Braucht einen in den Einstellungen hinterlegten Such-API-Key - ist der nicht gesetzt, kommt eine ehrliche Hinweisantwort statt eines Fehlers oder erfundener Ergebnisse zurueck.", InputSchema = Schema("{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\"}},\"required\":[\"query\"]}"), Risk = ToolRisk.ReadOnly },
            };
        }

        /// <summary>
        /// Initialized once, with the type. Static initializers run in textual order, and
        /// BuildTools only calls Schema, so it does not rely on the scope sets declared below. The
        /// getter hands out the same mutable list every time.
        /// </summary>
        public static List<ToolDefinition> Tools { get; } = BuildTools();

        /// <summary>
        /// Names here are offered only while the scope includes Part. Besides sketch and feature
        /// operations, the set also covers materials and the sheet-metal tools. Set membership uses
        /// the default ordinal, case-sensitive string comparison.
        /// </summary>
        private static readonly HashSet<string> PartOnlyTools = new()
        {
            "create_fillet", "create_chamfer", "add_hole", "create_rectangular_pattern", "create_circular_pattern",
            "create_mirror", "create_sketch", "add_sketch_line", "add_sketch_rectangle", "add_sketch_circle",
            "extrude_sketch", "revolve_sketch", "delete_feature", "set_feature_suppressed", "delete_sketch",
            "create_shell", "list_materials", "set_material",
            "create_sheet_metal_face", "create_flange", "create_flat_pattern", "create_corner_seam",
        };
        /// <summary>
        /// Includes list_bom, so the BOM search is offered only while an assembly is in scope,
        /// unless the name has been unlocked.
        /// </summary>
        private static readonly HashSet<string> AssemblyOnlyTools = new()
        {
            "place_component", "delete_component", "list_occurrence_faces", "add_mate_constraint",
            "add_flush_constraint", "list_bom", "list_occurrence_edges", "add_insert_constraint",
            "add_angle_constraint", "add_tangent_constraint", "set_component_suppressed",
        };
        /// <summary>
        /// create_drawing and export_document are not listed here, so they remain offered in every
        /// scope.
        /// </summary>
        private static readonly HashSet<string> DrawingOnlyTools = new()
        {
            "create_base_view", "create_projected_view", "delete_drawing_view",
            "list_drawing_view_curves", "add_linear_dimension", "add_radius_dimension",
            "add_diameter_dimension", "create_section_view", "create_detail_view",
            "list_titleblock_texts", "set_titleblock_text",
        };

        /// <summary>
        /// Runs one tool call. The switch maps name to an InventorTools method, local readers pull
        /// arguments from input, and the method's result is returned unchanged. Only
        /// run_dynamic_code and search_web are awaited; every other branch is a plain call, so the
        /// returned task is already complete for them. No exception leaves this method: failures
        /// come back as logged "[Fehler] ..." strings and unknown names as an "Unbekanntes Tool"
        /// string. Callers must inspect the returned value to detect failure.
        /// </summary>
        public static async Task<object?> Dispatch(InventorTools tools, string name, JsonElement input)
        {
            // An absent key gives null, and so does a JSON null through GetString. A number or
            // boolean makes GetString throw InvalidOperationException, which ends in the catch
            // below. The "!" used on required keys only silences the compiler, so an omitted
            // required string reaches the tool method as null.
            string? S(string key) => input.TryGetProperty(key, out var p) ? p.GetString() : null;
            // An absent key gives def. GetDouble accepts any JSON number, so 3 reads as 3.0, but a
            // string such as "3" throws and becomes an "[Fehler]" result.
            double D(string key, double def) => input.TryGetProperty(key, out var p) ? p.GetDouble() : def;
            // An absent key gives def; only JSON true and false are accepted, and GetBoolean
            // throws for the string "true" or the number 1.
            bool B(string key, bool def) => input.TryGetProperty(key, out var p) ? p.GetBoolean() : def;

            // The awaited calls sit inside this try, so exceptions thrown asynchronously by
            // run_dynamic_code and search_web are caught here as well.
            try
            {
                // Case labels must equal the registry names. Input keys are read under their
                // schema property names, so renaming a schema property needs the same change in
                // its case.
                switch (name)
                {
                    // Read-only document queries take no arguments and ignore whatever input
                    // holds.
                    case "get_active_document": return tools.GetActiveDocumentName();
                    case "get_document_type": return tools.GetDocumentType();
                    case "list_open_documents": return tools.ListOpenDocuments();
                    case "open_document":
                        // visible defaults to true; only an explicit false opens the file in the
                        // background.
                        return tools.OpenDocument(S("path")!, B("visible", true));
                    case "close_document":
                        // discard_changes defaults to true, so closing without the flag does not
                        // save, matching the tool description.
                        return tools.CloseDocument(S("path")!, B("discard_changes", true));
                    // path stays null when omitted; the tool description reserves that for
                    // documents that were saved before.
                    case "save_active_document": return tools.SaveActiveDocument(S("path"));
                    // An absent property_filter yields an empty list, not null, so ListIProperties
                    // always receives a list.
                    case "list_iproperties": return tools.ListIProperties(StringArrayOf(input, "property_filter"));
                    case "get_iproperty": return tools.GetIProperty(S("prop_set_name")!, S("prop_name")!);
                    case "set_iproperty":
                        return tools.SetIProperty(S("prop_set_name")!, S("prop_name")!, S("value")!);
                    case "create_custom_iproperty": return tools.CreateCustomIProperty(S("name")!, S("value")!);
                    case "list_parameters": return tools.ListParameters();
                    case "set_parameter": return tools.SetParameter(S("name")!, S("expression")!);
                    case "add_parameter":
                        // units falls back to "mm" and comment to "" when they are absent or JSON
                        // null.
                        return tools.AddParameter(S("name")!, S("expression")!, S("units") ?? "mm", S("comment") ?? "");
                    case "get_mass_properties": return tools.GetMassProperties();
                    case "inspect_model": return tools.InspectModel();
                    case "capture_views":
                    {
                        // Keeps only string elements of views, so ["iso", 3, "front"] becomes
                        // ["iso", "front"]. A missing or non-array views gives an empty list, and
                        // choosing directions for that case is left to CaptureViews.
                        var list = new List<string>();
                        if (input.TryGetProperty("views", out var vp) && vp.ValueKind == JsonValueKind.Array)
                            foreach (var x in vp.EnumerateArray()) if (x.ValueKind == JsonValueKind.String) list.Add(x.GetString()!);
                        return tools.CaptureViews(list);
                    }
                    // radius_mm is read with GetProperty, so an absent value throws
                    // KeyNotFoundException and yields an "[Fehler]" result. edge_refs instead
                    // degrades to an empty list when absent.
                    case "create_fillet": return tools.CreateFillet(StringArrayOf(input, "edge_refs"), input.GetProperty("radius_mm").GetDouble());
                    case "create_chamfer": return tools.CreateChamfer(StringArrayOf(input, "edge_refs"), input.GetProperty("distance_mm").GetDouble());
                    case "add_hole":
                        // depth_mm is passed as double?. Absent gives null, which the schema text
                        // ties to a through-all hole; a value gives a blind hole of that depth.
                        // direction stays null when omitted.
                        return tools.AddHole(S("sketch_name")!, input.GetProperty("x_mm").GetDouble(), input.GetProperty("y_mm").GetDouble(), input.GetProperty("diameter_mm").GetDouble(), S("direction"),
                            input.TryGetProperty("depth_mm", out var dm) ? dm.GetDouble() : (double?)null);
                    case "create_rectangular_pattern":
                        // y_count goes through D and an int cast, so absent gives 0 and 2.7 is
                        // truncated to 2. With y_direction_edge_ref null and y_distance 0, this
                        // describes the one-dimensional pattern. x_count must be a whole JSON
                        // number, because GetInt32 throws FormatException on 2.5.
                        return tools.CreateRectangularPattern(StringArrayOf(input, "feature_names"), S("x_direction_edge_ref")!, input.GetProperty("x_count").GetInt32(),
                            input.GetProperty("x_distance_mm").GetDouble(), S("y_direction_edge_ref"), (int)D("y_count", 0), D("y_distance_mm", 0));
                    case "create_circular_pattern":
                        // count, like x_count above, is read with GetInt32, and count and
                        // angle_deg have no defaults; omitting either gives an "[Fehler]" result.
                        return tools.CreateCircularPattern(StringArrayOf(input, "feature_names"), S("axis_edge_ref")!, input.GetProperty("count").GetInt32(), input.GetProperty("angle_deg").GetDouble());
                    case "create_mirror": return tools.CreateMirror(StringArrayOf(input, "feature_names"), S("plane_ref")!);
                    case "create_sketch": return tools.CreateSketch(S("plane")!);
                    case "add_sketch_line":
                        return tools.AddSketchLine(S("sketch_name")!, input.GetProperty("x1_mm").GetDouble(), input.GetProperty("y1_mm").GetDouble(),
                            input.GetProperty("x2_mm").GetDouble(), input.GetProperty("y2_mm").GetDouble(), B("is_construction", false));
                    case "add_sketch_rectangle":
                        return tools.AddSketchRectangle(S("sketch_name")!, input.GetProperty("x1_mm").GetDouble(), input.GetProperty("y1_mm").GetDouble(),
                            input.GetProperty("x2_mm").GetDouble(), input.GetProperty("y2_mm").GetDouble());
                    case "add_sketch_circle":
                        return tools.AddSketchCircle(S("sketch_name")!, input.GetProperty("center_x_mm").GetDouble(), input.GetProperty("center_y_mm").GetDouble(), input.GetProperty("radius_mm").GetDouble());
                    case "extrude_sketch":
                        // operation defaults to "join" and direction to "positive" when they are
                        // absent.
                        return tools.ExtrudeSketch(S("sketch_name")!, input.GetProperty("distance_mm").GetDouble(), S("operation") ?? "join", S("direction") ?? "positive");
                    case "revolve_sketch":
                        // angle_deg defaults to 360, a full revolution; operation falls back to
                        // "join" as for extrusion.
                        return tools.RevolveSketch(S("sketch_name")!, S("axis_line_ref")!, D("angle_deg", 360), S("operation") ?? "join");
                    case "delete_feature": return tools.DeleteFeature(S("feature_name")!);
                    case "set_feature_suppressed":
                        // suppressed has no default: it must be present as a JSON boolean, so the
                        // caller always states both directions explicitly.
                        return tools.SetFeatureSuppressed(S("feature_name")!, input.GetProperty("suppressed").GetBoolean());
                    case "delete_sketch": return tools.DeleteSketch(S("sketch_name")!);
                    case "create_shell": return tools.CreateShell(StringArrayOf(input, "face_refs"), input.GetProperty("thickness_mm").GetDouble());
                    case "list_materials": return tools.ListMaterials();
                    case "set_material": return tools.SetMaterial(S("material_name")!);
                    case "create_drawing": return tools.CreateDrawing();
                    case "create_base_view":
                        // scale defaults to 1.0. sheet_name and orientation stay null when
                        // omitted, which the description maps to the active sheet and the front
                        // orientation.
                        return tools.CreateBaseView(S("model_path")!, S("sheet_name"), S("orientation"), D("scale", 1.0),
                            input.GetProperty("position_x_mm").GetDouble(), input.GetProperty("position_y_mm").GetDouble());
                    case "create_projected_view":
                        return tools.CreateProjectedView(S("parent_view_name")!, input.GetProperty("position_x_mm").GetDouble(), input.GetProperty("position_y_mm").GetDouble());
                    case "create_detail_view":
                        // scale is passed as null when absent, which the description ties to an
                        // automatic choice. name is optional too and stays null.
                        return tools.CreateDetailView(S("parent_view_name")!, input.GetProperty("position_x_mm").GetDouble(), input.GetProperty("position_y_mm").GetDouble(),
                            input.GetProperty("fence_center_x_mm").GetDouble(), input.GetProperty("fence_center_y_mm").GetDouble(), input.GetProperty("fence_radius_mm").GetDouble(),
                            input.TryGetProperty("scale", out var ds) ? ds.GetDouble() : (double?)null, S("name"));
                    case "delete_drawing_view": return tools.DeleteDrawingView(S("view_name")!);
                    case "export_document": return tools.ExportDocument(S("format")!, S("output_path")!);
                    case "list_drawing_view_curves": return tools.ListDrawingViewCurves(S("view_name")!);
                    case "add_linear_dimension":
                        return tools.AddLinearDimension(S("view_name")!, S("ref1")!, S("ref2")!, input.GetProperty("text_x_mm").GetDouble(), input.GetProperty("text_y_mm").GetDouble());
                    case "add_radius_dimension":
                        return tools.AddRadiusDimension(S("view_name")!, S("curve_ref")!, input.GetProperty("text_x_mm").GetDouble(), input.GetProperty("text_y_mm").GetDouble());
                    case "add_diameter_dimension":
                        return tools.AddDiameterDimension(S("view_name")!, S("curve_ref")!, input.GetProperty("text_x_mm").GetDouble(), input.GetProperty("text_y_mm").GetDouble());
                    case "create_section_view":
                        // LinePointsOf returns however many points were sent, possibly none.
                        return tools.CreateSectionView(S("parent_view_name")!, LinePointsOf(input), input.GetProperty("position_x_mm").GetDouble(), input.GetProperty("position_y_mm").GetDouble());
                    case "list_titleblock_texts": return tools.ListTitleBlockTexts(S("sheet_name"));
                    case "set_titleblock_text": return tools.SetTitleBlockText(S("sheet_name"), S("text_ref")!, S("new_text")!);
                    case "place_component":
                        return tools.PlaceComponent(S("component_path")!, input.GetProperty("x_mm").GetDouble(), input.GetProperty("y_mm").GetDouble(), input.GetProperty("z_mm").GetDouble());
                    case "delete_component": return tools.DeleteComponent(S("occurrence_name")!);
                    case "list_occurrence_faces": return tools.ListOccurrenceFaces(S("occurrence_name")!);
                    // offset_mm defaults to 0 for the mate, flush, insert and tangent constraints,
                    // meaning no gap. The angle constraint below alone requires its value.
                    case "add_mate_constraint": return tools.AddMateConstraint(S("ref1")!, S("ref2")!, D("offset_mm", 0));
                    case "add_flush_constraint": return tools.AddFlushConstraint(S("ref1")!, S("ref2")!, D("offset_mm", 0));
                    case "list_occurrence_edges": return tools.ListOccurrenceEdges(S("occurrence_name")!);
                    case "add_insert_constraint": return tools.AddInsertConstraint(S("ref1")!, S("ref2")!, D("offset_mm", 0));
                    case "add_angle_constraint": return tools.AddAngleConstraint(S("ref1")!, S("ref2")!, input.GetProperty("angle_deg").GetDouble());
                    case "add_tangent_constraint": return tools.AddTangentConstraint(S("ref1")!, S("ref2")!, D("offset_mm", 0));
                    case "set_component_suppressed": return tools.SetComponentSuppressed(S("occurrence_name")!, input.GetProperty("suppressed").GetBoolean());
                    // include_iproperties defaults to true; file_name_filter stays null and
                    // property_filter becomes an empty list when omitted.
                    case "list_bom": return tools.ListBom(B("include_iproperties", true), S("file_name_filter"), StringArrayOf(input, "property_filter"));
                    case "create_sheet_metal_face": return tools.CreateSheetMetalFace(S("sketch_name")!);
                    // angle_deg defaults to 90, a right-angled flange; distance_mm is required.
                    case "create_flange": return tools.CreateFlange(S("edge_ref")!, input.GetProperty("distance_mm").GetDouble(), D("angle_deg", 90.0));
                    case "create_flat_pattern": return tools.CreateFlatPattern();
                    // edge_refs is passed however many entries it holds. The "exactly two edges"
                    // rule from the description is not enforced in this branch.
                    case "create_corner_seam": return tools.CreateCornerSeam(StringArrayOf(input, "edge_refs"));
                    case "list_vault_commands": return tools.ListVaultCommands();
                    case "run_vault_command": return tools.RunVaultCommand(S("internal_name")!);
                    case "list_ilogic_rules": return tools.ListILogicRules();
                    case "get_ilogic_rule_code": return tools.GetILogicRuleCode(S("rule_name")!);
                    case "create_ilogic_rule": return tools.CreateILogicRule(S("rule_name")!, S("code")!);
                    case "update_ilogic_rule": return tools.UpdateILogicRule(S("rule_name")!, S("code")!);
                    case "run_ilogic_rule": return tools.RunILogicRule(S("rule_name")!);
                    case "delete_ilogic_rule": return tools.DeleteILogicRule(S("rule_name")!);
                    // StepsOf turns the steps array into (description, criterion) pairs, with ""
                    // for any missing field.
                    case "set_task_plan": return tools.SetTaskPlan(StepsOf(input));
                    // step_id must be a whole JSON number; evidence is passed as null when
                    // omitted.
                    case "mark_step_done": return tools.MarkStepDone(input.GetProperty("step_id").GetInt32(), S("evidence")!);
                    // Handled in this class rather than by an InventorTools method: the plan check
                    // and reset live in FinishTaskCheck.
                    case "finish_task": return FinishTaskCheck(tools);
                    // Awaited inside the try, so compile or runtime failures of the supplied code
                    // come back as an "[Fehler]" string.
                    case "run_dynamic_code": return await tools.RunDynamicCode(S("code")!);
                    // category falls back to "fehler_vermeiden" when it is absent or JSON null.
                    case "update_memory": return tools.UpdateMemory(S("lesson")!, S("category") ?? "fehler_vermeiden");
                    // Returns only the ranked list. Dispatch itself records nothing about which
                    // names were found, so widening the offered tools relies on the
                    // unlockedToolNames set passed to FilterByScope.
                    case "search_tools": return ToolRegistry.SearchTools(S("query") ?? "");
                    case "search_guides": return GuideLibrary.Search(S("query") ?? "");
                    // title is passed as read, so an omitted title reaches GuideLibrary.Get as
                    // null.
                    case "get_guide": return GuideLibrary.Get(S("title"));
                    // query is passed as read, so an omitted query reaches SearchWeb as null.
                    case "search_web": return await tools.SearchWeb(S("query"));
                    // Unknown names produce a text result and skip both logs, because no exception
                    // is thrown.
                    default: return "Unbekanntes Tool: " + name;
                }
            }
            catch (Exception e)
            {
                // Both logs receive the short message plus the full exception text from ToString,
                // including the stack trace. The caller gets only the message.
                DebugLog.Log(LogCategory.ToolError, name + ": " + e.Message, e.ToString());
                BetaLog.LogError("Tool:" + name, e.Message, e.ToString());
                // The "[Fehler]" prefix marks the failure inside ordinary tool output, so the
                // model sees the error text as the call's result.
                return "[Fehler] " + e.Message;
            }
        }

        /// <summary>
        /// Lenient by design: an absent key or a non-array value gives an empty list, and
        /// non-string items such as numbers, objects or JSON null are skipped. Example: ["E3", 5,
        /// null, "E4"] yields ["E3", "E4"]. The order of the remaining strings is kept.
        /// </summary>
        internal static List<string> StringArrayOf(JsonElement inp, string key)
        {
            if (!inp.TryGetProperty(key, out var a) || a.ValueKind != JsonValueKind.Array)
                return new List<string>();
            var result = new List<string>();
            foreach (var item in a.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String) result.Add(item.GetString()!);
            return result;
        }

        /// <summary>
        /// A missing x_mm or y_mm defaults to 0, so {"x_mm":10} becomes (10, 0). An array element
        /// that is not an object makes TryGetProperty throw InvalidOperationException; a
        /// non-numeric coordinate makes GetDouble throw. Inside Dispatch both become "[Fehler]"
        /// results. Point order is kept, since it defines the section line.
        /// </summary>
        internal static List<(double x, double y)> LinePointsOf(JsonElement inp)
        {
            var result = new List<(double x, double y)>();
            if (inp.TryGetProperty("line_points", out var a) && a.ValueKind == JsonValueKind.Array)
                foreach (var item in a.EnumerateArray())
                {
                    double x = item.TryGetProperty("x_mm", out var xp) ? xp.GetDouble() : 0;
                    double y = item.TryGetProperty("y_mm", out var yp) ? yp.GetDouble() : 0;
                    result.Add((x, y));
                }
            return result;
        }

        /// <summary>
        /// Each array element yields one step, even an empty one. {"description":"Bohrung"} gives
        /// ("Bohrung", ""). A non-string field value makes GetString throw, and a non-object
        /// element makes TryGetProperty throw.
        /// </summary>
        internal static List<(string description, string successCriterion)> StepsOf(JsonElement inp)
        {
            var result = new List<(string, string)>();
            if (inp.TryGetProperty("steps", out var a) && a.ValueKind == JsonValueKind.Array)
                foreach (var item in a.EnumerateArray())
                {
                    var desc = item.TryGetProperty("description", out var d) ? d.GetString() : "";
                    var crit = item.TryGetProperty("success_criterion", out var c) ? c.GetString() : "";
                    // The "?? ''" covers a JSON null, for which GetString returns null instead of
                    // throwing.
                    result.Add((desc ?? "", crit ?? ""));
                }
            return result;
        }

        /// <summary>
        /// Three outcomes. Without an active plan the call is accepted with a hint. With open steps
        /// it is rejected, and the summary comes from OpenStepsSummary. With every step done the
        /// plan is reset and completion is reported. Reset runs only on that last path, so a
        /// rejected call leaves the plan and its open steps as they were for further mark_step_done
        /// calls.
        /// </summary>
        internal static string FinishTaskCheck(InventorTools t)
        {
            if (!t.Plan.Active)
                return "Kein aktiver Plan - fuer einfache Aufgaben ok, sonst zuerst set_task_plan nutzen.";
            if (!t.Plan.AllDone)
                return "ABGELEHNT: Es sind noch Schritte offen:\n" + t.Plan.OpenStepsSummary() + "\nBearbeite und belege sie zuerst mit mark_step_done.";
            t.Plan.Reset();
            return "Aufgabe vollstaendig und verifiziert abgeschlossen.";
        }
    }
}
