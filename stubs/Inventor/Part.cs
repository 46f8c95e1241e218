// Stand-in for Autodesk Inventor's part modelling (a host program, not rebuilt here). There is no
// geometry kernel: a body is a box-shaped record of faces, edges and volume that follows from the
// sketch loops and extents, and the part is rebuilt from its feature list after every change, so a
// deleted or suppressed feature drops out of the next read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Inventor
{
    /// <summary>A closed sketch loop: a rectangle (U1..U2 x V1..V2) or a circle (Cu, Cv, R).</summary>
    internal class Loop
    {
        public bool IsCircle;
        public double U1, V1, U2, V2, Cu, Cv, R;
        public double Area => IsCircle ? Math.PI * R * R : Math.Abs(U2 - U1) * Math.Abs(V2 - V1);
    }

    internal static class Geometry
    {
        /// <summary>The two in-plane axes of a plane whose normal is axis n (0 = X, 1 = Y, 2 = Z).</summary>
        public static (int a, int b) InPlane(int n) => n == 0 ? (1, 2) : n == 1 ? (0, 2) : (0, 1);

        public static (double lo, double hi) Extent(double offset, double distance, PartFeatureExtentDirectionEnum direction) => direction switch
        {
            PartFeatureExtentDirectionEnum.kNegativeExtentDirection => (offset - distance, offset),
            PartFeatureExtentDirectionEnum.kSymmetricExtentDirection => (offset - distance / 2, offset + distance / 2),
            _ => (offset, offset + distance),
        };

        /// <summary>
        /// A prism from the loops between lo and hi along axis n: the largest loop is the solid, the
        /// others are holes through it.
        /// </summary>
        public static SurfaceBody Prism(int n, IList<Loop> loops, double lo, double hi)
        {
            var (a, b) = InPlane(n);
            double h = hi - lo;
            var outer = loops.OrderByDescending(l => l.Area).First();
            var body = new SurfaceBody();
            body.Min[n] = lo;
            body.Max[n] = hi;
            body.Min[a] = outer.IsCircle ? outer.Cu - outer.R : Math.Min(outer.U1, outer.U2);
            body.Max[a] = outer.IsCircle ? outer.Cu + outer.R : Math.Max(outer.U1, outer.U2);
            body.Min[b] = outer.IsCircle ? outer.Cv - outer.R : Math.Min(outer.V1, outer.V2);
            body.Max[b] = outer.IsCircle ? outer.Cv + outer.R : Math.Max(outer.V1, outer.V2);
            double cap = outer.Area - loops.Where(l => l != outer).Sum(l => l.Area);
            body.AddFace(SurfaceTypeEnum.kPlaneSurface, cap, 0, n, lo);
            body.AddFace(SurfaceTypeEnum.kPlaneSurface, cap, 0, n, hi);
            foreach (var loop in loops)
            {
                body.Volume += (loop == outer ? 1 : -1) * loop.Area * h;
                if (loop.IsCircle)
                {
                    body.AddFace(SurfaceTypeEnum.kCylinderSurface, 2 * Math.PI * loop.R * h, loop.R);
                    body.AddEdge(CurveTypeEnum.kCircleCurve, 2 * Math.PI * loop.R);
                    body.AddEdge(CurveTypeEnum.kCircleCurve, 2 * Math.PI * loop.R);
                    body.AddCircle(n, loop.Cu, loop.Cv, (lo + hi) / 2, loop.R);
                    continue;
                }
                double w = Math.Abs(loop.U2 - loop.U1), d = Math.Abs(loop.V2 - loop.V1);
                body.AddFace(SurfaceTypeEnum.kPlaneSurface, d * h, 0, a, Math.Min(loop.U1, loop.U2));
                body.AddFace(SurfaceTypeEnum.kPlaneSurface, d * h, 0, a, Math.Max(loop.U1, loop.U2));
                body.AddFace(SurfaceTypeEnum.kPlaneSurface, w * h, 0, b, Math.Min(loop.V1, loop.V2));
                body.AddFace(SurfaceTypeEnum.kPlaneSurface, w * h, 0, b, Math.Max(loop.V1, loop.V2));
                foreach (var length in new[] { w, d, w, d, w, d, w, d, h, h, h, h })
                    body.AddEdge(CurveTypeEnum.kLineSegmentCurve, length);
            }
            return body;
        }
    }

    public class Cylinder
    {
        public double Radius { get; internal set; }
    }

    public class SurfaceEvaluator
    {
        public double Area { get; internal set; }
    }

    public class CurveEvaluator
    {
        internal double Length;

        public void GetParamExtents(out double MinParam, out double MaxParam)
        {
            MinParam = 0;
            MaxParam = Length;
        }

        /// <summary>
        /// This stub treats the curve parameter as distance along the curve, so the length is just
        /// ToParam minus FromParam. Inventor measures the real length along the curve between the
        /// two parameters.
        /// </summary>
        public void GetLengthAtParam(double FromParam, double ToParam, out double Length) => Length = ToParam - FromParam;
    }

    public class Face
    {
        public SurfaceTypeEnum SurfaceType { get; internal set; }
        /// <summary>
        /// Only cylinder faces get a geometry object here. A planar face gives null, whereas
        /// Inventor returns a Plane for it.
        /// </summary>
        public object Geometry { get; internal set; }
        public SurfaceEvaluator Evaluator { get; internal set; }
        /// <summary>Normal axis and position of a planar face, so a sketch can be placed on it.</summary>
        internal int Axis = -1;
        internal double Offset;
    }

    public class Edge
    {
        public CurveTypeEnum CurveType { get; internal set; }
        public CurveTypeEnum GeometryType => CurveType;
        public CurveEvaluator Evaluator { get; internal set; }
    }

    public class Faces : ItemCollection<Face>
    {
    }

    public class Edges : ItemCollection<Edge>
    {
    }

    public class SurfaceBody
    {
        internal readonly double[] Min = new double[3];
        internal readonly double[] Max = new double[3];
        internal double Volume;
        /// <summary>Round edges as (axis, centre, radius), for the circles a drawing view shows.</summary>
        internal readonly List<(int axis, double[] center, double radius)> Circles = new List<(int, double[], double)>();

        public Faces Faces { get; } = new Faces();
        public Edges Edges { get; } = new Edges();

        internal double Area => Faces.Items.Sum(f => f.Evaluator.Area);

        internal void AddFace(SurfaceTypeEnum type, double area, double radius = 0, int axis = -1, double offset = 0)
        {
            Faces.Items.Add(new Face
            {
                SurfaceType = type,
                Geometry = type == SurfaceTypeEnum.kCylinderSurface ? new Cylinder { Radius = radius } : null,
                Evaluator = new SurfaceEvaluator { Area = area },
                Axis = axis,
                Offset = offset,
            });
        }

        internal void AddEdge(CurveTypeEnum type, double length)
        {
            Edges.Items.Add(new Edge { CurveType = type, Evaluator = new CurveEvaluator { Length = length } });
        }

        internal void AddCircle(int axis, double u, double v, double w, double radius)
        {
            var (a, b) = Geometry.InPlane(axis);
            var center = new double[3];
            center[a] = u;
            center[b] = v;
            center[axis] = w;
            Circles.Add((axis, center, radius));
        }

        /// <summary>Joins (sign 1) or cuts (sign -1) another body into this one.</summary>
        internal void Merge(SurfaceBody other, int sign)
        {
            Faces.Items.AddRange(other.Faces.Items);
            Edges.Items.AddRange(other.Edges.Items);
            Circles.AddRange(other.Circles);
            Volume = Math.Max(0, Volume + sign * other.Volume);
            if (sign < 0) return;
            for (int i = 0; i < 3; i++)
            {
                Min[i] = Math.Min(Min[i], other.Min[i]);
                Max[i] = Math.Max(Max[i], other.Max[i]);
            }
        }
    }

    public class SurfaceBodies : ItemCollection<SurfaceBody>
    {
    }

    public class WorkPlane
    {
        /// <summary>Settable as in Inventor, where a user may rename a plane (or a localized install names it).</summary>
        public string Name { get; set; }
        internal int Axis;
    }

    public class WorkPlanes : ItemCollection<WorkPlane>
    {
        /// <summary>Inventor's order of the origin planes: 1 = YZ, 2 = XZ, 3 = XY.</summary>
        internal WorkPlanes()
        {
            Items.Add(new WorkPlane { Name = "YZ Plane", Axis = 0 });
            Items.Add(new WorkPlane { Name = "XZ Plane", Axis = 1 });
            Items.Add(new WorkPlane { Name = "XY Plane", Axis = 2 });
        }

        public WorkPlane this[string name] => Find(p => p.Name == name, $"Arbeitsebene '{name}'");
    }

    public class SketchLine
    {
        internal Point2d Start, End;

        public bool Construction { get; set; }
    }

    public class SketchEntitiesEnumerator : ItemCollection<object>
    {
    }

    public class SketchLines : ItemCollection<SketchLine>
    {
        internal readonly List<Loop> Rectangles = new List<Loop>();

        public SketchLine AddByTwoPoints(object StartPoint, object EndPoint)
        {
            var line = new SketchLine { Start = (Point2d)StartPoint, End = (Point2d)EndPoint };
            Items.Add(line);
            return line;
        }

        public SketchEntitiesEnumerator AddAsTwoPointRectangle(object PointOne, object PointTwo)
        {
            var p1 = (Point2d)PointOne;
            var p2 = (Point2d)PointTwo;
            var corners = new[] { p1, new Point2d { X = p2.X, Y = p1.Y }, p2, new Point2d { X = p1.X, Y = p2.Y } };
            var added = new SketchEntitiesEnumerator();
            for (int i = 0; i < 4; i++)
                added.Items.Add(AddByTwoPoints(corners[i], corners[(i + 1) % 4]));
            Rectangles.Add(new Loop { U1 = p1.X, V1 = p1.Y, U2 = p2.X, V2 = p2.Y });
            return added;
        }
    }

    public class SketchCircle
    {
        internal Loop Loop;
    }

    public class SketchCircles : ItemCollection<SketchCircle>
    {
        public SketchCircle AddByCenterRadius(object CenterPoint, double Radius)
        {
            var c = (Point2d)CenterPoint;
            var circle = new SketchCircle { Loop = new Loop { IsCircle = true, Cu = c.X, Cv = c.Y, R = Radius } };
            Items.Add(circle);
            return circle;
        }
    }

    public class SketchPoint
    {
        internal PlanarSketch Sketch;
        internal Point2d Geometry;
    }

    public class SketchPoints : ItemCollection<SketchPoint>
    {
        private readonly PlanarSketch _sketch;

        internal SketchPoints(PlanarSketch sketch)
        {
            _sketch = sketch;
        }

        /// <summary>
        /// HoleCenter is ignored in this stub. In Inventor, true marks the point as a hole centre.
        /// </summary>
        public SketchPoint Add(Point2d Point, bool HoleCenter = false)
        {
            var p = new SketchPoint { Sketch = _sketch, Geometry = Point };
            Items.Add(p);
            return p;
        }
    }

    public class Profile
    {
        internal PlanarSketch Sketch;
        internal List<Loop> Loops;
    }

    public class Profiles
    {
        private readonly PlanarSketch _sketch;

        internal Profiles(PlanarSketch sketch)
        {
            _sketch = sketch;
        }

        /// <summary>
        /// Combine and Curves are ignored. Only loops from AddAsTwoPointRectangle and circles
        /// count, so lines added one by one with AddByTwoPoints never close a profile here.
        /// Inventor finds closed loops from any connected sketch curves, or from the given Curves.
        /// </summary>
        public Profile AddForSolid(bool Combine = true, object Curves = null, object Reserved = null)
        {
            var loops = _sketch.SketchLines.Rectangles.Concat(_sketch.SketchCircles.Items.Select(c => c.Loop)).ToList();
            if (loops.Count == 0)
                throw new COMException($"Skizze '{_sketch.Name}' enthaelt kein geschlossenes Profil.", unchecked((int)0x80004005));
            return new Profile { Sketch = _sketch, Loops = loops };
        }
    }

    public class PlanarSketch
    {
        internal PartComponentDefinition Owner;
        internal int Axis;
        internal double Offset;

        internal PlanarSketch()
        {
            SketchPoints = new SketchPoints(this);
            Profiles = new Profiles(this);
        }

        public string Name { get; internal set; }
        public SketchLines SketchLines { get; } = new SketchLines();
        public SketchCircles SketchCircles { get; } = new SketchCircles();
        public SketchPoints SketchPoints { get; }
        public Profiles Profiles { get; }

        /// <summary>Refused while a feature, even a suppressed one, still uses the sketch.</summary>
        public void Delete()
        {
            if (Owner.Features.Items.Any(f => f.Sketch == this))
                throw new COMException($"Skizze '{Name}' wird von einem Feature verwendet.", unchecked((int)0x80004005));
            Owner.Sketches.Items.Remove(this);
        }
    }

    public class PlanarSketches : ItemCollection<PlanarSketch>
    {
        private readonly PartComponentDefinition _def;

        internal PlanarSketches(PartComponentDefinition def)
        {
            _def = def;
        }

        public PlanarSketch this[string name] => Find(s => s.Name == name, $"Skizze '{name}'");

        /// <summary>Places a sketch on a work plane or on a planar face of the part.</summary>
        public PlanarSketch Add(object PlanarEntity, bool UseFaceEdges = false)
        {
            // UseFaceEdges is ignored. In Inventor, true projects the face's edges into the new
            // sketch.
            var sketch = new PlanarSketch { Owner = _def, Name = _def.NextName("Sketch") };
            switch (PlanarEntity)
            {
                case WorkPlane plane:
                    sketch.Axis = plane.Axis;
                    break;
                case Face face when face.Axis >= 0:
                    sketch.Axis = face.Axis;
                    sketch.Offset = face.Offset;
                    break;
                default:
                    throw new COMException("Skizzen lassen sich nur auf Ebenen oder ebenen Flaechen anlegen.", unchecked((int)0x80070057));
            }
            Items.Add(sketch);
            return sketch;
        }
    }

    public class PartFeature
    {
        private bool _suppressed;
        internal PartComponentDefinition Owner;
        internal PlanarSketch Sketch;
        /// <summary>Applies the feature to the part's bodies and returns its health.</summary>
        internal Func<HealthStatusEnum> Apply;

        public string Name { get; internal set; }
        public ObjectTypeEnum Type { get; internal set; }
        public HealthStatusEnum HealthStatus { get; internal set; }

        public bool Suppressed
        {
            get => _suppressed;
            set
            {
                _suppressed = value;
                Owner.Rebuild();
            }
        }

        public void Delete()
        {
            Owner.Features.Items.Remove(this);
            Owner.Rebuild();
        }
    }

    public class ExtrudeFeatures
    {
        private readonly PartComponentDefinition _def;

        internal ExtrudeFeatures(PartComponentDefinition def)
        {
            _def = def;
        }

        public PartFeature AddByDistanceExtent(Profile Profile, object Distance, PartFeatureExtentDirectionEnum ExtentDirection, PartFeatureOperationEnum Operation)
        {
            var (lo, hi) = Geometry.Extent(Profile.Sketch.Offset, Convert.ToDouble(Distance), ExtentDirection);
            return _def.AddFeature("Extrusion", ObjectTypeEnum.kExtrudeFeatureObject, Profile.Sketch, true,
                () => _def.Combine(Geometry.Prism(Profile.Sketch.Axis, Profile.Loops, lo, hi), Operation));
        }
    }

    public class RevolveFeatures
    {
        private readonly PartComponentDefinition _def;

        internal RevolveFeatures(PartComponentDefinition def)
        {
            _def = def;
        }

        public PartFeature AddFull(Profile Profile, object AxisEntity, PartFeatureOperationEnum Operation) => Revolve(Profile, (SketchLine)AxisEntity, 2 * Math.PI, Operation);

        /// <summary>
        /// ExtentDirection is ignored here, so the angle is always swept the same way. Inventor
        /// sweeps positive, negative or symmetric from the profile.
        /// </summary>
        public PartFeature AddByAngle(Profile Profile, object AxisEntity, object Angle, PartFeatureExtentDirectionEnum ExtentDirection, PartFeatureOperationEnum Operation)
            => Revolve(Profile, (SketchLine)AxisEntity, Convert.ToDouble(Angle), Operation);

        /// <summary>
        /// Revolves the bounding rectangle of the largest loop about a sketch line parallel to a
        /// sketch axis, giving a cylinder or tube (a sector of one below a full turn).
        /// </summary>
        private PartFeature Revolve(Profile profile, SketchLine axis, double angle, PartFeatureOperationEnum operation)
        {
            var sketch = profile.Sketch;
            var outer = profile.Loops.OrderByDescending(l => l.Area).First();
            double u1 = outer.IsCircle ? outer.Cu - outer.R : Math.Min(outer.U1, outer.U2), u2 = outer.IsCircle ? outer.Cu + outer.R : Math.Max(outer.U1, outer.U2);
            double v1 = outer.IsCircle ? outer.Cv - outer.R : Math.Min(outer.V1, outer.V2), v2 = outer.IsCircle ? outer.Cv + outer.R : Math.Max(outer.V1, outer.V2);
            bool vertical = Math.Abs(axis.Start.X - axis.End.X) < 1e-9;
            double c = vertical ? axis.Start.X : axis.Start.Y;
            double lo = vertical ? u1 : v1, hi = vertical ? u2 : v2;
            double outerR = Math.Max(Math.Abs(lo - c), Math.Abs(hi - c));
            double innerR = c > lo && c < hi ? 0 : Math.Min(Math.Abs(lo - c), Math.Abs(hi - c));
            double length = vertical ? v2 - v1 : u2 - u1, share = Math.Min(angle, 2 * Math.PI) / (2 * Math.PI);
            return _def.AddFeature("Revolution", ObjectTypeEnum.kRevolveFeatureObject, sketch, true, () =>
            {
                var (a, b) = Geometry.InPlane(sketch.Axis);
                int along = vertical ? b : a, across = vertical ? a : b;
                var body = new SurfaceBody();
                body.Min[along] = vertical ? v1 : u1;
                body.Max[along] = vertical ? v2 : u2;
                body.Min[across] = c - outerR;
                body.Max[across] = c + outerR;
                body.Min[sketch.Axis] = sketch.Offset - outerR;
                body.Max[sketch.Axis] = sketch.Offset + outerR;
                body.Volume = Math.PI * (outerR * outerR - innerR * innerR) * length * share;
                foreach (var r in innerR > 0 ? new[] { outerR, innerR } : new[] { outerR })
                {
                    body.AddFace(SurfaceTypeEnum.kCylinderSurface, 2 * Math.PI * r * length * share, r);
                    body.AddEdge(CurveTypeEnum.kCircleCurve, 2 * Math.PI * r * share);
                    body.AddEdge(CurveTypeEnum.kCircleCurve, 2 * Math.PI * r * share);
                }
                double ring = Math.PI * (outerR * outerR - innerR * innerR) * share;
                body.AddFace(SurfaceTypeEnum.kPlaneSurface, ring, 0, along, body.Min[along]);
                body.AddFace(SurfaceTypeEnum.kPlaneSurface, ring, 0, along, body.Max[along]);
                return _def.Combine(body, operation);
            });
        }
    }

    public class ShellDefinition
    {
        internal List<int> FaceIndices;
        internal double Thickness;
    }

    public class ShellFeatures
    {
        private readonly PartComponentDefinition _def;

        internal ShellFeatures(PartComponentDefinition def)
        {
            _def = def;
        }

        /// <summary>
        /// Direction is ignored, and the faces are kept only as indices into the first body's face
        /// list. Inventor shells inside, outside or both ways as asked.
        /// </summary>
        public ShellDefinition CreateShellDefinition(FaceCollection InputFaces, object Thickness, ShellDirectionEnum Direction)
        {
            var faces = _def.FirstBody().Faces.Items;
            return new ShellDefinition { FaceIndices = InputFaces.Items.Select(f => faces.IndexOf(f)).ToList(), Thickness = Convert.ToDouble(Thickness) };
        }

        /// <summary>The listed faces become openings; the rest keep a wall of the given thickness.</summary>
        public PartFeature Add(ShellDefinition Definition) => _def.AddFeature("Shell", ObjectTypeEnum.kShellFeatureObject, null, true, () =>
        {
            var body = _def.FirstBody(false);
            if (body == null) return HealthStatusEnum.kInErrorHealth;
            foreach (var index in Definition.FaceIndices.Where(i => i >= 0 && i < body.Faces.Items.Count).OrderByDescending(i => i))
                body.Faces.Items.RemoveAt(index);
            body.Volume = Math.Min(body.Volume, body.Area * Definition.Thickness);
            return HealthStatusEnum.kUpToDateHealth;
        });
    }

    public class FilletFeatures
    {
        private readonly PartComponentDefinition _def;

        internal FilletFeatures(PartComponentDefinition def)
        {
            _def = def;
        }

        /// <summary>
        /// AllFillets and AllRounds are ignored. The picked edges also stay in the body's edge list
        /// and only a rounded face is added, while Inventor replaces each edge with the fillet
        /// surface.
        /// </summary>
        public PartFeature AddSimple(EdgeCollection Edges, object Radius, bool AllFillets = false, bool AllRounds = false)
        {
            double r = Convert.ToDouble(Radius);
            var lengths = Edges.Items.Select(e => e.Evaluator.Length).ToList();
            return _def.AddFeature("Fillet", ObjectTypeEnum.kFilletFeatureObject, null, true, () => _def.ModifyFirstBody(body =>
            {
                foreach (var len in lengths)
                {
                    body.AddFace(SurfaceTypeEnum.kCylinderSurface, len * Math.PI * r / 2, r);
                    body.Volume -= (1 - Math.PI / 4) * r * r * len;
                }
            }));
        }
    }

    public class ChamferFeatures
    {
        private readonly PartComponentDefinition _def;

        internal ChamferFeatures(PartComponentDefinition def)
        {
            _def = def;
        }

        /// <summary>
        /// EdgeChain and Preserve are ignored. Only the listed edges get a chamfer face, with no
        /// tangent chain followed as Inventor does.
        /// </summary>
        public PartFeature AddUsingDistance(EdgeCollection Edges, object Distance, bool EdgeChain = true, bool Preserve = false)
        {
            double d = Convert.ToDouble(Distance);
            var lengths = Edges.Items.Select(e => e.Evaluator.Length).ToList();
            return _def.AddFeature("Chamfer", ObjectTypeEnum.kChamferFeatureObject, null, true, () => _def.ModifyFirstBody(body =>
            {
                foreach (var len in lengths)
                {
                    body.AddFace(SurfaceTypeEnum.kPlaneSurface, len * d * Math.Sqrt(2));
                    body.Volume -= d * d / 2 * len;
                }
            }));
        }
    }

    public class HolePlacementDefinition
    {
        internal List<SketchPoint> Points;
    }

    public class HoleFeatures
    {
        private readonly PartComponentDefinition _def;

        internal HoleFeatures(PartComponentDefinition def)
        {
            _def = def;
        }

        public HolePlacementDefinition CreateSketchPlacementDefinition(ObjectCollection HoleCenterPoints)
            => new HolePlacementDefinition { Points = ((ObjectCollectionObject)HoleCenterPoints).Items.Cast<SketchPoint>().ToList() };

        /// <summary>
        /// ExtentDirection is ignored for through-all holes. The hole always spans the first body's
        /// full range along the sketch normal.
        /// </summary>
        public PartFeature AddDrilledByThroughAllExtent(HolePlacementDefinition PlacementDefinition, object HoleDiameter, PartFeatureExtentDirectionEnum ExtentDirection)
            => Drill(PlacementDefinition, Convert.ToDouble(HoleDiameter), null, ExtentDirection);

        public PartFeature AddDrilledByDistanceExtent(HolePlacementDefinition PlacementDefinition, object HoleDiameter, object Depth, PartFeatureExtentDirectionEnum ExtentDirection)
            => Drill(PlacementDefinition, Convert.ToDouble(HoleDiameter), Convert.ToDouble(Depth), ExtentDirection);

        /// <summary>
        /// A hole that meets no material is still created, with an error health, as the host does.
        /// </summary>
        private PartFeature Drill(HolePlacementDefinition placement, double diameter, double? depth, PartFeatureExtentDirectionEnum direction)
        {
            var sketch = placement.Points.First().Sketch;
            double r = diameter / 2;
            return _def.AddFeature("Hole", ObjectTypeEnum.kHoleFeatureObject, sketch, false, () =>
            {
                var body = _def.FirstBody(false);
                if (body == null) return HealthStatusEnum.kInErrorHealth;
                int n = sketch.Axis;
                var (from, to) = depth.HasValue ? Geometry.Extent(sketch.Offset, depth.Value, direction) : (body.Min[n], body.Max[n]);
                double lo = Math.Max(from, body.Min[n]), hi = Math.Min(to, body.Max[n]);
                if (hi - lo <= 1e-9) return HealthStatusEnum.kInErrorHealth;
                foreach (var point in placement.Points)
                {
                    body.AddFace(SurfaceTypeEnum.kCylinderSurface, 2 * Math.PI * r * (hi - lo), r);
                    body.AddEdge(CurveTypeEnum.kCircleCurve, 2 * Math.PI * r);
                    body.AddEdge(CurveTypeEnum.kCircleCurve, 2 * Math.PI * r);
                    body.AddCircle(n, point.Geometry.X, point.Geometry.Y, (lo + hi) / 2, r);
                    body.Volume = Math.Max(0, body.Volume - Math.PI * r * r * (hi - lo));
                }
                return HealthStatusEnum.kUpToDateHealth;
            });
        }
    }

    /// <summary>Definition of a rectangular pattern; the Y direction is set after creation.</summary>
    public class RectangularPatternFeatureDefinition
    {
        internal ObjectCollection Features;
        internal int XCount;

        public object YDirectionEntity { get; set; }
        public object YCount { get; set; } = 1;
        public object YSpacing { get; set; } = 0.0;
        public bool NaturalYDirection { get; set; } = true;
    }

    public class CircularPatternFeatureDefinition
    {
        internal ObjectCollection Features;
        internal int Count;
    }

    public class RectangularPatternFeatures
    {
        private readonly PartComponentDefinition _def;

        internal RectangularPatternFeatures(PartComponentDefinition def)
        {
            _def = def;
        }

        /// <summary>
        /// XDirectionEntity, NaturalXDirection and XSpacing are ignored, and only the count is
        /// kept. Inventor uses the direction and spacing to place each occurrence.
        /// </summary>
        public RectangularPatternFeatureDefinition CreateDefinition(ObjectCollection ParentFeatures, object XDirectionEntity, bool NaturalXDirection, object XCount, object XSpacing)
            => new RectangularPatternFeatureDefinition { Features = ParentFeatures, XCount = Convert.ToInt32(XCount) };

        public PartFeature AddByDefinition(RectangularPatternFeatureDefinition Definition)
        {
            int copies = Definition.XCount * (Definition.YDirectionEntity == null ? 1 : Math.Max(1, Convert.ToInt32(Definition.YCount))) - 1;
            return _def.AddPattern("Rectangular Pattern", ObjectTypeEnum.kRectangularPatternFeatureObject, Definition.Features, copies);
        }
    }

    public class CircularPatternFeatures
    {
        private readonly PartComponentDefinition _def;

        internal CircularPatternFeatures(PartComponentDefinition def)
        {
            _def = def;
        }

        /// <summary>
        /// AxisEntity, NaturalAxisDirection and Angle are ignored, and only the count is kept.
        /// Inventor spaces the occurrences around the axis over the given angle.
        /// </summary>
        public CircularPatternFeatureDefinition CreateDefinition(ObjectCollection ParentFeatures, object AxisEntity, bool NaturalAxisDirection, object Count, object Angle)
            => new CircularPatternFeatureDefinition { Features = ParentFeatures, Count = Convert.ToInt32(Count) };

        public PartFeature AddByDefinition(CircularPatternFeatureDefinition Definition)
            => _def.AddPattern("Circular Pattern", ObjectTypeEnum.kCircularPatternFeatureObject, Definition.Features, Definition.Count - 1);
    }

    public class MirrorFeatures
    {
        private readonly PartComponentDefinition _def;

        internal MirrorFeatures(PartComponentDefinition def)
        {
            _def = def;
        }

        /// <summary>
        /// MirrorPlane is ignored, so the mirror is just one more application of the parent
        /// features. In Inventor the copy is reflected across the plane.
        /// </summary>
        public PartFeature Add(ObjectCollection ParentFeatures, object MirrorPlane)
            => _def.AddPattern("Mirror", ObjectTypeEnum.kMirrorFeatureObject, ParentFeatures, 1);
    }

    public class PartFeatures : ItemCollection<PartFeature>
    {
        internal PartFeatures(PartComponentDefinition def)
        {
            ExtrudeFeatures = new ExtrudeFeatures(def);
            RevolveFeatures = new RevolveFeatures(def);
            ShellFeatures = new ShellFeatures(def);
            FilletFeatures = new FilletFeatures(def);
            ChamferFeatures = new ChamferFeatures(def);
            HoleFeatures = new HoleFeatures(def);
            RectangularPatternFeatures = new RectangularPatternFeatures(def);
            CircularPatternFeatures = new CircularPatternFeatures(def);
            MirrorFeatures = new MirrorFeatures(def);
        }

        public ExtrudeFeatures ExtrudeFeatures { get; }
        public RevolveFeatures RevolveFeatures { get; }
        public ShellFeatures ShellFeatures { get; }
        public FilletFeatures FilletFeatures { get; }
        public ChamferFeatures ChamferFeatures { get; }
        public HoleFeatures HoleFeatures { get; }
        public RectangularPatternFeatures RectangularPatternFeatures { get; }
        public CircularPatternFeatures CircularPatternFeatures { get; }
        public MirrorFeatures MirrorFeatures { get; }
    }

    public class MassPropertiesObject : MassProperties
    {
        public double Volume { get; set; }
        public double Area { get; internal set; }
        public double Mass { get; set; }
    }

    public class PartComponentDefinition
    {
        private readonly Dictionary<string, int> _nameCounts = new Dictionary<string, int>();
        internal readonly PartDocument Document;

        internal PartComponentDefinition(PartDocument document, bool sheetMetal)
        {
            Document = document;
            Sketches = new PlanarSketches(this);
            Features = sheetMetal ? new SheetMetalFeatures(this) : new PartFeatures(this);
        }

        public SurfaceBodies SurfaceBodies { get; } = new SurfaceBodies();
        public WorkPlanes WorkPlanes { get; } = new WorkPlanes();
        public PlanarSketches Sketches { get; }
        public PartFeatures Features { get; }
        public Parameters Parameters { get; } = new Parameters();

        /// <summary>Volume in cm^3, area in cm^2 and mass in kg from the active material's density.</summary>
        public MassProperties MassProperties
        {
            get
            {
                double volume = SurfaceBodies.Items.Sum(b => b.Volume);
                return new MassPropertiesObject
                {
                    Volume = volume,
                    Area = SurfaceBodies.Items.Sum(b => b.Area),
                    Mass = volume * Document.ActiveMaterial.Density / 1000.0,
                };
            }
        }

        public Box RangeBox => RangeOf(SurfaceBodies.Items);

        internal static Box RangeOf(IEnumerable<SurfaceBody> bodies)
        {
            double[] min = null, max = null;
            foreach (var b in bodies)
            {
                min = min == null ? (double[])b.Min.Clone() : min.Zip(b.Min, Math.Min).ToArray();
                max = max == null ? (double[])b.Max.Clone() : max.Zip(b.Max, Math.Max).ToArray();
            }
            return Box.Of(min ?? new double[3], max ?? new double[3]);
        }

        internal string NextName(string prefix)
        {
            _nameCounts.TryGetValue(prefix, out var n);
            _nameCounts[prefix] = ++n;
            return prefix + n;
        }

        internal SurfaceBody FirstBody(bool required = true)
        {
            if (SurfaceBodies.Items.Count > 0) return SurfaceBodies.Items[0];
            if (required) throw new COMException("Das Bauteil hat noch keinen Koerper.", unchecked((int)0x80004005));
            return null;
        }

        /// <summary>
        /// Adds a feature and rebuilds. With failOnError a failing feature is taken back and
        /// reported as the host does; holes keep their error health instead.
        /// </summary>
        internal PartFeature AddFeature(string prefix, ObjectTypeEnum type, PlanarSketch sketch, bool failOnError, Func<HealthStatusEnum> apply)
        {
            var feature = new PartFeature { Owner = this, Name = prefix, Type = type, Sketch = sketch, Apply = apply };
            Features.Items.Add(feature);
            Rebuild();
            if (failOnError && feature.HealthStatus != HealthStatusEnum.kUpToDateHealth)
            {
                Features.Items.Remove(feature);
                Rebuild();
                throw new COMException($"{prefix} konnte nicht erstellt werden (kein passender Koerper).", unchecked((int)0x80004005));
            }
            feature.Name = NextName(prefix);
            return feature;
        }

        internal PartFeature AddPattern(string prefix, ObjectTypeEnum type, ObjectCollection parents, int copies)
        {
            var sources = ((ObjectCollectionObject)parents).Items.Cast<PartFeature>().ToList();
            return AddFeature(prefix, type, null, true, () =>
            {
                var health = HealthStatusEnum.kUpToDateHealth;
                // Each copy re-runs the parent feature's Apply unchanged, so its volume and faces
                // are added or removed again at the same place. For example, a 3-count pattern of
                // a cut removes its volume twice more. Inventor moves each occurrence to its own
                // position instead.
                for (int i = 0; i < copies; i++)
                    foreach (var source in sources.Where(s => !s.Suppressed))
                        if (source.Apply() != HealthStatusEnum.kUpToDateHealth) health = HealthStatusEnum.kInErrorHealth;
                return health;
            });
        }

        internal HealthStatusEnum Combine(SurfaceBody body, PartFeatureOperationEnum operation)
        {
            if (operation == PartFeatureOperationEnum.kNewBodyOperation)
            {
                SurfaceBodies.Items.Add(body);
                return HealthStatusEnum.kUpToDateHealth;
            }
            var first = FirstBody(false);
            if (first == null) return HealthStatusEnum.kInErrorHealth;
            if (operation == PartFeatureOperationEnum.kIntersectOperation)
            {
                for (int i = 0; i < 3; i++)
                {
                    first.Min[i] = Math.Max(first.Min[i], body.Min[i]);
                    first.Max[i] = Math.Min(first.Max[i], body.Max[i]);
                }
                first.Volume = Math.Min(first.Volume, body.Volume);
                return HealthStatusEnum.kUpToDateHealth;
            }
            first.Merge(body, operation == PartFeatureOperationEnum.kCutOperation ? -1 : 1);
            return HealthStatusEnum.kUpToDateHealth;
        }

        internal HealthStatusEnum ModifyFirstBody(Action<SurfaceBody> change)
        {
            var body = FirstBody(false);
            if (body == null) return HealthStatusEnum.kInErrorHealth;
            change(body);
            body.Volume = Math.Max(0, body.Volume);
            return HealthStatusEnum.kUpToDateHealth;
        }

        /// <summary>Recomputes all bodies from the features that are not suppressed, in order.</summary>
        internal void Rebuild()
        {
            SurfaceBodies.Items.Clear();
            foreach (var feature in Features.Items)
                feature.HealthStatus = feature.Suppressed ? HealthStatusEnum.kSuppressedHealth : feature.Apply();
        }
    }
}
