/*
 * Exposes part, drawing and assembly operations on the running Inventor application as methods
 * that take plain strings and millimetre values and return small anonymous result objects. Each
 * public action first fetches the active document through a typed guard, and that guard throws
 * when the wrong kind of document is open. It then turns text references such as "F3", "E2", "L4",
 * "Bolt:1:F2", sheet names or sketch names into COM objects through the Resolve helpers. Finally
 * it calls the Inventor feature API with lengths divided by 10, because the API works in
 * centimetres. Model inspection and view capture are handed to a GeometryInspector built on the
 * same application.
 */
using System;
using System.Collections.Generic;
using Inventor;

namespace InventorKI.AddIn.Core;

public partial class InventorTools
{
    /// <summary>
    /// Inventor application handle shared by every method; it supplies the open documents,
    /// transient geometry and the object collections used to pass faces, edges and points.
    /// </summary>
    private readonly Application _app;
    /// <summary>
    /// Built in the constructor from the same application instance, so inspection and capture see
    /// the same documents as the editing methods.
    /// </summary>
    private readonly GeometryInspector _geometry;
    private readonly Settings _settings;

    /// <summary>
    /// Created together with the instance and has no setter, so the same TaskPlan lives as long as
    /// this object.
    /// </summary>
    public TaskPlan Plan { get; } = new TaskPlan();

    public InventorTools(Application app, Settings? settings = null)
    {
        _app = app;
        _geometry = new GeometryInspector(app);
        _settings = settings!;
    }

    /// <summary>
    /// Both calls forward their input unchanged and return whatever the GeometryInspector produces.
    /// </summary>
    public object InspectModel() => _geometry.InspectModel();
    public object CaptureViews(IEnumerable<string> views) => _geometry.CaptureViews(views);

    // ----- Geometrie-Auflösung -----
    private Face ResolveFace(string faceRef, PartDocument doc)
    {
        // Only the first surface body is searched. For "F3", TrimStart strips every leading F or
        // f, leaving "3", so Faces[3] is returned. A reference like "Fx" makes int.Parse throw a
        // FormatException before any COM call.
        var body = doc.ComponentDefinition.SurfaceBodies[1];
        var index = int.Parse(faceRef.TrimStart('F', 'f')); // COM ist 1-basiert
        return body.Faces[index];
    }

    private Edge ResolveEdge(string edgeRef, PartDocument doc)
    {
        // Same scheme as ResolveFace: "E5" becomes Edges[5] on the first surface body.
        var body = doc.ComponentDefinition.SurfaceBodies[1];
        var index = int.Parse(edgeRef.TrimStart('E', 'e')); // COM ist 1-basiert
        return body.Edges[index];
    }

    private PartDocument ActivePart()
    {
        var doc = ActiveDoc();
        // The type check comes before the cast, so a wrong document type produces this readable
        // message instead of a cast failure on the COM object.
        if (doc.DocumentType != DocumentTypeEnum.kPartDocumentObject)
            throw new InvalidOperationException("Diese Aktion ist nur fuer Bauteile (.ipt) verfuegbar.");
        return (PartDocument)doc;
    }

    private DrawingDocument ActiveDrawing()
    {
        var doc = ActiveDoc();
        // Same guard pattern as ActivePart, for drawing documents.
        if (doc.DocumentType != DocumentTypeEnum.kDrawingDocumentObject)
            throw new InvalidOperationException("Diese Aktion ist nur fuer Zeichnungen (.idw/.dwg) verfuegbar.");
        return (DrawingDocument)doc;
    }

    private AssemblyDocument ActiveAssembly()
    {
        var doc = ActiveDoc();
        // Same guard pattern as ActivePart, for assembly documents.
        if (doc.DocumentType != DocumentTypeEnum.kAssemblyDocumentObject)
            throw new InvalidOperationException("Diese Aktion ist nur fuer Baugruppen (.iam) verfuegbar.");
        return (AssemblyDocument)doc;
    }

    private ComponentOccurrence ResolveOccurrence(AssemblyDocument doc, string occurrenceName)
    {
        // Linear search comparing Name exactly and case-sensitively; the first match is returned,
        // so with duplicate names the earlier occurrence in the collection wins.
        foreach (ComponentOccurrence occ in doc.ComponentDefinition.Occurrences)
        {
            if (occ.Name == occurrenceName) return occ;
        }
        throw new InvalidOperationException($"Bauteil-Vorkommen '{occurrenceName}' nicht gefunden.");
    }

