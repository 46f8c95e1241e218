/*
 * Exposes operations on the active Inventor document: reading and editing user parameters, reading
 * part mass properties, running C# script text against the application, creating drawings and
 * drawing views, exporting through translator add-ins, and turning curve references into geometry
 * intents. Each public method first gets its target through shared helpers such as ActiveDoc,
 * ActiveDrawing, ResolveSheet, ResolveDrawingView or ResolveModelDocument. Results come back as
 * anonymous objects or strings. Sheet positions and sizes arrive in millimetres and are divided by
 * 10 before being passed to the API as centimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CSharpScript = Microsoft.CodeAnalysis.CSharp.Scripting.CSharpScript;
using Inventor;

namespace InventorKI.AddIn.Core
{
    public partial class InventorTools
    {
        public List<object> ListParameters()
        {
            dynamic doc = ActiveDoc();
            dynamic def = doc.ComponentDefinition;
            var result = new List<object>();
            // Only user parameters are listed, not model or reference parameters. Each element is
            // cast to Parameter, so the loop relies on the collection yielding that type.
            foreach (Parameter p in def.Parameters.UserParameters)
            {
                string units;
                // Units is read late-bound inside a try block. A parameter whose units cannot be
                // read gets null and stays in the list instead of aborting the whole listing.
                try { units = ((dynamic)p).Units; } catch { units = null; }
                result.Add(new
                {
                    name = p.Name,
                    expression = p.Expression,
                    value = p.Value,
                    units = units,
                    comment = p.Comment
                });
            }
            return result;
        }

        public bool SetParameter(string name, string expression)
        {
            dynamic doc = ActiveDoc();
            dynamic def = doc.ComponentDefinition;
            // The parameter is looked up by name through the collection indexer. The method has no
            // false path: an unknown name or a rejected expression comes out as an exception from
            // these calls.
            dynamic p = def.Parameters.UserParameters[name];
            p.Expression = expression;
            return true;
        }

        public bool AddParameter(string name, string expression, string units, string comment)
        {
            dynamic doc = ActiveDoc();
            dynamic def = doc.ComponentDefinition;
            // The units string goes straight to AddByExpression, and the returned parameter is
            // kept so the comment can be set on it.
            dynamic p = def.Parameters.UserParameters.AddByExpression(name, expression, units);
            // A null or empty comment leaves the parameter's comment untouched.
            if (!string.IsNullOrEmpty(comment))
                p.Comment = comment;
            return true;
        }

        public object GetMassProperties()
        {
            Document doc = ActiveDoc();
            // Only part documents are accepted; assemblies, drawings and any other type throw
            // here.
            if (doc.DocumentType != DocumentTypeEnum.kPartDocumentObject)
                throw new InvalidOperationException("Masseigenschaften nur fuer Bauteile (.ipt) verfuegbar.");

            PartDocument part = (PartDocument)doc;
            MassProperties mp = part.ComponentDefinition.MassProperties;
            // Worked example: Volume 2.5 cm^3 gives volume_mm3 2500 and volume_cm3 2.5. Area 3
            // cm^2 gives area_mm2 300. Mass is only rounded to six decimals.
            return new
            {
                // The API gives volume in cm^3 and area in cm^2.
                mass_kg = Math.Round(mp.Mass, 6),
                volume_mm3 = Math.Round(mp.Volume * 1000.0, 3),
                volume_cm3 = Math.Round(mp.Volume, 6),
                area_mm2 = Math.Round(mp.Area * 100.0, 3)
            };
        }

        // --- code execution ------------------------------------------------

        public Task<string> RunDynamicCode(string code)
        {
            // App and Doc become top-level identifiers inside the script. Doc is captured once,
            // when this method is called.
            var globals = new ScriptGlobals { App = _app, Doc = _app.ActiveDocument };
            // The Microsoft.CSharp binder assembly is referenced so scripts can use dynamic, as
            // the methods here do, alongside core types, LINQ and generic collections.
            var options = Microsoft.CodeAnalysis.Scripting.ScriptOptions.Default
                .AddReferences(typeof(object).Assembly, typeof(Enumerable).Assembly, typeof(List<>).Assembly, typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly)
                .AddImports("System", "System.Linq", "System.Collections.Generic");

            return RunInProcess(code, globals, options);
        }

        private static async Task<string> RunInProcess(string code, ScriptGlobals globals, Microsoft.CodeAnalysis.Scripting.ScriptOptions options)
        {
            try
            {
                // The script is compiled and run, and the value of its final expression is
                // returned as object.
                var result = await CSharpScript.EvaluateAsync<object>(code, options, globals: globals);
                // A script with no result value, or one that yields null, returns a fixed message
                // instead of null.
                return result?.ToString() ?? "Ausgefuehrt (kein Rueckgabewert).";
            }
            catch (Microsoft.CodeAnalysis.Scripting.CompilationErrorException cex)
            {
                // Compile errors are rethrown with one diagnostic per line. Exceptions thrown
                // while the script runs are not caught here and reach the caller unchanged.
                throw new InvalidOperationException("Kompilierungsfehler:\n" + string.Join("\n", cex.Diagnostics));
            }
        }

        public object CreateDrawing()
        {
            // The template is the one registered for drawings under the default measurement system
            // and default drafting standard.
            string template = _app.FileManager.GetTemplateFile(
                DocumentTypeEnum.kDrawingDocumentObject,
                SystemOfMeasureEnum.kDefaultSystemOfMeasure,
                DraftingStandardEnum.kDefault_DraftingStandard);
            _app.Documents.Add(DocumentTypeEnum.kDrawingDocumentObject, template, true);
            return new { success = true };
        }

        public object CreateBaseView(string modelPath, string sheetName, string orientation, double scale, double xMm, double yMm)
        {
            DrawingDocument drw = ActiveDrawing();
            Sheet sheet = ResolveSheet(drw, sheetName);
            Document model = ResolveModelDocument(modelPath);

            // A null or empty orientation falls back to "front". Other values are lowercased
            // before the ViewOrientations lookup, and an unknown key throws with the list of valid
            // keys.
            string key = string.IsNullOrEmpty(orientation) ? "front" : orientation.ToLowerInvariant();
            if (!ViewOrientations.TryGetValue(key, out var viewOrient))
                throw new InvalidOperationException($"Unbekannte Ansicht-Orientierung '{orientation}'. Gueltig: {string.Join(", ", ViewOrientations.Keys)}");

            // For example, xMm 150 and yMm 100 become the sheet point (15, 10) in centimetres.
            Point2d pos = _app.TransientGeometry.CreatePoint2d(xMm / 10.0, yMm / 10.0);
            DrawingView view = sheet.DrawingViews.AddBaseView(
                model,
                pos,
                scale,
                viewOrient,
                DrawingViewStyleEnum.kHiddenLineDrawingViewStyle);

            return new { view_name = view.Name, sheet = sheet.Name };
        }

        public object CreateProjectedView(string parentViewName, double xMm, double yMm)
        {
            DrawingDocument drw = ActiveDrawing();
            DrawingView parent = ResolveDrawingView(drw, parentViewName);
            // The projected view is always placed on the same sheet as its parent, and its style
            // follows the base view.
            Sheet sheet = parent.Parent;

            Point2d pos = _app.TransientGeometry.CreatePoint2d(xMm / 10.0, yMm / 10.0);
            DrawingView view = sheet.DrawingViews.AddProjectedView(
                parent,
                pos,
                DrawingViewStyleEnum.kFromBaseDrawingViewStyle);

            return new { view_name = view.Name, sheet = sheet.Name };
        }

        /// <summary>Create a detail (zoom) view covering a circular region.
        /// xMm/yMm: placement of the detail view center on the sheet.
        /// fenceCenterXMm/fenceCenterYMm + fenceRadiusMm: circle defining the detail region.
        /// scale: detail view scale factor (null = default).</summary>
        public object CreateDetailView(string parentViewName, double xMm, double yMm, double fenceCenterXMm, double fenceCenterYMm, double fenceRadiusMm, double? scale, string name)
        {
            DrawingDocument drw = ActiveDrawing();
            DrawingView parent = ResolveDrawingView(drw, parentViewName);
            Sheet sheet = parent.Parent;

            Point2d position = _app.TransientGeometry.CreatePoint2d(xMm / 10.0, yMm / 10.0);
            Point2d center = _app.TransientGeometry.CreatePoint2d(fenceCenterXMm / 10.0, fenceCenterYMm / 10.0);
            double radiusCm = fenceRadiusMm / 10.0;
            // A null scale is passed as Type.Missing so the COM call uses its own default instead
            // of a number.
            object scaleVal = scale.HasValue ? (object)scale.Value : Type.Missing;

            // A null name is sent as an empty string.
            DrawingView view = sheet.DrawingViews.AddDetailView(
                parent,
                position,
                DrawingViewStyleEnum.kFromBaseDrawingViewStyle,
                true,
                center,
                radiusCm,
                Type.Missing,
                scaleVal,
                true,
                name ?? "",
                false);

            return new { view_name = view.Name, sheet = sheet.Name };
        }

        public object DeleteDrawingView(string viewName)
        {
            DrawingDocument drw = ActiveDrawing();
            DrawingView view = ResolveDrawingView(drw, viewName);
            view.Delete();
            return new { deleted = viewName };
        }

        public object ExportDocument(string format, string outputPath)
        {
            Document active = ActiveDoc();
            // The format is lowercased for the ExportTranslators lookup. A null format becomes the
            // empty string and is looked up like any other key.
            string fmt = format?.ToLowerInvariant() ?? "";
            if (!ExportTranslators.TryGetValue(fmt, out var clsid))
                throw new InvalidOperationException($"Unbekanntes Exportformat '{format}'. Gueltig: {string.Join(", ", ExportTranslators.Keys)}");

            // The table value is the id of the translator add-in, which is fetched from the
            // application's add-in list.
            TranslatorAddIn translator = (TranslatorAddIn)_app.ApplicationAddIns.get_ItemById(clsid);

            TranslationContext ctx = _app.TransientObjects.CreateTranslationContext();
            ctx.Type = IOMechanismEnum.kFileBrowseIOMechanism;

            // The options map stays empty, so the translator runs with its own defaults.
            NameValueMap opts = _app.TransientObjects.CreateNameValueMap();

            DataMedium medium = _app.TransientObjects.CreateDataMedium();
            medium.FileName = outputPath;

            // SaveCopyAs writes a copy to outputPath; the active document keeps its own file.
            translator.SaveCopyAs(active, ctx, opts, medium);

            return new { output = outputPath, format = fmt };
        }

        private GeometryIntent ResolveGeometryIntent(Sheet sheet, DrawingView view, string reference)
        {
            // The reference has the form "C<index>" or "C<index>:<point>". For example, "c2:Mid"
            // splits into ["c2", "Mid"], giving curve 2 with the mid-point intent.
            string[] parts = reference.Split(':');
            // TrimStart strips every leading C or c, and int.Parse throws if the remainder is not
            // an integer. The number is used as the collection index exactly as given.
            int curveIndex = int.Parse(parts[0].TrimStart('C', 'c'));
            DrawingCurve curve = view.get_DrawingCurves(Type.Missing)[curveIndex];

            // Without a point part, the intent refers to the whole curve rather than a point on
            // it.
            if (parts.Length < 2)
                return sheet.CreateGeometryIntent(curve, Type.Missing);

            // Point names are matched case-insensitively, and "middle" is accepted as an alias for
            // "mid".
            string pointName = parts[1].ToLowerInvariant();
            PointIntentEnum intent = pointName switch
            {
                "start" => PointIntentEnum.kStartPointIntent,
                "end" => PointIntentEnum.kEndPointIntent,
                "mid" or "middle" => PointIntentEnum.kMidPointIntent,
                "center" => PointIntentEnum.kCenterPointIntent,
                _ => throw new InvalidOperationException(
                    $"Unbekannter Punkt '{parts[1]}' in '{reference}'. Erlaubt: start, end, mid, center.")
            };

            return sheet.CreateGeometryIntent(curve, intent);
        }
    }
}
