/*
 * Provides assembly tools for the active Inventor document: a bill of materials, angle and tangent
 * constraints between two faces, suppressing or unsuppressing one occurrence, and a guard that
 * requires a sheet-metal part. The bill of materials counts non-suppressed leaf occurrences
 * recursively, merges them with every referenced document and can load iProperties per file,
 * capped at 30 files unless a filter narrows the request. All public methods start from
 * ActiveAssembly, so an assembly must be active. Most per-item reads swallow exceptions, so one
 * unreadable occurrence or file drops out instead of aborting the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Inventor;

namespace InventorKI.AddIn.Core
{
    public partial class InventorTools
    {
        /// <summary>
        /// Walks the occurrence tree depth-first and counts only leaves. For example, two instances
        /// of sub.iam, each holding three bolt.ipt, add 6 to bolt.ipt and nothing to sub.iam. A
        /// suppressed occurrence is skipped together with its whole subtree.
        /// </summary>
        private void CollectLeafOccurrences(dynamic occurrences, Dictionary<string, int> counts)
        {
            foreach (dynamic occ in (IEnumerable)occurrences)
            {
                bool suppressed = false;
                // If reading Suppressed throws, the occurrence is treated as active and still
                // counted.
                try { suppressed = occ.Suppressed; } catch { }
                if (suppressed) continue;

                string fullName = "";
                // Occurrences whose referenced file name cannot be read are left out entirely.
                try { fullName = (string)occ.ReferencedFileDescriptor.FullFileName; } catch { }
                if (!string.IsNullOrEmpty(fullName))
                {
                    if (fullName.EndsWith(".iam", StringComparison.OrdinalIgnoreCase))
                    {
                        dynamic sub = null;
                        try { sub = occ.SubOccurrences; } catch { }
                        // An .iam whose SubOccurrences cannot be read falls through and is counted
                        // as a leaf itself.
                        if (sub != null)
                        {
                            CollectLeafOccurrences(sub, counts);
                            continue;
                        }
                    }
                    // Key matching follows the dictionary's comparer, which ListBom makes
                    // case-insensitive.
                    counts[fullName] = counts.TryGetValue(fullName, out int existing) ? existing + 1 : 1;
                }
            }
        }

        /// <summary>
        /// Stueckliste der aktiven Baugruppe: alle referenzierten Dateien mit
        /// der Anzahl ihrer nicht unterdrueckten Vorkommen, optional mit
        /// iProperties.
        /// </summary>
        /// <param name="fileNameFilter">Wenn gesetzt, werden nur Bauteil-/
        /// Baugruppen-Dateien beruecksichtigt, deren Dateiname diesen Text
        /// (case-insensitive) enthaelt.</param>
        /// <param name="propertyFilter">Optional: Namen der iProperties, die
        /// pro Datei geladen werden sollen - haelt das Ergebnis klein.</param>
        public List<object> ListBom(bool includeIProperties, string fileNameFilter = null, List<string> propertyFilter = null)
        {
            AssemblyDocument asm = ActiveAssembly();

            // Case-insensitive keys merge paths that differ only in letter case, matching the
            // comparer used for files below.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // If traversal throws partway, the counts gathered so far are kept.
                CollectLeafOccurrences(asm.ComponentDefinition.Occurrences, counts);
            }
            catch { }

            HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // AllReferencedDocuments also yields sub-assemblies and files without counted
                // leaves, so some entries end up with no count.
                dynamic docs = asm.AllReferencedDocuments;
                foreach (dynamic d in (IEnumerable)docs)
                {
                    try
                    {
                        string p = (string)d.FullFileName;
                        if (!string.IsNullOrEmpty(p)) files.Add(p);
                    }
                    catch { }
                }
            }
            catch { }
            // Falls back to the counted leaf files when the referenced-document list is empty or
            // unreadable.
            if (files.Count == 0)
            {
                foreach (string k in counts.Keys)
                    files.Add(k);
            }

            bool hasFileFilter = !string.IsNullOrWhiteSpace(fileNameFilter);
            bool hasPropFilter = propertyFilter != null && propertyFilter.Any(k => !string.IsNullOrWhiteSpace(k));

            // The filter tests only the file name, not the directory part of the path.
            List<string> filtered = files
                .Where(f => !hasFileFilter || Path.GetFileName(f).IndexOf(fileNameFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            // The cap applies only when neither filter is set. With 50 files and no filters,
            // iProperties load for the first 30 successful reads and the remaining 20 set
            // truncated. A failed load does not increment loaded, so it does not use up the cap.
            bool capLifted = hasFileFilter || hasPropFilter;
            const int cap = 30;
            bool truncated = false;
            int loaded = 0;
            List<object> result = new List<object>();
            foreach (string f in filtered)
            {
                object iprops = null;
                if (includeIProperties && (capLifted || loaded < cap))
                {
                    try
                    {
                        // Closes only documents that were opened here just to read properties;
                        // documents the user already had open stay open.
                        var (doc, wasOpenedHere) = ResolveModelDocumentTracked(f);
                        try
                        {
                            // If this throws, iprops stays null and the entry is still added
                            // without properties.
                            iprops = ListIPropertiesFor(doc, propertyFilter);
                            loaded++;
                        }
                        finally
                        {
                            if (wasOpenedHere)
                            {
                                try { doc.Close(true); } catch { }
                            }
                        }
                    }
                    catch { }
                }
                else if (includeIProperties && !capLifted)
                {
                    // Reached only when iProperties were requested but the uncapped limit of 30
                    // was already hit.
                    truncated = true;
                }

                result.Add(new
                {
                    Datei = f,
                    Name = Path.GetFileName(f),
                    IstBaugruppe = f.EndsWith(".iam", StringComparison.OrdinalIgnoreCase),
                    AnzahlInBaugruppe = counts.TryGetValue(f, out int c) ? (int?)c : null,
                    IProperties = iprops
                });
            }

            if (truncated)
            {
                // Inserted at index 0 so the note comes before all file entries.
                result.Insert(0, new
                {
                    Hinweis = $"iProperties wurden nur fuer die ersten {cap} von " +
                              $"{filtered.Count} eindeutigen Dateien geladen (Sicherheitsgrenze gegen einen " +
                              "zu langen Prompt). Fuer eine bestimmte Datei/Teilenummer list_bom erneut mit dem " +
                              "fileNameFilter-Parameter aufrufen, um deren iProperties gezielt zu erhalten - " +
                              "oder, wenn nach einem WERT gesucht wird (z. B. Artikelnummer/Material), erneut mit " +
                              "propertyFilter (z. B. [\"artikelnummer\",\"material\"]) aufrufen, um fuer ALLE Dateien " +
                              "nur die dazu passenden iProperties zu laden statt alle ~100 pro Datei."
                });
            }
            return result;
        }

        /// <summary>
        /// Winkel-Constraint zwischen 2 Flaechen in der aktiven Baugruppe
        /// setzen. angleDeg in GRAD.
        /// </summary>
        public object AddAngleConstraint(string ref1, string ref2, double angleDeg)
        {
            AssemblyDocument asm = ActiveAssembly();
            Face f1 = ResolveOccurrenceFace(asm, ref1);
            Face f2 = ResolveOccurrenceFace(asm, ref2);
            dynamic constraints = asm.ComponentDefinition.Constraints;
            // The angle is converted from degrees to radians, so 90 becomes about 1.5708.
            dynamic c = constraints.AddAngleConstraint(f1, f2, angleDeg * Math.PI / 180.0);
            return new { Constraint = (string)c.Name };
        }

        /// <summary>
        /// Tangential-Constraint zwischen 2 Flaechen in der aktiven
        /// Baugruppe. offsetMm = Abstand in MM.
        /// </summary>
        public object AddTangentConstraint(string ref1, string ref2, double offsetMm)
        {
            AssemblyDocument asm = ActiveAssembly();
            Face f1 = ResolveOccurrenceFace(asm, ref1);
            Face f2 = ResolveOccurrenceFace(asm, ref2);
            dynamic constraints = asm.ComponentDefinition.Constraints;
            // The offset is divided by 10, turning millimetres into centimetres, Inventor's
            // internal length unit; 5 mm becomes 0.5. Type.Missing leaves the last two optional
            // arguments at their defaults.
            dynamic c = constraints.AddTangentConstraint(
                f1, f2, false, offsetMm / 10.0,
                Type.Missing, Type.Missing);
            return new { Constraint = (string)c.Name };
        }

        /// <summary>
        /// Einzelnes Bauteil/Unterbaugruppe per Occurrence-Name unterdruecken
        /// oder aufloesen.
        /// </summary>
        public object SetComponentSuppressed(string occurrenceName, bool suppressed)
        {
            AssemblyDocument asm = ActiveAssembly();
            dynamic occ = ResolveOccurrence(asm, occurrenceName);
            // Returns the requested state as given rather than reading it back from the
            // occurrence.
            if (suppressed) occ.Suppress(); else occ.Unsuppress();
            return new { Name = occurrenceName, Suppressed = suppressed };
        }

        /// <summary>
        /// A part that is not sheet metal fails the cast, which is rethrown as
        /// InvalidOperationException with a user-facing message; other exceptions pass through
        /// unchanged.
        /// </summary>
        private SheetMetalComponentDefinition ActiveSheetMetalDef()
        {
            PartDocument part = ActivePart();
            try { return (SheetMetalComponentDefinition)part.ComponentDefinition; }
            catch (InvalidCastException)
            {
                throw new InvalidOperationException("Dieses Bauteil ist keine Blechkonstruktion. In Inventor muss das Bauteil als Blech-Vorlage angelegt sein (Blech-Umgebung), bevor Blech-Werkzeuge funktionieren.");
            }
        }
    }
}
