/*
 * Reads and changes title-block text on a drawing sheet and places, deletes and constrains
 * components in the active assembly. The title-block methods open an edit session on the sheet's
 * title block. They walk the text boxes of every sketch on the active sheet in order and number
 * them TB1, TB2 and so on, so a reference from ListTitleBlockTexts finds the same box in
 * SetTitleBlockText only while that order stays the same. The assembly methods take millimetres
 * and divide by ten before calling Inventor. The face and edge listings build references from the
 * occurrence name and a 1-based index into its first surface body.
 */
using Inventor;
using System;
using System.Collections.Generic;

namespace InventorKI.AddIn.Core
{
    public partial class InventorTools
    {
        public List<object> ListTitleBlockTexts(string sheetName)
        {
            DrawingDocument doc = ActiveDrawing();
            Sheet sheet = ResolveSheet(doc, sheetName);
            // The sheet must be active because the loops below read doc.ActiveSheet rather than
            // sheet.
            sheet.Activate(); // Blatt aktivieren

            dynamic tb = sheet.TitleBlock; // late-bound
            if (tb == null) throw new InvalidOperationException($"Blatt '{sheet.Name}' hat kein platziertes Titelblock.");

            var result = new List<object>();

            // Template-Edit-Session oeffnen, damit Blattinhalte lesbar werden
            tb.Edit();
            try
            {
                // The counter is not reset per sketch, so numbers run across all sketches and stay
                // unique on the sheet.
                int idx = 0;
                foreach (dynamic sketch in doc.ActiveSheet.Sketches)
                {
                    dynamic textBoxes = sketch.TextBoxes; // IEnumerable<TextBox>
                    foreach (dynamic tbox in textBoxes)
                    {
                        idx++;
                        result.Add(new { Ref = $"TB{idx}", Text = (string)tbox.Text });
                    }
                }
            }
            finally 
            { 
                // Runs even if reading a text box throws, so the title block never stays in edit
                // mode.
                tb.ExitEdit(); 
            }

            return result;
        }

        public object SetTitleBlockText(string sheetName, string textRef, string newText)
        {
            DrawingDocument doc = ActiveDrawing();
            Sheet sheet = ResolveSheet(doc, sheetName);
            sheet.Activate();

            dynamic tb = sheet.TitleBlock;
            if (tb == null) throw new InvalidOperationException($"Blatt '{sheet.Name}' hat kein platziertes Titelblock.");

            // TrimStart strips any leading T or B in either case, so "tb3" and "TB3" both give 3.
            // A reference with no digits makes int.Parse throw before any edit starts.
            int wanted = int.Parse(textRef.TrimStart('T', 'B', 't', 'b'));
            bool found = false;

            tb.Edit();
            try
            {
                // Counting must match ListTitleBlockTexts exactly, or the same number would point
                // to a different text box.
                int idx = 0;
                foreach (dynamic sketch in doc.ActiveSheet.Sketches)
                {
                    foreach (dynamic tbox in sketch.TextBoxes)
                    {
                        idx++;
                        // The loop keeps going after a match, but only the box at the wanted
                        // position is changed.
                        if (idx == wanted)
                        {
                            tbox.Text = newText;
                            found = true;
                        }
                    }
                }
            }
            finally 
            { 
                tb.ExitEdit(); 
            }

            // Checked after ExitEdit, so the session is closed before the error is raised.
            if (!found) throw new InvalidOperationException($"Kein Textfeld mit Referenz '{textRef}' gefunden.");
            return new { Ref = textRef, NewText = newText };
        }

        public object PlaceComponent(string componentPath, double xMm, double yMm, double zMm)
        {
            AssemblyDocument asm = ActiveAssembly();
            // Only the translation is set below, so the component is placed without rotation, e.g.
            // xMm 250 becomes 25 cm.
            Matrix m = _app.TransientGeometry.CreateMatrix();
            // Inventor arbeitet intern in cm
            m.SetTranslation(_app.TransientGeometry.CreateVector(xMm / 10.0, yMm / 10.0, zMm / 10.0), false);
            ComponentOccurrence occ = asm.ComponentDefinition.Occurrences.Add(componentPath, m);
            return new { Name = occ.Name };
        }