    private Face ResolveOccurrenceFace(AssemblyDocument doc, string reference)
    {
        // LastIndexOf splits at the final colon, so occurrence names that contain colons stay
        // intact. For "Bolt:1:F2", the occurrence name is "Bolt:1" and the face part is "F2",
        // which resolves to Faces[2].
        var colonIndex = reference.LastIndexOf(':');
        if (colonIndex < 0)
            throw new InvalidOperationException($"Ungueltige Referenz '{reference}'. Format: 'OccurrenceName:F<n>'.");

        var occurrence = ResolveOccurrence(doc, reference.Substring(0, colonIndex));
        var faceIndex = int.Parse(reference.Substring(colonIndex + 1).TrimStart('F', 'f')); // COM ist 1-basiert
        // The face is taken from the occurrence's own first surface body, not from the part
        // document behind it.
        return occurrence.SurfaceBodies[1].Faces[faceIndex];
    }

    private Edge ResolveOccurrenceEdge(AssemblyDocument doc, string reference)
    {
        // Same split as ResolveOccurrenceFace: "Bolt:1:E4" becomes occurrence "Bolt:1" and
        // Edges[4].
        var colonIndex = reference.LastIndexOf(':');
        if (colonIndex < 0)
            throw new InvalidOperationException($"Ungueltige Referenz '{reference}'. Format: 'OccurrenceName:E<n>'.");

        var occurrence = ResolveOccurrence(doc, reference.Substring(0, colonIndex));
        var edgeIndex = int.Parse(reference.Substring(colonIndex + 1).TrimStart('E', 'e')); // COM ist 1-basiert
        return occurrence.SurfaceBodies[1].Edges[edgeIndex];
    }

    private Sheet ResolveSheet(DrawingDocument doc, string sheetName)
    {
        // A null or empty name means the currently active sheet.
        if (string.IsNullOrEmpty(sheetName))
            return doc.ActiveSheet;

        // Names are tried before numbers, so a sheet literally named "2" wins over the sheet at
        // index 2. Given sheets "Blatt:1" and "Blatt:2", the input "2" finds no name match and
        // falls through to the index check.
        foreach (Sheet sheet in doc.Sheets)
        {
            if (sheet.Name == sheetName) return sheet;
        }

        // The range check keeps out-of-range numbers like "0" or "9" away from the COM indexer, so
        // they end in the not-found message instead.
        if (int.TryParse(sheetName, out var sheetIndex) && sheetIndex >= 1 && sheetIndex <= doc.Sheets.Count)
            return doc.Sheets[sheetIndex]; // COM ist 1-basiert

        throw new InvalidOperationException($"Blatt '{sheetName}' nicht gefunden.");
    }

    private DrawingView ResolveDrawingView(DrawingDocument doc, string viewName)
    {
        // Every sheet is scanned in order, and the first view with an exactly matching name is
        // returned.
        foreach (Sheet sheet in doc.Sheets)
        {
            foreach (DrawingView view in sheet.DrawingViews)
            {
                if (view.Name == viewName) return view;
            }
        }
        throw new InvalidOperationException($"Ansicht '{viewName}' nicht gefunden.");
    }

    /// <summary>
    /// Discards the OpenedHere flag, so the caller of this shortcut is not told whether the
    /// document was newly opened.
    /// </summary>
    private Document ResolveModelDocument(string modelPath)
        => ResolveModelDocumentTracked(modelPath).Doc;

    /// <summary>
    /// Wie ResolveModelDocument, meldet aber zusätzlich, ob das Dokument von
    /// diesem Aufruf erst geöffnet wurde (Flag true heißt: selbst wieder schließen,
    /// sonst bleibt ein unsichtbares Hintergrund-Dokument offen). Ein bereits
    /// geöffnetes Dokument (auch eine gerade aktive Zeichnung) wird nie geschlossen.
    /// </summary>
    private (Document Doc, bool OpenedHere) ResolveModelDocumentTracked(string modelPath)
    {
        foreach (Document doc in _app.Documents)
        {
            // Paths are compared case-insensitively against the full file name of each open
            // document; an open match is reported with OpenedHere false.
            if (string.Equals(doc.FullFileName, modelPath, StringComparison.OrdinalIgnoreCase))
                return (doc, false);
        }
        // The second argument false opens the file without a visible window.
        var opened = _app.Documents.Open(modelPath, false);
        return (opened, true);
    }

