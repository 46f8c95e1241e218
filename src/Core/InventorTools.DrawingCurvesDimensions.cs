/*
 * Reads the curves of a drawing view and adds dimensions and section views to it. Callers use
 * millimetres while the Inventor API works in centimetres, so values are multiplied by 10 on the
 * way out and divided by 10 on the way in. Each public method first resolves the active drawing
 * and the named view, then works on that view's parent sheet.
 */
using System;
using System.Collections.Generic;
using Inventor;

namespace InventorKI.AddIn.Core
{
    public partial class InventorTools
    {
        /// <summary>
        /// Returns one entry per curve with a 1-based id, the curve type name and its geometry in
        /// mm. geom stays null for other curve types or when reading the geometry throws.
        /// </summary>
        public List<object> ListDrawingViewCurves(string viewName)
        {
            var doc = ActiveDrawing();
            var view = ResolveDrawingView(doc, viewName);
            var result = new List<object>();
            int idx = 0;

            // Passing Type.Missing leaves out the optional filter argument, so every curve in the
            // view is enumerated.
            foreach (DrawingCurve curve in view.DrawingCurves[Type.Missing])
            {
                // idx is incremented before the try, so ids stay consecutive even when geometry
                // fails; the first curve becomes "C1".
                idx++;
                object geom = null;

                try
                {
                    var segs = curve.Segments;
                    // Inventor collections are 1-based, so this is the first segment, and a curve
                    // with several segments reports only that one.
                    var seg1 = segs[1];
                    switch (curve.CurveType)
                    {
                        case CurveTypeEnum.kLineSegmentCurve:
                            {
                                // Coordinates come back in cm; multiplying by 10 gives mm, so 2.5
                                // becomes 25.
                                double sx = (double)seg1.Geometry.StartPoint.X * 10;
                                double sy = (double)seg1.Geometry.StartPoint.Y * 10;
                                double ex = (double)seg1.Geometry.EndPoint.X * 10;
                                double ey = (double)seg1.Geometry.EndPoint.Y * 10;
                                geom = new { sx, sy, ex, ey };
                                break;
                            }
                        // Full circles and arcs share the same center-and-radius shape, so arc
                        // start and end angles are not reported.
                        case CurveTypeEnum.kCircleCurve:
                        case CurveTypeEnum.kCircularArcCurve:
                            {
                                double cx = (double)seg1.Geometry.Center.X * 10;
                                double cy = (double)seg1.Geometry.Center.Y * 10;
                                double r = (double)seg1.Geometry.Radius * 10;
                                geom = new { cx, cy, r };
                                break;
                            }
                    }
                }
                catch { /* geometry kann fehlschlagen */ }

                // The entry is added even when geom is null, so the list length equals the number
                // of curves enumerated.
                result.Add(new
                {
                    id = $"C{idx}",
                    type = curve.CurveType.ToString(),
                    geom
                });
            }
            return result;
        }

        // ----- Dimensionen -------------------------------------------------

        public object AddLinearDimension(string viewName, string ref1, string ref2, double textXMm, double textYMm)
        {
            var doc = ActiveDrawing();
            var view = ResolveDrawingView(doc, viewName);
            var sheet = view.Parent;
            var gi1 = ResolveGeometryIntent(sheet, view, ref1);
            var gi2 = ResolveGeometryIntent(sheet, view, ref2);
            // The text position arrives in mm and is scaled to cm, so 120 mm becomes 12 on the
            // sheet.
            var textPoint = _app.TransientGeometry.CreatePoint2d(textXMm / 10.0, textYMm / 10.0);

            // The aligned type measures the direct distance between the two references rather than
            // a horizontal or vertical projection.
            var dim = sheet.DrawingDimensions.GeneralDimensions.AddLinear(
                textPoint, gi1, gi2, DimensionTypeEnum.kAlignedDimensionType);

            // ModelValue is in cm, so multiplying by 10 reports mm.
            return new { ok = true, value = dim.ModelValue * 10 };
        }

        public object AddRadiusDimension(string viewName, string curveRef, double textXMm, double textYMm)
        {
            var doc = ActiveDrawing();
            var view = ResolveDrawingView(doc, viewName);
            var sheet = view.Parent;
            var gi = ResolveGeometryIntent(sheet, view, curveRef);
            var textPoint = _app.TransientGeometry.CreatePoint2d(textXMm / 10.0, textYMm / 10.0);
            var dim = sheet.DrawingDimensions.GeneralDimensions.AddRadius(textPoint, gi);
            return new { ok = true, value = dim.ModelValue * 10 };
        }

        public object AddDiameterDimension(string viewName, string curveRef, double textXMm, double textYMm)
        {
            var doc = ActiveDrawing();
            var view = ResolveDrawingView(doc, viewName);
            var sheet = view.Parent;
            var gi = ResolveGeometryIntent(sheet, view, curveRef);
            var textPoint = _app.TransientGeometry.CreatePoint2d(textXMm / 10.0, textYMm / 10.0);
            var dim = sheet.DrawingDimensions.GeneralDimensions.AddDiameter(textPoint, gi);
            return new { ok = true, value = dim.ModelValue * 10 };
        }

        // ----- Schnitt -----------------------------------------------------

        public object CreateSectionView(string parentViewName, List<(double x, double y)> linePointsMm, double xMm, double yMm)
        {
            var doc = ActiveDrawing();
            var parent = ResolveDrawingView(doc, parentViewName);
            var sheet = parent.Parent;

            // One point or an empty list throws here, before any sketch is created on the view.
            if (linePointsMm.Count < 2)
                throw new InvalidOperationException("line_points braucht mindestens 2 Punkte fuer die Schnittlinie.");

            // Skizze auf der Basis-Zeichnungsansicht anlegen
            var sk = parent.Sketches.Add();
            // Lines can only be added while the sketch is in edit mode, and ExitEdit must run
            // before the sketch is passed to AddSectionView.
            sk.Edit();
            var tg = _app.TransientGeometry;
            // Consecutive points are joined, so n points give n-1 connected lines; three points
            // give a bent cut line of two segments.
            for (int i = 0; i < linePointsMm.Count - 1; i++)
            {
                var p1 = tg.CreatePoint2d(linePointsMm[i].x / 10.0, linePointsMm[i].y / 10.0);
                var p2 = tg.CreatePoint2d(linePointsMm[i + 1].x / 10.0, linePointsMm[i + 1].y / 10.0);
                sk.SketchLines.AddByTwoPoints(p1, p2);
            }
            sk.ExitEdit();

            var pos = tg.CreatePoint2d(xMm / 10.0, yMm / 10.0);
            var sectionView = sheet.DrawingViews.AddSectionView(parent, sk, pos);

            // Returns the name Inventor gave the new view so later calls can refer to it.
            return new { viewName = sectionView.Name, sheetName = sheet.Name };
        }
    }
}