        public object DeleteComponent(string occurrenceName)
        {
            AssemblyDocument asm = ActiveAssembly();
            ComponentOccurrence occ = ResolveOccurrence(asm, occurrenceName);
            occ.Delete();
            return new { Deleted = occurrenceName };
        }

        public List<object> ListOccurrenceFaces(string occurrenceName)
        {
            AssemblyDocument asm = ActiveAssembly();
            ComponentOccurrence occ = ResolveOccurrence(asm, occurrenceName);
            var result = new List<object>();

            // Inventor collections are 1-based. Only faces of the first body are listed, and index
            // i becomes the F number.
            SurfaceBody body = occ.SurfaceBodies[1];
            for (int i = 1; i <= body.Faces.Count; i++)
            {
                string surfaceType = "unknown";
                // If the surface type cannot be read, the entry keeps "unknown" instead of
                // stopping the whole listing.
                try { surfaceType = body.Faces[i].SurfaceType.ToString(); } catch { }
                result.Add(new { Ref = $"{occurrenceName}:F{i}", SurfaceType = surfaceType });
            }
            return result;
        }

        public object AddMateConstraint(string ref1, string ref2, double offsetMm)
        {
            AssemblyDocument asm = ActiveAssembly();
            Face face1 = ResolveOccurrenceFace(asm, ref1);
            Face face2 = ResolveOccurrenceFace(asm, ref2);

            dynamic constraints = asm.ComponentDefinition.Constraints;
            // The offset goes from mm to cm, e.g. 5 mm is passed as 0.5.
            dynamic constraint = constraints.AddMateConstraint(face1, face2, offsetMm / 10.0); // Inventor intern in cm
            return new { Name = (string)constraint.Name };
        }

        public object AddFlushConstraint(string ref1, string ref2, double offsetMm)
        {
            AssemblyDocument asm = ActiveAssembly();
            Face face1 = ResolveOccurrenceFace(asm, ref1);
            Face face2 = ResolveOccurrenceFace(asm, ref2);

            dynamic constraints = asm.ComponentDefinition.Constraints;
            dynamic constraint = constraints.AddFlushConstraint(face1, face2, offsetMm / 10.0); // Inventor intern in cm
            return new { Name = (string)constraint.Name };
        }

        public List<object> ListOccurrenceEdges(string occurrenceName)
        {
            AssemblyDocument asm = ActiveAssembly();
            ComponentOccurrence occ = ResolveOccurrence(asm, occurrenceName);
            var result = new List<object>();

            // Only the first body's edges are listed, in the same 1-based order used for the E
            // number.
            SurfaceBody body = occ.SurfaceBodies[1];
            for (int i = 1; i <= body.Edges.Count; i++)
            {
                string geoType = "unknown";
                // If the geometry type cannot be read, the edge is still listed as "unknown".
                try { geoType = body.Edges[i].GeometryType.ToString(); } catch { }
                result.Add(new { Ref = $"{occurrenceName}:E{i}", GeometryType = geoType });
            }
            return result;
        }

        public object AddInsertConstraint(string ref1, string ref2, double offsetMm)
        {
            AssemblyDocument asm = ActiveAssembly();
            Edge edge1 = ResolveOccurrenceEdge(asm, ref1);
            Edge edge2 = ResolveOccurrenceEdge(asm, ref2);

            dynamic constraints = asm.ComponentDefinition.Constraints;
            // The two Type.Missing values leave the last optional COM parameters at their
            // defaults. The offset goes from mm to cm, as in the other constraints.
            dynamic constraint = constraints.AddInsertConstraint(
                edge1, edge2, false, offsetMm / 10.0, Type.Missing, Type.Missing); // Inventor intern in cm
            return new { Name = (string)constraint.Name };
        }
    }
}
