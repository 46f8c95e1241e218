// Stand-in for Autodesk Inventor's drawings (a host program, not rebuilt here): sheets with views
// whose curves are the outline and round edges of the model seen along the view's axis, scaled
// and placed on the sheet (cm), plus dimensions measured between those curves and a title block.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Inventor
{
    public class DrawingDocument : Document
    {
        internal DrawingDocument(Application app) : base(app, DocumentTypeEnum.kDrawingDocumentObject)
        {
            Sheets.Items.Add(new Sheet(this, "Sheet:1"));
            ActiveSheet = Sheets.Items[0];
        }

        public Sheets Sheets { get; } = new Sheets();
        public Sheet ActiveSheet { get; internal set; }
    }

    public class Sheets : ItemCollection<Sheet>
    {
    }

    public class TitleBlock
    {
        internal bool Editing;

        public void Edit() => Editing = true;

        public void ExitEdit() => Editing = false;
    }

    public class TextBox
    {
        public string Text { get; set; }
    }

    public class TextBoxes : ItemCollection<TextBox>
    {
    }

    public class DrawingSketch
    {
        public SketchLines SketchLines { get; } = new SketchLines();
        public TextBoxes TextBoxes { get; } = new TextBoxes();

        /// <summary>
        /// Edit and ExitEdit do nothing here, unlike Inventor, where they open and close the sketch
        /// for editing.
        /// </summary>
        public void Edit()
        {
        }

        public void ExitEdit()
        {
        }
    }

    public class DrawingSketches : ItemCollection<DrawingSketch>
    {
        public DrawingSketch Add()
        {
            var sketch = new DrawingSketch();
            Items.Add(sketch);
            return sketch;
        }
    }

    public class PartsLists : ItemCollection<object>
    {
    }

    public class Sheet
    {
        private readonly DrawingDocument _doc;
        internal int ViewCount;
        internal int LabelCount;

        internal Sheet(DrawingDocument doc, string name)
        {
            _doc = doc;
            Name = name;
            DrawingViews = new DrawingViews(this);
            var titleBlockSketch = Sketches.Add();
            foreach (var text in new[] { "<TITEL>", "<ZEICHNUNGSNUMMER>", "<GEZEICHNET VON>" })
                titleBlockSketch.TextBoxes.Items.Add(new TextBox { Text = text });
        }

        public string Name { get; }
        public DrawingViews DrawingViews { get; }
        public DrawingDimensions DrawingDimensions { get; } = new DrawingDimensions();
        public PartsLists PartsLists { get; } = new PartsLists();
        public TitleBlock TitleBlock { get; } = new TitleBlock();
        public DrawingSketches Sketches { get; } = new DrawingSketches();

        public void Activate() => _doc.ActiveSheet = this;

        public GeometryIntent CreateGeometryIntent(object Geometry, object Intent = null)
            => new GeometryIntent { Curve = (DrawingCurve)Geometry, Intent = Intent as PointIntentEnum? };
    }

    public class GeometryIntent
    {
        internal DrawingCurve Curve;
        internal PointIntentEnum? Intent;

        /// <summary>The sheet point the intent names; without an intent, a line's middle or a circle's centre.</summary>
        internal Point2d Point()
        {
            var g = Curve.Segments[1].Geometry;
            if (g is Circle2d c)
                return Intent is PointIntentEnum.kStartPointIntent or PointIntentEnum.kEndPointIntent
                    ? new Point2d { X = c.Center.X + c.Radius, Y = c.Center.Y }
                    : c.Center;
            var line = (LineSegment2d)g;
            return Intent switch
            {
                PointIntentEnum.kStartPointIntent => line.StartPoint,
                PointIntentEnum.kEndPointIntent => line.EndPoint,
                _ => new Point2d { X = (line.StartPoint.X + line.EndPoint.X) / 2, Y = (line.StartPoint.Y + line.EndPoint.Y) / 2 },
            };
        }
    }

    public class LineSegment2d
    {
        public Point2d StartPoint { get; internal set; }
        public Point2d EndPoint { get; internal set; }
    }

    public class Circle2d
    {
        public Point2d Center { get; internal set; }
        public double Radius { get; internal set; }
    }

    public class DrawingCurveSegment
    {
        public dynamic Geometry { get; internal set; }
    }

    public class DrawingCurveSegments : ItemCollection<DrawingCurveSegment>
    {
    }

    public class DrawingCurve
    {
        internal DrawingView View;

        public CurveTypeEnum CurveType { get; internal set; }
        public DrawingCurveSegments Segments { get; } = new DrawingCurveSegments();
    }

    public class DrawingCurvesEnumerator : ItemCollection<DrawingCurve>
    {
    }

    /// <summary>Gives the view's curves for a model object; Type.Missing means all of them.</summary>
    public class DrawingCurvesAccessor
    {
        private readonly DrawingView _view;

        internal DrawingCurvesAccessor(DrawingView view)
        {
            _view = view;
        }

        public DrawingCurvesEnumerator this[object ModelObject] => _view.get_DrawingCurves(ModelObject);
    }

    public class DocumentDescriptor
    {
        public string FullDocumentName { get; internal set; }
    }

    public class DrawingView
    {
        internal Document Model;
        internal int Axis;
        /// <summary>Model point (in-plane axes) that sits at the view's position on the sheet.</summary>
        internal double CenterU, CenterV;
        internal bool DrawsCircles = true;

        public string Name { get; internal set; }
        public Sheet Parent { get; internal set; }
        public double Scale { get; internal set; }
        public Point2d Position { get; internal set; }
        public DrawingSketches Sketches { get; } = new DrawingSketches();
        public DocumentDescriptor ReferencedDocumentDescriptor => new DocumentDescriptor { FullDocumentName = Model.FullFileName };
        public DrawingCurvesAccessor DrawingCurves => new DrawingCurvesAccessor(this);

        /// <summary>
        /// The outline of the model's range box and, when the view looks along their axis, the
        /// model's round edges, computed from the model as it is now.
        /// </summary>
        public DrawingCurvesEnumerator get_DrawingCurves(object ModelObject = null)
        {
            // ModelObject is ignored here, so asking for one edge's curves still gives the whole
            // range-box outline and every matching circle, unlike Inventor, which returns only the
            // curves of that object.
            var curves = new DrawingCurvesEnumerator();
            var (a, b) = Geometry.InPlane(Axis);
            IEnumerable<SurfaceBody> bodies = Model is PartDocument part ? part.ComponentDefinition.SurfaceBodies.Items : Enumerable.Empty<SurfaceBody>();
            var box = Model is PartDocument p ? p.ComponentDefinition.RangeBox : ((AssemblyDocument)Model).ComponentDefinition.RangeBox;
            double[] min = { box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z }, max = { box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z };
            Point2d Sheet(double u, double v) => new Point2d { X = Position.X + (u - CenterU) * Scale, Y = Position.Y + (v - CenterV) * Scale };
            if (max[a] > min[a] && max[b] > min[b])
            {
                var corners = new[] { Sheet(min[a], min[b]), Sheet(max[a], min[b]), Sheet(max[a], max[b]), Sheet(min[a], max[b]) };
                for (int i = 0; i < 4; i++)
                    curves.Items.Add(Curve(CurveTypeEnum.kLineSegmentCurve, new LineSegment2d { StartPoint = corners[i], EndPoint = corners[(i + 1) % 4] }));
            }
            if (DrawsCircles)
                foreach (var (axis, center, radius) in bodies.SelectMany(body => body.Circles).Where(c => c.axis == Axis))
                    curves.Items.Add(Curve(CurveTypeEnum.kCircleCurve, new Circle2d { Center = Sheet(center[a], center[b]), Radius = radius * Scale }));
            return curves;
        }

        private DrawingCurve Curve(CurveTypeEnum type, object geometry)
        {
            var curve = new DrawingCurve { View = this, CurveType = type };
            curve.Segments.Items.Add(new DrawingCurveSegment { Geometry = geometry });
            return curve;
        }

        public void Delete() => Parent.DrawingViews.Items.Remove(this);
    }

    public class DrawingViews : ItemCollection<DrawingView>
    {
        private readonly Sheet _sheet;

        internal DrawingViews(Sheet sheet)
        {
            _sheet = sheet;
        }

        public DrawingView AddBaseView(object Model, Point2d Position, double Scale, ViewOrientationTypeEnum ViewOrientation, DrawingViewStyleEnum ViewStyle)
        {
            var model = (Document)Model;
            if (model.DocumentType == DocumentTypeEnum.kDrawingDocumentObject)
                throw new COMException("Eine Ansicht braucht ein Bauteil oder eine Baugruppe.", unchecked((int)0x80070057));
            // Only the viewing axis is taken from the orientation, so a back view draws like the
            // front and isometric or other orientations fall to the front axis, where Inventor
            // draws each from its own direction; ViewStyle is ignored.
            int axis = ViewOrientation switch
            {
                ViewOrientationTypeEnum.kTopViewOrientation or ViewOrientationTypeEnum.kBottomViewOrientation => 1,
                ViewOrientationTypeEnum.kRightViewOrientation or ViewOrientationTypeEnum.kLeftViewOrientation => 0,
                _ => 2,
            };
            var box = model is PartDocument p ? p.ComponentDefinition.RangeBox : ((AssemblyDocument)model).ComponentDefinition.RangeBox;
            double[] min = { box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z }, max = { box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z };
            var (a, b) = Geometry.InPlane(axis);
            return Add(new DrawingView { Model = model, Axis = axis, Scale = Scale, Position = Position, CenterU = (min[a] + max[a]) / 2, CenterV = (min[b] + max[b]) / 2 });
        }

        /// <summary>A view placed beside its parent looks along the sheet's X axis, one above or below along Y.</summary>
        public DrawingView AddProjectedView(DrawingView ParentView, Point2d Position, DrawingViewStyleEnum ViewStyle, object Scale = null)
        {
            double dx = Position.X - ParentView.Position.X, dy = Position.Y - ParentView.Position.Y;
            // Only axis 0 or 1 is chosen, so a view placed diagonally is still orthographic here,
            // while Inventor gives an isometric view there; the Scale argument is ignored and the
            // parent's scale kept.
            int axis = Math.Abs(dx) > Math.Abs(dy) ? 0 : 1;
            var box = ParentView.Model is PartDocument p ? p.ComponentDefinition.RangeBox : ((AssemblyDocument)ParentView.Model).ComponentDefinition.RangeBox;
            double[] min = { box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z }, max = { box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z };
            var (a, b) = Geometry.InPlane(axis);
            return Add(new DrawingView { Model = ParentView.Model, Axis = axis, Scale = ParentView.Scale, Position = Position, CenterU = (min[a] + max[a]) / 2, CenterV = (min[b] + max[b]) / 2 });
        }

        /// <summary>The detail shows the parent's geometry around the fence centre at the detail scale.</summary>
        public DrawingView AddDetailView(DrawingView ParentView, Point2d Position, DrawingViewStyleEnum ViewStyle, bool CircularFence, Point2d FenceCenter,
            object FenceRadiusOrCorner, object FenceCornerTwo = null, object Scale = null, bool ScaleFromBase = true, string Label = "", bool BreakLine = false)
        {
            // The fence radius or corners are not used, so the detail shows all curves around the
            // fence centre rather than only those inside the fence as Inventor does.
            double scale = Scale is double s ? s : ParentView.Scale * 2;
            return Add(new DrawingView
            {
                Model = ParentView.Model,
                Axis = ParentView.Axis,
                Scale = scale,
                Position = Position,
                CenterU = ParentView.CenterU + (FenceCenter.X - ParentView.Position.X) / ParentView.Scale,
                CenterV = ParentView.CenterV + (FenceCenter.Y - ParentView.Position.Y) / ParentView.Scale,
            }, Label ?? "");
        }

        /// <summary>The section shows the cut outline of the parent's model; it needs a cut line.</summary>
        public DrawingView AddSectionView(DrawingView ParentView, DrawingSketch SketchLine, Point2d Position, DrawingViewStyleEnum ViewStyle = DrawingViewStyleEnum.kFromBaseDrawingViewStyle)
        {
            // Only the presence of a line is checked; where it lies is not used, and the section
            // repeats the parent's outline without circles, where Inventor draws the real cut.
            if (SketchLine.SketchLines.Count == 0)
                throw new COMException("Die Schnittlinie fehlt.", unchecked((int)0x80070057));
            return Add(new DrawingView
            {
                Model = ParentView.Model,
                Axis = ParentView.Axis,
                Scale = ParentView.Scale,
                Position = Position,
                CenterU = ParentView.CenterU,
                CenterV = ParentView.CenterV,
                DrawsCircles = false,
            }, "");
        }

        /// <summary>
        /// Base and projected views (no label) are named VIEWn; detail and section views take the
        /// given label, or the next letter when it is empty.
        /// </summary>
        private DrawingView Add(DrawingView view, string label = null)
        {
            view.Parent = _sheet;
            view.Name = label == null ? $"VIEW{++_sheet.ViewCount}" : label.Length > 0 ? label : ((char)('A' + _sheet.LabelCount++)).ToString();
            Items.Add(view);
            return view;
        }
    }

    public class LinearGeneralDimensionObject : LinearGeneralDimension
    {
        public double ModelValue { get; internal set; }
    }

    public class RadiusGeneralDimension
    {
        public double ModelValue { get; internal set; }
    }

    public class DiameterGeneralDimension
    {
        public double ModelValue { get; internal set; }
    }

    /// <summary>Dimensions measure on the sheet and divide by the view scale, giving model cm.</summary>
    public class GeneralDimensions
    {
        private readonly DrawingDimensions _owner;

        internal GeneralDimensions(DrawingDimensions owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// DimensionType is ignored and the straight distance between the two points is always
        /// taken, so a horizontal or vertical dimension between diagonal points reads longer than
        /// in Inventor; sheet points 3 and 4 cm apart at scale 0.5 give 5 / 0.5 = 10.
        /// </summary>
        public LinearGeneralDimension AddLinear(Point2d TextOrigin, GeometryIntent IntentOne, GeometryIntent IntentTwo, DimensionTypeEnum DimensionType = DimensionTypeEnum.kAlignedDimensionType)
        {
            Point2d p1 = IntentOne.Point(), p2 = IntentTwo.Point();
            var dim = new LinearGeneralDimensionObject { ModelValue = Math.Sqrt(Math.Pow(p2.X - p1.X, 2) + Math.Pow(p2.Y - p1.Y, 2)) / IntentOne.Curve.View.Scale };
            _owner.Items.Add(dim);
            return dim;
        }

        public RadiusGeneralDimension AddRadius(Point2d TextOrigin, GeometryIntent Intent)
        {
            var dim = new RadiusGeneralDimension { ModelValue = RadiusOf(Intent) };
            _owner.Items.Add(dim);
            return dim;
        }

        public DiameterGeneralDimension AddDiameter(Point2d TextOrigin, GeometryIntent Intent)
        {
            var dim = new DiameterGeneralDimension { ModelValue = 2 * RadiusOf(Intent) };
            _owner.Items.Add(dim);
            return dim;
        }

        private static double RadiusOf(GeometryIntent intent)
        {
            if (intent.Curve.Segments[1].Geometry is not Circle2d circle)
                throw new COMException("Radius und Durchmesser brauchen einen Kreis oder Bogen.", unchecked((int)0x80070057));
            return circle.Radius / intent.Curve.View.Scale;
        }
    }

    public class DrawingDimensions : ItemCollection<object>
    {
        public DrawingDimensions()
        {
            GeneralDimensions = new GeneralDimensions(this);
        }

        public GeneralDimensions GeneralDimensions { get; }
    }
}