    /// <summary>
    /// Ebene: "XY", "XZ", "YZ" oder ein Face-Ref ("F1"). Zuerst wird die
    /// Arbeitsebene ueber ihren englischen Namen gesucht, bei Fehlschlag
    /// numerisch (1, 2, 3) als Fallback.
    /// </summary>
    private object ResolvePlane(string planeRef, PartDocument doc)
    {
        // Checked before trimming. Any text starting with F or f is treated as a face reference,
        // so "f2" selects Faces[2].
        if (planeRef.StartsWith("F", StringComparison.OrdinalIgnoreCase))
            return ResolveFace(planeRef, doc);

        string primaryName;
        // Trim and ToUpperInvariant make " xy " and "Xy" equivalent to "XY".
        switch (planeRef.Trim().ToUpperInvariant())
        {
            case "XY": primaryName = "XY Plane"; break;
            case "XZ": primaryName = "XZ Plane"; break;
            case "YZ": primaryName = "YZ Plane"; break;
            default: throw new InvalidOperationException(
                $"Unbekannte Ebene '{planeRef}'. Erlaubt: 'XY', 'XZ', 'YZ' oder ein Face-Ref wie 'F1'.");
        }

        var compDef = doc.ComponentDefinition;
        // Any exception from the name lookup switches to the index fallback. For example, if "XY
        // Plane" is not found by name, WorkPlanes[3] is used.
        try { return compDef.WorkPlanes[primaryName]; }
        catch
        {
            // Fallback ueber den Index in Inventors Reihenfolge: YZ=1, XZ=2, XY=3.
            int fallbackIndex = primaryName switch
            {
                "XY Plane" => 3,
                "XZ Plane" => 2,
                _ => 1,
            };
            return compDef.WorkPlanes[fallbackIndex];
        }
    }

    private PlanarSketch ResolveSketch(string sketchName, PartDocument doc)
    {
        try
        {
            // Whatever the lookup throws is replaced by one message naming the sketch; the
            // original exception is not kept.
            return doc.ComponentDefinition.Sketches[sketchName];
        }
        catch
        {
            throw new InvalidOperationException($"Keine Skizze mit dem Namen '{sketchName}' gefunden.");
        }
    }

    private SketchLine ResolveSketchLine(PlanarSketch sketch, string lineRef)
    {
        // "L4" becomes SketchLines[4], which matches the line_ref format returned by
        // AddSketchLine.
        var index = int.Parse(lineRef.TrimStart('L', 'l')); // COM ist 1-basiert
        return sketch.SketchLines[index];
    }

    /// <summary>
    /// A null value means join, and matching ignores case, so "CUT" maps to kCutOperation.
    /// </summary>
    private static PartFeatureOperationEnum MapOperation(string? op) => (op ?? "join").ToLowerInvariant() switch
    {
        "join" => PartFeatureOperationEnum.kJoinOperation,
        "cut" => PartFeatureOperationEnum.kCutOperation,
        "intersect" => PartFeatureOperationEnum.kIntersectOperation,
        "new_solid" => PartFeatureOperationEnum.kNewBodyOperation,
        _ => throw new InvalidOperationException($"Unbekannte operation '{op}'. Erlaubt: join, cut, intersect, new_solid."),
    };

    /// <summary>
    /// A null value means positive; the same case-insensitive matching applies.
    /// </summary>
    private static PartFeatureExtentDirectionEnum MapDirection(string? dir) => (dir ?? "positive").ToLowerInvariant() switch
    {
        "positive" => PartFeatureExtentDirectionEnum.kPositiveExtentDirection,
        "negative" => PartFeatureExtentDirectionEnum.kNegativeExtentDirection,
        "symmetric" => PartFeatureExtentDirectionEnum.kSymmetricExtentDirection,
        _ => throw new InvalidOperationException($"Unbekannte direction '{dir}'. Erlaubt: positive, negative, symmetric."),
    };

    /// <summary>
    /// Feature im aktiven Bauteil nach Namen suchen. Wirft InvalidOperationException,
    /// wenn es keins mit diesem Namen gibt.
    /// </summary>
    private PartFeature FindFeature(PartDocument doc, string featureName)
    {
        // Exact, case-sensitive comparison; the first feature with that name is returned.
        foreach (PartFeature feature in doc.ComponentDefinition.Features)
        {
            if (feature.Name == featureName) return feature;
        }
        throw new InvalidOperationException($"Kein Feature mit dem Namen '{featureName}' gefunden.");
    }

