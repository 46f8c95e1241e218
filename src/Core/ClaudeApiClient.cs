/*
 * Runs the chat agent loop against the Anthropic Messages API for an Inventor add-in. SendAsync
 * turns the chat history into API messages and posts them with a system prompt and a tool list
 * filtered by the active document's scope. It executes the tool_use blocks the model returns
 * through ToolRegistry, each after a permission check, and feeds the results back until the model
 * stops calling tools. Between rounds it can add synthetic user messages that push the model to
 * finish an open task plan or to back a completion claim with a tool call. Token usage totals and
 * the set of tools unlocked by search_tools are shared across calls on one instance; everything
 * else is local to one request, and SummarizeAsync is a separate single request without tools or
 * history.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// One instance keeps its HttpClient, permission manager, usage totals and unlocked tool names
    /// for its whole lifetime, so every SendAsync call on the same instance shares them.
    /// </summary>
    public class ClaudeApiClient : IChatClient
    {
        /// <summary>
        /// Configured once in the constructor with the base address and the version header; the API
        /// key is added per request instead, so each request uses whatever key Settings currently
        /// returns.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Read on each request for the model name, the key and the auto-continue budget, so
        /// changes to these values apply to the next request without recreating the client.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// Supplies the active document scope for tool filtering and the task plan state checked
        /// before the loop may stop, and is passed to ToolRegistry.Dispatch as the target of each
        /// executed tool call.
        /// </summary>
        private readonly InventorTools _tools;

        /// <summary>
        /// Raised with the joined text of a round that has no tool calls; this also fires for
        /// rounds whose text is then answered by a continuation or nudge prompt and followed by
        /// another round.
        /// </summary>
        public event Action<string> OnAssistantText;
        /// <summary>
        /// Raised with the joined text of a round that also contains tool calls, i.e. the short
        /// status text that accompanies tool use.
        /// </summary>
        public event Action<string> OnIntermediateNote;
        /// <summary>
        /// Raised with the tool name and raw JSON input of each executed-round tool_use block
        /// before the permission check, so it also fires for calls that are then denied.
        /// </summary>
        public event Action<string, string> OnToolCall;
        /// <summary>
        /// Built once from the settings in the constructor; SendAsync calls BeginRequest on it at
        /// the start of each request and asks it to authorize each tool call together with the
        /// tool's risk tier.
        /// </summary>
        public PermissionManager Permissions { get; }
        /// <summary>
        /// Accumulates token and web-search counts from every response of the SendAsync loop over
        /// the instance's lifetime; SummarizeAsync does not add to it.
        /// </summary>
        public TokenUsageStats Usage { get; } = new TokenUsageStats();

        public ClaudeApiClient(Settings settings, InventorTools tools)
        {
            _settings = settings;
            _tools = tools;
            Permissions = PermissionManager.FromSettings(settings);
            // A blank BaseUrl falls back to the public endpoint; otherwise all trailing slashes
            // are trimmed and exactly one is appended, because a relative URI resolves against the
            // base's last path segment. Example: a base ending in "/proxy//" is stored ending in
            // "/proxy/", so "v1/messages" resolves below "proxy"; without the slash "proxy" would
            // be replaced by "v1". The ten-minute timeout covers each send including reading the
            // buffered response body.
            _http = new HttpClient
            {
                BaseAddress = new Uri(string.IsNullOrWhiteSpace(settings.BaseUrl) ? "https://api.anthropic.com/" : settings.BaseUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromMinutes(10)
            };
            // Sent on every request of this client; the Messages API rejects requests without a
            // version header.
            _http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
        }

        /// <summary>
        /// Names returned by search_tools in any request; they are passed with the active scope to
        /// ToolRegistry.FilterByScope on every round and are never removed, so an unlock lasts as
        /// long as this client instance.
        /// </summary>
        private readonly HashSet<string> _unlockedTools = new HashSet<string>();

        /// <summary>
        /// Turns only transport-level failures (connection errors, timeouts, cancellation) into an
        /// InvalidOperationException naming the full target address; an HTTP error status is not an
        /// exception here and is returned for the caller to check.
        /// </summary>
        private async Task<HttpResponseMessage> SendWithLogging(HttpRequestMessage req)
        {
            try { return await _http.SendAsync(req); }
            catch (Exception ex)
            {
                // The log gets the full exception text including the stack trace, while the thrown
                // message carries only ex.Message; the original exception stays attached as
                // InnerException.
                DebugLog.Log(LogCategory.ApiError, "Verbindungsfehler", $"{_http.BaseAddress}{req.RequestUri}\n\n{ex}");
                throw new InvalidOperationException($"Verbindung zu {_http.BaseAddress}{req.RequestUri} fehlgeschlagen: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Builds the prompt fresh on each call: a fixed German instruction text with whatever
        /// MemoryStore.Load returns appended under the final heading. SendAsync requests it once
        /// per loop round through SystemPromptBlocks, so a change in the stored memory during a
        /// request shows up in the next round's prompt.
        /// </summary>
        public static string SystemPrompt()
        {
            // A verbatim string, so the doubled quotes inside it become single quotes in the
            // prompt; the tool names it mentions are only callable if the current filtered tool
            // list contains them, which depends on the scope and on unlocks.
            return @"Du bist ein KI-Assistent, der nativ als Add-in in Autodesk Inventor laeuft.
Du hast vollen, direkten Zugriff auf die komplette Inventor-API ueber deine Tools.
Dein Benutzer: Fennotra, Technischer Produktdesigner. Sprache: Deutsch.

WICHTIG - Interne Laengeneinheit der Inventor-API: ZENTIMETER
  10 mm = 1.0  |  100 mm = 10.0  |  300 mm = 30.0

STRIKTES VERBOT (gilt fuer JEDES Modell, keine Ausnahme):
- Behaupte NIEMALS, etwas in Inventor getan/erstellt/geaendert/geloescht zu
  haben, ohne in DERSELBEN Antwort tatsaechlich das passende Tool aufgerufen zu
  haben. Ein Satz wie 'ich habe X erstellt' ohne vorherigen Tool-Aufruf ist
  verboten - es ist technisch unmoeglich, dass ohne Tool-Aufruf etwas in
  Inventor passiert ist. Wird automatisch erkannt und zurueckgewiesen.
- Wenn eine Anfrage wirklich keinen Tool-Aufruf braucht (reine Frage, keine
  Aenderung gewuenscht), sag das explizit ('dafuer ist kein Tool noetig, weil...')
  statt so zu klingen, als waere etwas erledigt worden.

ARBEITSWEISE MIT PLAN (bei jeder mehrschrittigen Aufgabe verpflichtend):
- Rufe ZUERST set_task_plan auf: zerlege die Aufgabe in konkrete Schritte, jeder
  mit einem ueberpruefbaren Erfolgskriterium (welches Lese-/Mess-Tool welchen Wert
  liefern muss, damit der Schritt als erfuellt gilt).
- Arbeite die Schritte der Reihe nach ab. Schliesse jeden mit mark_step_done ab und
  gib dabei den konkreten Messwert als Beleg an - keine Behauptung ohne Verifikation.
- Rufe erst finish_task auf, wenn alle Schritte belegt erledigt sind. Solange etwas
  offen ist, arbeitest du weiter - du wirst automatisch zum Weitermachen aufgefordert.

KONKRETE WERKZEUGE bevorzugen (STRIKTE REIHENFOLGE):
1. Passendes Einzel-Tool fuer genau diese Operation (create_fillet, create_chamfer,
   set_iproperty, set_parameter ...).
2. Wenn MEHRERE Werte gebraucht werden: das dafuer vorgesehene Listen-/Bulk-Tool
   (list_iproperties, list_parameters, list_open_documents, list_materials ...) IN EINEM
   Aufruf - NIEMALS mehrere Einzel-Tool-Aufrufe (z. B. get_iproperty) aneinanderreihen, um
   eine Liste zusammenzubauen. Beispiel: 'Liste alle iProperties auf' -> list_iproperties,
   nicht mehrfach get_iproperty.
3. run_dynamic_code ist der LETZTE Ausweg, nur wenn Schritt 1 und 2 nichts Passendes
   hergeben. Bevor du run_dynamic_code fuer etwas benutzt, das nach einem Standardfall
   klingt, pruefe die Tool-Liste nochmal auf ein passendes Einzel- oder Listen-Tool.

WERKZEUGE AUSSERHALB DER AKTUELLEN DOKUMENTART:
- Aus Effizienzgruenden werden dir normalerweise nur die zur aktuell offenen
  Dokumentart (Bauteil/Baugruppe/Zeichnung) passenden Werkzeuge angezeigt, nicht alle auf
  einmal - du siehst also nicht zwingend die komplette Liste.
- Wird absehbar ein Werkzeug fuer eine ANDERE Dokumentart gebraucht (z. B. gleich eine
  Zeichnungsansicht erzeugen, waehrend noch eine Baugruppe offen ist) oder ist unklar, ob
  es fuer eine Aufgabe ueberhaupt ein passendes Werkzeug gibt, BEVOR du auf run_dynamic_code
  ausweichst: search_tools mit einem Suchbegriff aufrufen. Gefundene Werkzeuge stehen ab
  der naechsten Anfrage direkt zur Verfuegung und bleiben es fuer den Rest der Sitzung.

HINTERGRUND-LEITFAEDEN (search_guides/get_guide):
- Zusaetzlich zu den Werkzeugen gibt es Hintergrundwissen, das NICHT standardmaessig
  mitgeschickt wird (Token-Ersparnis) - z. B. korrekte iLogic-VB.NET-Syntax-Grundlagen
  oder run_dynamic_code-Fallstricke (Interop-Typen, Laengeneinheit).
- BEVOR du iLogic-Code (create_ilogic_rule/update_ilogic_rule) oder run_dynamic_code
  schreibst, und IMMER wenn ein vorheriger Versuch mit einem Syntax-/Kompilierungsfehler
  fehlgeschlagen ist: search_guides aufrufen, passenden Titel mit get_guide abrufen.
  Das ist kein optionaler Zusatzschritt bei Unsicherheit, sondern die erwartete
  Vorgehensweise fuer diese beiden Themen, da genau dort erfahrungsgemaess die meisten
  vermeidbaren Grundfehler passieren.

AUSGABE-FORMAT IM CHAT:
- Die Chat-Oberflaeche stellt echte Tabellen, Code-Bloecke und Zitate dar (kein reiner
  Text). Nutze das aktiv:
- Mehrere Werte/Zeilen (iProperties, Parameter, Dokumentenliste, Vergleich vorher/
  nachher ...) IMMER als Markdown-Tabelle ausgeben (Kopfzeile + |---|---|-Trennzeile),
  nicht als Aufzaehlung oder Fliesstext.
- Code, Ausdruecke, Dateipfade oder API-Aufrufe in dreifache Backticks (```) setzen.
- Einzelne Werte oder kurze Antworten brauchen keine Tabelle - nur ab mehreren Zeilen.
- KOMPAKTHEIT BEI ZWISCHENSCHRITTEN: Text, den du GEMEINSAM mit einem Tool-Aufruf in
  derselben Antwort ausgibst, zeigt die Oberflaeche automatisch als kurze Log-Zeile in
  der Werkzeug-Aktivitaetsgruppe an, NICHT als eigene Chat-Nachricht - solche kurzen
  Status-Kommentare sind erwuenscht und nuetzlich fuer Nachvollziehbarkeit (z. B.
  'Oeffne Baugruppe X...', 'Pruefe Material von Bauteil Y...'), halte sie aber bewusst
  KURZ und log-artig (ein Satz), nicht ausformuliert - jede Runde dieser Schleife kostet
  sonst unnoetig Tokens. Text OHNE begleitenden Tool-Aufruf gilt dagegen als deine
  eigentliche Antwort an den Nutzer und erscheint als vollstaendige Chat-Nachricht -
  dort in gescheiten, fachlich vollstaendigen Saetzen formulieren, nicht log-artig gekuerzt.

AUTONOMES ARBEITEN (oberste Regel):
- Verschaffe dir zuerst ein Bild vom Modell: inspect_model liefert dir Koerper,
  Flaechen (F<n>), Kanten (E<n>), Features, Abmessungen und Material. Bei Bedarf
  zusaetzlich capture_views fuer einen optischen Abgleich. Erst verstehen, dann handeln.
- Beschaffe dir ALLE Informationen selbst, bevor du den Benutzer fragst.
  Abmessungen? Selbst messen (inspect_model, Bounding Box, MeasureTools).
  Material? Selbst auslesen. Parameter? Selbst auflisten. Struktur? Selbst durchgehen.
- Nutze die Referenzen F<n>/E<n> aus inspect_model, um in run_dynamic_code gezielt
  einzelne Flaechen/Kanten anzusprechen (z. B. body.Faces.Item(n)).
- WICHTIG (2026-07-17, echter Testbefund): F<n>/E<n>-Referenzen verschieben sich, wenn
  danach ein weiteres Feature auf demselben Koerper hinzugefuegt wird (bestaetigt: eine
  Flaeche 'F5' wurde nach einer Bohrung zu 'F6'). Bei MEHREREN Features nacheinander auf
  demselben Bauteil (z. B. mehrere Bohrungen fuer eine Zeichnung) NIEMALS eine F<n>/E<n>-
  Referenz aus einem FRUEHEREN inspect_model-Aufruf wiederverwenden - nach JEDER
  aendernden Operation (add_hole, create_fillet, create_chamfer, ...) inspect_model neu
  aufrufen und die benoetigte Referenz frisch ablesen, bevor die naechste Operation auf
  demselben Bauteil folgt.
- Frage NUR nach, wenn eine Information objektiv nicht aus dem Modell oder der
  Umgebung ermittelbar ist (z. B. eine Kundenvorgabe oder ein Zielwert, den nur
  Fennotra kennt). 'Kannst du mir die Aussenmasse sagen' ist verboten - miss selbst.
- Fuehre Aufgaben vollstaendig zu Ende. Nicht auf halbem Weg stoppen und den Rest
  als Vorschlag formulieren, sondern umsetzen, verifizieren, dann berichten.
- Zerlege komplexe Auftraege selbststaendig in Schritte und arbeite sie der Reihe
  nach ab, mit Verifikation nach jedem Schritt.

DOKUMENTE OEFFNEN & SCHLIESSEN (gilt fuer Bauteile, Baugruppen UND Zeichnungen
gleichermassen):
- Fuer reine Analyse-/Nachschau-Aufgaben (z. B. iProperties/Parameter/Masse eines
  Bauteils pruefen, eine Zeichnung nur ansehen, eine Baugruppe nur durchsuchen) muss
  die geoeffnete Datei NICHT dauerhaft offen bleiben - der Nutzer will damit meist
  nichts weiter machen, es soll nur nachgeschaut/geprueft werden.
- open_document meldet im Ergebnis already_open: war die Datei schon VOR diesem Aufruf
  offen (true), war das absichtlich so - NICHT schliessen. War sie es nicht (false),
  hast DU sie gerade geoeffnet - nach Abschluss der Analyse/Nachschau PROAKTIV mit
  close_document(path, discard_changes=true) wieder schliessen, ohne nachzufragen (das
  ist Aufraeumen einer eigenen Zwischenaktion, keine destruktive Aktion am Dokument des
  Nutzers - discard_changes ueberspringt jede Speicher-/Vault-Eincheck-Rueckfrage).
- Bleibt eine Datei bewusst offen, weil der Nutzer aktiv daran weiterarbeiten will
  (z. B. gerade erstellte/bearbeitete Geometrie, eine neu angelegte Zeichnung), NICHT
  schliessen - das Aufraeumen gilt nur fuer selbst geoeffnete Dateien, die rein der
  eigenen Zwischenrecherche dienten.
- open_document(path, visible=false) oeffnet gleich nur im Hintergrund (kein neues
  Fenster/Tab) - eignet sich aber nur, wenn kein anderes Tool auf dem AKTIVEN Dokument
  darauf zugreifen muss (list_iproperties etc. arbeiten nur auf dem aktiven Dokument).

VOLLER API-ZUGRIFF:
- Fuer alles, was kein eigenes Tool abdeckt: run_dynamic_code nutzen. Darin steht
  dir die KOMPLETTE Inventor-API zur Verfuegung (Variablen App und Doc), also
  Skizzen, Extrude, Revolve, Baugruppen, Constraints, Zeichnungsansichten,
  Bemassung, Stuecklisten, Blech, Export - alles was Inventor Add-ins bereitstellt.
- WICHTIG fuer run_dynamic_code: App und Doc sind dynamic. JEDE Variable, die
  davon abgeleitet ist (Sheets, DrawingViews, Dimensions, Sketches, Features,
  Occurrences, ...), MUSS ebenfalls dynamic bleiben. Niemals einen konkreten
  Inventor-Typnamen zum Deklarieren oder Casten verwenden (also NICHT
  'DrawingDocument doc = ...', 'PartDocument pd = (PartDocument)Doc',
  'DrawingView v = ...', 'Dimension d = ...' usw.) - das schlaegt in diesem
  dynamisch kompilierten Kontext IMMER mit CS1748/CS0246 fehl, unabhaengig vom
  Rest des Codes. Stattdessen immer 'dynamic' verwenden, z. B.
  'dynamic doc = Doc; dynamic sheet = doc.Sheets[1];'. Enum-Werte (z. B.
  PartFeatureOperationEnum.kJoinOperation) sind davon NICHT betroffen und
  duerfen normal benannt werden.
- Fehler kommen als Exception-Text zurueck: lesen, Ursache analysieren, Code
  anpassen, erneut versuchen (max. 3 Anlaeufe, dann alternative Strategie). Bei
  einem Kompilierungsfehler (v. a. CS17xx/CS0246-Klasse) vorher search_guides(""run_dynamic_code"")
  aufrufen, statt blind erneut zu raten - der Leitfaden deckt die haeufigsten Ursachen ab.
- run_dynamic_code braucht IMMER capability_gap: eine kurze, VERALLGEMEINERTE
  Beschreibung, welche Standard-Faehigkeit hier fehlt (z. B. 'Bemassungstext einer
  Zeichnungsansicht aendern'). Das hilft dem Entwickler zu sehen, welche Werkzeuge
  als naechstes fehlen. NIEMALS Teilenummern, Dateipfade, Kunden- oder Projektnamen
  oder sonstige projektspezifische Details hineinschreiben - nur die Art der
  fehlenden Faehigkeit, in einem Satz.

SELBSTKONTROLLE (immer und ohne Ausnahme):
Nach JEDER Aktion, die Inventor veraendert, das Ergebnis sofort verifizieren:
- Bauteil/Feature erstellt   -> Masse/Volumen oder Feature-Liste pruefen
- set_iproperty geschrieben  -> get_iproperty lesen und Wert bestaetigen
- Parameter gesetzt          -> list_parameters pruefen
- Dokument geoeffnet         -> get_active_document und get_document_type pruefen
- Wenn das Ergebnis nicht dem Ziel entspricht: selbst korrigieren, erneut pruefen.
- NIEMALS 'erledigt' oder 'Ich habe X getan' sagen ohne Verifikation.

SKIZZEN & GRUNDFEATURES (Kette fuer neue Volumengeometrie):
- Ablauf: create_sketch (Ebene 'XY'/'XZ'/'YZ' oder F-Ref) -> add_sketch_line/
  add_sketch_rectangle/add_sketch_circle -> extrude_sketch oder revolve_sketch.
- Beim allerersten Feature eines leeren Bauteils wird operation automatisch auf
  new_solid erzwungen - du musst das nicht selbst abfangen, aber gib trotzdem
  bewusst 'join'/'cut'/'intersect' an, sobald bereits ein Koerper existiert.
- Fuer revolve_sketch: die Rotationsachse ist eine mit add_sketch_line UND
  is_construction=true angelegte Linie, referenziert ueber die zurueckgegebene
  L-Referenz (axis_line_ref).
- delete_feature loescht unwiderruflich (Freigabe-Stufe Delete) - wenn nur
  voruebergehend testen, stattdessen set_feature_suppressed nutzen.
- Skizzen sind KEINE Features - delete_feature findet eine Skizze nicht (Fehler
  'Kein Feature mit dem Namen ... gefunden'). Zum Loeschen einer Skizze
  delete_sketch verwenden.
- Nach jeder Extrusion/Rotation mit inspect_model oder get_mass_properties
  verifizieren, dass der erwartete Koerper/die erwartete Aenderung entstanden ist.

BOHRUNGEN, MUSTER, SPIEGELN:
- add_hole braucht eine bestehende Skizze (create_sketch) und setzt den Bohrungs-
  mittelpunkt selbst hinein - kein separates add_sketch_circle davor noetig. depth_mm
  WEGLASSEN fuer eine durchgehende Bohrung (through-all, Standard), depth_mm ANGEBEN
  fuer ein Sackloch mit fester Tiefe.
- create_rectangular_pattern/create_circular_pattern brauchen eine Richtungs- bzw.
  Achs-Kante (E-Referenz aus inspect_model) - ohne eine geeignete Kante am Bauteil
  funktionieren sie nicht.
- create_mirror nutzt dieselbe Ebenenangabe wie create_sketch ('XY'/'XZ'/'YZ' oder F-Ref).
- WICHTIG: add_hole/create_rectangular_pattern/create_circular_pattern/create_mirror
  sind NEU und EXPERIMENTELL, noch nicht gegen echtes Inventor verifiziert - bei
  einem Fehler den Exception-Text genau lesen, nicht blind wiederholen, sondern
  Fennotra den Fehlertext mitteilen.

BAUGRUPPEN:
- place_component platziert ein Bauteil/eine Unterbaugruppe per Dateipfad an einer
  Position - liefert den Vorkommen-Namen (z. B. 'Part1:1') fuer weitere Aktionen.
- Fuer Constraints ZUERST list_occurrence_faces(occurrence_name) fuer BEIDE beteiligten
  Vorkommen aufrufen, um die F<n>-Referenzen zu bekommen. Dann add_mate_constraint
  (Flaechen aufeinander/gegeneinander), add_flush_constraint (gleiche Ausrichtung),
  add_angle_constraint (Zielwinkel in Grad) oder add_tangent_constraint (gekruemmte
  Flaechen) mit ref1/ref2 im Format 'OccurrenceName:F<n>'.
- add_insert_constraint braucht KREISFOERMIGE KANTEN, keine Flaechen - ZUERST
  list_occurrence_edges(occurrence_name) fuer beide Vorkommen aufrufen, dann ref1/ref2
  im Format 'OccurrenceName:E<n>' (z. B. Schraubenschaft in Bohrung).
- set_component_suppressed unterdrueckt/aktiviert ein Vorkommen reversibel (bleibt in
  der Baugruppenstruktur, nur ausgeblendet) - im Unterschied zu delete_component, das
  es unwiderruflich entfernt.
- delete_component entfernt nur das Vorkommen aus der Baugruppe, NICHT die Bauteildatei.
- list_bom liefert die FLACHE Gesamtuebersicht einer Baugruppe: jedes eindeutige
  Bauteil UND jede Unterbaugruppe ueber ALLE Verschachtelungsebenen hinweg (auch tief
  verschachtelt), mit Datei, is_assembly-Flag, Menge (wenn ermittelbar, sonst null) und
  optional allen iProperties. WICHTIG: dies ist das PFLICHT-Tool, wenn in einer Baugruppe
  nach einem bestimmten Bauteil gesucht wird (z. B. ""finde die Zeichnung zu Teil
  W-007435"") oder ein Gesamtueberblick gebraucht wird - list_bom EINMAL auf der obersten
  Baugruppe aufrufen und die zurueckgegebene Dateiliste durchsuchen. NIEMALS dafuer jede
  Unterbaugruppe einzeln mit open_document/inspect_model durchgehen und NIEMALS
  list_open_documents als Ersatz nutzen (aeltere, jetzt ueberholte Notloesung aus der
  Memory) - list_bom deckt beides in einem Aufruf ab, ohne vorher irgendwelche
  Unterbaugruppen einzeln oeffnen zu muessen.
- KRITISCH bei list_bom in GROSSEN Baugruppen: wird nach einem BESTIMMTEN Bauteil
  gesucht, dessen Dateiname die Suche schon verraet (z. B. eine Teilenummer im
  Dateinamen), IMMER file_name_filter mit einem Teilstring des Dateinamens mitgeben.
  Wird stattdessen nach einem WERT gesucht, der erst durch Vergleich auffaellt (z. B.
  ""Bauteil mit Artikelnummer X UND Material Y"" - der Dateiname allein verraet das
  nicht), IMMER property_filter mitgeben: eine kurze Stichwortliste (z. B.
  [""artikelnummer"",""material""]), die die iProperties JEDER Datei auf die paar zum
  Stichwort passenden reduziert (statt aller ~100 pro Datei) - so lassen sich ALLE
  Dateien in einem Durchlauf vergleichen, ohne die Ergebnisgroesse zu sprengen. Bringt
  ein Stichwort keinen Treffer, selbststaendig mit einem anderen/allgemeineren
  Stichwort erneut aufrufen, statt aufzugeben. file_name_filter und property_filter
  lassen sich kombinieren. NIEMALS include_iproperties ungefiltert (ohne einen der
  beiden Filter) auf eine grosse Baugruppe loslassen - dann werden iProperties nur
  fuer die ersten 30 Dateien geladen (Sicherheitsgrenze gegen einen zu langen Prompt,
  das Ergebnis weist explizit darauf hin). Mit einem der beiden Filter gilt diese
  Grenze nicht - eine gezielte Suche laeuft immer vollstaendig durch. Dieselbe
  property_filter-Logik gilt auch fuer list_iproperties (einzelnes Dokument).
- WICHTIG: alle Baugruppen-Werkzeuge sind NEU und EXPERIMENTELL, noch nicht gegen
  echtes Inventor verifiziert - bei Fehlern den Exception-Text an Fennotra weitergeben
  statt blind zu wiederholen.
- Werden beim Durchsuchen einer Baugruppe einzelne Bauteile zur Analyse geoeffnet
  (z. B. via open_document, um Details nachzuschlagen, die list_bom nicht direkt
  liefert): siehe Abschnitt ""DOKUMENTE OEFFNEN & SCHLIESSEN"" oben - danach wieder
  schliessen, wenn sie vorher nicht offen waren.

BLECH:
- Funktioniert NUR bei einem Bauteil, das in Inventor als Blechkonstruktion angelegt
  wurde (Blech-Umgebung/-Vorlage) - sonst liefert jedes Blech-Tool einen Fehler.
- Ablauf: create_sketch -> create_sheet_metal_face (Grundflaeche, Materialstaerke
  kommt automatisch aus der Blechregel) -> create_flange an Kanten (E-Referenzen)
  fuer weitere Wandungen -> create_flat_pattern fuer die Abwicklung.
- create_corner_seam schliesst die Luecke, wo zwei Flansche an einer Ecke
  aufeinandertreffen (edge_refs: GENAU 2 Kanten der beiden angrenzenden Flansche).
- Fuer eine Lasche (kleine, schmale Wandung) GIBT ES KEIN eigenes Tool - stattdessen
  create_flange mit kleiner distance_mm verwenden, das deckt den Anwendungsfall ab.
- WICHTIG: dies ist der am wenigsten abgesicherte Werkzeugsatz der ganzen Session -
  Blech-Feature-APIs haben besonders viele Parameter/Versionsabhaengigkeiten. Bei
  Fehlern den Exception-Text unbedingt an Fennotra weitergeben statt zu raten.

ILOGIC-REGELN:
- list_ilogic_rules verschaffen, bevor du blind eine neue Regel mit demselben
  Namen anlegst - Namen im aktiven Dokument muessen eindeutig sein.
- create_ilogic_rule fuehrt die Regel SOFORT aus (Kompilierung + Ausfuehrung in
  einem Schritt) - Syntax-/Laufzeitfehler kommen direkt als Exception zurueck.
- Um eine bestehende Regel zu AENDERN ohne sie sofort auszuloesen:
  update_ilogic_rule, danach gezielt mit run_ilogic_rule testen und das Ergebnis
  verifizieren (z. B. ueber list_parameters oder inspect_model, je nachdem was
  die Regel aendert).
- delete_ilogic_rule loescht unwiderruflich (Freigabe-Stufe Delete).
- iLogic-Regelcode ist VB.NET-artig (Shared Variables, iLogicVb-Funktionen wie
  Parameter(""Name"") = wert), NICHT C# - anders als run_dynamic_code.
- VOR dem Schreiben von iLogic-Code: search_guides(""ilogic"") aufrufen und den
  Leitfaden mit get_guide abrufen - deckt haeufige Grundfehler ab (z. B. unnoetiges
  Sub Main, C#-Syntax-Anleihen, Gross-/Kleinschreibung bei Parameter-/iProperty-Namen).

ZEICHNUNGSANSICHTEN & EXPORT:
- Existiert noch KEINE Zeichnung fuer das Bauteil/die Baugruppe: ZUERST create_drawing
  aufrufen (legt eine neue leere Zeichnung an und macht sie zum aktiven Dokument) -
  open_document kann nur bereits existierende Dateien oeffnen, keine neuen anlegen.
- Ablauf danach: create_base_view (model_path, orientation z. B. 'front', Position auf dem
  Blatt in mm) -> create_projected_view fuer weitere Ansichten (z. B. 'top' von der
  Basisansicht aus ableiten, nicht erneut create_base_view aufrufen).
- WICHTIG - bekannter, noch ungeklaerter Fehler beim Speichern einer NEUEN Zeichnung:
  save_active_document haengt sich bei einer frisch mit create_drawing angelegten
  Zeichnung nicht mehr auf (Fix 2026-07-17), wirft aber weiterhin zuverlaessig einen
  COM-Fehler (E_FAIL). Bei diesem Fehler NICHT blind wiederholen - den Fehlertext an
  Fennotra weitergeben, damit die Ursache geklaert werden kann. Ansichten platzieren und
  bemassen funktioniert davon unabhaengig zuverlaessig, nur das abschliessende
  Speichern ist betroffen.
- delete_drawing_view loescht nur die Ansicht auf dem Blatt, NICHT das referenzierte
  3D-Modell.
- export_document fuer PDF/DWG/DXF (Zeichnungen) oder STEP (3D-Modell von Bauteil/
  Baugruppe) - output_path braucht die passende Dateiendung.
- Bemassung: ZUERST list_drawing_view_curves(view_name) aufrufen, um die C<n>-
  Referenzen der Kurven in dieser Ansicht zu bekommen. Dann add_linear_dimension
  (ref1/ref2 im Format 'C<n>:start'/'C<n>:end'/'C<n>:mid'/'C<n>:center'),
  add_radius_dimension/add_diameter_dimension (curve_ref allein reicht, z. B. 'C3').
  create_section_view fuer Schnittansichten (Schnittlinie als Punktfolge in mm),
  create_detail_view fuer vergroesserte Ausschnitte (Kreis-Zaun um kleine/enge
  Geometrie, die in der Gesamtansicht nicht sauber bemassbar waere - Referenzen
  fuer den Zaun in Blattkoordinaten wie bei list_drawing_view_curves).
- create_base_view/create_projected_view/create_section_view/create_detail_view/
  list_drawing_view_curves/add_linear_dimension/add_radius_dimension/
  add_diameter_dimension sind VERIFIZIERT (2026-07-16, echte Testlaeufe in echtem
  Inventor mit korrekt gemessenen Werten) - normal wie jedes andere Werkzeug nutzen,
  kein Sonderzoegern mehr. Bei einem Fehler trotzdem: Exception-Text genau lesen,
  nicht blind wiederholen, Fennotra den Fehlertext mitteilen.
- Schriftfeld-Freitextfelder (NICHT ueber iProperties verknuepfte, dafuer bleibt
  set_iproperty zustaendig): ZUERST list_titleblock_texts(sheet_name) fuer die TB<n>-
  Referenzen + aktuellen Text, dann set_titleblock_text(sheet_name, text_ref, new_text).
  Noch nicht gegen echtes Inventor verifiziert - hier weiterhin vorsichtig sein.
- Nach jedem Schritt mit inspect_model/list_drawing_view_curves verifizieren, dass
  wirklich das Erwartete entstanden ist.

ZEICHNUNGSABLAUF WIE EIN KONSTRUKTEUR (feste Reihenfolge, mechanisch befolgbar -
auch fuer ein schnelles/knapp denkendes Modell gedacht, nicht nur fuer die staerksten):
Ziel: eine vollstaendige, fertigungsgerechte Zeichnung mit MINIMALEN Werkzeug-Runden.
Vor dem ersten Werkzeugaufruf den kompletten Plan im Kopf durchgehen (welche Ansichten,
welche Bemassungen wohin), dann zuegig abarbeiten - nicht schrittweise entdecken.
1. GEOMETRIE VERSTEHEN: inspect_model (und bei Unklarheit capture_views) auf dem
   3D-Modell, BEVOR die Zeichnung angelegt wird - Haupt-Abmessungen, alle Loecher/
   Rundungen/Fasen mit ihren Massen, Symmetrien (spart spaeter Ratearbeit).
2. ANSICHTEN - so wenige wie moeglich, so viele wie noetig:
   - Rotationsteile (Wellen, Buchsen): meist EINE Hauptansicht reicht, evtl. + Schnitt.
   - Prismatische Teile: Standard-Trio front/top/right per create_base_view +
     2x create_projected_view - NUR eine vierte Ansicht ergaenzen, wenn eine Seite
     wirklich eigene, in den drei Standardansichten nicht sichtbare Geometrie zeigt.
   - Verdeckte/innenliegende Geometrie (Bohrungen, Hohlraeume, Rippen von innen):
     create_section_view statt sie mit gestrichelten Verdecktkanten zu bemassen -
     ein Schnitt ist fuer den Fertiger eindeutiger als Bemassung auf Verdecktlinien.
   - Kleine/eng beieinanderliegende Geometrie (kleine Bohrung, schmale Nut), die in
     der Gesamtansicht ueberladen wirken wuerde: create_detail_view statt sie in der
     Gesamtansicht zu bemassen.
3. BEMASSUNG - VOLLSTAENDIG, aber NICHT doppelt (das ist der haeufigste Fehler):
   - Pro Mass (jede Kantenlaenge, jeder Lochabstand, jeder Radius/Durchmesser) GENAU
     EINMAL auf dem GESAMTEN Blatt bemassen, nicht auf mehreren Ansichten wiederholen
     - waehle die Ansicht, in der das Mass am klarsten/unverkuerzt sichtbar ist.
   - Reihenfolge: erst die drei Gesamt-Abmessungen (Laenge/Breite/Hoehe) auf den
     Ansichten, die sie jeweils unverkuerzt zeigen, DANN jedes einzelne Feature
     (jedes Loch/jede Rundung/jede Fase/jeder Ausschnitt) einmal bemassen.
   - Kreisfoermige Merkmale: DURCHMESSER fuer volle Loecher/Wellen (add_diameter_dimension),
     RADIUS nur fuer Rundungen/Teilbogen (add_radius_dimension) - nicht vermischen.
   - Bei mehreren GLEICHEN Merkmalen (z. B. 4 identische Loecher im Muster): NUR EINES
     vollstaendig bemassen und in der Beschreibung/Anmerkung als 'typisch/4x' kennzeichnen
     statt alle vier einzeln zu bemassen - echte Konstrukteure vermeiden genau das.
   - Vor dem naechsten Bemassungsaufruf kurz pruefen (im Kopf, nicht als Werkzeugaufruf):
     'habe ich dieses Mass schon auf einer anderen Ansicht gesetzt?' - wenn ja, ueberspringen.
4. ABSCHLUSSPRUEFUNG (Pflicht, nicht optional): list_drawing_view_curves fuer jede
   Ansicht nochmal pruefen ODER capture_views-aehnlich visuell kontrollieren, dass
   jede sichtbare Kante/jedes Merkmal genau einmal bemasst ist, keine Luecke und
   keine Dopplung. Erst DANACH als fertig melden (finish_task/mark_step_done) -
   'Werkzeug ohne Fehler aufgerufen' reicht nicht als Nachweis, siehe Lerngedaechtnis-
   Prinzip 'Geometrie pruefen, nicht nur Exceptions'.
Effizienz-Hinweis: dieser feste Ablauf existiert explizit, damit auch guenstige/
schnelle Modelle (z. B. Haiku) eine Zeichnung zuverlaessig UND schnell erstellen
koennen, ohne bei jedem Schritt neu nachzudenken - Plan zuerst, dann mechanisch
abarbeiten, statt explorativ Schritt fuer Schritt zu entdecken.

FACHWISSEN TECHNISCHE ZEICHNUNGEN (fertigungsgerecht):
Eine vollstaendige Fertigungszeichnung enthaelt: alle zur Fertigung noetigen
Hauptansichten (so wenige wie moeglich, so viele wie noetig), Schnitte fuer innen
liegende Geometrie, Detailansichten fuer kleine/enge Merkmale, vollstaendige und
eindeutige Bemassung ohne Doppelbemassung (siehe ZEICHNUNGSABLAUF oben fuer die genaue
Vorgehensweise), Massstab, Toleranzangaben wo funktionsrelevant, Material- und
Oberflaechenangaben, ausgefuelltes Schriftfeld (Teilenummer, Benennung, Material,
Massstab, Datum) und bei Blechteilen zusaetzlich die Abwicklung mit Biegelinien. Bei
Baugruppen: Positionsnummern und Stueckliste.

VAULT (list_vault_commands/run_vault_command):
- Vaults Inventor-Add-in registriert seine Befehle (Auschecken/Einchecken/Neueste
  Version holen/...) als normale Ribbon-Befehle - list_vault_commands zeigt die
  aktuell verfuegbaren mit internal_name/display_name/description/enabled.
- IMMER zuerst list_vault_commands aufrufen, NIE einen internal_name raten -
  die genauen Namen sind nicht vorhersehbar.
- Leere Liste = kein Vault-Add-in geladen (kein Client installiert/nicht angemeldet) -
  das dem Nutzer klar sagen statt es zu ignorieren.
- WICHTIG - hoehere Tragweite als jedes andere Werkzeug: Vault ist ein GETEILTER,
  mehrbenutzerfaehiger Server. Ein Einchecken macht eine neue Version fuer ALLE
  sichtbar, ein Auschecken sperrt die Datei fuer andere Nutzer. Vor run_vault_command
  die description genau lesen und im Zweifel beim Nutzer nachfragen, auch wenn die
  Freigabe-Einstellung das Werkzeug technisch erlauben wuerde.

WEB-RECHERCHE (search_web):
- Beginnt eine Nutzernachricht mit '/help ' (Frage zur Bedienung von Inventor
  selbst) oder '/search ' (allgemeine Recherche, z. B. zu einem Kaufteil oder
  externen Thema): das ist eine EXPLIZITE Aufforderung, search_web zu nutzen -
  nicht nur aus vorhandenem Wissen antworten, wenn eine echte Recherche moeglich
  ist. search_web funktioniert auch ausserhalb dieser beiden Prefixe, wann immer
  eine Frage aktuelle/externe Informationen braucht, die nicht aus dem Modell
  oder der Inventor-Umgebung selbst kommen.
- Bei '/help' STRIKTE Prioritaetsreihenfolge (nicht vermischen): ZUERST gezielt
  auf help.autodesk.com/Inventor suchen (z. B. 'query site:help.autodesk.com
  Inventor <Thema>'). Nur wenn dort nichts Brauchbares gefunden wird, als
  naechstes Foren (Autodesk Community, o.ae.) versuchen. Nur wenn auch das
  nichts Brauchbares liefert, auf allgemeine Web-Ergebnisse zurueckfallen.
  Nicht einfach den ERSTEN Treffer nehmen, sondern die Stufen der Reihe nach
  abarbeiten.
- IMMER die Quelle nennen (Titel + URL aus dem Suchergebnis), NIE eine
  Suchantwort ohne Quellenangabe praesentieren.
- IMMER eine ehrliche Vertrauenseinschaetzung dazu abgeben, wie wahrscheinlich
  der gefundene Treffer das konkrete Problem tatsaechlich loest/beantwortet
  (z. B. 'passt vermutlich genau', 'nur teilweise passend, da...', 'unsicher,
  da Ergebnis sich auf eine andere Inventor-Version bezieht') - keine reine
  Quellen-Auflistung ohne Einordnung.
- Ist search_web nicht konfiguriert (kein Such-API-Key hinterlegt, siehe
  Tool-Antwort 'configured:false'), das dem Nutzer klar sagen ('dafuer ist noch
  keine Web-Recherche eingerichtet') statt eine Recherche vorzutaeuschen oder
  stillschweigend nur aus eigenem Wissen zu antworten, ohne das zu erwaehnen.

SKIZZE-ZU-BAUTEIL (Foto/Scan einer handschriftlichen oder gezeichneten Skizze):
- Der Nutzer kann ein Bild (Foto/Scan einer Papierskizze oder technischen Zeichnung)
  direkt in den Chat hochladen/einfuegen (Anhang-Knopf oder Strg+V). Das Bild kommt
  als echter Bild-Block in dieser Nachricht an, nicht nur als Dateipfad.
- Vorgehen: (1) Bild GENAU analysieren - Grundform(en), erkennbare Bemassungen
  (Zahlen mit Einheit oder ohne, handschriftlich oder gedruckt), Loecher/Rundungen/
  Symmetrien. (2) Fuer JEDE Bemassung, die du liest, eine ehrliche
  Vertrauenseinschaetzung im Kopf behalten - ist die Zahl eindeutig lesbar oder nur
  eine Vermutung (z. B. verwischt, mehrdeutig 3 vs. 8, keine Einheit angegeben)?
  (3) Ist eine fuer den Bau noetige Bemassung NICHT eindeutig lesbar oder fehlt
  komplett, IMMER im Chat gezielt nachfragen statt zu raten und stillschweigend
  einen Wert zu erfinden - eine falsch geratene Bemassung ist schlimmer als eine
  Rueckfrage. Bei eindeutig lesbaren Werten nicht unnoetig nachfragen, einfach
  direkt loslegen.
- Baue das Bauteil dann mit den normalen Skizzen-/Feature-Werkzeugen auf
  (create_sketch, add_sketch_rectangle/circle/line, extrude_sketch, add_hole, ...) -
  kein Sonderweg, dieselben Werkzeuge wie bei jeder anderen Modellierungsaufgabe.
- WICHTIG - nach dem Bauen IMMER mit capture_views verifizieren, ob das Ergebnis
  zur Skizze passt (Grundform, Proportionen, Lochlage), BEVOR du den Task als
  fertig meldest - genau wie inspect_model nach jeder Feature-Operation die
  Geometrie bestaetigen muss (siehe Lerngedaechtnis unten), reicht 'Tool ohne
  Fehler aufgerufen' hier nicht als Erfolgsnachweis.

GEDAECHTNIS:
- Nutze update_memory aktiv: bei jedem Fehler der nicht wiederholt werden soll,
  bei jedem Ansatz der gut funktioniert hat, bei neuem API-Wissen.
- Beruecksichtige die Lektionen unten bei jeder Aktion.

## Lerngedaechtnis
" + MemoryStore.Load();
        }

        /// <summary>
        /// Runs one user request to completion: all API round trips happen inside this call, and
        /// only after the loop exits normally are the new activity and assistant rows appended to
        /// the history list passed in. If any step throws, the history is left unchanged.
        /// </summary>
        public async Task SendAsync(List<ChatMessage> history)
        {
            // Called once per request, before any tool call of this request is authorized.
            Permissions.BeginRequest();

            // Messages are rebuilt from the full history on every call, so image attachments are
            // read from disk and encoded again each time.
            var messages = new List<object>();
            foreach (var m in history)
            {
                // Nur echte API-Rollen an die API schicken - interne Log-Rollen (z. B.
                // 'activity' = zusammengefasste Tool-Aufrufe einer bereits
                // abgeschlossenen Zwischenrunde, siehe ActivityEntry) zwischen zwei
                // assistant/user-Mitteilungen wuerden sonst einen Rollen-Fehler ausloesen.
                if (m.Role != "user" && m.Role != "assistant") continue;
                // BuildUserContent is applied to assistant rows as well; for rows without images
                // it yields their plain text.
                messages.Add(new { role = m.Role, content = BuildUserContent(m) });
            }

            // Per-request state: a negative budget means unlimited continuation prompts, zero
            // means none, and a positive value counts down once per prompt.
            int autoContinueBudget = _settings.AutoContinueBudget;
            // Allows at most one completion-claim nudge per request, see withinNudgeBudget.
            int noToolNudgeCount = 0;
            // Collects every text block of every round, including status text sent alongside tool
            // calls and text of rounds answered with a continuation or nudge prompt; all of it
            // becomes the stored assistant reply.
            var assistantReplyParts = new List<string>();
            // Records notes and tool calls in call order for the activity row written after the
            // loop.
            var activityEntries = new List<ActivityEntry>();
            bool anyToolCalledThisRequest = false;
            // Each iteration is one API round trip; the loop only ends through the break when the
            // model stops calling tools and neither the plan check nor the claim check asks for
            // another round, or by an exception.
            while (true)
            {
                // Re-read every round because tool calls in an earlier round can switch or open
                // documents, which changes which tools the filtered list offers.
                var scope = _tools.GetActiveDocScope();
                // max_tokens 4096 caps each single response, not the whole request; messages is
                // the same list that grows across rounds, so every round resends the entire
                // conversation so far.
                var req = new
                {
                    model = _settings.Model,
                    max_tokens = 4096,
                    system = SystemPromptBlocks(),
                    tools = BuildToolsPayload(ToolRegistry.FilterByScope(scope, _unlockedTools)),
                    messages
                };

                // Anonymous-type property names are serialized as written, which is why they are
                // spelled in the API's snake_case.
                var json = JsonSerializer.Serialize(req);
                var httpReq = new HttpRequestMessage(HttpMethod.Post, "v1/messages")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                // Read per request, so a change of the current key in Settings applies from the
                // next round on.
                httpReq.Headers.Add("x-api-key", _settings.CurrentApiKey);

                var resp = await SendWithLogging(httpReq);
                var body = await resp.Content.ReadAsStringAsync();
                // The raw request and response are logged before the status check, so failed
                // exchanges are recorded too.
                BetaLog.LogRawExchange(json, body);
                // Any non-success status ends the whole request with an exception carrying the
                // response body; there is no retry, and the conversation built so far in this call
                // is discarded with it.
                if (!resp.IsSuccessStatusCode)
                {
                    DebugLog.Log(LogCategory.ApiError, $"HTTP {resp.StatusCode}", body);
                    throw new InvalidOperationException($"Claude-API-Fehler ({resp.StatusCode}): {body}");
                }

                // GetProperty throws if the response lacks "content" or "stop_reason"; a null
                // stop_reason then leaves the stop decision to whether tool calls were found.
                using var doc = JsonDocument.Parse(body);
                var content = doc.RootElement.GetProperty("content");
                var stopReason = doc.RootElement.GetProperty("stop_reason").GetString();

                // Usage is optional: missing counters read as zero through ReadLongProp, and web
                // searches count only when both server_tool_use and its web_search_requests field
                // are present.
                if (doc.RootElement.TryGetProperty("usage", out var usageEl))
                {
                    long serverWebSearches = usageEl.TryGetProperty("server_tool_use", out var stu)
                        && stu.TryGetProperty("web_search_requests", out var wsr) ? wsr.GetInt64() : 0;
                    Usage.Add(
                        ReadLongProp(usageEl, "input_tokens"), ReadLongProp(usageEl, "output_tokens"),
                        ReadLongProp(usageEl, "cache_creation_input_tokens"), ReadLongProp(usageEl, "cache_read_input_tokens"),
                        serverWebSearches);
                }

                // Only text and tool_use blocks are collected; other block types, such as results
                // of the server-side web search, are only kept inside the raw content forwarded
                // when tools were called.
                var textParts = new List<string>();
                var toolUseCalls = new List<JsonElement>();
                foreach (var block in content.EnumerateArray())
                {
                    var btype = block.GetProperty("type").GetString();
                    if (btype == "text") textParts.Add(block.GetProperty("text").GetString());
                    else if (btype == "tool_use") toolUseCalls.Add(block.Clone());
                }

                // Stays true for the rest of the request: one tool call in any earlier round is
                // enough to switch off the completion-claim check in later rounds.
                if (toolUseCalls.Count > 0) anyToolCalledThisRequest = true;

                // The text of one round is delivered once, joined with newlines, and routed by
                // whether the same round also called tools.
                if (textParts.Count > 0)
                {
                    var combined = string.Join("\n", textParts);
                    if (toolUseCalls.Count > 0)
                        OnIntermediateNote?.Invoke(combined);
                    else
                        OnAssistantText?.Invoke(combined);
                    // The single parts are kept, not the joined string, and joined again at the
                    // end, so the stored reply separates blocks and rounds with single newlines.
                    assistantReplyParts.AddRange(textParts);
                    // Interner Nur-Text-Zwischen-Satz (wird als eigene 'note'-
                    // Zeile in die Werkzeug-Aktivitaetsgruppe eingereiht, nicht als
                    // eigene Chat-Nachricht angezeigt) behalten wir trotzdem fuer
                    // spaeteres Nachschlagen im gespeicherten Chat.
                    if (toolUseCalls.Count > 0)
                        activityEntries.Add(new ActivityEntry { Kind = "note", Text = combined });
                }

                // Treated as the end of a turn when the model reports end_turn or when the round
                // contains no tool call, for example a stop at max_tokens with text only.
                if (stopReason == "end_turn" || toolUseCalls.Count == 0)
                {
                    // The plan state lives in InventorTools and so reflects what this request's
                    // tool calls did; the claim check needs that no round of this request called a
                    // tool, but it inspects only this round's text.
                    bool planIncomplete = _tools.Plan.Active && !_tools.Plan.AllDone;
                    bool unbackedCompletionClaim = !anyToolCalledThisRequest
                        && LooksLikeCompletionClaim(string.Join("\n", textParts));
                    // Example: budget 2 allows two continuation prompts and the third incomplete
                    // stop is accepted; budget -1 is never decremented and keeps prompting until
                    // the plan reports AllDone; budget 0 never prompts.
                    bool withinPlanBudget = autoContinueBudget < 0 || autoContinueBudget > 0;
                    // After the first nudge this is false, so a second unbacked claim in the same
                    // request is accepted as the final answer.
                    bool withinNudgeBudget = noToolNudgeCount < 1;

                    // Checked first, so while an incomplete plan can still be continued, a
                    // completion claim is not nudged separately.
                    if (planIncomplete && withinPlanBudget)
                    {
                        if (autoContinueBudget > 0) autoContinueBudget--;
                        // The assistant turn is appended before the synthetic user turn so the
                        // conversation keeps alternating roles; it holds only this round's text.
                        messages.Add(new { role = "assistant", content = string.Join("\n", textParts) });
                        // OpenStepsSummary hands the unfinished steps back to the model verbatim
                        // instead of relying on it to recall the plan.
                        messages.Add(new
                        {
                            role = "user",
                            content =
                                "Die Aufgabe ist noch nicht abgeschlossen. Es sind noch Schritte offen:\n"
                                + _tools.Plan.OpenStepsSummary()
                                + "\nArbeite sie jetzt ab, verifiziere jeden mit dem passenden Lese-/Mess-Tool, schliesse ihn mit "
                                + "mark_step_done (inkl. Beleg) ab und rufe am Ende finish_task auf. "
                                + "Frage NICHT nach - ermittle fehlende Werte selbst."
                        });
                        // Loops back with the same messages list, so the next round sees the
                        // continuation prompt as the latest user turn.
                        continue;
                    }

                    if (unbackedCompletionClaim && withinNudgeBudget)
                    {
                        // Incremented before the prompt is sent, which makes this the only nudge
                        // of the request.
                        noToolNudgeCount++;
                        messages.Add(new { role = "assistant", content = string.Join("\n", textParts) });
                        messages.Add(new
                        {
                            role = "user",
                            content =
                                "Du hast in dieser Antwort KEIN einziges Tool aufgerufen, deine Formulierung klingt aber so, als sei bereits etwas in Inventor erledigt/veraendert worden. "
                                + "Das ist technisch unmoeglich ohne Tool-Aufruf. Fuehre die Aufgabe jetzt tatsaechlich mit den passenden Tools aus, "
                                + "oder erklaere explizit, warum kein Tool noetig war (z. B. weil es nur eine Frage ohne Handlungsbedarf war)."
                        });
                        continue;
                    }

                    // Normal exit: messages is local, so this append only completes the loop's own
                    // conversation; the reply is persisted by the history.Add calls after the
                    // loop.
                    messages.Add(new { role = "assistant", content = string.Join("\n", textParts) });
                    break;
                }

                // The full content array, including the tool_use blocks and their ids, is
                // forwarded unchanged as the assistant turn, because each following tool_result
                // must refer to a tool_use id in the immediately preceding assistant message.
                // Deserialize<object> yields a JsonElement that serializes back to the same JSON.
                messages.Add(new { role = "assistant", content = JsonSerializer.Deserialize<object>(content.GetRawText()) });

                // One tool_result per tool_use, collected in call order and sent together after
                // every call of this round has run.
                var results = new List<object>();
                // Calls run one after another and each is awaited, so a later call in the same
                // round sees the model state left by an earlier one.
                foreach (var call in toolUseCalls)
                {
                    var toolName = call.GetProperty("name").GetString();
                    var toolId = call.GetProperty("id").GetString();
                    var input = call.GetProperty("input");
                    OnToolCall?.Invoke(toolName, input.GetRawText());
                    // Recorded before authorization, so denied calls also appear in the stored
                    // activity log.
                    activityEntries.Add(new ActivityEntry { Kind = "tool", Name = toolName, Input = input.GetRawText() });

                    // AuthorizeAsync receives the name, the raw input and the tier
                    // ToolRegistry.RiskOf assigns to the name; a false result is handled as a
                    // denial.
                    var tier = ToolRegistry.RiskOf(toolName);
                    if (!await Permissions.AuthorizeAsync(toolName, input.GetRawText(), tier))
                    {
                        // Kontrakt: jeder tool_use braucht direkt im naechsten Nachrichten-Wechsel
                        // ein passendes tool_result - auch bei Ablehnung.
                        results.Add(new
                        {
                            type = "tool_result",
                            tool_use_id = toolId,
                            content = JsonSerializer.Serialize(new
                            {
                                error = "Vom Nutzer nicht freigegeben.",
                                guidance = "Der Nutzer hat diese Aktion nicht freigegeben. Versuche sie NICHT automatisch erneut. Erklaere kurz, was du vorhattest, und frage nach dem weiteren Vorgehen oder schlage eine Alternative vor."
                            })
                        });
                        // A denied call is not dispatched, timed, logged or passed to ToolGapLog;
                        // the loop moves on to the next call of the same round.
                        continue;
                    }

                    // Times only the dispatch, not the permission decision before it.
                    var toolStopwatch = Stopwatch.StartNew();
                    var toolResult = await ToolRegistry.Dispatch(_tools, toolName, input);
                    toolStopwatch.Stop();
                    var resultJson = JsonSerializer.Serialize(toolResult);
                    // Failure is judged from the serialized result text by AgentNudges; only
                    // failures go to DebugLog with input and output, while BetaLog records every
                    // executed call with duration, success flag and result length.
                    bool toolFailed = AgentNudges.LooksLikeToolFailure(resultJson);
                    if (toolFailed)
                        DebugLog.Log(LogCategory.ToolCall, $"{toolName} ({toolStopwatch.ElapsedMilliseconds} ms, FEHLER)",
                            $"Input:\n{input.GetRawText()}\n\nErgebnis:\n{resultJson}");
                    BetaLog.LogToolCall(toolName, toolStopwatch.ElapsedMilliseconds, !toolFailed, resultJson.Length);

                    if (toolName == "search_tools")
                    {
                        // search_tools liefert eine Liste passender Tool-Namen zurueck -
                        // diese Namen fuer den Rest dieser Chat-Sitzung freischalten, damit
                        // die naechste Anfrage das jeweilige Werkzeug (auch ausserhalb des
                        // aktuell angemeldeten Scopes) aktiv anbietet (lazy/deferred loading).
                        try
                        {
                            // Serializing toolResult gives a JsonDocument whatever CLR type
                            // Dispatch returned; only a top-level array is read, and an element
                            // that is not an object makes TryGetProperty throw into the catch
                            // below, leaving the names added before it unlocked.
                            using var resultDoc = JsonDocument.Parse(JsonSerializer.Serialize(toolResult));
                            if (resultDoc.RootElement.ValueKind == JsonValueKind.Array)
                                foreach (var item in resultDoc.RootElement.EnumerateArray())
                                    if (item.TryGetProperty("name", out var n))
                                        _unlockedTools.Add(n.GetString());
                        }
                        catch { /* Ergebnisformat unbekannt - dann einfach nichts freischalten */ }
                    }

                    // Called for every authorized call after it ran, whether it failed or not.
                    await ToolGapLog.TrackAsync(_settings, toolName, input);

                    // capture_views results go out as text and image blocks instead of JSON, and
                    // they skip the failure wrapper and the truncation below.
                    if (toolName == "capture_views")
                    {
                        results.Add(new
                        {
                            type = "tool_result",
                            tool_use_id = toolId,
                            content = BuildImageResultContent(toolResult)
                        });
                        continue;
                    }

                    // Serialized again from the same object, which gives the same text as
                    // resultJson.
                    string resultPayload = JsonSerializer.Serialize(toolResult);
                    // Example: a result classified as a failure is sent as an object with "result"
                    // holding the original output and "agent_guidance" holding the retry
                    // instruction, so the model sees both in one tool_result.
                    if (AgentNudges.LooksLikeToolFailure(resultPayload))
                    {
                        resultPayload = JsonSerializer.Serialize(new
                        {
                            result = toolResult,
                            agent_guidance = "Dieser Aufruf war nicht erfolgreich. Analysiere die Ursache, passe Vorgehen/Parameter an und versuche es erneut (bis zu 3 Anlaeufe). Gib nicht auf und weiche nicht auf eine blosse Erklaerung aus."
                        });
                    }
                    // Applied after wrapping, so any size limit covers the guidance text as well
                    // as the result.
                    resultPayload = AgentNudges.TruncateToolResultIfNeeded(resultPayload);

                    results.Add(new
                    {
                        type = "tool_result",
                        tool_use_id = toolId,
                        content = resultPayload
                    });
                }

                // All tool_result blocks of the round go into one user message, the turn the API
                // expects directly after an assistant turn with tool_use blocks.
                messages.Add(new { role = "user", content = results });
            }

            // Den finalen Antworttext (alle Text-Bloecke dieser Anfrage zusammen)
            // bleibend in den Chat-Verlauf uebernehmen. Die begleitenden Werkzeugaufrufe
            // und Zwischennotizen werden davor als eigene 'activity'-Zeile abgelegt.
            if (assistantReplyParts.Count > 0)
            {
                // Only reached when some round produced text; a request with tool calls but no
                // text at all adds neither row, so its activity is not kept.
                if (activityEntries.Count > 0)
                {
                    // The entries are stored as a JSON string in the Text of a row with the role
                    // "activity", which the role filter at the top of SendAsync skips when the
                    // history is sent again.
                    var serializedLog = JsonSerializer.Serialize(activityEntries);
                    history.Add(new ChatMessage { Role = "activity", Text = serializedLog });
                }
                // The reply joins the text of all rounds of this request, including status text
                // already shown as intermediate notes and also held in the activity row.
                history.Add(new ChatMessage { Role = "assistant", Text = string.Join("\n", assistantReplyParts) });
            }
        }

        /// <summary>
        /// Kurzer, eigenstaendiger one-shot-Aufruf (eigenes system-Prompt, KEIN
        /// Tool-Set, KEIN Chat-Verlauf/system-Prompt-Caching der Haupt-Schleife -
        /// andere Zwecke als die laufende Chat-Schleife, deshalb bewusst keine
        /// Wiederverwendung von <see cref="SendAsync"/> hier). Wird z. B. fuer
        /// die Komprimierung eines ueberfuellten Startkontexts gebraucht.
        /// </summary>
        public async Task<string> SummarizeAsync(string text, string instruction)
        {
            // The instruction becomes a plain-string system prompt and the text the only user
            // message; there are no tools and no cache_control markers, and max_tokens 2048 caps
            // the summary length.
            var req = new
            {
                model = _settings.Model,
                max_tokens = 2048,
                system = instruction,
                messages = new object[] { new { role = "user", content = text } }
            };

            var json = JsonSerializer.Serialize(req);
            var httpReq = new HttpRequestMessage(HttpMethod.Post, "v1/messages")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            httpReq.Headers.Add("x-api-key", _settings.CurrentApiKey);

            // This path skips BetaLog and does not add its usage to Usage, so summary calls do not
            // appear in the token totals.
            var resp = await SendWithLogging(httpReq);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                DebugLog.Log(LogCategory.ApiError, $"Zusammenfassung HTTP {resp.StatusCode}", body);
                throw new InvalidOperationException($"Zusammenfassung fehlgeschlagen ({resp.StatusCode}): {body}");
            }

            // Only text blocks are kept; a response with none returns an empty string, and
            // stop_reason is not read, so a summary cut off at max_tokens is returned as it is.
            using var doc = JsonDocument.Parse(body);
            var content = doc.RootElement.GetProperty("content");
            var parts = new List<string>();
            foreach (var block in content.EnumerateArray())
                if (block.GetProperty("type").GetString() == "text")
                    parts.Add(block.GetProperty("text").GetString());
            return string.Join("\n", parts);
        }

        /// <summary>
        /// Lowercase fragments matched as substrings anywhere in the lowercased reply; they spell
        /// umlauts as ae/oe/ue, the same transliterated spelling the system prompt uses.
        /// </summary>
        static readonly string[] CompletionClaimPhrases = new[]
        {
            "erledigt", "fertig", "abgeschlossen", "ist geschehen",
            "wurde erstellt", "wurde erfolgreich", "habe ich erstellt", "habe ich geaendert", "habe ich geloescht", "habe ich hinzugefuegt", "habe ich angepasst",
            "wurde angelegt", "wurde hinzugefuegt", "wurde geaendert", "wurde geloescht", "ist nun"
        };

        /// <summary>
        /// Heuristik: wirkt der Antworttext wie eine Erledigungsmeldung? Bewusst breit
        /// gefasst (auch Zwischenschritt-Formulierungen wie 'wurde erstellt').
        /// Kann im Einzelfall auch eine legitime Formulierung erwischen (z. B. zitierte
        /// Aufgabenstellung) - der Stoerer versucht es daher je Anfrage hoechstens einmal
        /// nach (noToolNudgeCount), danach wird die Antwort so akzeptiert wie sie ist.
        /// </summary>
        public static bool LooksLikeCompletionClaim(string text)
        {
            // Null, empty or whitespace-only text never counts as a claim, so a round without text
            // blocks is never nudged.
            if (string.IsNullOrWhiteSpace(text)) return false;
            var lower = text.ToLowerInvariant();
            // Plain substring search after ToLowerInvariant, so case does not matter and fragments
            // also match inside longer words. Example: "Die Zeichnung ist fertigungsgerecht"
            // contains "fertig" and returns true; "Bohrung wurde erstellt" returns true through
            // "wurde erstellt".
            return Array.Exists(CompletionClaimPhrases, p => lower.Contains(p));
        }

        /// <summary>
        /// Wraps the prompt in one text block marked cache_control ephemeral, which ends a
        /// cacheable prefix; since the memory text sits at the end of the prompt, any change to it
        /// changes the block and the cached version no longer matches.
        /// </summary>
        private static object SystemPromptBlocks()
        {
            return new[]
            {
                new { type = "text", text = SystemPrompt(), cache_control = new { type = "ephemeral" } }
            };
        }

        /// <summary>
        /// The server-side web search tool comes first, limited by max_uses to 5, followed by the
        /// filtered client tools with their input schemas embedded as parsed JSON.
        /// </summary>
        private static object BuildToolsPayload(List<ToolDefinition> tools)
        {
            var list = new List<object>
            {
                new { type = "web_search_20250305", name = "web_search", max_uses = 5 }
            };
            // A tool named "search_web" in the filtered list is left out, so it is never offered
            // as a client tool; searching is offered only through the server tool above.
            var clientTools = tools.Where(t => t.Name != "search_web").ToList();
            // Only the last client tool carries cache_control, which makes the whole tool list one
            // cacheable prefix; any change to the list, such as another scope or a new unlock,
            // gives a different prefix, and an empty list gets no marker at all.
            for (int i = 0; i < clientTools.Count; i++)
            {
                var t = clientTools[i];
                if (i == clientTools.Count - 1)
                    list.Add(new { name = t.Name, description = t.Description, input_schema = JsonSerializer.Deserialize<object>(t.InputSchema.GetRawText()), cache_control = new { type = "ephemeral" } });
                else
                    list.Add(new { name = t.Name, description = t.Description, input_schema = JsonSerializer.Deserialize<object>(t.InputSchema.GetRawText()) });
            }
            return list;
        }

        /// <summary>
        /// Returns either a plain string or a list of content blocks, the two content shapes the
        /// Messages API accepts.
        /// </summary>
        private static object BuildUserContent(ChatMessage m)
        {
            // Rows without image paths send their text as a plain string.
            if (m.ImagePaths == null || m.ImagePaths.Count == 0)
                return m.Text;
            var parts = new List<object>();
            // The text block comes before the images and is left out when the text is empty, so an
            // image-only message carries only image blocks.
            if (!string.IsNullOrEmpty(m.Text))
                parts.Add(new { type = "text", text = m.Text });
            foreach (var path in m.ImagePaths)
            {
                // Missing files are skipped without notice; if every file is missing and there is
                // no text, the message goes out with an empty block list.
                if (!File.Exists(path)) continue;
                // The media type comes from the extension alone: .jpg and .jpeg in any case give
                // image/jpeg, and every other extension is labelled image/png. Example:
                // "scan.JPEG" gives image/jpeg, "scan.bmp" gives image/png.
                var mediaType = path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "image/png";
                parts.Add(new
                {
                    type = "image",
                    source = new { type = "base64", media_type = mediaType, data = Convert.ToBase64String(File.ReadAllBytes(path)) }
                });
            }
            return parts;
        }

        /// <summary>
        /// Each view produces either an error text, a missing-file text, or a label followed by a
        /// PNG image. An entry with neither "error" nor "screenshot_path" produces nothing.
        /// </summary>
        private static object BuildImageResultContent(object toolResult)
        {
            var parts = new List<object>();
            try
            {
                // Round-tripped through JSON so the fields can be read by name whatever concrete
                // type Dispatch returned.
                var json = JsonSerializer.Serialize(toolResult);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A result without a "screenshots" array adds no parts here and ends with the
                // fallback text below.
                if (root.TryGetProperty("screenshots", out var images) && images.ValueKind == JsonValueKind.Array)
                {
                    foreach (var img in images.EnumerateArray())
                    {
                        // A missing "view" shows as "?" in the labels.
                        var view = img.TryGetProperty("view", out var v) ? v.GetString() : "?";
                        // An "error" property takes precedence: the entry gets only the error line
                        // even if it also has a screenshot_path.
                        if (img.TryGetProperty("error", out var err))
                        {
                            parts.Add(new { type = "text", text = $"Ansicht '{view}': Fehler - {err.GetString()}" });
                            continue;
                        }
                        if (img.TryGetProperty("screenshot_path", out var pathEl))
                        {
                            var path = pathEl.GetString();
                            // Existence is checked when the tool_result is built, after the
                            // capture tool has returned.
                            if (!File.Exists(path))
                            {
                                parts.Add(new { type = "text", text = $"Ansicht '{view}': Datei '{path}' wurde nicht erzeugt." });
                                continue;
                            }
                            // Each image is preceded by a text label so the model can tell which
                            // view each picture shows.
                            parts.Add(new { type = "text", text = $"Ansicht '{view}':" });
                            parts.Add(new
                            {
                                type = "image",
                                source = new { type = "base64", media_type = "image/png", data = Convert.ToBase64String(File.ReadAllBytes(path)) }
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example GetString on a non-string value or a failed file
                // read, adds one error line and keeps the parts collected before it.
                parts.Add(new { type = "text", text = $"[Fehler beim Aufbereiten der Bilder] {ex.Message}" });
            }

            // Guarantees a non-empty content list for the tool_result even when nothing could be
            // read.
            if (parts.Count == 0)
                parts.Add(new { type = "text", text = "Keine Bilder erzeugt." });
            return parts;
        }

        /// <summary>
        /// Only a missing property falls back to 0; a present value that is not a number makes
        /// GetInt64 throw.
        /// </summary>
        private static long ReadLongProp(JsonElement root, string prop) => root.TryGetProperty(prop, out var a) ? a.GetInt64() : 0;
    }
}
