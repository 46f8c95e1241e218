/*
 * Runs each tool group through ToolRegistry.Dispatch with Call against Inventor.Application
 * documents, asserting on the returned text or JSON and, where it matters, on the document model
 * itself. Block builds the common fixture, and SavedBlock writes it to disk so that drawing and
 * assembly tests can reference a real file. Most tests chain calls on one document, so later
 * assertions depend on names and counts produced earlier, such as VIEW1 and VIEW2 or block:1 to
 * block:3. Errors are expected as strings starting with [Fehler] rather than as exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using InventorKI.AddIn.Core;
using Xunit;
using static InventorKI.Tests.TestEnvironment;

namespace InventorKI.Tests
{
    /// <summary>Each tool group through ToolRegistry.Dispatch on stand-in documents, as the chat calls them.</summary>
    public class ToolGroupTests
    {
        /// <summary>
        /// Parses a tool result as JSON; it throws if the tool returned plain text such as an error
        /// instead.
        /// </summary>
        private static JsonElement Json(string result) => JsonDocument.Parse(result).RootElement;

        /// <summary>A part with Sketch1 holding a 40 x 20 mm rectangle, extruded 10 mm.</summary>
        private static async Task<(Inventor.Application App, InventorTools Tools)> Block(string template = "Standard.ipt", Inventor.Application app = null)
        {
            // Passing an existing app lets SavedBlock add the part to the same Inventor whose
            // documents the caller later opens.
            app ??= new Inventor.Application();
            app.Documents.Add(Inventor.DocumentTypeEnum.kPartDocumentObject, template, true);
            var tools = new InventorTools(app, new Settings());
            await Call(tools, "create_sketch", "{\"plane\":\"XY\"}");
            await Call(tools, "add_sketch_rectangle", "{\"sketch_name\":\"Sketch1\",\"x1_mm\":0,\"y1_mm\":0,\"x2_mm\":40,\"y2_mm\":20}");
            // With the sheet-metal template the sketch is left unextruded, so the sheet-metal test
            // can build a face from Sketch1 itself.
            if (!template.Contains("Sheet Metal"))
                await Call(tools, "extrude_sketch", "{\"sketch_name\":\"Sketch1\",\"distance_mm\":10}");
            return (app, tools);
        }

        /// <summary>Saved by the given Inventor, so opening the path there gives the block back.</summary>
        private static async Task<string> SavedBlock(Inventor.Application app, string path)
        {
            // Block adds a new active part to app, so tools created earlier for that app now act
            // on this block.
            var (_, tools) = await Block(app: app);
            // The path goes through JsonSerializer so that backslashes and quotes in temp paths
            // are escaped inside the JSON argument.
            await Call(tools, "save_active_document", $"{{\"path\":{JsonSerializer.Serialize(path)}}}");
            return path;
        }

        [Fact]
        public async Task Documents_OpenSaveCloseAndTheirChecks()
        {
            var dir = TempDir();
            var (app, tools) = NewPart();
            Assert.Equal("Part", await Call(tools, "get_document_type"));
            // A document that was never saved cannot be saved without a path.
            Assert.StartsWith("[Fehler] Dieses Dokument wurde noch nie gespeichert", await Call(tools, "save_active_document"));
            // The given .txt extension is replaced: both the returned path and the written file
            // end in .ipt.
            var saved = Json(await Call(tools, "save_active_document", $"{{\"path\":{JsonSerializer.Serialize(Path.Combine(dir, "teil.txt"))}}}"));
            var partPath = Path.Combine(dir, "teil.ipt");
            Assert.Equal(partPath, saved.GetProperty("path").GetString());
            Assert.True(File.Exists(partPath));
            Assert.Equal(partPath, await Call(tools, "get_active_document"));

            // A blank path is rejected before any file lookup.
            Assert.StartsWith("[Fehler] open_document braucht", await Call(tools, "open_document", "{\"path\":\" \"}"));
            Assert.StartsWith("[Fehler] Datei nicht gefunden", await Call(tools, "open_document", $"{{\"path\":{JsonSerializer.Serialize(Path.Combine(dir, "fehlt.ipt"))}}}"));
            // Reopening the saved part reports it as already open instead of loading it a second
            // time.
            Assert.True(Json(await Call(tools, "open_document", $"{{\"path\":{JsonSerializer.Serialize(partPath)}}}")).GetProperty("was_already_open").GetBoolean());

            var drawingPath = Path.Combine(dir, "zeichnung.idw");
            // An empty file with the .idw extension is enough for open_document to add a drawing,
            // which then becomes the active document.
            File.WriteAllText(drawingPath, "");
            Assert.False(Json(await Call(tools, "open_document", $"{{\"path\":{JsonSerializer.Serialize(drawingPath)}}}")).GetProperty("was_already_open").GetBoolean());
            Assert.Equal("Drawing", await Call(tools, "get_document_type"));
            Assert.Equal(2, Json(await Call(tools, "list_open_documents")).GetArrayLength());

            // Closing works by bare file name as well as by full path; a name that matches no open
            // document gives an error.
            Assert.StartsWith("[Fehler] Kein offenes Dokument", await Call(tools, "close_document", "{\"path\":\"anderes.ipt\"}"));
            await Call(tools, "close_document", "{\"path\":\"zeichnung.idw\"}");
            // Closing the active drawing makes the part active again.
            Assert.Equal("Part", await Call(tools, "get_document_type"));
            await Call(tools, "close_document", $"{{\"path\":{JsonSerializer.Serialize(partPath)}}}");
            // With both documents closed there is no active document, so document tools return an
            // error.
            Assert.StartsWith("[Fehler] Kein aktives Dokument", await Call(tools, "get_document_type"));

            // A file saved by this Inventor opens again with its content.
            await Call(tools, "open_document", $"{{\"path\":{JsonSerializer.Serialize(partPath)}}}");
            // Reopening after the close shows that the saved file still loads as the active
            // document.
            Assert.Equal(partPath, await Call(tools, "get_active_document"));
        }

        [Fact]
        public async Task IProperties_ListFilterGetSetAndCustom()
        {
            var (_, tools) = NewPart();
            // set_iproperty returns the text true on success, which Call passes through unchanged.
            Assert.Equal("true", await Call(tools, "set_iproperty", "{\"prop_set_name\":\"Design Tracking Properties\",\"prop_name\":\"Part Number\",\"value\":\"W-007\"}"));
            Assert.Equal("W-007", await Call(tools, "get_iproperty", "{\"prop_set_name\":\"Design Tracking Properties\",\"prop_name\":\"Part Number\"}"));
            await Call(tools, "create_custom_iproperty", "{\"name\":\"Artikelnummer\",\"value\":\"A-1\"}");
            // A second custom property with the same name overwrites the value instead of adding a
            // duplicate.
            Assert.Equal("A-2", Json(await Call(tools, "create_custom_iproperty", "{\"name\":\"Artikelnummer\",\"value\":\"A-2\"}")).GetProperty("value").GetString());

            var all = Json(await Call(tools, "list_iproperties"));
            // Four property sets in total. The filter below keeps only the sets that hold a
            // property matching one of its terms regardless of case: Part Number matches number,
            // and Artikelnummer matches artikel.
            Assert.Equal(4, all.EnumerateObject().Count());
            var filtered = Json(await Call(tools, "list_iproperties", "{\"property_filter\":[\"number\",\"artikel\"]}"));
            Assert.Equal(new[] { "Design Tracking Properties", "Inventor User Defined Properties" }, filtered.EnumerateObject().Select(p => p.Name));
            Assert.Equal("W-007", filtered.GetProperty("Design Tracking Properties").GetProperty("Part Number").GetString());
            // An unknown property set name gives an error string, not an exception.
            Assert.StartsWith("[Fehler]", await Call(tools, "get_iproperty", "{\"prop_set_name\":\"Gibt es nicht\",\"prop_name\":\"x\"}"));
        }

        [Fact]
        public async Task Parameters_AddSetAndList()
        {
            var (_, tools) = NewPart();
            await Call(tools, "add_parameter", "{\"name\":\"Laenge\",\"expression\":\"25 mm\",\"comment\":\"Gesamtlaenge\"}");
            await Call(tools, "set_parameter", "{\"name\":\"Laenge\",\"expression\":\"30 mm\"}");
            // Laenge is the only parameter, so index 0 is it, after the update.
            var p = Json(await Call(tools, "list_parameters"))[0];
            Assert.Equal("30 mm", p.GetProperty("expression").GetString());
            // value is in centimetres, Inventor's internal length unit, so 30 mm reads back as
            // 3.0.
            Assert.Equal(3.0, p.GetProperty("value").GetDouble(), 6);
            Assert.Equal("mm", p.GetProperty("units").GetString());
            Assert.Equal("Gesamtlaenge", p.GetProperty("comment").GetString());
            // set_parameter does not create a parameter that does not exist.
            Assert.StartsWith("[Fehler]", await Call(tools, "set_parameter", "{\"name\":\"Breite\",\"expression\":\"1 mm\"}"));
        }

        [Fact]
        public async Task Inspection_MassModelAndViews()
        {
            var (app, tools) = await Block();
            await Call(tools, "set_material", "{\"material_name\":\"Steel\"}");
            // The block is 40 × 20 × 10 mm = 8000 mm³ = 8 cm³. A mass of 0.0628 kg for 8 cm³ means
            // steel at 7.85 g/cm³, and the area is 2 × (800 + 400 + 200) = 2800 mm².
            var mass = Json(await Call(tools, "get_mass_properties"));
            Assert.Equal(8.0, mass.GetProperty("volume_cm3").GetDouble(), 6);
            Assert.Equal(8000.0, mass.GetProperty("volume_mm3").GetDouble(), 3);
            Assert.Equal(0.0628, mass.GetProperty("mass_kg").GetDouble(), 6);
            Assert.Equal(2800.0, mass.GetProperty("area_mm2").GetDouble(), 3);

            var model = Json(await Call(tools, "inspect_model"));
            // dx is the 40 mm side and dz the 10 mm extrusion height.
            Assert.Equal(40.0, model.GetProperty("bounding_box_mm").GetProperty("dx").GetDouble());
            Assert.Equal(10.0, model.GetProperty("bounding_box_mm").GetProperty("dz").GetDouble());
            Assert.Equal("Steel", model.GetProperty("material").GetString());
            var body = model.GetProperty("bodies")[0];
            // A box has 6 faces and 12 edges, and the first listed edge is one of the 40 mm ones.
            Assert.Equal(6, body.GetProperty("total_faces").GetInt32());
            Assert.Equal(12, body.GetProperty("total_edges").GetInt32());
            Assert.Equal(40.0, body.GetProperty("edges")[0].GetProperty("length_mm").GetDouble());
            Assert.Equal("kExtrudeFeature", model.GetProperty("features")[0].GetProperty("type").GetString());

            // An unknown view name is skipped, so three requested views give two screenshots, each
            // written to a file.
            var views = Json(await Call(tools, "capture_views", "{\"views\":[\"front\",\"gibtsnicht\",\"iso\"]}")).GetProperty("screenshots");
            Assert.Equal(2, views.GetArrayLength());
            Assert.All(views.EnumerateArray(), v => Assert.True(File.Exists(v.GetProperty("screenshot_path").GetString())));

            // The new drawing becomes active, so mass properties are refused while inspect_model
            // still reports on it.
            app.Documents.Add(Inventor.DocumentTypeEnum.kDrawingDocumentObject, "", true);
            Assert.StartsWith("[Fehler] Masseigenschaften nur fuer Bauteile", await Call(tools, "get_mass_properties"));
            Assert.Equal("Drawing", Json(await Call(tools, "inspect_model")).GetProperty("document_type").GetString());
        }

        [Fact]
        public async Task PartModelling_FeaturesChangeTheNextRead()
        {
            var (app, tools) = await Block();
            var part = (Inventor.PartDocument)app.ActiveDocument;
            // Block's extrusion produced exactly one solid body.
            Assert.Equal(1, part.ComponentDefinition.SurfaceBodies.Count);
            // The first feature was forced to a new body although the default operation is join.
            Assert.Equal("L5", Json(await Call(tools, "add_sketch_line", "{\"sketch_name\":\"Sketch1\",\"x1_mm\":0,\"y1_mm\":0,\"x2_mm\":0,\"y2_mm\":20,\"is_construction\":true}")).GetProperty("line_ref").GetString());

            // The next sketch is numbered Sketch2 and placed on face F2 of the block.
            Assert.Equal("Sketch2", Json(await Call(tools, "create_sketch", "{\"plane\":\"F2\"}")).GetProperty("sketch_name").GetString());
            // Without depth_mm the hole is created as Hole1.
            Assert.Equal("Hole1", Json(await Call(tools, "add_hole", "{\"sketch_name\":\"Sketch2\",\"x_mm\":30,\"y_mm\":10,\"diameter_mm\":4}")).GetProperty("feature_name").GetString());
            // The blind hole in the positive direction is still created, as Hole2, but reported as
            // an error. That is why the next hole is Hole3 and why Hole2 is deleted further down.
            Assert.StartsWith("[Fehler] Sackloch-Bohrung wurde angelegt", await Call(tools, "add_hole", "{\"sketch_name\":\"Sketch2\",\"x_mm\":30,\"y_mm\":10,\"diameter_mm\":4,\"depth_mm\":5,\"direction\":\"positive\"}"));
            Assert.Equal("Hole3", Json(await Call(tools, "add_hole", "{\"sketch_name\":\"Sketch2\",\"x_mm\":5,\"y_mm\":5,\"diameter_mm\":2,\"depth_mm\":5,\"direction\":\"negative\"}")).GetProperty("feature_name").GetString());
            await Call(tools, "add_sketch_circle", "{\"sketch_name\":\"Sketch2\",\"center_x_mm\":10,\"center_y_mm\":10,\"radius_mm\":3}");
            // Extrusion2 joins the circle's extrusion to the existing body.
            Assert.Equal("Extrusion2", Json(await Call(tools, "extrude_sketch", "{\"sketch_name\":\"Sketch2\",\"distance_mm\":5,\"operation\":\"join\"}")).GetProperty("feature_name").GetString());
            Assert.Equal("Fillet1", Json(await Call(tools, "create_fillet", "{\"edge_refs\":[\"E1\"],\"radius_mm\":2}")).GetProperty("feature_name").GetString());
            Assert.Equal("Chamfer1", Json(await Call(tools, "create_chamfer", "{\"edge_refs\":[\"E2\"],\"distance_mm\":1}")).GetProperty("feature_name").GetString());
            // Face count before patterning: a 2 × 2 pattern of Hole1 adds three holes, each with
            // one new face.
            int faces = part.ComponentDefinition.SurfaceBodies[1].Faces.Count;
            await Call(tools, "create_rectangular_pattern", "{\"feature_names\":[\"Hole1\"],\"x_direction_edge_ref\":\"E1\",\"x_count\":2,\"x_distance_mm\":5,\"y_direction_edge_ref\":\"E2\",\"y_count\":2,\"y_distance_mm\":5}");
            Assert.Equal(faces + 3, part.ComponentDefinition.SurfaceBodies[1].Faces.Count);
            Assert.Equal("Circular Pattern1", Json(await Call(tools, "create_circular_pattern", "{\"feature_names\":[\"Hole1\"],\"axis_edge_ref\":\"E3\",\"count\":4,\"angle_deg\":360}")).GetProperty("name").GetString());
            Assert.Equal("Mirror1", Json(await Call(tools, "create_mirror", "{\"feature_names\":[\"Extrusion2\"],\"plane_ref\":\"YZ\"}")).GetProperty("name").GetString());
            Assert.Equal("Shell1", Json(await Call(tools, "create_shell", "{\"face_refs\":[\"F2\"],\"thickness_mm\":1}")).GetProperty("feature_name").GetString());

            double volume = part.ComponentDefinition.MassProperties.Volume;
            await Call(tools, "set_feature_suppressed", "{\"feature_name\":\"Shell1\",\"suppressed\":true}");
            // Suppressing the shell restores the material it removed, so the volume grows.
            Assert.True(part.ComponentDefinition.MassProperties.Volume > volume);
            // Sketch2 cannot be deleted while features built on it exist.
            Assert.StartsWith("[Fehler] Skizze 'Sketch2' kann nicht geloescht werden", await Call(tools, "delete_sketch", "{\"sketch_name\":\"Sketch2\"}"));
            // Features that depend on others go first: the mirror and the patterns before Hole1,
            // and Extrusion2 last. Once all of them are gone, the sketch can be deleted.
            foreach (var f in new[] { "Mirror1", "Circular Pattern1", "Rectangular Pattern1", "Hole1", "Hole2", "Hole3", "Extrusion2" })
                await Call(tools, "delete_feature", $"{{\"feature_name\":\"{f}\"}}");
            Assert.Equal("{\"deleted\":\"Sketch2\"}", await Call(tools, "delete_sketch", "{\"sketch_name\":\"Sketch2\"}"));

            // The rectangle's four lines take L1 to L4, so the construction line added after it
            // becomes L5, the axis.
            var rev = NewPart().Tools;
            await Call(rev, "create_sketch", "{\"plane\":\"XZ\"}");
            await Call(rev, "add_sketch_rectangle", "{\"sketch_name\":\"Sketch1\",\"x1_mm\":10,\"y1_mm\":0,\"x2_mm\":20,\"y2_mm\":30}");
            await Call(rev, "add_sketch_line", "{\"sketch_name\":\"Sketch1\",\"x1_mm\":0,\"y1_mm\":0,\"x2_mm\":0,\"y2_mm\":30,\"is_construction\":true}");
            Assert.Equal("Revolution1", Json(await Call(rev, "revolve_sketch", "{\"sketch_name\":\"Sketch1\",\"axis_line_ref\":\"L5\"}")).GetProperty("feature_name").GetString());
            // Revolving the rectangle from x = 10 to 20 mm with a height of 30 mm around x = 0
            // gives π × (20² − 10²) × 30 = 9000π mm³, written here as π × (2² − 1²) × 3 cm³ ×
            // 1000.
            Assert.Equal(Math.PI * (4 - 1) * 3 * 1000, Json(await Call(rev, "get_mass_properties")).GetProperty("volume_mm3").GetDouble(), 1);

            // A localized Inventor names the planes otherwise; the index fallback still finds XY.
            var (localApp, local) = NewPart();
            var planes = ((Inventor.PartDocument)localApp.ActiveDocument).ComponentDefinition.WorkPlanes;
            // Renaming each work plane from " Plane" to "-Ebene" removes the English names, so
            // create_sketch has to fall back to the plane index.
            foreach (Inventor.WorkPlane plane in planes) plane.Name = plane.Name.Replace(" Plane", "-Ebene");
            await Call(local, "create_sketch", "{\"plane\":\"XY\"}");
            await Call(local, "add_sketch_rectangle", "{\"sketch_name\":\"Sketch1\",\"x1_mm\":0,\"y1_mm\":0,\"x2_mm\":40,\"y2_mm\":20}");
            await Call(local, "extrude_sketch", "{\"sketch_name\":\"Sketch1\",\"distance_mm\":10}");
            // A dz of 10 mm shows the sketch landed on XY, since the extrusion then runs along Z.
            Assert.Equal(10.0, Json(await Call(local, "inspect_model")).GetProperty("bounding_box_mm").GetProperty("dz").GetDouble(), 6);

            // These checks run on the first part, where Sketch1 exists, so only the invalid
            // arguments cause the errors.
            Assert.Contains("Steel", await Call(tools, "list_materials"));
            Assert.StartsWith("[Fehler] Unbekannte Ebene", await Call(tools, "create_sketch", "{\"plane\":\"AB\"}"));
            Assert.StartsWith("[Fehler] Keine Skizze mit dem Namen", await Call(tools, "extrude_sketch", "{\"sketch_name\":\"Sketch9\",\"distance_mm\":1}"));
            // Sketch1 is a sketch, not a feature, so delete_feature does not find it.
            Assert.StartsWith("[Fehler] Kein Feature mit dem Namen", await Call(tools, "delete_feature", "{\"feature_name\":\"Sketch1\"}"));
            // Only known operation names are accepted, and merge is not one of them.
            Assert.StartsWith("[Fehler] Unbekannte operation", await Call(tools, "extrude_sketch", "{\"sketch_name\":\"Sketch1\",\"distance_mm\":1,\"operation\":\"merge\"}"));
        }

        [Fact]
        public async Task SheetMetal_FaceFlangeCornerAndFlatPattern()
        {
            // Block skips the extrusion for this template, leaving Sketch1 free for the face.
            var (app, tools) = await Block("Sheet Metal.ipt");
            Assert.Equal("Face1", Json(await Call(tools, "create_sheet_metal_face", "{\"sketch_name\":\"Sketch1\"}")).GetProperty("name").GetString());
            Assert.Equal("Flange1", Json(await Call(tools, "create_flange", "{\"edge_ref\":\"E1\",\"distance_mm\":15}")).GetProperty("name").GetString());
            // A corner seam needs exactly two edges, so one edge is refused.
            Assert.StartsWith("[Fehler] create_corner_seam braucht genau 2", await Call(tools, "create_corner_seam", "{\"edge_refs\":[\"E1\"]}"));
            Assert.Equal("Corner1", Json(await Call(tools, "create_corner_seam", "{\"edge_refs\":[\"E1\",\"E2\"]}")).GetProperty("name").GetString());
            await Call(tools, "create_flat_pattern");
            Assert.True(((Inventor.SheetMetalComponentDefinition)((Inventor.PartDocument)app.ActiveDocument).ComponentDefinition).HasFlatPattern);
            // The expected 2.8 cm³ matches a 4 × 2 cm face (8 cm²) and a 1.5 × 4 cm flange on the
            // 40 mm edge, both 0.2 cm thick; the corner seam adds none.
            Assert.Equal(0.8 * 2 + 1.5 * 4 * 0.2, ((Inventor.PartDocument)app.ActiveDocument).ComponentDefinition.MassProperties.Volume, 6);

            var (_, plain) = await Block();
            // A plain part gets a notice instead of a flat pattern.
            Assert.Contains("keine Blechkonstruktion", await Call(plain, "create_flat_pattern"));
        }

        [Fact]
        public async Task Drawings_ViewsDimensionsTitleBlockAndExport()
        {
            var dir = TempDir();
            var (app, tools) = NewPart();
            // SavedBlock adds the block to app and makes it active, so tools now acts on it.
            var model = await SavedBlock(app, Path.Combine(dir, "block.ipt"));
            // The hole is added after the first save and saved again, so the model file holds the
            // circle that the curve list and the radius and diameter dimensions need.
            await Call(tools, "add_hole", "{\"sketch_name\":\"Sketch1\",\"x_mm\":10,\"y_mm\":10,\"diameter_mm\":6}");
            await Call(tools, "save_active_document");
            // The new drawing becomes the active document for all the view tools that follow.
            await Call(tools, "create_drawing");
            // At scale 2 and a centre at 100 mm, the 40 mm side spans 80 mm of sheet, from 60 to
            // 140 mm, which is why C1 later starts at sx 60.
            var view = Json(await Call(tools, "create_base_view", $"{{\"model_path\":{JsonSerializer.Serialize(model)},\"orientation\":\"front\",\"scale\":2,\"position_x_mm\":100,\"position_y_mm\":100}}"));
            Assert.Equal("VIEW1", view.GetProperty("view_name").GetString());
            Assert.Equal("VIEW2", Json(await Call(tools, "create_projected_view", "{\"parent_view_name\":\"VIEW1\",\"position_x_mm\":100,\"position_y_mm\":200}")).GetProperty("view_name").GetString());
            // The section view is named A and returned under the key viewName.
            Assert.Equal("A", Json(await Call(tools, "create_section_view", "{\"parent_view_name\":\"VIEW1\",\"line_points\":[{\"x_mm\":50,\"y_mm\":100},{\"x_mm\":150,\"y_mm\":100}],\"position_x_mm\":250,\"position_y_mm\":100}")).GetProperty("viewName").GetString());
            Assert.StartsWith("[Fehler] line_points braucht", await Call(tools, "create_section_view", "{\"parent_view_name\":\"VIEW1\",\"line_points\":[],\"position_x_mm\":1,\"position_y_mm\":1}"));
            Assert.Equal("DET", Json(await Call(tools, "create_detail_view", "{\"parent_view_name\":\"VIEW1\",\"position_x_mm\":300,\"position_y_mm\":250,\"fence_center_x_mm\":100,\"fence_center_y_mm\":100,\"fence_radius_mm\":10,\"name\":\"DET\"}")).GetProperty("view_name").GetString());

            var curves = Json(await Call(tools, "list_drawing_view_curves", "{\"view_name\":\"VIEW1\"}"));
            // Five curves: the four rectangle edges C1 to C4 and the hole circle C5.
            Assert.Equal(5, curves.GetArrayLength());
            Assert.Equal("kCircleCurve", curves[4].GetProperty("type").GetString());
            // The 6 mm hole gives a radius of 3 and a diameter of 6.
            Assert.Equal(3.0, Json(await Call(tools, "add_radius_dimension", "{\"view_name\":\"VIEW1\",\"curve_ref\":\"C5\",\"text_x_mm\":1,\"text_y_mm\":1}")).GetProperty("value").GetDouble(), 6);
            Assert.Equal(6.0, Json(await Call(tools, "add_diameter_dimension", "{\"view_name\":\"VIEW1\",\"curve_ref\":\"C5\",\"text_x_mm\":1,\"text_y_mm\":1}")).GetProperty("value").GetDouble(), 6);
            Assert.Equal(60.0, curves[0].GetProperty("geom").GetProperty("sx").GetDouble(), 6);
            // Dimensions report model size, not sheet size: C1 end to end is 40 mm although it
            // spans 80 mm at scale 2, and C1 to C3 measures the 20 mm between opposite edges.
            Assert.Equal(40.0, Json(await Call(tools, "add_linear_dimension", "{\"view_name\":\"VIEW1\",\"ref1\":\"C1:start\",\"ref2\":\"C1:end\",\"text_x_mm\":100,\"text_y_mm\":70}")).GetProperty("value").GetDouble(), 6);
            Assert.Equal(20.0, Json(await Call(tools, "add_linear_dimension", "{\"view_name\":\"VIEW1\",\"ref1\":\"C1\",\"ref2\":\"C3\",\"text_x_mm\":100,\"text_y_mm\":70}")).GetProperty("value").GetDouble(), 6);
            // A radius dimension on the straight curve C1 fails and adds no dimension.
            Assert.StartsWith("[Fehler]", await Call(tools, "add_radius_dimension", "{\"view_name\":\"VIEW1\",\"curve_ref\":\"C1\",\"text_x_mm\":1,\"text_y_mm\":1}"));
            Assert.StartsWith("[Fehler] Ansicht 'VIEW9' nicht gefunden", await Call(tools, "list_drawing_view_curves", "{\"view_name\":\"VIEW9\"}"));

            var texts = Json(await Call(tools, "list_titleblock_texts"));
            Assert.Equal("TB1", texts[0].GetProperty("Ref").GetString());
            await Call(tools, "set_titleblock_text", "{\"text_ref\":\"TB2\",\"new_text\":\"Z-100\"}");
            Assert.Equal("Z-100", Json(await Call(tools, "list_titleblock_texts"))[1].GetProperty("Text").GetString());
            Assert.StartsWith("[Fehler] Kein Textfeld mit Referenz 'TB9'", await Call(tools, "set_titleblock_text", "{\"text_ref\":\"TB9\",\"new_text\":\"x\"}"));

            await Call(tools, "delete_drawing_view", "{\"view_name\":\"VIEW2\"}");
            var sheet = Json(await Call(tools, "inspect_model")).GetProperty("sheets")[0];
            // After VIEW2 is deleted, VIEW1, A and DET remain, and the four successful dimensions
            // are counted while the failed radius is not.
            Assert.Equal(3, sheet.GetProperty("view_count").GetInt32());
            Assert.Equal(4, sheet.GetProperty("dimension_count").GetInt32());

            foreach (var format in new[] { "pdf", "dwg", "dxf" })
            {
                var output = Path.Combine(dir, "zeichnung." + format);
                await Call(tools, "export_document", $"{{\"format\":\"{format}\",\"output_path\":{JsonSerializer.Serialize(output)}}}");
                // Each exported file is expected to begin with the format name in upper case.
                Assert.StartsWith(format.ToUpperInvariant() + " export of ", File.ReadAllText(output));
            }
            Assert.StartsWith("[Fehler] Unbekanntes Exportformat", await Call(tools, "export_document", "{\"format\":\"svg\",\"output_path\":\"x.svg\"}"));
            // Reopening the model makes the part active, so a STEP export works and drawing-only
            // tools refuse.
            await Call(tools, "open_document", $"{{\"path\":{JsonSerializer.Serialize(model)}}}");
            var step = Path.Combine(dir, "block.step");
            await Call(tools, "export_document", $"{{\"format\":\"step\",\"output_path\":{JsonSerializer.Serialize(step)}}}");
            Assert.StartsWith("STEP export of ", File.ReadAllText(step));
            Assert.StartsWith("[Fehler] Diese Aktion ist nur fuer Zeichnungen", await Call(tools, "create_projected_view", "{\"parent_view_name\":\"VIEW1\",\"position_x_mm\":1,\"position_y_mm\":1}"));
        }

        [Fact]
        public async Task Assemblies_PlaceConstrainSuppressAndBom()
        {
            var dir = TempDir();
            var app = new Inventor.Application();
            // SavedBlock leaves a part active, and the assembly added next takes its place.
            var block = await SavedBlock(app, Path.Combine(dir, "block.ipt"));
            app.Documents.Add(Inventor.DocumentTypeEnum.kAssemblyDocumentObject, "", true);
            var tools = new InventorTools(app, new Settings());
            // Occurrences are named after the file with a running number, so the three placements
            // give block:1, block:2 and block:3.
            Assert.Equal("block:1", Json(await Call(tools, "place_component", $"{{\"component_path\":{JsonSerializer.Serialize(block)},\"x_mm\":0,\"y_mm\":0,\"z_mm\":0}}")).GetProperty("Name").GetString());
            await Call(tools, "place_component", $"{{\"component_path\":{JsonSerializer.Serialize(block)},\"x_mm\":100,\"y_mm\":0,\"z_mm\":0}}");
            await Call(tools, "place_component", $"{{\"component_path\":{JsonSerializer.Serialize(block)},\"x_mm\":200,\"y_mm\":0,\"z_mm\":0}}");

            // References are an occurrence name plus a face ref; index 5 is F6, the last of the
            // six faces.
            Assert.Equal("block:2:F6", Json(await Call(tools, "list_occurrence_faces", "{\"occurrence_name\":\"block:2\"}"))[5].GetProperty("Ref").GetString());
            Assert.Equal("kLineSegmentCurve", Json(await Call(tools, "list_occurrence_edges", "{\"occurrence_name\":\"block:2\"}"))[0].GetProperty("GeometryType").GetString());
            Assert.Equal("Mate:1", Json(await Call(tools, "add_mate_constraint", "{\"ref1\":\"block:1:F2\",\"ref2\":\"block:2:F1\"}")).GetProperty("Name").GetString());
            Assert.Equal("Flush:1", Json(await Call(tools, "add_flush_constraint", "{\"ref1\":\"block:1:F3\",\"ref2\":\"block:2:F3\",\"offset_mm\":5}")).GetProperty("Name").GetString());
            // The angle constraint returns its name under Constraint, not under Name as mate and
            // flush do.
            Assert.Equal("Angle:1", Json(await Call(tools, "add_angle_constraint", "{\"ref1\":\"block:1:F4\",\"ref2\":\"block:2:F4\",\"angle_deg\":90}")).GetProperty("Constraint").GetString());
            // A tangent constraint between two plane faces of the block is expected to fail.
            Assert.StartsWith("[Fehler]", await Call(tools, "add_tangent_constraint", "{\"ref1\":\"block:1:F4\",\"ref2\":\"block:2:F4\"}"));
            Assert.StartsWith("[Fehler] Einfuegen braucht", await Call(tools, "add_insert_constraint", "{\"ref1\":\"block:1:E1\",\"ref2\":\"block:2:E1\"}"));
            // References without an occurrence prefix are invalid.
            Assert.StartsWith("[Fehler] Ungueltige Referenz", await Call(tools, "add_mate_constraint", "{\"ref1\":\"F1\",\"ref2\":\"F2\"}"));
            Assert.StartsWith("[Fehler] Bauteil-Vorkommen 'block:9' nicht gefunden", await Call(tools, "delete_component", "{\"occurrence_name\":\"block:9\"}"));
            // Only mate, flush and angle succeeded, which gives three constraints.
            Assert.Equal(3, Json(await Call(tools, "inspect_model")).GetProperty("constraint_count").GetInt32());

            // A suppressed occurrence is left out of the BOM quantity, so 2 of the 3 blocks are
            // counted.
            await Call(tools, "set_component_suppressed", "{\"occurrence_name\":\"block:3\",\"suppressed\":true}");
            var bom = Json(await Call(tools, "list_bom", "{\"property_filter\":[\"part number\"]}"));
            Assert.Equal(2, bom[0].GetProperty("AnzahlInBaugruppe").GetInt32());
            Assert.Equal("block.ipt", bom[0].GetProperty("Name").GetString());
            Assert.True(bom[0].GetProperty("IProperties").TryGetProperty("Design Tracking Properties", out _));
            await Call(tools, "delete_component", "{\"occurrence_name\":\"block:2\"}");
            // After block:2 is deleted, one occurrence is counted; include_iproperties false skips
            // loading the properties.
            Assert.Equal(1, Json(await Call(tools, "list_bom", "{\"include_iproperties\":false}"))[0].GetProperty("AnzahlInBaugruppe").GetInt32());
            // Part-only tools refuse to run on an assembly.
            Assert.StartsWith("[Fehler] Diese Aktion ist nur fuer Bauteile", await Call(tools, "create_sketch", "{\"plane\":\"XY\"}"));
        }

        [Fact]
        public async Task Bom_LoadsIPropertiesForThe30FirstFilesOnlyWithoutFilter()
        {
            var dir = TempDir();
            var app = new Inventor.Application();
            var asm = (Inventor.AssemblyDocument)app.Documents.Add(Inventor.DocumentTypeEnum.kAssemblyDocumentObject, "", true);
            // Creates 32 empty files, teil00.ipt to teil31.ipt, and places each one once.
            for (int i = 0; i < 32; i++)
            {
                var path = Path.Combine(dir, $"teil{i:00}.ipt");
                File.WriteAllText(path, "");
                asm.ComponentDefinition.Occurrences.Add(path, app.TransientGeometry.CreateMatrix());
            }
            var tools = new InventorTools(app, new Settings());
            var bom = Json(await Call(tools, "list_bom"));
            // 33 rows: a hint row first, then one row per file. Files after the first 30 get null
            // IProperties, so bom[32], the last file, has none.
            Assert.Equal(33, bom.GetArrayLength());
            Assert.StartsWith("iProperties wurden nur fuer die ersten 30 von 32", bom[0].GetProperty("Hinweis").GetString());
            Assert.Equal(JsonValueKind.Null, bom[32].GetProperty("IProperties").ValueKind);
            // With a file name filter the same 32 files come back without the hint row.
            Assert.Equal(32, Json(await Call(tools, "list_bom", "{\"file_name_filter\":\"teil\"}")).GetArrayLength());
        }

        [Fact]
        public async Task VaultCommands_ListAndRun()
        {
            var (app, tools) = NewPart();
            var commands = Json(await Call(tools, "list_vault_commands"));
            // Three commands, each with Vault in its internal name.
            Assert.Equal(3, commands.GetArrayLength());
            Assert.All(commands.EnumerateArray(), c => Assert.Contains("Vault", c.GetProperty("internal_name").GetString()));
            await Call(tools, "run_vault_command", "{\"internal_name\":\"vaultcheckintop\"}");
            // An unknown internal name yields an error that names it.
            Assert.StartsWith("[Fehler] Kein Befehl mit internal_name 'AppFoo'", await Call(tools, "run_vault_command", "{\"internal_name\":\"AppFoo\"}"));
        }

        [Fact]
        public async Task ILogic_RulesThroughTheAddInsAutomation()
        {
            var (_, tools) = NewPart();
            // A document without rules lists them as an empty JSON array.
            Assert.Equal("[]", await Call(tools, "list_ilogic_rules"));
            await Call(tools, "create_ilogic_rule", "{\"rule_name\":\"Masse\",\"code\":\"Parameter(\\\"L\\\") = 10\"}");
            await Call(tools, "update_ilogic_rule", "{\"rule_name\":\"Masse\",\"code\":\"Parameter(\\\"L\\\") = 20\"}");
            // update_ilogic_rule replaces the code, so the second version is read back.
            Assert.Equal("Parameter(\"L\") = 20", await Call(tools, "get_ilogic_rule_code", "{\"rule_name\":\"Masse\"}"));
            Assert.Equal("{\"executed\":\"Masse\"}", await Call(tools, "run_ilogic_rule", "{\"rule_name\":\"Masse\"}"));
            Assert.Equal("[{\"name\":\"Masse\",\"is_active\":true}]", await Call(tools, "list_ilogic_rules"));
            // Creating a rule whose name already exists is refused.
            Assert.StartsWith("[Fehler]", await Call(tools, "create_ilogic_rule", "{\"rule_name\":\"Masse\",\"code\":\"x\"}"));
            await Call(tools, "delete_ilogic_rule", "{\"rule_name\":\"Masse\"}");
            Assert.Equal("[]", await Call(tools, "list_ilogic_rules"));
        }

        [Fact]
        public async Task RunDynamicCode_UsesAppAndDocAsDynamic()
        {
            var (_, tools) = await Block();
            // Doc and App are handed to the code untyped and reached through dynamic; a return
            // value comes back as text, here the block's 6 faces.
            Assert.Equal("6", await Call(tools, "run_dynamic_code", "{\"code\":\"dynamic doc = Doc; return doc.ComponentDefinition.SurfaceBodies[1].Faces.Count;\",\"capability_gap\":\"Flaechen zaehlen\"}"));
            // Code without a return statement gets a fixed message.
            Assert.Equal("Ausgefuehrt (kein Rueckgabewert).", await Call(tools, "run_dynamic_code", "{\"code\":\"dynamic app = App; app.SilentOperation = true;\"}"));
            // Naming an Inventor type such as PartDocument fails to compile, so scripts have to
            // work through dynamic.
            Assert.StartsWith("[Fehler] Kompilierungsfehler:", await Call(tools, "run_dynamic_code", "{\"code\":\"PartDocument p = (PartDocument)Doc;\"}"));
        }

        [Fact]
        public async Task Memory_SearchToolsGuidesAndPlan()
        {
            var (_, tools) = NewPart();
            // update_memory appends the lesson as a "- [category] text" line at the end of the
            // system prompt.
            await Call(tools, "update_memory", "{\"lesson\":\"Nach add_hole inspect_model neu aufrufen.\",\"category\":\"api_wissen\"}");
            Assert.EndsWith("- [api_wissen] Nach add_hole inspect_model neu aufrufen.\n", ClaudeApiClient.SystemPrompt());
            // A search for an exact tool name lists that tool first.
            Assert.StartsWith("[{\"name\":\"list_bom\"", await Call(tools, "search_tools", "{\"query\":\"list_bom\"}"));
            // An empty query still returns guides, among them the run_dynamic_code basics.
            Assert.Contains("run_dynamic_code-Grundlagen", await Call(tools, "search_guides", "{\"query\":\"\"}"));
            Assert.StartsWith("Plan mit 1 Schritten gesetzt", await Call(tools, "set_task_plan", "{\"steps\":[{\"description\":\"A\",\"success_criterion\":\"a\"}]}"));
            // Marking the only step done completes the plan.
            Assert.Contains("Alle Schritte erledigt", await Call(tools, "mark_step_done", "{\"step_id\":1,\"evidence\":\"a gemessen\"}"));
            // An unknown tool name is answered with a plain message, not a [Fehler] error.
            Assert.Equal("Unbekanntes Tool: gibt_es_nicht", await Call(tools, "gibt_es_nicht"));
        }
    }
}
