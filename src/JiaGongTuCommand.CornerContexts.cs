/*
 * Decides where an emitted corner piece lands against its fold face. It also defines small context
 * structs that carry fold, placement, geometry, flattening and constraint values between
 * corner-fitting steps. TryResolveFoldFacePlacement takes a seed transform and checks that the
 * template's constraint face lies inside the fold face, trying a translation-only snap if it does
 * not. A placement that passes is then refined toward a best placement. The two upright predicates
 * split deferred candidates by whether their segment index is in the emitter's severe-failure set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ModelingCommands.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Color = System.Drawing.Color;

namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        private sealed partial class CornerEmitContext
        {
            /// <summary>
            /// Returns false only when the inside-fold-face check fails even after snapping. Every
            /// other path returns true with resolvedPlacementXf holding the best transform found,
            /// so callers must test the return value and not whether the transform changed.
            /// </summary>
            internal bool TryResolveFoldFacePlacement(Transform seedTransform, out Transform resolvedPlacementXf, out BrepFace resolvedTargetFoldFace, out bool recoveredByTranslationSnap, ref FoldResolutionContext foldContext, ref CornerPlacementContext placementContext)
            {
                resolvedPlacementXf = seedTransform;
                resolvedTargetFoldFace = null;
                recoveredByTranslationSnap = false;
                // With no resolved fold, no owning Brep, or a face index outside 0..Faces.Count-1,
                // there is nothing to validate against. The seed is accepted as is and
                // resolvedTargetFoldFace stays null.
                if (!foldContext.foldResolved || (foldContext.seg.Edge?.Edge?.Brep == null || foldContext.foldFaceIndex < 0 || foldContext.foldFaceIndex >= foldContext.seg.Edge.Edge.Brep.Faces.Count))
                {
                    return true;
                }

                resolvedTargetFoldFace = foldContext.seg.Edge.Edge.Brep.Faces[foldContext.foldFaceIndex];
                bool insideFoldFace = IsCornerInnerFaceInsideFoldFace(resolvedPlacementXf, template.ConstraintReference, resolvedTargetFoldFace, foldContext.constraintInward, fitDistanceTol, placementContext.diagnosticTag);
                // The snap is tried only after a failed check. Its result is checked again under a
                // ":translation-snapped" tag so the two attempts can be told apart in the
                // diagnostics.
                if (!insideFoldFace && TrySnapCornerTransformToFoldFace(resolvedPlacementXf, template.ConstraintReference, resolvedTargetFoldFace, fitDistanceTol, placementContext.diagnosticTag, out Transform snappedXf))
                {
                    resolvedPlacementXf = snappedXf;
                    insideFoldFace = IsCornerInnerFaceInsideFoldFace(resolvedPlacementXf, template.ConstraintReference, resolvedTargetFoldFace, foldContext.constraintInward, fitDistanceTol, placementContext.diagnosticTag + ":translation-snapped");
                    // Set only when the snapped transform really passes; a snap that still fails
                    // leaves this false and falls through to rejection with the snapped transform
                    // in the out value.
                    recoveredByTranslationSnap = insideFoldFace;
                }

                if (!insideFoldFace)
                {
                    strictRejectOverlapCount++;
                    WriteCornerFitDiagnostic("[CornerFit] " + placementContext.diagnosticTag + " rejected: strict overlap validation failed.");
                    return false;
                }

                // When the placement metadata says the source edge was used reversed, the
                // constraint reference is reversed to match. The boolean argument is true when the
                // active fold constraint names a different edge than the segment's own edge. The
                // clearance goes from millimetres to model units, e.g. 2 mm in a metre model
                // becomes 2 × 0.001 = 0.002.
                if (TryResolveBestCornerPlacementTransform(
                        brep,
                        template,
                        resolvedPlacementXf,
                        placementContext.placementMetadata.UsedReversedSourceEdge ? template.ConstraintReference.ReverseEdgeDirection() : template.ConstraintReference,
                        placementContext.activeFoldConstraint,
                        foldContext.constraintInward,
                        resolvedTargetFoldFace,
                        placementContext.targetContactPoint,
                        foldContext.seg.Edge?.Edge != null && placementContext.activeFoldConstraint.EdgeIndex != foldContext.seg.Edge.Edge.EdgeIndex,
                        fitDistanceTol,
                        CornerThicknessClearanceMm * RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem),
                        placementContext.diagnosticTag,
                        out Transform bestXf))
                {
                    // If refinement fails, the validated (possibly snapped) transform is kept
                    // rather than going back to the seed.
                    resolvedPlacementXf = bestXf;
                }

                if (recoveredByTranslationSnap)
                {
                    WriteCornerFitDiagnostic("[CornerFit] " + placementContext.diagnosticTag + " recovered by translation-only snap.");
                }

                return true;
            }

            /// <summary>
            /// Complementary predicates: a candidate with null metadata counts as outside the
            /// severe-failure set, so it passes the first and fails the second.
            /// </summary>
            internal bool IsOutsideSevereUprightFailure(DeferredUprightCornerCandidate candidate) { return candidate.Metadata == null || !severeUprightFailureSegments.Contains(candidate.Metadata.SegmentIndex); }
            internal bool IsInSevereUprightFailure(DeferredUprightCornerCandidate candidate) { return candidate.Metadata != null && severeUprightFailureSegments.Contains(candidate.Metadata.SegmentIndex); }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct SeenLineSet { public HashSet<string> seen; public List<string> lines; }

        /// <summary>
        /// Passed by ref into TryResolveFoldFacePlacement, where a negative or too-large
        /// foldFaceIndex means no fold face is checked.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct FoldResolutionContext { public bool foldResolved; public LoopSegment seg; public int foldFaceIndex; public Vector3d constraintInward; }

        [StructLayout(LayoutKind.Auto)]
        private struct CornerPlacementContext { public CornerFitValidation validation; public CornerPlacementMetadata placementMetadata; public string diagnosticTag; public FaceEdgeConstraintRef activeFoldConstraint; public Point3d targetContactPoint; }

        [StructLayout(LayoutKind.Auto)]
        private struct GeneratedGeometryContext { public double tolerance; public RhinoDoc doc; public List<Guid> generatedIds; public List<GeometryBase> allGeoms; }

        [StructLayout(LayoutKind.Auto)]
        private struct FlattenContext { public double targetZ; public Transform flatten; }

        [StructLayout(LayoutKind.Auto)]
        private struct TargetConstraintContext { public Plane targetPlane; public double orientationDotTolerance; public FaceEdgeConstraintRef targetReference; public double distanceTolerance; public double angleToleranceRad; public bool hasInward; public Vector3d inward; }

        [StructLayout(LayoutKind.Auto)]
        private struct FoldProbeContext { public BrepFace targetFoldFace; public double surfaceDistanceTol; public string diagnosticTag; public double probeDist; public Vector3d sourceEdgeDir; public Vector3d sourceInward; }

        [StructLayout(LayoutKind.Auto)]
        private struct SourceConstraintContext { public FaceEdgeConstraintRef sourceReference; public double distanceTolerance; public BrepFace targetFoldFace; public string diagnosticTag; }
    }
}