    // ===================== Bauteil-Features =====================

    public object CreateSketch(string plane)
    {
        var doc = ActivePart();
        var pl = ResolvePlane(plane, doc);
        // Inventor assigns the sketch name, and the reply returns it so later calls can refer to
        // the sketch.
        var sketch = doc.ComponentDefinition.Sketches.Add(pl);
        return new { sketch_name = sketch.Name };
    }

    public object AddSketchLine(string sketchName, double x1Mm, double y1Mm, double x2Mm, double y2Mm, bool isConstruction)
    {
        var doc = ActivePart();
        var sketch = ResolveSketch(sketchName, doc);
        var tg = _app.TransientGeometry;
        // Millimetres to centimetres: 25 mm becomes 2.5.
        var p1 = tg.CreatePoint2d(x1Mm / 10.0, y1Mm / 10.0);
        var p2 = tg.CreatePoint2d(x2Mm / 10.0, y2Mm / 10.0);
        var line = sketch.SketchLines.AddByTwoPoints(p1, p2);
        if (isConstruction) line.Construction = true;
        // Inventor vergibt keine benennbaren Einzelnamen fuer Skizzenlinien - Index ist die einzige Referenz
        return new { line_ref = $"L{sketch.SketchLines.Count}" };
    }

    public object AddSketchRectangle(string sketchName, double x1Mm, double y1Mm, double x2Mm, double y2Mm)
    {
        var doc = ActivePart();
        var sketch = ResolveSketch(sketchName, doc);
        var tg = _app.TransientGeometry;
        var p1 = tg.CreatePoint2d(x1Mm / 10.0, y1Mm / 10.0);
        var p2 = tg.CreatePoint2d(x2Mm / 10.0, y2Mm / 10.0);
        // Returns how many entities the rectangle call produced, rather than their references.
        var lines = sketch.SketchLines.AddAsTwoPointRectangle(p1, p2);
        return new { lines_added = lines.Count };
    }

    public object AddSketchCircle(string sketchName, double centerXMm, double centerYMm, double radiusMm)
    {
        var doc = ActivePart();
        var sketch = ResolveSketch(sketchName, doc);
        var center = _app.TransientGeometry.CreatePoint2d(centerXMm / 10.0, centerYMm / 10.0);
        // The radius is converted to centimetres for Inventor, but the reply echoes the millimetre
        // input.
        sketch.SketchCircles.AddByCenterRadius(center, radiusMm / 10.0);
        return new { success = true, radius_mm = radiusMm };
    }

    public object ExtrudeSketch(string sketchName, double distanceMm, string? operation, string? direction)
    {
        var doc = ActivePart();
        var sketch = ResolveSketch(sketchName, doc);
        var compDef = doc.ComponentDefinition;
        // The true argument asks Inventor to combine the closed loops of the sketch into one
        // profile, which is used for the solid.
        var profile = sketch.Profiles.AddForSolid(true, Type.Missing, Type.Missing);

        // Erster Körper eines leeren Bauteils: kJoinOperation/Cut setzen einen bereits
        // bestehenden Körper voraus und scheitern bei einem frischen ipt - deshalb immer
        // einen neuen Körper, wenn noch keiner existiert.
        var opEnum = compDef.SurfaceBodies.Count == 0 ? PartFeatureOperationEnum.kNewBodyOperation : MapOperation(operation);

        // 20 mm becomes a distance of 2.0 cm. When no direction is given, MapDirection makes it
        // positive.
        var feature = compDef.Features.ExtrudeFeatures.AddByDistanceExtent(profile, distanceMm / 10.0, MapDirection(direction), opEnum);
        return new { feature_name = feature.Name };
    }

    public object RevolveSketch(string sketchName, string axisLineRef, double angleDeg, string? operation)
    {
        var doc = ActivePart();
        var sketch = ResolveSketch(sketchName, doc);
        var compDef = doc.ComponentDefinition;
        var profile = sketch.Profiles.AddForSolid(true, Type.Missing, Type.Missing);
        // The axis must be a line of the same sketch, given in the "L<n>" form.
        var axis = ResolveSketchLine(sketch, axisLineRef);

