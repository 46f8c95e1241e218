/*
 * Keeps a folder of Markdown guides under the roaming application-data folder and lets callers
 * list, search and fetch them by title. Each search or fetch first writes any built-in default
 * guide whose file is missing, so defaults come back after deletion while edited copies are left
 * alone. Files are read fresh on every call; ParseGuide takes a title and a one-line summary from
 * each, and Search ranks guides by simple term scoring on those fields and the full text. Get
 * matches a title case-insensitively and otherwise returns a German message listing the available
 * titles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace InventorKI.AddIn.Core
{
    public static class GuideLibrary
    {
        public static string FolderPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "InventorKI", "guides");

        /// <summary>
        /// Keys are file names and values are the full Markdown text. Each text's first non-blank
        /// line becomes the title and its second the summary, so changing those lines changes how
        /// the guide is found and fetched.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            ["ilogic-grundlagen.md"] = @"# iLogic-Grundlagen
Korrekte VB.NET-Syntax fuer iLogic-Regeln - haeufigste Fehlerquelle bei generiertem Regel-Code.

## Sub Main() - NICHT bei jeder Regel noetig
Der Regel-Rumpf ist eine FLACHE Folge von VB.NET-Anweisungen, die iLogic intern
bereits in eine implizite Subroutine (Klasse ThisRule) einbettet. `Sub Main() ... End Sub`
selbst zu schreiben ist NICHT der Normalfall und meist FALSCH/ueberfluessig:

```vb
' Richtig - normale Regel, kein Wrapper noetig
Dim d As Double = Parameter(""Length"")
If d < 100 Then
    Parameter(""Length"") = 100
End If
```

`Sub Main()` NUR verwenden, wenn die Regel zusaetzliche eigene Subs/Functions
braucht - dann MUSS der komplette auszufuehrende Code in `Sub Main()` stehen (keine
losen Anweisungen daneben), und die Subs muessen alle auf derselben Ebene stehen,
NIEMALS ineinander verschachtelt (in VB.NET generell ungueltig):

```vb
Sub Main()
    Dim d As Double = Parameter(""Length"")
    LogIt(d)
End Sub

Sub LogIt(value As Double)
    MsgBox(""Length = "" & value)
End Sub
```

## Wichtige iLogic-eigene Objekte (existieren NICHT in reinem VB.NET)
- `ThisDoc.Document` - das Dokument, in dem die Regel laeuft. Bevorzugen statt
  `ThisApplication.ActiveDocument` (das ist das FRONTMOST Dokument, nicht
  zwingend das eigene - bricht z. B. bei Hintergrund-/Batch-Ausfuehrung).
- `ThisApplication` - das rohe Inventor.Application-COM-Objekt, voller API-Zugriff.
- `ThisRule` - die implizite Klasse, in die iLogic den Regel-Rumpf einbettet.
- `Parameter(""Name"")` - globale Funktion zum Lesen/Schreiben von Modell-/
  Benutzerparametern. Laengen intern in CENTIMETER (10mm=1.0), genau wie die
  rohe Inventor-API. Bauteil-uebergreifend (Baugruppen-Regel):
  `Parameter(""BauteilName:1"", ""d12"") = 6`.
- `iProperties.Value(""Custom"", ""Age"") = 41` - iProperty lesen/schreiben (Tab-Name +
  Eigenschaftsname). Andere Datei in derselben Baugruppe:
  `iProperties.Value(""dateiname.ipt"", ""Summary"", ""Author"")`.
- `Feature.IsActive(""Hole1"") = False` - Feature unterdruecken/aktivieren (Bauteil).
  In einer Baugruppen-Regel: `Feature.IsActive(""BauteilName:1"", ""Hole1"") = False`.
- `Component.IsActive(""BauteilName:1"") = False` - ganze Komponente unterdruecken
  (nur Baugruppen).
- `MsgBox(""Text"")` oder `MessageBox.Show(""Text"", ""Titel"", MessageBoxButtons.OK, MessageBoxIcon.Information)`
  fuer Meldungen - NICHT `Debug.Print` (kein Immediate-Fenster in iLogic).

## Haeufige Syntax-Fehler (typisch bei KI-generiertem Code)
- C#-Anleihen: `;` am Zeilenende, `==` statt einfachem `=` fuer Vergleiche, `{ }`
  statt `Then ... End If`/`For ... Next`, `//` statt `'` fuer Kommentare.
- Veraltete VBA-Reste: `Set`/`Call` vor Aufrufen - in VB.NET/iLogic ueberfluessig,
  einfach `objekt = ...` bzw. den Aufruf direkt schreiben.
- String-Verkettung mit `+` statt `&` - funktioniert scheinbar, bis ein Operand
  numerisch ist, dann rechnet `+` statt zu verketten.
- Gross-/Kleinschreibung bei Parameter-/iProperty-NAMEN zaehlt (String-Vergleich!) -
  `Parameter(""length"")` findet KEINEN Parameter namens `Length`. Das gilt auch fuer
  String-VERGLEICHE generell: `""ABC"" = ""abc""` ist standardmaessig False.
- Fehlende Klammern bei parameterlosen Aufrufen (`Foo()`, nicht `Foo`).

Quelle: Autodesk ""Advanced iLogic Techniques Reference"", Autodesk Parameter-/iProperties-/Feature-/Component-Functions-Referenzen, siehe auch die list_ilogic_rules/get_ilogic_rule_code/create_ilogic_rule-Tools in diesem Add-in.
",

            ["run-dynamic-code-grundlagen.md"] = @"# run_dynamic_code-Grundlagen
Fallstricke bei per run_dynamic_code kompiliertem C#-Code gegen die Inventor-API.

## Es ist C#, NICHT VB.NET/iLogic
Anders als create_ilogic_rule/update_ilogic_rule (die VB.NET-Regelcode erwarten,
siehe ilogic-vbnet-syntax.md) ist der Code hier reines C#. Haeufigster Fehlerfall:
VB.NET-Syntax aus Gewohnheit uebernehmen, z. B. benannte Argumente mit `Title:=` statt
C#s `title:`, oder iLogics implizite globale Kurzform `MessageBox(""..."", Title:=""..."")`
(die nur INNERHALB einer iLogic-Regel existiert). In run_dynamic_code stattdessen
normales, vollstaendig qualifiziertes C# schreiben, z. B.
`System.Windows.Forms.MessageBox.Show(""Text"", ""Titel"");`.

## Nur dynamic fuer Inventor-Objekte verwenden
NIEMALS benannte Inventor-Interop-Typen als Variablentyp/Cast im Skript verwenden
(`Sketch`, `PartDocument`, `Dimension`, `DrawingView`, `Document`, `Application` ...) -
das fuehrt zuverlaessig zu Kompilierungsfehlern (CS1748 und verwandte). Grund:
Interop-Typidentitaet zwischen dem Skript und dem bereits laufenden Host-Add-in
stimmt nicht automatisch ueberein. Immer `dynamic` verwenden:

```csharp
// Richtig
dynamic doc = Doc;
dynamic sketch = doc.ComponentDefinition.Sketches[""Sketch1""];

// FALSCH - fuehrt zu Kompilierungsfehlern
PartDocument doc = Doc;
Sketch sketch = doc.ComponentDefinition.Sketches[""Sketch1""];
```
`App` und `Doc` (die globalen Variablen im Skript) sind selbst bereits `dynamic` -
das bleibt so, aber jede WEITERE Variable, die von ihnen abgeleitet wird, muss es
auch bleiben. Reine Enum-Konstanten (`...Enum.k...`) sind unproblematisch und duerfen
normal verwendet werden.

## Laengeneinheit: Zentimeter, nicht Millimeter
Wie die gesamte Inventor-API intern: 10 mm = 1.0, 100 mm = 10.0, 300 mm = 30.0.
Ein haeufiger Fehler ist, Millimeter-Werte direkt (ohne /10.0) an API-Aufrufe zu
uebergeben - das Ergebnis ist dann zehnmal zu klein/gross, oft ohne Fehlermeldung.

## Bevorzugt ein dediziertes Tool nutzen
run_dynamic_code ist der letzte Ausweg fuer Faehigkeiten, die kein dediziertes Tool
abdeckt (siehe search_tools zuerst pruefen) - NICHT der Standardweg fuer Dinge wie
iProperties/Parameter/Features/Skizzen lesen oder aendern, dafuer gibt es eigene,
getestete Tools. Bei jeder Nutzung ist eine kurze, verallgemeinerte Beschreibung der
fehlenden Faehigkeit im Feld capability_gap Pflicht (siehe Systemprompt) - das hilft,
als naechstes sinnvolle neue Tools zu bauen.
",
        };

        /// <summary>
        /// Runs before every enumeration, creating the folder and writing only defaults whose file
        /// is absent, so user edits to a guide file survive.
        /// </summary>
        private static void EnsureDefaults()
        {
            Directory.CreateDirectory(FolderPath);
            foreach (var kv in Defaults)
            {
                var path = Path.Combine(FolderPath, kv.Key);
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, kv.Value);
                }
            }
        }

        /// <summary>
        /// CRLF is normalised first so lines split cleanly. The first non-blank line minus leading
        /// '#' is the title, for example "# iLogic-Grundlagen" gives "iLogic-Grundlagen", and the
        /// next non-blank line is the summary. A blank file gives an empty title and summary.
        /// </summary>
        private static (string Title, string Summary, string FullContent) ParseGuide(string content)
        {
            var lines = content.Replace("\r\n", "\n").Split('\n');
            string title = "", summary = "";
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0) continue;
                if (title.Length == 0)
                {
                    title = trimmed.TrimStart('#').Trim();
                }
                else
                {
                    summary = trimmed;
                    break;
                }
            }
            return (title, summary, content);
        }

        /// <summary>
        /// Enumerates lazily in Directory.GetFiles order. A file that cannot be read is skipped
        /// instead of failing the whole listing.
        /// </summary>
        private static IEnumerable<(string Title, string Summary, string FullContent)> AllGuides()
        {
            EnsureDefaults();
            foreach (var path in Directory.GetFiles(FolderPath, "*.md"))
            {
                string content;
                try { content = File.ReadAllText(path); }
                catch { continue; }
                yield return ParseGuide(content);
            }
        }

        /// <summary>
        /// Terms are split on space, comma and semicolon. Each term scores 10 for an exact title
        /// match or 5 for a title substring, plus 2 for a summary hit or else 1 for a hit elsewhere
        /// in the text.
        /// </summary>
        public static List<object> Search(string query)
        {
            var all = AllGuides().ToList();
            var q = (query ?? "").Trim();
            if (q.Length == 0)
            {
                return all.Select(g => (object)new { title = g.Title, summary = g.Summary }).ToList();
            }
            var terms = q.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var scored = new List<((string Title, string Summary, string FullContent) g, int score)>();
            // For the query "iLogic syntax" against the iLogic default guide, "ilogic" is a title
            // substring (5) and in the summary (2), and "syntax" is in the summary (2), for a
            // total of 9.
            foreach (var g in all)
            {
                int score = 0;
                var titleLower = g.Title.ToLowerInvariant();
                var summaryLower = g.Summary.ToLowerInvariant();
                var fullLower = g.FullContent.ToLowerInvariant();
                foreach (var term in terms)
                {
                    var t = term.ToLowerInvariant();
                    if (titleLower == t) score += 10;
                    else if (titleLower.Contains(t)) score += 5;
                    if (summaryLower.Contains(t)) score += 2;
                    else if (fullLower.Contains(t)) score += 1;
                }
                if (score > 0) scored.Add((g, score));
            }
            // An empty query and a query with no hits both return every guide unranked, so callers
            // always get a list of titles.
            if (scored.Count == 0)
            {
                return all.Select(g => (object)new { title = g.Title, summary = g.Summary }).ToList();
            }
            // Sorts by descending score. List.Sort is not stable, so the order among guides with
            // equal scores is not fixed.
            scored.Sort((a, b) => b.score.CompareTo(a.score));
            return scored.Select(s => (object)new { title = s.g.Title, summary = s.g.Summary }).ToList();
        }

        /// <summary>
        /// The lookup needs the exact title, ignoring case, after trimming. With duplicate titles,
        /// the first file in enumeration order wins.
        /// </summary>
        public static string Get(string title)
        {
            var needle = (title ?? "").Trim();
            var match = AllGuides().FirstOrDefault(g => string.Equals(g.Title, needle, StringComparison.OrdinalIgnoreCase));
            // A missing match yields the default tuple, whose FullContent is null, which is how
            // the not-found case is detected.
            if (match.FullContent != null)
            {
                return match.FullContent;
            }
            // The folder is enumerated a second time to list titles, and the message quotes the
            // caller's untrimmed title.
            var available = string.Join(", ", AllGuides().Select(g => g.Title));
            return $"Kein Leitfaden mit dem Titel '{title}' gefunden. Verfuegbare Titel: {available}";
        }
    }
}
