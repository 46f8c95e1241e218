/*
 * Acts on the running Inventor application held in _app and covers three areas. It builds
 * rectangular, circular and mirror features in the active part, manages open documents (list,
 * open, close, save) and reads and writes iProperties. Plan steps are handed to Plan, and
 * FinishTask changes nothing. The feature methods share one sequence: look up each named feature
 * into a transient ObjectCollection, resolve the edge or plane reference, then create the feature
 * and return only its name. Most document methods go through ActiveDoc, which throws when nothing
 * is open, while GetActiveDocScope falls back to DocScope.Any instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Inventor;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// Tool-Handler: direkte COM-Aufrufe in Inventor.
    /// Die Pattern-Methoden erzeugen die Features per CreateDefinition+AddByDefinition.
    /// </summary>
    public partial class InventorTools
    {
        /// <summary>
        /// Every entry in featureNames must resolve through FindFeature, because the first failure
        /// aborts the method before any feature is created. Distances arrive in millimetres and are
        /// divided by 10 because Inventor works in centimetres internally, so 25 mm becomes a
        /// spacing of 2.5.
        /// </summary>
        public object CreateRectangularPattern(
            IEnumerable<string> featureNames,
            string xDirectionEdgeRef,
            int xCount,
            double xDistanceMm,
            string yDirectionEdgeRef,
            int yCount,
            double yDistanceMm)
        {
            var partDoc = ActivePart();
            var features = _app.TransientObjects.CreateObjectCollection(Type.Missing);
            foreach (var name in featureNames)
                features.Add(FindFeature(partDoc, name));

            var xDir = ResolveEdge(xDirectionEdgeRef, partDoc);
            // The second direction is optional. A null or empty yDirectionEdgeRef leaves yDir
            // null, and then yCount and yDistanceMm are ignored entirely.
            dynamic yDir = string.IsNullOrEmpty(yDirectionEdgeRef) ? null : ResolveEdge(yDirectionEdgeRef, partDoc);

            dynamic features3d = partDoc.ComponentDefinition.Features.RectangularPatternFeatures;
            dynamic defn = features3d.CreateDefinition(
                features,
                xDir,
                true,                       // naturalXDirection
                xCount,
                xDistanceMm / 10.0          // mm -> cm (Inventor intern)
            );
            // The Y settings can only be applied to the definition returned by CreateDefinition,
            // so they must be set before AddByDefinition builds the feature.
            if (yDir != null)
            {
                defn.YDirectionEntity = yDir;
                defn.YCount = yCount;
                defn.YSpacing = yDistanceMm / 10.0;
                defn.NaturalYDirection = true;
            }
            dynamic feat = features3d.AddByDefinition(defn);
            return new { name = (string)feat.Name };
        }

        /// <summary>
        /// angleDeg is converted to radians for Inventor. For example, 360 degrees becomes 2π,
        /// about 6.283, and 90 degrees becomes about 1.571.
        /// </summary>
        public object CreateCircularPattern(
            IEnumerable<string> featureNames,
            string axisEdgeRef,
            int count,
            double angleDeg)
        {
            var partDoc = ActivePart();
            var features = _app.TransientObjects.CreateObjectCollection(Type.Missing);
            foreach (var name in featureNames)
                features.Add(FindFeature(partDoc, name));

            var axis = ResolveEdge(axisEdgeRef, partDoc);

            dynamic features3d = partDoc.ComponentDefinition.Features.CircularPatternFeatures;
            dynamic defn = features3d.CreateDefinition(
                features,
                axis,
                true,                       // naturalAxisDirection
                count,
                angleDeg * Math.PI / 180.0
            );
            dynamic feat = features3d.AddByDefinition(defn);
            return new { name = (string)feat.Name };
        }

        /// <summary>
        /// Unlike the pattern methods, the mirror is created in one Add call with the feature
        /// collection and the resolved plane, with no separate definition step.
        /// </summary>
        public object CreateMirror(
            IEnumerable<string> featureNames,
            string planeRef)
        {
            var partDoc = ActivePart();
            var features = _app.TransientObjects.CreateObjectCollection(Type.Missing);
            foreach (var name in featureNames)
                features.Add(FindFeature(partDoc, name));

            var plane = ResolvePlane(planeRef, partDoc);

            dynamic features3d = partDoc.ComponentDefinition.Features.MirrorFeatures;
            dynamic feat = features3d.Add(features, plane);
            return new { name = (string)feat.Name };
        }

        /// <summary>Task-Plan setzen. Inventor-unabhaengig.</summary>
        public string SetTaskPlan(List<(string description, string successCriterion)> steps)
        {
            return Plan.SetPlan(steps);
        }

        /// <summary>Einen Plan-Schritt als erledigt markieren. Inventor-unabhaengig.</summary>
        public string MarkStepDone(int stepId, string evidence)
        {
            return Plan.MarkDone(stepId, evidence);
        }

        /// <summary>
        /// Only returns a fixed confirmation text. It changes no plan state and makes no Inventor
        /// call.
        /// </summary>
        public string FinishTask()
        {
            return "finish_task aufgerufen.";
        }

        /// <summary>
        /// Central guard for the methods that need a document: it throws InvalidOperationException
        /// when Inventor has no active document instead of returning null.
        /// </summary>
        private Document ActiveDoc()
        {
            var doc = _app.ActiveDocument;
            if (doc == null)
                throw new InvalidOperationException("Kein aktives Dokument in Inventor geoeffnet.");
            return (Document)doc;
        }

        /// <summary>
        /// Never throws. With no active document the null-conditional yields null, which lands in
        /// the default branch. Any COM exception is also mapped to DocScope.Any.
        /// </summary>
        public DocScope GetActiveDocScope()
        {
            try
            {
                switch (_app.ActiveDocument?.DocumentType)
                {
                    case DocumentTypeEnum.kPartDocumentObject:
                        return DocScope.Part;
                    case DocumentTypeEnum.kAssemblyDocumentObject:
                        return DocScope.Assembly;
                    case DocumentTypeEnum.kDrawingDocumentObject:
                        return DocScope.Drawing;
                    default:
                        return DocScope.Any;
                }
            }
            catch
            {
                return DocScope.Any;
            }
        }

        public string GetActiveDocumentName()
        {
            return ActiveDoc().FullFileName;
        }

        public string GetDocumentType()
        {
            switch (ActiveDoc().DocumentType)
            {
                case DocumentTypeEnum.kPartDocumentObject:
                    return "Part";
                case DocumentTypeEnum.kAssemblyDocumentObject:
                    return "Assembly";
                case DocumentTypeEnum.kDrawingDocumentObject:
                    return "Drawing";
                default:
                    return "Unknown";
            }
        }

        public List<string> ListOpenDocuments()
        {
            var result = new List<string>();
            // Lists full paths in the order of the Documents collection. A never-saved document
            // contributes an empty string.
            foreach (Document doc in _app.Documents)
                result.Add(doc.FullFileName);
            return result;
        }

        /// <summary>
        /// The empty-path and File.Exists checks run before Inventor is called, so a bare file name
        /// or part number fails with a guiding message rather than a COM error.
        /// </summary>
        public object OpenDocument(string path, bool visible = true)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("open_document braucht einen vollstaendigen Dateipfad (Laufwerk, alle Ordner, Dateiendung .ipt/.iam/.idw) - kein Dateiname allein und keine Artikel-/Teilenummer. Den vollstaendigen Pfad liefert z. B. das 'file'-Feld aus list_bom oder inspect_model, nicht eine zuvor im Chat angezeigte Tabelle mit nur dem Dateinamen.");
            if (!System.IO.File.Exists(path))
                throw new InvalidOperationException("Datei nicht gefunden: '" + path + "'. Pruefe den vollstaendigen Pfad erneut ueber list_bom (Feld 'file') statt einen zuvor angezeigten Dateinamen wiederzuverwenden. Falls dieses Projekt Vault-verwaltet ist: die Datei muss erst lokal verfuegbar sein (ausgecheckt/ heruntergeladen), bevor Inventor sie oeffnen kann.");

            // The case-insensitive path comparison has to happen before Open, because afterwards
            // the file is always in the Documents collection and the flag could no longer tell the
            // two cases apart.
            bool wasOpen = false;
            foreach (Document item in _app.Documents)
            {
                if (string.Equals(item.FullFileName, path, StringComparison.OrdinalIgnoreCase))
                {
                    wasOpen = true;
                    break;
                }
            }

            try
            {
                var doc = _app.Documents.Open(path, visible);
                return new
                {
                    path = doc.FullFileName,
                    was_already_open = wasOpen,
                    hint = wasOpen
                        ? "War bereits vor diesem Aufruf offen - nicht schliessen, das war absichtlich so."
                        : "War vorher NICHT offen. Falls nur zur Analyse/Nachschau geoeffnet und nicht dauerhaft gebraucht: nach Abschluss mit close_document wieder schliessen."
                };
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException("Oeffnen von '" + path + "' fehlgeschlagen: " + ex.Message + ". Pruefe, ob der Pfad wirklich vollstaendig und korrekt ist.", ex);
            }
        }

        /// <summary>
        /// A document matches on its full path or on its file name alone, case-insensitively. If
        /// two open files share a name in different folders, the first one in Documents order is
        /// closed. By default unsaved changes are discarded.
        /// </summary>
        public object CloseDocument(string path, bool discardChanges = true)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("close_document braucht den Pfad oder Dateinamen eines OFFENEN Dokuments (siehe list_open_documents) - kein leerer Wert, um versehentliches Schliessen des aktiven Dokuments zu vermeiden.");

            Document target = null;
            foreach (Document doc in _app.Documents)
            {
                if (string.Equals(doc.FullFileName, path, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(System.IO.Path.GetFileName(doc.FullFileName), path, StringComparison.OrdinalIgnoreCase))
                {
                    target = doc;
                    break;
                }
            }
            if (target == null)
                throw new InvalidOperationException("Kein offenes Dokument gefunden fuer '" + path + "'. Mit list_open_documents pruefen, welche Dokumente aktuell offen sind.");

            // FullFileName is read before Close so the result does not depend on the document
            // object after it has been closed.
            string closedPath = target.FullFileName;
            target.Close(discardChanges);
            return new { path = closedPath, discarded_changes = discardChanges };
        }

        /// <summary>
        /// SilentOperation is switched on to suppress Inventor dialogs during the save. The finally
        /// block restores the previous value even when the save throws.
        /// </summary>
        public object SaveActiveDocument(string path = null)
        {
            var doc = ActiveDoc();
            bool previousSilent = _app.SilentOperation;
            _app.SilentOperation = true;
            try
            {
                // An empty FullFileName marks a document that has never been saved. Only then is
                // path required and used; otherwise path is ignored and the document is saved in
                // place.
                if (string.IsNullOrEmpty(doc.FullFileName))
                {
                    if (string.IsNullOrWhiteSpace(path))
                        throw new InvalidOperationException("Dieses Dokument wurde noch nie gespeichert (kein Dateiname vorhanden) - fuer den ersten Speichervorgang muss 'path' (voller Zielpfad inkl. Dateiendung .ipt/.iam/.idw/.dwg) angegeben werden.");
                    path = CorrectExtensionForFirstSave(doc, path);
                    doc.SaveAs(path, false);
                }
                else
                {
                    doc.Save();
                }
            }
            finally
            {
                _app.SilentOperation = previousSilent;
            }
            // After SaveAs, FullFileName holds the corrected target path, so callers see where the
            // file actually went.
            return new { saved = true, path = doc.FullFileName };
        }

        /// <summary>
        /// Takes the extension of the default template for the document's type. For example, with a
        /// template ending in .ipt, a path of C:\x\teil.txt becomes C:\x\teil.ipt. An empty
        /// template extension, a matching extension or any exception leaves path unchanged.
        /// </summary>
        private string CorrectExtensionForFirstSave(Document doc, string path)
        {
            try
            {
                string templateExt = System.IO.Path.GetExtension(_app.FileManager.GetTemplateFile(
                    doc.DocumentType,
                    SystemOfMeasureEnum.kDefaultSystemOfMeasure,
                    DraftingStandardEnum.kDefault_DraftingStandard,
                    Type.Missing));
                string pathExt = System.IO.Path.GetExtension(path);
                if (!string.IsNullOrEmpty(templateExt) && !string.Equals(templateExt, pathExt, StringComparison.OrdinalIgnoreCase))
                    return System.IO.Path.ChangeExtension(path, templateExt.TrimStart('.'));
            }
            catch
            {
            }
            return path;
        }

        /// <summary>
        /// Blank filter keys are dropped, and a filter left empty counts as no filter. A property
        /// is kept when its name contains any key, case-insensitively, so "part" matches "Part
        /// Number". Properties whose value throws on read are still listed, with null.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> ListIPropertiesFor(Document doc, IEnumerable<string> propertyFilter = null)
        {
            var filter = propertyFilter != null
                ? propertyFilter.Where(k => !string.IsNullOrWhiteSpace(k)).ToList()
                : null;
            bool hasFilter = filter != null && filter.Count > 0;

            var result = new Dictionary<string, Dictionary<string, object>>();
            foreach (PropertySet set in doc.PropertySets)
            {
                var values = new Dictionary<string, object>();
                foreach (Property prop in set)
                {
                    if (hasFilter && !filter.Any(k => prop.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                        continue;
                    try
                    {
                        values[prop.Name] = prop.Value;
                    }
                    catch
                    {
                        values[prop.Name] = null;
                    }
                }
                // With a filter, sets without any matching property are left out. Without one,
                // every set appears, even an empty one.
                if (!hasFilter || values.Count > 0)
                    result[set.Name] = values;
            }
            return result;
        }

        public Dictionary<string, Dictionary<string, object>> ListIProperties(IEnumerable<string> propertyFilter = null)
        {
            return ListIPropertiesFor(ActiveDoc(), propertyFilter);
        }

        /// <summary>
        /// Looks the property up by set name and property name through the indexers. An unknown
        /// name surfaces as an exception from Inventor rather than a null result.
        /// </summary>
        public object GetIProperty(string propSetName, string propName)
        {
            return ActiveDoc().PropertySets[propSetName][propName].Value;
        }

        /// <summary>
        /// Always returns true. Any failure, such as an unknown set or property or a rejected
        /// value, arrives as an exception instead of false.
        /// </summary>
        public bool SetIProperty(string propSetName, string propName, string value)
        {
            ActiveDoc().PropertySets[propSetName][propName].Value = value;
            return true;
        }

        /// <summary>
        /// First tries to add the property to the user-defined set, passing the value before the
        /// name as PropertySet.Add expects. Any exception is treated as "already exists", so the
        /// existing property is fetched by name and overwritten.
        /// </summary>
        public object CreateCustomIProperty(string name, string value)
        {
            var set = ActiveDoc().PropertySets["Inventor User Defined Properties"];
            Property prop;
            try
            {
                prop = set.Add(value, name, Type.Missing);
            }
            catch
            {
                prop = set[name];
                prop.Value = value;
            }
            // Returns the value Inventor actually stored, read back from the property, rather than
            // the input string.
            return new { name, value = prop.Value };
        }
    }
}