        // Gleicher Sonderfall wie bei ExtrudeSketch - bei einem vollstaendigen
        // Umlauf (360 Grad) wird AddFull verwendet.
        var opEnum = compDef.SurfaceBodies.Count == 0 ? PartFeatureOperationEnum.kNewBodyOperation : MapOperation(operation);

        // For angles of 360 or more, AddFull is used. Smaller angles are converted to radians, so
        // 90 becomes about 1.5708, and the direction is fixed to positive.
        var feature = angleDeg >= 360.0
            ? compDef.Features.RevolveFeatures.AddFull(profile, axis, opEnum)
            : compDef.Features.RevolveFeatures.AddByAngle(profile, axis, angleDeg * Math.PI / 180.0,
                PartFeatureExtentDirectionEnum.kPositiveExtentDirection, opEnum);
        return new { feature_name = feature.Name };
    }

    /// <summary>
    /// Feature im aktiven Bauteil anhand des Namens loeschen.
    /// </summary>
    public object DeleteFeature(string featureName)
    {
        var doc = ActivePart();
        // An unknown name throws here, before anything is deleted.
        var feature = FindFeature(doc, featureName);
        feature.Delete();
        // Echoes the input name, because the feature object is no longer usable after Delete.
        return new { deleted = featureName };
    }

    /// <summary>
    /// Feature im aktiven Bauteil anhand des Namens unterdruecken oder wieder einblenden
    /// (Suppressed=true/false) - unterdrueckte Features bleiben erhalten, werden aber beim
    /// Update uebersprungen (wie das Checkbox-Haekchen im Modellbaum).
    /// </summary>
    public object SetFeatureSuppressed(string featureName, bool suppressed)
    {
        var doc = ActivePart();
        var feature = FindFeature(doc, featureName);
        // The reply echoes the requested value rather than reading the state back.
        feature.Suppressed = suppressed;
        return new { feature_name = featureName, suppressed };
    }

    /// <summary>
    /// Skizze im aktiven Bauteil anhand des Namens loeschen. Inventor verweigert das
    /// Loeschen einer Skizze, die noch von einem Feature verwendet wird (auch ein nur
    /// unterdrueckt geschaltetes Feature zaehlt als Verwendung) - dann ist der Fehler
    /// absichtlich klar formuliert, statt nur den rohen COM-Fehler durchzureichen.
    /// </summary>
    public object DeleteSketch(string sketchName)
    {
        var doc = ActivePart();
        var sketch = ResolveSketch(sketchName, doc);
        try
        {
            sketch.Delete();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ArgumentException)
        {
            throw new InvalidOperationException(
                $"Skizze '{sketchName}' kann nicht geloescht werden - sie wird noch von einem Feature verwendet (auch ein nur unterdruecktes Feature zaehlt als Verwendung). " +
                "Erst das verwendende Feature mit delete_feature loeschen, dann die Skizze.");
        }
        return new { deleted = sketchName };
    }

    /// <summary>
    /// Materialnamen aller verfuegbaren Materialassets im aktiven Bauteil auflisten.
    /// </summary>
    public List<string> ListMaterials()
    {
        var doc = ActivePart();
        var names = new List<string>();
        // Collects one DisplayName per asset, so the list is empty when the document holds no
        // material assets.
        foreach (Asset asset in doc.MaterialAssets)
        {
            names.Add(asset.DisplayName);
        }
        return names;
    }

    /// <summary>
    /// Aktives Material des Bauteils setzen (z.B. "Steel" oder den lokalisierten Namen).
    /// </summary>
    public object SetMaterial(string materialName)
    {
        var doc = ActivePart();
        // The indexer lookup has no custom error handling, so a failed lookup surfaces as the COM
        // error. The reply reads back the name of the material that is actually active.
        doc.ActiveMaterial = doc.MaterialAssets[materialName];
        return new { material = doc.ActiveMaterial.DisplayName };
    }

    public object CreateShell(IEnumerable<string> faceRefs, double thicknessMm)
    {
        var doc = ActivePart();
        var faces = _app.TransientObjects.CreateFaceCollection();
        // All references are resolved before any feature call, so one bad reference throws before
        // a shell is created.
        foreach (var r in faceRefs) faces.Add(ResolveFace(r, doc));
        var compDef = doc.ComponentDefinition;
        var shellFeatures = compDef.Features.ShellFeatures;
        // 2 mm becomes a wall of 0.2 cm, and the shell is built in the inside direction.
        var shellDef = shellFeatures.CreateShellDefinition(faces, thicknessMm / 10.0, ShellDirectionEnum.kInsideShellDirection);
        var feature = shellFeatures.Add(shellDef);
        return new { feature_name = feature.Name };
    }

