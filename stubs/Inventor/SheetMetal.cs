// Stand-in for Autodesk Inventor's sheet metal environment (a host program, not rebuilt here): a
// part made from a sheet metal template gets these features; walls are plates of the rule's
// thickness on the record-keeping bodies of Part.cs.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Inventor
{
    public class SheetMetalComponentDefinition : PartComponentDefinition
    {
        /// <summary>Thickness from the sheet metal rule, in cm (2 mm).</summary>
        internal const double Thickness = 0.2;

        internal SheetMetalComponentDefinition(PartDocument document) : base(document, true)
        {
        }

        public bool HasFlatPattern { get; private set; }

        /// <summary>
        /// Builds no flat pattern geometry. After FirstBody it only sets HasFlatPattern, whereas
        /// Inventor's Unfold creates the part's flat pattern.
        /// </summary>
        public void Unfold()
        {
            FirstBody();
            HasFlatPattern = true;
        }
    }

    public class SheetMetalFeatures : PartFeatures
    {
        internal SheetMetalFeatures(PartComponentDefinition def) : base(def)
        {
            FaceFeatures = new FaceFeatures(def);
            FlangeFeatures = new FlangeFeatures(def);
            CornerFeatures = new CornerFeatures(def);
        }

        public FaceFeatures FaceFeatures { get; }
        public FlangeFeatures FlangeFeatures { get; }
        public CornerFeatures CornerFeatures { get; }
    }

    public class FaceFeatureDefinition
    {
        internal Profile Profile;
    }

    public class FaceFeatures
    {
        private readonly PartComponentDefinition _def;

        internal FaceFeatures(PartComponentDefinition def)
        {
            _def = def;
        }

        public FaceFeatureDefinition CreateFaceFeatureDefinition(Profile Profile) => new FaceFeatureDefinition { Profile = Profile };

        public PartFeature Add(FaceFeatureDefinition Definition)
        {
            var sketch = Definition.Profile.Sketch;
            return _def.AddFeature("Face", ObjectTypeEnum.kFaceFeatureObject, sketch, true, () => _def.Combine(
                Geometry.Prism(sketch.Axis, Definition.Profile.Loops, sketch.Offset, sketch.Offset + SheetMetalComponentDefinition.Thickness),
                _def.SurfaceBodies.Count == 0 ? PartFeatureOperationEnum.kNewBodyOperation : PartFeatureOperationEnum.kJoinOperation));
        }
    }

    public class FlangeDefinition
    {
        internal double[] EdgeLengths;
        internal double Distance;
    }

    public class FlangeFeatures
    {
        private readonly PartComponentDefinition _def;

        internal FlangeFeatures(PartComponentDefinition def)
        {
            _def = def;
        }

        /// <summary>
        /// FlangeAngle is ignored here, while in Inventor it sets the flange's bend angle.
        /// </summary>
        public FlangeDefinition CreateFlangeDefinition(EdgeCollection Edges, object FlangeAngle, object Distance)
            => new FlangeDefinition { EdgeLengths = Edges.Items.Select(e => e.Evaluator.Length).ToArray(), Distance = Convert.ToDouble(Distance) };

        /// <summary>Each edge gets a wall of the flange's height and the rule's thickness.</summary>
        public PartFeature Add(FlangeDefinition Definition) => _def.AddFeature("Flange", ObjectTypeEnum.kFlangeFeatureObject, null, true, () => _def.ModifyFirstBody(body =>
        {
            foreach (var len in Definition.EdgeLengths)
            {
                body.AddFace(SurfaceTypeEnum.kPlaneSurface, len * Definition.Distance);
                body.AddFace(SurfaceTypeEnum.kPlaneSurface, len * Definition.Distance);
                body.AddFace(SurfaceTypeEnum.kPlaneSurface, len * SheetMetalComponentDefinition.Thickness);
                foreach (var edge in new[] { len, len, Definition.Distance, Definition.Distance })
                    body.AddEdge(CurveTypeEnum.kLineSegmentCurve, edge);
                body.Volume += len * Definition.Distance * SheetMetalComponentDefinition.Thickness;
            }
        }));
    }

    public class CornerDefinition
    {
        internal double[] EdgeLengths;
    }

    public class CornerFeatures
    {
        private readonly PartComponentDefinition _def;

        internal CornerFeatures(PartComponentDefinition def)
        {
            _def = def;
        }

        public CornerDefinition CreateCornerDefinition(EdgeCollection Edges, bool Extend = false)
        {
            if (Edges.Count != 2)
                throw new COMException("Eine Ecke braucht genau zwei Kanten.", unchecked((int)0x80070057));
            return new CornerDefinition { EdgeLengths = Edges.Items.Select(e => e.Evaluator.Length).ToArray() };
        }

        /// <summary>The seam closes the gap with a thin face along the shorter edge.</summary>
        public PartFeature Add(CornerDefinition Definition) => _def.AddFeature("Corner", ObjectTypeEnum.kCornerFeatureObject, null, true, () => _def.ModifyFirstBody(body =>
            body.AddFace(SurfaceTypeEnum.kPlaneSurface, Definition.EdgeLengths.Min() * SheetMetalComponentDefinition.Thickness)));
    }
}
