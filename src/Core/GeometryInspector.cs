/*
 * Builds anonymous-object summaries of the document open in Inventor, and saves screenshots of the
 * active view from named orientations. InspectModel switches on the document type and hands off to
 * a part, assembly or drawing walker. The part walker describes each surface body through
 * DescribeBody, which calls DescribeFace and DescribeEdge, and bounding boxes share BoxToObj.
 * Lengths come from the API in centimetres and are multiplied by 10 wherever a field ends in _mm.
 * Most single-property reads sit in try/catch, so one failing property yields null, an empty
 * string, zero or -1 instead of aborting the whole result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Inventor;

namespace InventorKI.AddIn.Core
{
    public class GeometryInspector
    {
        /// <summary>
        /// The only state is the application reference, so each call reads whichever document is
        /// active at that moment rather than one fixed at construction.
        /// </summary>
        private readonly Application _app;
        /// <summary>
        /// These caps limit how many faces and edges per body, and how many occurrences, are
        /// listed. The matching totals are still reported next to each list, so a reader can tell
        /// the list was cut.
        /// </summary>
        private const int MaxFacesListed = 60;
        private const int MaxEdgesListed = 80;
        private const int MaxComponentsListed = 100;

        public GeometryInspector(Application app)
        {
            _app = app;
        }

        /// <summary>
        /// Keys are lowercase because CaptureViews lowercases the requested name before lookup, so
        /// "Front" and "FRONT" both resolve. Plain "iso" means the top-right isometric orientation.
        /// </summary>
        private static readonly Dictionary<string, ViewOrientationTypeEnum> ViewOrientations = new Dictionary<string, ViewOrientationTypeEnum>
        {
            { "iso",          ViewOrientationTypeEnum.kIsoTopRightViewOrientation },
            { "iso_top_left", ViewOrientationTypeEnum.kIsoTopLeftViewOrientation },
            { "iso_bottom_left", ViewOrientationTypeEnum.kIsoBottomLeftViewOrientation },
            { "iso_bottom_right", ViewOrientationTypeEnum.kIsoBottomRightViewOrientation },
            { "front",        ViewOrientationTypeEnum.kFrontViewOrientation },
            { "top",          ViewOrientationTypeEnum.kTopViewOrientation },
            { "right",        ViewOrientationTypeEnum.kRightViewOrientation },
            { "left",         ViewOrientationTypeEnum.kLeftViewOrientation },
            { "back",         ViewOrientationTypeEnum.kBackViewOrientation },
            { "bottom",       ViewOrientationTypeEnum.kBottomViewOrientation },
        };

        /// <summary>
        /// Shared guard for InspectModel and CaptureViews: when no document is open, it throws an
        /// InvalidOperationException with a German message.
        /// </summary>
        private Document ActiveDoc()
        {
            var doc = _app.ActiveDocument as Document;
            if (doc == null)
            {
                throw new InvalidOperationException("Kein aktives Dokument in Inventor geoeffnet.");
            }
            return doc;
        }

        /// <summary>
        /// Returns an object tree meant for serialization. A document type other than part,
        /// assembly or drawing gets a single message field instead of throwing.
        /// </summary>
        public object InspectModel()
        {
            var doc = ActiveDoc();
            switch (doc.DocumentType)
            {
                case DocumentTypeEnum.kPartDocumentObject:
                    return InspectPart((PartDocument)doc);
                case DocumentTypeEnum.kAssemblyDocumentObject:
                    return InspectAssembly((AssemblyDocument)doc);
                case DocumentTypeEnum.kDrawingDocumentObject:
                    return InspectDrawing((DrawingDocument)doc);
                default:
                    return new { message = "Unbekannter Dokumenttyp." };
            }
        }

        /// <summary>
        /// Every body is described, but F and E numbering restarts at 1 inside each body, so names
        /// are only unique within one body; coordinate_note points callers at the first body.
        /// </summary>
        private object InspectPart(PartDocument doc)
        {
            var def = doc.ComponentDefinition;
            var bodies = new List<object>();
            int bodyIndex = 0;
            // bodyIndex doubles as the 1-based body number passed to DescribeBody and as the final
            // body_count.
            foreach (SurfaceBody body in def.SurfaceBodies)
            {
                bodyIndex++;
                bodies.Add(DescribeBody(body, bodyIndex));
            }

            var features = new List<object>();
            foreach (PartFeature feat in def.Features)
            {
                // The feature type is the enum name with "kObject" and then "Object" removed. A
                // value named kExtrudeFeatureObject, for example, would become kExtrudeFeature.
                features.Add(new
                {
                    name = feat.Name,
                    type = feat.Type.ToString().Replace("kObject", "").Replace("Object", ""),
                    suppressed = feat.Suppressed,
                    health_status = SafeHealth(feat)
                });
            }

            // RangeBox is in centimetres. The mm extents are (max - min) * 10, so min X 0 and max
            // X 2.5 give dx 25.
            Box box = def.RangeBox;
            return new
            {
                document_type = "Part",
                full_file_name = doc.FullFileName,
                material = SafeMaterial(doc),
                bounding_box_cm = BoxToObj(box),
                bounding_box_mm = new
                {
                    dx = System.Math.Round((box.MaxPoint.X - box.MinPoint.X) * 10.0, 2),
                    dy = System.Math.Round((box.MaxPoint.Y - box.MinPoint.Y) * 10.0, 2),
                    dz = System.Math.Round((box.MaxPoint.Z - box.MinPoint.Z) * 10.0, 2)
                },
                body_count = bodyIndex,
                bodies,
                feature_count = features.Count,
                features,
                coordinate_note = "Flaechen als F<n>, Kanten als E<n> (bezogen auf ersten Koerper) in run_dynamic_code und Feature-Operationen verwendbar."
            };
        }

        /// <summary>
        /// The index is incremented before the cap test, so the loop stops on the 61st face or 81st
        /// edge and lists exactly MaxFacesListed or MaxEdgesListed items. total_faces and
        /// total_edges read the full collection counts.
        /// </summary>
        private object DescribeBody(SurfaceBody body, int bodyIndex)
        {
            var faces = new List<object>();
            int faceIndex = 0;
            foreach (Face face in body.Faces)
            {
                faceIndex++;
                if (faceIndex > MaxFacesListed) break;
                faces.Add(DescribeFace(face, faceIndex));
            }

            var edges = new List<object>();
            int edgeIndex = 0;
            foreach (Edge edge in body.Edges)
            {
                edgeIndex++;
                if (edgeIndex > MaxEdgesListed) break;
                edges.Add(DescribeEdge(edge, edgeIndex));
            }

            return new
            {
                body_index = bodyIndex,
                total_faces = body.Faces.Count,
                total_edges = body.Edges.Count,
                faces_listed = faces.Count,
                edges_listed = edges.Count,
                faces,
                edges
            };
        }

        private object DescribeFace(Face face, int index)
        {
            // "SurfaceObject" is removed before the bare "Object", so a name ending in
            // SurfaceObject loses the whole suffix rather than leaving "Surface" behind.
            string surfaceType = face.SurfaceType.ToString()
                .Replace("kSurface", "")
                .Replace("SurfaceObject", "")
                .Replace("Object", "");

            double? radiusMm = null;
            double? diameterMm = null;
            // Only cylindrical faces get a radius and diameter; for any other face, or when
            // reading geometry throws, both stay null.
            try
            {
                var geom = face.Geometry as Cylinder;
                if (geom != null)
                {
                    // The radius from the API is in cm. Multiplying by 10 gives mm, so radius 0.5
                    // cm becomes 5.0, diameter 10.0.
                    radiusMm = System.Math.Round(geom.Radius * 10.0, 3);
                    diameterMm = System.Math.Round(geom.Radius * 2.0 * 10.0, 3);
                }
            }
            catch { }

            double areaCm2;
            try
            {
                // The area stays in cm² and is not converted. -1 marks a failed evaluation, since
                // a real area is never negative.
                areaCm2 = System.Math.Round(face.Evaluator.Area, 3);
            }
            catch
            {
                areaCm2 = -1;
            }

            return new
            {
                name = $"F{index}",
                surface_type = surfaceType,
                area_cm2 = areaCm2,
                diameter_mm = diameterMm,
                radius_mm = radiusMm
            };
        }

        private object DescribeEdge(Edge edge, int index)
        {
            string curveType = edge.CurveType.ToString()
                .Replace("kCurve", "")
                .Replace("CurveObject", "")
                .Replace("Object", "");

            // -1 is kept when evaluation throws, the same marker DescribeFace uses for area.
            double lengthMm = -1;
            try
            {
                CurveEvaluator eval = edge.Evaluator;
                // Measuring from the start to the end of the parameter range gives the full edge
                // length in centimetres. Times 10 gives mm, so 1.234 cm becomes 12.34.
                eval.GetParamExtents(out double start, out double end);
                eval.GetLengthAtParam(start, end, out double length);
                lengthMm = System.Math.Round(length * 10.0, 2);
            }
            catch { }

            return new
            {
                name = $"E{index}",
                curve_type = curveType,
                length_mm = lengthMm
            };
        }

        private object InspectAssembly(AssemblyDocument doc)
        {
            var def = doc.ComponentDefinition;
            var occurrences = new List<object>();
            int count = 0;
            // Only the definition's Occurrences collection is walked, up to MaxComponentsListed
            // entries. occurrence_count later reports its full Count.
            foreach (ComponentOccurrence occ in def.Occurrences)
            {
                count++;
                if (count > MaxComponentsListed) break;
                string fileName;
                try
                {
                    // A null descriptor or a thrown exception both give an empty file name, so
                    // every listed occurrence has a string there.
                    fileName = occ.ReferencedFileDescriptor?.FullFileName ?? "";
                }
                catch
                {
                    fileName = "";
                }
                // When the occurrence's RangeBox cannot be read, bounding_box_cm is null for that
                // entry and the other fields are still listed.
                object bbox = null;
                try
                {
                    bbox = BoxToObj(occ.RangeBox);
                }
                catch { }

                occurrences.Add(new
                {
                    name = occ.Name,
                    file_name = fileName,
                    suppressed = occ.Suppressed,
                    grounded = occ.Grounded,
                    bounding_box_cm = bbox
                });
            }

            Box box = def.RangeBox;
            return new
            {
                document_type = "Assembly",
                full_file_name = doc.FullFileName,
                bounding_box_cm = BoxToObj(box),
                bounding_box_mm = new
                {
                    dx = System.Math.Round((box.MaxPoint.X - box.MinPoint.X) * 10.0, 2),
                    dy = System.Math.Round((box.MaxPoint.Y - box.MinPoint.Y) * 10.0, 2),
                    dz = System.Math.Round((box.MaxPoint.Z - box.MinPoint.Z) * 10.0, 2)
                },
                occurrence_count = def.Occurrences.Count,
                listed_count = occurrences.Count,
                occurrences,
                constraint_count = def.Constraints.Count
            };
        }

        private object InspectDrawing(DrawingDocument doc)
        {
            var sheets = new List<object>();
            int sheetIndex = 0;
            // sheetIndex gives a 1-based number in enumeration order. Every view on every sheet is
            // listed, with no cap.
            foreach (Sheet sheet in doc.Sheets)
            {
                sheetIndex++;
                var views = new List<object>();
                foreach (DrawingView view in sheet.DrawingViews)
                {
                    string fileName;
                    try
                    {
                        fileName = view.ReferencedDocumentDescriptor?.FullDocumentName ?? "";
                    }
                    catch
                    {
                        fileName = "";
                    }
                    views.Add(new
                    {
                        name = view.Name,
                        scale = view.Scale,
                        model = fileName,
                        position = SafeViewPosition(view)
                    });
                }
                // Dimension and parts-list counts fall back to 0 when reading throws, so a failure
                // looks the same as an empty sheet.
                int dimCount = 0;
                try
                {
                    dimCount = sheet.DrawingDimensions.Count;
                }
                catch { }
                int partsListCount = 0;
                try
                {
                    partsListCount = sheet.PartsLists.Count;
                }
                catch { }

                sheets.Add(new
                {
                    name = sheet.Name,
                    number = sheetIndex,
                    view_count = views.Count,
                    views,
                    dimension_count = dimCount,
                    parts_list_count = partsListCount
                });
            }
            return new
            {
                document_type = "Drawing",
                full_file_name = doc.FullFileName,
                sheet_count = sheets.Count,
                sheets
            };
        }

        /// <summary>
        /// A null or empty request falls back to iso, front, top and right. Names missing from
        /// ViewOrientations are skipped without any result entry.
        /// </summary>
        public object CaptureViews(IEnumerable<string> requestedViews)
        {
            // Called only for its exception when no document is open; the returned document is not
            // used.
            ActiveDoc();
            var viewNames = requestedViews != null ? new List<string>(requestedViews) : null;
            if (viewNames == null || viewNames.Count == 0)
            {
                viewNames = new List<string> { "iso", "front", "top", "right" };
            }

            var outDir = Path.Combine(Path.GetTempPath(), "InventorKI_Views");
            Directory.CreateDirectory(outDir);

            // One camera object is reused for every view. Each view sets the orientation, fits,
            // applies, then updates the view before saving, and any step that throws records an
            // error for that view and moves on to the next.
            var camera = _app.ActiveView.Camera;
            var results = new List<object>();
            foreach (var viewName in viewNames)
            {
                if (!ViewOrientations.TryGetValue(viewName.ToLowerInvariant(), out var orientation))
                {
                    continue;
                }
                try
                {
                    camera.ViewOrientationType = orientation;
                }
                catch (Exception ex)
                {
                    results.Add(new { view = viewName, error = "ViewOrientationType setzen: " + ex.Message });
                    continue;
                }

                try
                {
                    camera.Fit();
                }
                catch (Exception ex)
                {
                    results.Add(new { view = viewName, error = "Camera.Fit(): " + ex.Message });
                    continue;
                }
                try
                {
                    camera.Apply();
                }
                catch (Exception ex)
                {
                    results.Add(new { view = viewName, error = "Camera.Apply(): " + ex.Message });
                    continue;
                }
                try
                {
                    _app.ActiveView.Update();
                }
                catch (Exception ex)
                {
                    results.Add(new { view = viewName, error = "ActiveView.Update(): " + ex.Message });
                    continue;
                }

                // The file name keeps the caller's spelling of the view name. DateTime ticks
                // separate repeated captures of the same view in the shared temp folder.
                string outputPath = Path.Combine(outDir, $"view_{viewName}_{DateTime.Now.Ticks}.png");
                try
                {
                    _app.ActiveView.SaveAsBitmap(outputPath, 1024, 768);
                }
                catch (Exception ex)
                {
                    results.Add(new { view = viewName, error = "SaveAsBitmap(): " + ex.Message });
                    continue;
                }
                results.Add(new { view = viewName, screenshot_path = outputPath });
            }
            return new
            {
                note = "Screenshots erstellt. Pfade koennen als Bild ausgewertet werden.",
                screenshots = results
            };
        }

        /// <summary>
        /// Keeps centimetres and rounds each coordinate to 3 decimals.
        /// </summary>
        private static object BoxToObj(Box box)
        {
            return new
            {
                min = new { x = System.Math.Round(box.MinPoint.X, 3), y = System.Math.Round(box.MinPoint.Y, 3), z = System.Math.Round(box.MinPoint.Z, 3) },
                max = new { x = System.Math.Round(box.MaxPoint.X, 3), y = System.Math.Round(box.MaxPoint.Y, 3), z = System.Math.Round(box.MaxPoint.Z, 3) }
            };
        }
        /// <summary>
        /// Returns null instead of throwing, so one unreadable view position does not abort
        /// InspectDrawing.
        /// </summary>
        private static object SafeViewPosition(DrawingView view)
        {
            try { return new { x = System.Math.Round(view.Position.X, 2), y = System.Math.Round(view.Position.Y, 2) }; }
            catch { return null; }
        }
        /// <summary>
        /// Strips the same suffixes as the feature type name, or gives null if the status cannot be
        /// read.
        /// </summary>
        private static object SafeHealth(PartFeature feat)
        {
            try
            {
                HealthStatusEnum hs = feat.HealthStatus;
                return hs.ToString().Replace("kObject", "").Replace("Object", "");
            }
            catch { return null; }
        }
        /// <summary>
        /// Null covers both a part with no active material and a failed read.
        /// </summary>
        private static string SafeMaterial(PartDocument doc)
        {
            try { return doc.ActiveMaterial?.DisplayName; }
            catch { return null; }
        }
    }
}