    public object CreateFillet(IEnumerable<string> edgeRefs, double radiusMm)
    {
        var doc = ActivePart();
        var edges = _app.TransientObjects.CreateEdgeCollection();
        // All edges are resolved first, as in CreateShell; 5 mm becomes a 0.5 cm radius.
        foreach (var r in edgeRefs) edges.Add(ResolveEdge(r, doc));
        var feature = doc.ComponentDefinition.Features.FilletFeatures.AddSimple(edges, radiusMm / 10.0);
        return new { feature_name = feature.Name };
    }

    public object CreateChamfer(IEnumerable<string> edgeRefs, double distanceMm)
    {
        var doc = ActivePart();
        var edges = _app.TransientObjects.CreateEdgeCollection();
        foreach (var r in edgeRefs) edges.Add(ResolveEdge(r, doc));
        // One distance is applied to all edges; 3 mm becomes 0.3 cm.
        var feature = doc.ComponentDefinition.Features.ChamferFeatures.AddUsingDistance(edges, distanceMm / 10.0, true, true);
        return new { feature_name = feature.Name };
    }

    /// <summary>
    /// Bohrung an einem Punkt (x, y) einer bestehenden Skizze setzen.
    /// Ohne depth_mm wird durchgehend gebohrt (symmetrisch in beide Richtungen),
    /// mit depth_mm eine Sackloch-Bohrung der angegebenen Tiefe in die angegebene Richtung.
    /// </summary>
    public object AddHole(string sketchName, double xMm, double yMm, double diameterMm, string direction, double? depthMm = null)
    {
        var doc = ActivePart();
        var sketch = ResolveSketch(sketchName, doc);
        var tg = _app.TransientGeometry;
        // The point is placed in the sketch's own 2D coordinates, converted to centimetres.
        var point = sketch.SketchPoints.Add(tg.CreatePoint2d(xMm / 10.0, yMm / 10.0));
        // Vor der Feature-Erstellung volles Update nach dem Anlegen des Punkts.
        doc.Update();
        var hits = _app.TransientObjects.CreateObjectCollection();
        hits.Add(point);
        // Late binding through dynamic makes the placement and the resulting feature dynamic too,
        // so member names are resolved only at runtime.
        dynamic holeFeatures = doc.ComponentDefinition.Features.HoleFeatures;
        var placement = holeFeatures.CreateSketchPlacementDefinition(hits);
        // With depth, 8 mm diameter and 10 mm depth become 0.8 cm and 1.0 cm, using the given
        // direction. Without depth, the hole is drilled through all in the symmetric direction,
        // and the direction argument is not used.
        var feature = depthMm.HasValue
            ? holeFeatures.AddDrilledByDistanceExtent(placement, diameterMm / 10.0, depthMm.Value / 10.0, MapDirection(direction))
            : holeFeatures.AddDrilledByThroughAllExtent(placement, diameterMm / 10.0, PartFeatureExtentDirectionEnum.kSymmetricExtentDirection);
        doc.Update();

        // Bei einer angeforderten Sackloch-Bohrung (depth_mm) muss das Feature danach
        // fehlerfrei sein, sonst eine verstaendliche Meldung statt eines stillen Fehlschlags.
        string health = SafeHoleHealth(feature);
        // Through-all holes skip this check and return normally whatever their health status is.
        if (depthMm.HasValue && health != "kUpToDateHealth")
        {
            throw new InvalidOperationException(
                $"Sackloch-Bohrung wurde angelegt, hat aber keinen Schnitt im Material erzeugt (Status: {health}, direction=\"{direction}\"). Mit der jeweils anderen direction ('positive'/'negative') erneut versuchen.");
        }

        // The cast turns the dynamic Name into a string, so the reply property is a plain string.
        return new { feature_name = (string)feature.Name };
    }

    private static string SafeHoleHealth(dynamic feature)
    {
        // Any exception while reading HealthStatus yields "unknown". That value differs from
        // "kUpToDateHealth", so a depth hole whose status cannot be read also raises the error in
        // AddHole.
        try { return feature.HealthStatus.ToString(); }
        catch { return "unknown"; }
    }
}
