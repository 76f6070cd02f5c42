/*
 * Supplies the data types for placing bent corner pieces on a workpiece and for laying out drawing
 * views, plus a helper that snaps a placed corner onto a fold face by translation. A placement
 * starts as a transform of a CornerTemplate, which may carry a face-and-edge constraint reference.
 * TryTranslationSampleSnap can correct that transform by the largest gap between sampled
 * inner-face points and the target face. Deferred candidates are later committed through
 * CornerEmitContext, which updates its counters, approves fold highlights and collects hole
 * placements. For each placement, CornerInstances.AddInstance copies and transforms the template
 * geometry, then records a CornerCurveGroup for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.UI;
#pragma warning disable CA1416

namespace ModelingCommands
{
  public sealed partial class JiaGongTuCommand : ExpiringCommandBase
  {
    /// <summary>
    /// 把变换后的弯折构件内直面采样点按最大偏移平移吸附到目标折腰面上；
    /// 偏移过小（已贴合）或过大（不可信）时放弃。
    /// </summary>
    private static bool TryTranslationSampleSnap(
      Transform seedTransform,
      out Transform sampleSnappedTransform,
      FaceEdgeConstraintRef sourceReference,
      double distanceTolerance,
      BrepFace targetFoldFace,
      string diagnosticTag)
    {
      // The out value starts as the seed, so every early false return hands the caller the
      // unchanged transform.
      sampleSnappedTransform = seedTransform;
      if (!TryCollectTransformedCornerInnerFaceSamplePoints(seedTransform, sourceReference, distanceTolerance, out List<Point3d> samplePoints))
        return false;

      // Only the single largest gap is kept, because the whole piece is moved by one vector that
      // closes the worst sample's gap.
      double maxDistance = 0.0;
      Vector3d maxOffset = Vector3d.Zero;
      foreach (Point3d samplePoint in samplePoints)
      {
        // Samples that are invalid or fail to project are skipped; if every sample is skipped,
        // maxDistance stays 0 and the lower threshold below rejects the snap.
        if (!samplePoint.IsValid || !targetFoldFace.ClosestPoint(samplePoint, out double u, out double v))
          continue;

        Point3d facePoint = targetFoldFace.PointAt(u, v);
        if (!facePoint.IsValid)
          continue;

        // The offset runs from the sample to its closest point on the face, so adding it to the
        // sample lands that sample on the face.
        Vector3d offset = facePoint - samplePoint;
        double distance = offset.Length;
        if (distance > maxDistance)
        {
          maxDistance = distance;
          maxOffset = offset;
        }
      }

      // The lower bound is four times the tolerance, but never below 0.2. For example, a tolerance
      // of 0.01 gives max(0.04, 0.2) = 0.2, and a tolerance of 0.1 gives 0.4. A gap at or below
      // this counts as already fitting, and a gap above 50 is rejected as too large to trust.
      double minSnapDistance = Math.Max(distanceTolerance * 4.0, 0.2);
      double maxSnapDistance = 50.0;
      if (maxDistance <= minSnapDistance || maxDistance > maxSnapDistance || !maxOffset.IsValid)
        return false;

      Transform translation = Transform.Translation(maxOffset);
      if (!translation.IsValid)
        return false;

      // With RhinoCommon's product order, the seed transform is applied first and the corrective
      // translation after it.
      sampleSnappedTransform = translation * seedTransform;
      WriteCornerFitDiagnostic(string.Format(
        CultureInfo.InvariantCulture,
        "[CornerFitSnap] {0} translation sample snap total={1:F4} dx={2:F4} dy={3:F4} dz={4:F4}",
        diagnosticTag,
        maxDistance,
        maxOffset.X,
        maxOffset.Y,
        maxOffset.Z));
      // On this path the out value is already the composed transform, even if its validity check
      // fails.
      return sampleSnappedTransform.IsValid;
    }

    /// <summary>
    /// 弯折构件模板可以保存两种约束：
    /// 1. FacePoint/FaceNormal：弯折构件内直面的中心点和法向；
    /// 2. Edge...：弯折构件内直面某条边的边线及该边端点。
    /// </summary>
    private readonly struct FaceEdgeConstraintRef
    {
      /// <summary>
      /// All indices are -1 and all geometry is Unset, so IsValid is false for this value.
      /// </summary>
      public static FaceEdgeConstraintRef Unset =>
        new FaceEdgeConstraintRef(-1, -1, -1, Point3d.Unset, Vector3d.Unset, Point3d.Unset, Point3d.Unset);

      public FaceEdgeConstraintRef(
        int brepIndex,
        int faceIndex,
        int edgeIndex,
        Point3d facePoint,
        Vector3d faceNormal,
        Point3d edgeStart,
        Point3d edgeEnd)
      {
        BrepIndex = brepIndex;
        FaceIndex = faceIndex;
        EdgeIndex = edgeIndex;
        FacePoint = facePoint;
        FaceNormal = faceNormal;
        EdgeStart = edgeStart;
        EdgeEnd = edgeEnd;

        // The edge values are derived once, here. For an edge from (0,0,0) to (3,4,0), the length
        // is 5, the direction is (0.6,0.8,0) and the midpoint is (1.5,2,0). A zero-length or unset
        // edge leaves the direction Unset.
        Vector3d edgeDirection = edgeEnd - edgeStart;
        EdgeLength = edgeDirection.Length;
        if (!edgeDirection.Unitize())
          edgeDirection = Vector3d.Unset;

        EdgeDirection = edgeDirection;
        EdgeMidPoint = edgeStart.IsValid && edgeEnd.IsValid
          ? 0.5 * (edgeStart + edgeEnd)
          : Point3d.Unset;
      }

      public int BrepIndex { get; }
      public int FaceIndex { get; }
      public int EdgeIndex { get; }
      public Point3d FacePoint { get; }
      public Vector3d FaceNormal { get; }
      public Point3d EdgeStart { get; }
      public Point3d EdgeEnd { get; }
      public Vector3d EdgeDirection { get; }
      public double EdgeLength { get; }
      public Point3d EdgeMidPoint { get; }

      /// <summary>
      /// BrepIndex is not checked. The edge must have non-zero length, so a degenerate edge makes
      /// the whole reference unusable for constraint alignment.
      /// </summary>
      public bool IsValid =>
        FaceIndex >= 0 &&
        EdgeIndex >= 0 &&
        FacePoint.IsValid &&
        FaceNormal.IsValid &&
        EdgeStart.IsValid &&
        EdgeEnd.IsValid &&
        EdgeDirection.IsValid &&
        EdgeLength > RhinoMath.ZeroTolerance;

      /// <summary>
      /// Returns a copy through the constructor, so the derived edge values are recomputed and stay
      /// consistent.
      /// </summary>
      public FaceEdgeConstraintRef WithFaceNormal(Vector3d faceNormal)
      {
        return new FaceEdgeConstraintRef(
          BrepIndex,
          FaceIndex,
          EdgeIndex,
          FacePoint,
          faceNormal,
          EdgeStart,
          EdgeEnd);
      }

      /// <summary>
      /// Swapping the endpoints negates EdgeDirection and leaves EdgeLength and EdgeMidPoint
      /// unchanged. For the edge (0,0,0)→(3,4,0), the direction becomes (-0.6,-0.8,0).
      /// </summary>
      public FaceEdgeConstraintRef ReverseEdgeDirection()
      {
        return new FaceEdgeConstraintRef(
          BrepIndex,
          FaceIndex,
          EdgeIndex,
          FacePoint,
          FaceNormal,
          EdgeEnd,
          EdgeStart);
      }
    }

    /// <summary>记录弯折角件定位后的贴合/方向/正向诊断。</summary>
    private readonly struct CornerFitValidation
    {
      /// <summary>
      /// The measurements are NaN and all three flags are false, so IsPass is false.
      /// </summary>
      public static CornerFitValidation Invalid => new CornerFitValidation(double.NaN, double.NaN, double.NaN, false, false, false);

      public CornerFitValidation(double faceError, double edgeError, double normalDot, bool facePass, bool edgePass, bool normalPass)
      {
        FaceError = faceError;
        EdgeError = edgeError;
        NormalDot = normalDot;
        FacePass = facePass;
        EdgePass = edgePass;
        NormalPass = normalPass;
      }

      public double FaceError { get; }
      public double EdgeError { get; }
      public double NormalDot { get; }
      public bool FacePass { get; }
      public bool EdgePass { get; }
      public bool NormalPass { get; }
      /// <summary>
      /// A fit passes only when the face, edge and normal checks all pass.
      /// </summary>
      public bool IsPass => FacePass && EdgePass && NormalPass;
    }

    /// <summary>
    /// 弯折构件模板缓存。
    ///
    /// Breps/Curves：弯折构件实体与附属曲线；
    /// ConstraintReference：弯折构件中用于对齐的 face + edge 引用；
    /// HasConstraintReference：是否可走约束对齐。
    /// </summary>
    private sealed class CornerTemplate
    {
      public CornerTemplate(List<Brep>? breps, List<Curve>? curves, Plane placementPlane, Point3d localCentroid, Point3d localBulkPoint, FaceEdgeConstraintRef constraintReference)
      {
        // Null lists are replaced with empty ones, so HasAny and the loops in AddInstance need no
        // null checks.
        Breps = breps ?? new List<Brep>();
        Curves = curves ?? new List<Curve>();
        PlacementPlane = placementPlane;
        LocalCentroid = localCentroid;
        LocalBulkPoint = localBulkPoint;
        ConstraintReference = constraintReference;
      }

      public List<Brep> Breps { get; }
      public List<Curve> Curves { get; }
      public bool HasAny => Breps.Count > 0 || Curves.Count > 0;
      public Plane PlacementPlane { get; }
      public bool HasPlacementPlane => PlacementPlane.IsValid;
      public Point3d LocalCentroid { get; }
      public Point3d LocalBulkPoint { get; }
      public FaceEdgeConstraintRef ConstraintReference { get; }
      /// <summary>
      /// Constraint alignment is possible only when the stored reference passes
      /// FaceEdgeConstraintRef.IsValid.
      /// </summary>
      public bool HasConstraintReference => ConstraintReference.IsValid;
    }

    /// <summary>
    /// Holds the breps, curves and metadata of one placed corner instance, as built in
    /// CornerInstances.AddInstance.
    /// </summary>
    private sealed class CornerCurveGroup
    {
      public CornerCurveGroup(List<Brep>? breps, List<Curve>? curves, CornerPlacementMetadata? metadata)
      {
        Breps = breps ?? new List<Brep>();
        Curves = curves ?? new List<Curve>();
        Metadata = metadata;
      }

      public List<Brep> Breps { get; }
      public List<Curve> Curves { get; }
      public CornerPlacementMetadata? Metadata { get; }
      public bool HasAny => Breps.Count > 0 || Curves.Count > 0;
    }

    /// <summary>
    /// 单段弯折构件放置后的诊断元数据。
    /// SegmentIndex：折线图输入顺序绑定编号，0 基。
    /// </summary>
    private sealed class CornerPlacementMetadata
    {
      public string DiagnosticTag { get; set; } = string.Empty;
      public string SourceName { get; set; } = string.Empty;
      public string SourceIdText { get; set; } = string.Empty;
      /// <summary>
      /// -1 means no segment is bound.
      /// </summary>
      public int SegmentIndex { get; set; } = -1;
      public bool IsRedSegment { get; set; }
      public bool UsedFallbackConstraint { get; set; }
      public bool RecoveredByTranslationSnap { get; set; }
      public bool UsedReversedSourceEdge { get; set; }
      public bool OverlapPass { get; set; }
      public bool ValidationPass { get; set; }
      /// <summary>
      /// The measurement fields default to NaN so that values never computed stay distinct from
      /// real zeros.
      /// </summary>
      public double Distance { get; set; } = double.NaN;
      public bool InwardPass { get; set; }
      public string Status { get; set; } = string.Empty;
      public bool OrientationPass { get; set; }
      public string OrientationAxes { get; set; } = string.Empty;
      public double XDot { get; set; } = double.NaN;
      public double YDot { get; set; } = double.NaN;
      public double ZDot { get; set; } = double.NaN;
      public double UprightDot { get; set; } = double.NaN;
      public double InwardDot { get; set; } = double.NaN;
      public double FaceError { get; set; } = double.NaN;
      public double EdgeError { get; set; } = double.NaN;
      public double NormalDot { get; set; } = double.NaN;
      public bool UprightPass { get; set; }
    }

    private readonly struct CornerHoleSpec
    {
      /// <summary>
      /// A count of zero makes IsEnabled false.
      /// </summary>
      public static CornerHoleSpec Disabled => new CornerHoleSpec(0, 0.0, 0.0, 0.0);

      public CornerHoleSpec(int count, double spacing, double diameter, double edgeDistance)
      {
        Count = count;
        Spacing = spacing;
        Diameter = diameter;
        EdgeDistance = edgeDistance;
      }

      public int Count { get; }
      public double Spacing { get; }
      public double Diameter { get; }
      public double EdgeDistance { get; }

      /// <summary>
      /// Spacing only matters when there is more than one hole. Count 1 with spacing 0 is enabled;
      /// Count 3 with spacing 0 is not. A zero edge distance is allowed.
      /// </summary>
      public bool IsEnabled
      {
        get
        {
          return Count > 0 &&
                 Diameter > RhinoMath.ZeroTolerance &&
                 EdgeDistance >= 0.0 &&
                 (Count <= 1 || Spacing > RhinoMath.ZeroTolerance);
        }
      }
    }

    private readonly struct HoleDefinition
    {
      public HoleDefinition(Point3d center, Vector3d normal, double radius)
      {
        Center = center;
        Normal = normal;
        Radius = radius;
      }

      public Point3d Center { get; }
      public Vector3d Normal { get; }
      public double Radius { get; }

      public Curve? ToNurbsCurve()
      {
        // The normal is copied to a local because Unitize changes the vector it is called on.
        Vector3d normal = Normal;
        // Returns null for an invalid center, an unset or zero normal, or a radius at or near
        // zero.
        if (!Center.IsValid || !normal.IsValid || !normal.Unitize() || Radius <= RhinoMath.ZeroTolerance)
          return null;

        Plane plane = new Plane(Center, normal);
        if (!plane.IsValid)
          return null;

        // The circle lies in the plane through Center that is perpendicular to Normal.
        return new Circle(plane, Radius).ToNurbsCurve();
      }
    }

    private sealed class CornerHolePlacement
    {
      public CornerHolePlacement(int cornerBrepIndex, int cornerFaceIndex, int workpieceFaceIndex, string diagnosticTag, IReadOnlyList<HoleDefinition> holes)
      {
        CornerBrepIndex = cornerBrepIndex;
        CornerFaceIndex = cornerFaceIndex;
        WorkpieceFaceIndex = workpieceFaceIndex;
        // A null tag becomes empty, and null holes become an empty array, which makes IsValid
        // false.
        DiagnosticTag = diagnosticTag ?? string.Empty;
        Holes = holes ?? Array.Empty<HoleDefinition>();
      }

      public int CornerBrepIndex { get; }
      public int CornerFaceIndex { get; }
      public int WorkpieceFaceIndex { get; }
      public string DiagnosticTag { get; }
      public IReadOnlyList<HoleDefinition> Holes { get; }
      /// <summary>
      /// WorkpieceFaceIndex is not part of the validity check.
      /// </summary>
      public bool IsValid => CornerBrepIndex >= 0 && CornerFaceIndex >= 0 && Holes != null && Holes.Count > 0;
    }

    /// <summary>
    /// Holds a placement that was not applied at once;
    /// CornerEmitContext.CommitDeferredUprightCandidates later turns it into an instance.
    /// </summary>
    private sealed class DeferredUprightCornerCandidate
    {
      public DeferredUprightCornerCandidate(Transform placementTransform, CornerPlacementMetadata? metadata, CornerHolePlacement? holePlacement)
      {
        PlacementTransform = placementTransform;
        Metadata = metadata;
        HolePlacement = holePlacement;
      }

      public Transform PlacementTransform { get; }
      public CornerPlacementMetadata? Metadata { get; }
      public CornerHolePlacement? HolePlacement { get; }
    }

    /// <summary>
    /// 弯折构件实例输出容器。
    ///
    /// Groups：一个 CornerCurveGroup 就是一个已放置的弯折构件，当前会同时保存实体
    /// 和附属曲线。
    ///
    /// 如果后续要按“一个弯折构件”为单位停靠物体，应该使用 Groups，
    /// 不要用 Breps/Curves 总表去猜分组。
    /// </summary>
    private sealed class CornerInstances
    {
      /// <summary>
      /// Breps and Curves are flat lists across all placed instances, while Groups keeps each
      /// instance's own parts.
      /// </summary>
      public List<Brep> Breps { get; } = new List<Brep>();
      public List<Curve> Curves { get; } = new List<Curve>();
      public List<Brep> HighlightBreps { get; } = new List<Brep>();
      public List<CornerCurveGroup> Groups { get; } = new List<CornerCurveGroup>();
      public Brep? WorkpieceBrep { get; set; }
      public bool HasAny => Breps.Count > 0 || Curves.Count > 0 || HighlightBreps.Count > 0;

      /// <summary>
      /// A null template or an invalid transform adds nothing at all.
      /// </summary>
      public void AddInstance(CornerTemplate template, Transform xf, double tolerance, CornerPlacementMetadata? metadata, CornerHolePlacement? holePlacement = null)
      {
        if (template == null || !xf.IsValid)
          return;

        List<Brep> instanceBreps = new List<Brep>();
        List<Curve> instanceCurves = new List<Curve>();
        bool hasTransformedInnerFaceNormal = false;
        Vector3d transformedInnerFaceNormal = Vector3d.Unset;
        // The inner-face normal and point come from static fields, not from the template argument.
        // Transforming the normal as a vector ignores the translation part of xf. It is only
        // usable if it is still valid after unitizing.
        if (s_cornerHasInnerFaceNormal)
        {
          transformedInnerFaceNormal = s_cornerInnerFaceNormal;
          transformedInnerFaceNormal.Transform(xf);
          hasTransformedInnerFaceNormal = transformedInnerFaceNormal.IsValid && transformedInnerFaceNormal.Unitize();
        }

        bool hasTransformedInnerFacePoint = false;
        Point3d transformedInnerFacePoint = Point3d.Unset;
        if (s_cornerHasInnerFacePoint)
        {
          transformedInnerFacePoint = s_cornerInnerFacePoint;
          transformedInnerFacePoint.Transform(xf);
          hasTransformedInnerFacePoint = transformedInnerFacePoint.IsValid;
        }

        foreach (Brep? sourceBrep in template.Breps)
        {
          // Each brep is duplicated so the template geometry stays untouched for later instances.
          // Null or invalid breps are dropped.
          Brep? transformedBrep = sourceBrep?.DuplicateBrep();
          if (transformedBrep == null || !transformedBrep.IsValid)
            continue;

          transformedBrep.Transform(xf);
          instanceBreps.Add(transformedBrep);
        }

        // Collapsing happens before holes and metadata, so those apply to the breps that are
        // actually output.
        instanceBreps = CollapseCornerBrepsForOutput(instanceBreps, tolerance);

        // Holes are cut only for a placement that passes IsValid, meaning it has a brep index, a
        // face index and at least one hole.
        if (holePlacement != null && holePlacement.IsValid)
          ApplyHolePlacementToCornerBreps(instanceBreps, holePlacement, tolerance);

        foreach (Brep? brep in instanceBreps)
        {
          ApplyCornerPlacementMetadata(brep, metadata, "corner-brep");
          // Entries of the collapsed list are added without a null check.
          Breps.Add(brep!);
        }

        // The highlight needs a usable normal and at least one brep; the inner-face point is
        // passed with its own flag and may be absent.
        if (hasTransformedInnerFaceNormal && instanceBreps.Count > 0)
        {
          Brep? highlightBrep;
          if (TryBuildCornerInnerFaceHighlight(
                instanceBreps,
                transformedInnerFaceNormal,
                hasTransformedInnerFaceNormal,
                transformedInnerFacePoint,
                hasTransformedInnerFacePoint,
                tolerance,
                out highlightBrep) && highlightBrep != null)
          {
            // The user string routes the highlight to the inner-face highlight layer.
            highlightBrep.SetUserString(LayerUserKey, CornerInnerFaceHighlightLayer);
            ApplyCornerPlacementMetadata(highlightBrep, metadata, "corner-inner-face");
            HighlightBreps.Add(highlightBrep);
          }
        }

        // Curves get the same duplicate-and-transform handling. Each goes into both the flat list
        // and this instance's own list.
        foreach (Curve? sourceCurve in template.Curves)
        {
          Curve? transformedCurve = sourceCurve?.DuplicateCurve();
          if (transformedCurve == null || !transformedCurve.IsValid)
            continue;

          transformedCurve.Transform(xf);
          ApplyCornerPlacementMetadata(transformedCurve, metadata, "corner-curve");
          Curves.Add(transformedCurve);
          instanceCurves.Add(transformedCurve);
        }

        // A group is recorded only when the instance produced some geometry. A highlight brep
        // alone does not create a group.
        if (instanceBreps.Count > 0 || instanceCurves.Count > 0)
          Groups.Add(new CornerCurveGroup(instanceBreps, instanceCurves, metadata));
      }

      /// <summary>
      /// Debug curves go only into the flat Curves list. They are not duplicated, tagged or
      /// grouped.
      /// </summary>
      public void AddDebugCurves(IEnumerable<Curve>? curves)
      {
        if (curves == null)
          return;

        foreach (Curve? curve in curves)
        {
          if (curve == null || !curve.IsValid)
            continue;

          Curves.Add(curve);
        }
      }
    }

    private sealed class EdgeLineInfo
    {
      public EdgeLineInfo(BrepEdge edge, Point3d start, Point3d end, Vector3d dir, double length)
      {
        Edge = edge;
        Start = start;
        End = end;
        Dir = dir;
        Length = length;
      }

      public BrepEdge Edge { get; }
      public Point3d Start { get; }
      public Point3d End { get; }
      public Vector3d Dir { get; }
      public double Length { get; }
    }

    /// <summary>
    /// Copies the fields of an EdgeLineInfo and adds whether the edge is a fold.
    /// </summary>
    private sealed class BoundaryEdgeInfo
    {
      public BoundaryEdgeInfo(EdgeLineInfo info, bool isFold)
      {
        Edge = info.Edge;
        Start = info.Start;
        End = info.End;
        Dir = info.Dir;
        Length = info.Length;
        IsFold = isFold;
      }

      public BrepEdge? Edge { get; }
      public Point3d Start { get; }
      public Point3d End { get; }
      public Vector3d Dir { get; }
      public double Length { get; }
      public bool IsFold { get; }
    }

    private readonly struct PointKey : IEquatable<PointKey>
    {
      private readonly long _x;
      private readonly long _y;
      private readonly long _z;

      /// <summary>
      /// Quantizes each coordinate onto a grid whose cell size is the tolerance, but never smaller
      /// than DistanceTolerance, so a zero tolerance cannot divide by zero. With a tolerance of
      /// 0.01, x = 1.234 maps to round(123.4) = 123. Two points are equal keys only when all three
      /// rounded cells match.
      /// </summary>
      public PointKey(Point3d point, double tolerance)
      {
        double safeTolerance = Math.Max(tolerance, DistanceTolerance);
        double inv = 1.0 / safeTolerance;
        _x = (long)Math.Round(point.X * inv);
        _y = (long)Math.Round(point.Y * inv);
        _z = (long)Math.Round(point.Z * inv);
      }

      public bool Equals(PointKey other)
      {
        return _x == other._x && _y == other._y && _z == other._z;
      }

      public override bool Equals(object? obj)
      {
        return obj is PointKey key && Equals(key);
      }

      public override int GetHashCode()
      {
        // Combines the three cell indices with the usual 17/31 multiply-add. The unchecked block
        // lets it wrap on overflow.
        int hash = 17;
        hash = unchecked((hash * 31) + _x.GetHashCode());
        hash = unchecked((hash * 31) + _y.GetHashCode());
        hash = unchecked((hash * 31) + _z.GetHashCode());
        return hash;
      }
    }

    private sealed class BrepGroup
    {
      public BrepGroup(string number, BrepItem representative, List<Guid>? sourceIds)
      {
        Number = number;
        Representative = representative;
        SourceIds = sourceIds ?? new List<Guid>();
        // Count is fixed at construction; later additions to SourceIds do not change it.
        Count = SourceIds.Count;
      }

      public string Number { get; }
      public BrepItem Representative { get; }
      public int Count { get; }
      public List<Guid> SourceIds { get; }
    }

    private sealed class BrepItem
    {
      public BrepItem(Brep brep, string number, int identifier, Point3d center, double sizeX, double sizeY, double sizeZ, ObjectAttributes attributes, Guid sourceId)
      {
        Brep = brep;
        Number = number ?? string.Empty;
        Identifier = identifier;
        // OriginalCenter keeps the initial position, while Center can be reassigned, for example
        // when items are moved.
        OriginalCenter = center;
        Center = center;
        SizeX = sizeX;
        SizeY = sizeY;
        SizeZ = sizeZ;
        Attributes = attributes;
        SourceId = sourceId;
      }

      public Brep Brep { get; }
      public string Number { get; }
      public int Identifier { get; }
      public Point3d OriginalCenter { get; }
      public Point3d Center { get; set; }
      public double SizeX { get; }
      public double SizeY { get; }
      public double SizeZ { get; }
      public ObjectAttributes Attributes { get; }
      public Guid SourceId { get; }
    }

    private readonly struct CurveProjection
    {
      public CurveProjection(Curve curve, double length, bool isHidden = false, int edgeIndex = -1)
      {
        Curve = curve;
        Length = length;
        IsHidden = isHidden;
        EdgeIndex = edgeIndex;
      }

      public Curve Curve { get; }
      public double Length { get; }
      public bool IsHidden { get; }
      public int EdgeIndex { get; }
    }

    private sealed class LinearDimCandidate
    {
      public Point3d Start;
      public Point3d End;
      public Point3d Mid;
      public Vector3d Dir;
      public Vector3d Normal;
      public double Length;
      public double LineOffset;
      public double RangeMin;
      public double RangeMax;
    }

    private sealed class LinearDimGroup
    {
      public Vector3d Dir;
      public Vector3d Normal;
      public double LineOffset;
      public double RangeMin;
      public double RangeMax;
      /// <summary>
      /// The list reference is readonly, but its items and the other fields stay mutable.
      /// </summary>
      public readonly List<LinearDimCandidate> Items = new List<LinearDimCandidate>();
    }

    private sealed class GenerateViewsResult
    {
      public GenerateViewsResult(BoundingBox layoutBounds, Guid primaryReferenceId)
      {
        LayoutBounds = layoutBounds;
        PrimaryReferenceId = primaryReferenceId;
      }

      public BoundingBox LayoutBounds { get; }
      public Guid PrimaryReferenceId { get; }
    }

    private class ViewData
    {
      public List<GeometryBase> Geometries { get; } = new List<GeometryBase>();
      public List<ObjectAttributes> Attributes { get; } = new List<ObjectAttributes>();
      public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;

      /// <summary>
      /// Null geometry is ignored. Geometries and Attributes stay parallel by index. Geometry
      /// without a valid box is still stored, but it does not widen the bounds.
      /// </summary>
      public void Add(GeometryBase? geo, ObjectAttributes attr)
      {
        if (geo == null)
          return;

        Geometries.Add(geo);
        Attributes.Add(attr);

        BoundingBox bbox = geo.GetBoundingBox(true);
        if (bbox.IsValid)
          BoundingBox = !BoundingBox.IsValid ? bbox : BoundingBox.Union(BoundingBox, bbox);
      }

      public void Transform(Transform xf)
      {
        // An invalid or identity transform returns early and leaves the geometry and bounds
        // unchanged.
        if (!xf.IsValid || xf == Rhino.Geometry.Transform.Identity)
          return;

        for (int i = 0; i < Geometries.Count; i++)
          Geometries[i].Transform(xf);

        // The bounds are rebuilt from the moved geometry rather than from the old box, so they fit
        // the geometry as it now lies.
        BoundingBox = BoundingBox.Empty;
        foreach (GeometryBase geo in Geometries)
        {
          BoundingBox bbox = geo.GetBoundingBox(true);
          if (bbox.IsValid)
            BoundingBox = !BoundingBox.IsValid ? bbox : BoundingBox.Union(BoundingBox, bbox);
        }
      }

      /// <summary>
      /// Translates all geometry so the center of the bounding box lands on the target. Empty data
      /// is left alone.
      /// </summary>
      public void CenterAt(Point3d target)
      {
        if (!IsValid) return;
        Point3d current = BoundingBox.Center;
        Vector3d translation = target - current;
        Transform(Rhino.Geometry.Transform.Translation(translation));
      }

      public bool IsValid => Geometries.Count > 0 && BoundingBox.IsValid;
    }

    private sealed class LoopSegment
    {
      public LoopSegment(BoundaryEdgeInfo edge, Point3d start, Point3d end, Vector3d dir, double length, bool isFold)
      {
        Edge = edge;
        Start = start;
        End = end;
        Dir = dir;
        Length = length;
        IsFold = isFold;
      }

      public BoundaryEdgeInfo Edge { get; }
      public Point3d Start { get; }
      public Point3d End { get; }
      public Vector3d Dir { get; }
      public double Length { get; }
      public bool IsFold { get; }

      /// <summary>
      /// Swaps the endpoints and negates Dir. Edge still refers to the same boundary edge with its
      /// own stored direction.
      /// </summary>
      public LoopSegment Reverse()
      {
        return new LoopSegment(Edge, End, Start, -Dir, Length, IsFold);
      }
    }

    /// <summary>
    /// 单个工件上弯折构件放置过程的共享状态：计数、折腰高亮审批和孔位收集。
    /// </summary>
    private sealed partial class CornerEmitContext
    {
      /// <summary>
      /// These public fields are read without null checks by the methods below, so they must be set
      /// before either method is called.
      /// </summary>
      public Dictionary<int, string> segmentFoldHighlightKeys;
      public HashSet<string> approvedFoldHighlightKeys;
      public string sourceName;
      public Guid sourceId;
      public int committedCornerCount;
      public int fallbackPassCount;
      public int strictPassCount;
      public List<CornerHolePlacement> workpieceHolePlacements;
      public CornerInstances instances;
      public CornerTemplate template;
      public double tolerance;
      public double fitDistanceTol;
      public int strictRejectOverlapCount;
      public Brep brep;
      public RhinoDoc doc;
      public HashSet<int> severeUprightFailureSegments;

      internal void ApproveSegmentFoldHighlight(int segmentIndex)
      {
        // A segment is approved only if it has a non-blank highlight key. The set makes repeated
        // approvals harmless.
        if (segmentFoldHighlightKeys.TryGetValue(segmentIndex, out string? highlightKey) &&
            !string.IsNullOrWhiteSpace(highlightKey))
        {
          approvedFoldHighlightKeys.Add(highlightKey);
        }
      }

      internal void CommitDeferredUprightCandidates(IReadOnlyList<DeferredUprightCornerCandidate> candidates, string reason)
      {
        // Null or empty input returns before any diagnostic is written or any counter changes.
        if (candidates == null || candidates.Count == 0)
          return;

        // Placeholders keep the log readable when the source has no name or an empty id.
        string sourceLabel = string.IsNullOrWhiteSpace(sourceName) ? "<unnamed>" : sourceName;
        string sourceIdLabel = sourceId == Guid.Empty ? "<empty>" : sourceId.ToString("D");

        WriteCornerFitDiagnostic(string.Format(
          CultureInfo.InvariantCulture,
          "[CornerFitFallback] source={0} sourceId={1} applying {2} upright-only deferred candidate(s) reason={3} strictAlreadyCommitted={4}.",
          sourceLabel,
          sourceIdLabel,
          candidates.Count,
          reason,
          committedCornerCount > 0 ? "YES" : "NO"));

        foreach (DeferredUprightCornerCandidate candidate in candidates)
        {
          CornerPlacementMetadata? metadata = candidate.Metadata;
          // A candidate without metadata is counted as strict, not fallback.
          if (metadata?.UsedFallbackConstraint ?? false)
            fallbackPassCount++;
          else
            strictPassCount++;

          WriteCornerFitDiagnostic(string.Format(
            CultureInfo.InvariantCulture,
            "[CornerFitEmit] source={0} sourceId={1} {2} fallback={3} translationSnap={4} validation={5} overlap={6} orientation={7} upright={8} inward={9} status={10}",
            sourceLabel,
            sourceIdLabel,
            metadata?.DiagnosticTag ?? "deferred",
            (metadata?.UsedFallbackConstraint ?? false) ? "YES" : "NO",
            (metadata?.RecoveredByTranslationSnap ?? false) ? "YES" : "NO",
            (metadata?.ValidationPass ?? false) ? "PASS" : "FAIL",
            (metadata?.OverlapPass ?? false) ? "PASS" : "FAIL",
            (metadata?.OrientationPass ?? false) ? "PASS" : "FAIL",
            (metadata?.UprightPass ?? false) ? "PASS" : "FAIL",
            (metadata?.InwardPass ?? false) ? "PASS" : "FAIL",
            metadata?.Status ?? string.Empty));

          // A valid hole placement is recorded for the workpiece and is also passed to
          // AddInstance, which cuts it into the corner breps.
          if (candidate.HolePlacement != null && candidate.HolePlacement.IsValid)
            workpieceHolePlacements.Add(candidate.HolePlacement);

          // Fold highlight approval is keyed by the segment index in the metadata, so a candidate
          // without metadata approves nothing.
          if (metadata != null)
            ApproveSegmentFoldHighlight(metadata.SegmentIndex);

          instances.AddInstance(template, candidate.PlacementTransform, tolerance, metadata, candidate.HolePlacement);
          // The count rises for each candidate, even when AddInstance adds nothing, for example
          // for an invalid transform.
          committedCornerCount++;
        }
      }
    }
  }
}
