// Stand-in for Autodesk Inventor's interop assembly (a host program, not rebuilt here): the enum
// values the add-in uses. Numbers are plain; only the names matter to the add-in.
namespace Inventor
{
    /// <summary>
    /// Members here count up from zero and name only some values; Inventor's own enums carry fixed,
    /// non-sequential numbers, so casting these to or from int does not match the host.
    /// </summary>
    public enum DocumentTypeEnum
    {
        kUnknownDocumentObject,
        kPartDocumentObject,
        kAssemblyDocumentObject,
        kDrawingDocumentObject,
    }

    public enum PartFeatureOperationEnum
    {
        kJoinOperation,
        kCutOperation,
        kIntersectOperation,
        kNewBodyOperation,
    }

    public enum PartFeatureExtentDirectionEnum
    {
        kPositiveExtentDirection,
        kNegativeExtentDirection,
        kSymmetricExtentDirection,
    }

    public enum ShellDirectionEnum
    {
        kInsideShellDirection,
    }

    public enum SystemOfMeasureEnum
    {
        kDefaultSystemOfMeasure,
    }

    public enum DraftingStandardEnum
    {
        kDefault_DraftingStandard,
    }

    public enum ViewOrientationTypeEnum
    {
        kFrontViewOrientation,
        kTopViewOrientation,
        kRightViewOrientation,
        kLeftViewOrientation,
        kBackViewOrientation,
        kBottomViewOrientation,
        kIsoTopRightViewOrientation,
        kIsoTopLeftViewOrientation,
        kIsoBottomLeftViewOrientation,
        kIsoBottomRightViewOrientation,
    }

    public enum DrawingViewStyleEnum
    {
        kHiddenLineDrawingViewStyle,
        kFromBaseDrawingViewStyle,
    }

    public enum PointIntentEnum
    {
        kStartPointIntent,
        kEndPointIntent,
        kMidPointIntent,
        kCenterPointIntent,
    }

    public enum CurveTypeEnum
    {
        kLineSegmentCurve,
        kCircleCurve,
        kCircularArcCurve,
    }

    public enum SurfaceTypeEnum
    {
        kPlaneSurface,
        kCylinderSurface,
    }

    public enum DimensionTypeEnum
    {
        kAlignedDimensionType,
    }

    public enum HealthStatusEnum
    {
        kUpToDateHealth,
        kSuppressedHealth,
        kInErrorHealth,
    }

    public enum ObjectTypeEnum
    {
        kExtrudeFeatureObject,
        kRevolveFeatureObject,
        kHoleFeatureObject,
        kFilletFeatureObject,
        kChamferFeatureObject,
        kShellFeatureObject,
        kRectangularPatternFeatureObject,
        kCircularPatternFeatureObject,
        kMirrorFeatureObject,
        kFaceFeatureObject,
        kFlangeFeatureObject,
        kCornerFeatureObject,
    }
}
