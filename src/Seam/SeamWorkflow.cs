/*
 * Cuts selected Rhino breps along a seam band bounded by two parallel planes and adds fold faces
 * to the cut edges. Run first gets the two planes, either from a preselected planar object offset
 * along its normal or from a cut line and perpendicular duplicates of it in the construction
 * plane. It then collects the breps to cut. Each brep is split at the source plane, and pieces
 * nearer the target plane are split again there; the band between the planes goes to a hidden
 * layer. The originals are then deleted, each piece touching a plane gets SeamFace folds joined
 * onto it, and the fold bottom edges can feed annotations.
 */
namespace ModelingCommands.Seam; 

using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Holds the target document; every lookup, deletion and addition in Run goes through it.
/// </summary>
internal sealed class SeamWorkflow
{
    /// <summary>
    /// Layer that receives the seam-band pieces; it is looked up by full path and created hidden if
    /// it is absent.
    /// </summary>
    private const string SeamLayerName = "画图匠缝";
    private readonly RhinoDoc _doc;

    internal SeamWorkflow(RhinoDoc doc)
    {
        // A null document is rejected here, so Run never has to check it.
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    internal Result Run(SeamWorkflowOptions options)
    {
        // Guid.Empty for the line, plane and selector source and a null brep list turn off every
        // preselection branch. The user then draws a cut line and picks breps.
        return Run(options, Guid.Empty, Guid.Empty, null, Guid.Empty);
    }

    /// <summary>
    /// A nonempty plane id takes priority, and the line id is ignored whenever a plane is
    /// preselected. Returns Cancel when the user backs out or a preselection is unusable, and
    /// Failure when building geometry fails. Input breps are deleted and results added only after
    /// both planes and the brep list exist.
    /// </summary>
    internal Result Run(SeamWorkflowOptions options, Guid preselectedLineId, Guid preselectedPlaneId, IReadOnlyCollection<Guid> preselectedBreps, Guid preselectedSelectorSource)
    {
        var tolerance = _doc.ModelAbsoluteTolerance;
        var angleToleranceRadians = _doc.ModelAngleToleranceRadians;
        var hasPlanePreselection = preselectedPlaneId != Guid.Empty;
        var hasLinePreselection = !hasPlanePreselection && preselectedLineId != Guid.Empty;
        var hasBrepPreselectionSource = preselectedSelectorSource != Guid.Empty;
        var cutLineId = Guid.Empty;
        Plane sourcePlane;
        Plane targetPlane;
        var directionMode = options.DirectionMode;

        if (hasPlanePreselection)
        {
            if (!SeamGeometry.TryGetPlaneFromObject(_doc, preselectedPlaneId, tolerance, out var preselectedPlane))
            {
                RhinoApp.WriteLine("预选对象不是平面或无法解析，命令已取消。");
                return Result.Cancel;
            }

            // The normal is copied and unitized so SeamLength becomes a true distance; a zero
            // normal fails Unitize and ends the command.
            var offsetDirection = preselectedPlane.Normal;
            if (!offsetDirection.Unitize() || offsetDirection.IsTiny(tolerance))
            {
                RhinoApp.WriteLine("预选平面法向无效。");
                return Result.Failure;
            }

            sourcePlane = preselectedPlane;
            // Worked example with SeamLength 10: Left keeps the source at the picked plane and
            // moves the target +10 along the normal, and Right moves it -10. Centered puts the
            // source at -5 and the target at +5, so the picked plane lies midway.
            switch (directionMode)
            {
                case SeamDirectionMode.Left:
                    targetPlane = preselectedPlane;
                    targetPlane.Origin += offsetDirection * options.SeamLength;
                    break;

                case SeamDirectionMode.Right:
                    targetPlane = preselectedPlane;
                    targetPlane.Origin -= offsetDirection * options.SeamLength;
                    break;

                case SeamDirectionMode.Centered:
                    var halfLength = options.SeamLength * 0.5;
                    var firstPlane = preselectedPlane;
                    firstPlane.Origin -= offsetDirection * halfLength;
                    var secondPlane = preselectedPlane;
                    secondPlane.Origin += offsetDirection * halfLength;
                    sourcePlane = firstPlane;
                    targetPlane = secondPlane;
                    break;

                default:
                    RhinoApp.WriteLine("未知的胶缝方向模式。");
                    return Result.Failure;
            }

            RhinoApp.WriteLine("使用预选的平面，跳过绘制步骤");
        }
        else
        {
            Vector3d cutLinePlaneNormal;
            var secondaryCutLineId = Guid.Empty;
            var offsetCutLineId = Guid.Empty;
            if (hasLinePreselection)
            {
                cutLineId = preselectedLineId;
                // A preselected line carries no plane, so its normal comes from the active view's
                // construction plane, or world Z as a fallback.
                cutLinePlaneNormal = ResolveActiveCPlaneNormal(_doc);
                RhinoApp.WriteLine("使用预选的直线，跳过绘制步骤");
            }
            else if (!ViewportUtilities.TryDrawCutLineOn2dView(_doc, out cutLineId, out cutLinePlaneNormal))
            {
                return Result.Cancel;
            }

            // In Left and Right the original line bounds one side and a duplicate at SeamLength
            // bounds the other; the boolean argument is the only difference between the two.
            // Centered uses two duplicates at half the length, one with each flag value, instead
            // of the original line.
            switch (directionMode)
            {
                case SeamDirectionMode.Left:
                    secondaryCutLineId = cutLineId;
                    if (!SeamGeometry.TryDuplicateLinePerpInCPlane(_doc, cutLineId, options.SeamLength, true, tolerance, _doc.ModelAngleToleranceDegrees, out offsetCutLineId, out _))
                    {
                        return Result.Failure;
                    }
                    break;

                case SeamDirectionMode.Right:
                    secondaryCutLineId = cutLineId;
                    if (!SeamGeometry.TryDuplicateLinePerpInCPlane(_doc, cutLineId, options.SeamLength, false, tolerance, _doc.ModelAngleToleranceDegrees, out offsetCutLineId, out _))
                    {
                        return Result.Failure;
                    }
                    break;

                case SeamDirectionMode.Centered:
                    var halfLength = options.SeamLength * 0.5;
                    // This is checked before offsetting because each half must exceed tolerance;
                    // SeamLength 0.01 with tolerance 0.01 gives 0.005 and stops here.
                    if (halfLength <= tolerance)
                    {
                        RhinoApp.WriteLine("胶缝宽度过小，无法对称偏移。");
                        return Result.Failure;
                    }

                    if (!SeamGeometry.TryDuplicateLinePerpInCPlane(_doc, cutLineId, halfLength, true, tolerance, _doc.ModelAngleToleranceDegrees, out var firstPerpLineId, out _))
                    {
                        return Result.Failure;
                    }

                    if (!SeamGeometry.TryDuplicateLinePerpInCPlane(_doc, cutLineId, halfLength, false, tolerance, _doc.ModelAngleToleranceDegrees, out var secondPerpLineId, out _))
                    {
                        return Result.Failure;
                    }

                    secondaryCutLineId = firstPerpLineId;
                    offsetCutLineId = secondPerpLineId;
                    break;

                default:
                    RhinoApp.WriteLine("未知的胶缝方向模式。");
                    return Result.Failure;
            }

            // Sampled distance between the two boundary lines; a gap at or below tolerance means
            // the offset gave coincident lines and the band would have no width.
            if (!TryMeasureCurveGap(_doc, secondaryCutLineId, offsetCutLineId, out var curveGap))
            {
                RhinoApp.WriteLine("胶缝偏移失败，无法评估切割线间距。");
                return Result.Failure;
            }

            if (curveGap <= tolerance)
            {
                RhinoApp.WriteLine("胶缝偏移失败，生成的切割线重合。");
                return Result.Failure;
            }

            // Each plane is built from its own boundary line with the same construction-plane
            // normal and flag.
            if (!SeamGeometry.TryBuildPerpPlane(_doc, secondaryCutLineId, cutLinePlaneNormal, true, tolerance, out sourcePlane))
            {
                return Result.Failure;
            }

            if (!SeamGeometry.TryBuildPerpPlane(_doc, offsetCutLineId, cutLinePlaneNormal, true, tolerance, out targetPlane))
            {
                return Result.Failure;
            }
        }

        List<Guid> selectedBreps;
        // Preselected ids are cleared of empty and duplicate entries, and the selector source
        // object is dropped so it is not cut with the rest. For example, {A, A, Empty, S} with
        // source S leaves {A}.
        if (preselectedBreps != null && preselectedBreps.Count > 0)
        {
            selectedBreps = preselectedBreps
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            if (hasBrepPreselectionSource)
            {
                selectedBreps.RemoveAll(id => id == preselectedSelectorSource);
            }

            if (selectedBreps.Count == 0)
            {
                RhinoApp.WriteLine("预选的 Brep 无效，请重新选择。");
                return Result.Cancel;
            }
            RhinoApp.WriteLine($"使用预选的 {selectedBreps.Count} 个 Brep 作为切割对象。");
        }
        else
        {
            // With a preselected plane, the planar object is removed if the user also picks it, so
            // only the other breps are cut.
            selectedBreps = SeamGeometry.PickBreps("请选择一个或多个 模型 作为被切割对象（回车结束）").ToList();
            if (hasPlanePreselection)
            {
                selectedBreps.RemoveAll(id => id == preselectedPlaneId);
            }

            if (selectedBreps.Count == 0)
            {
                return Result.Cancel;
            }
        }

        // Each brep is passed through FormatBrep and paired with a copy of its attributes, so
        // every piece split from it keeps them after the original is deleted.
        var sourceBreps = new List<(Brep Piece, ObjectAttributes? Attributes)>();
        foreach (var brepId in selectedBreps)
        {
            var rhinoObj = _doc.Objects.FindId(brepId);
            // Ids that no longer resolve, or whose geometry does not convert to a brep, are
            // skipped here, but every selected id is still deleted later.
            if (rhinoObj is not null)
            {
                var brep = Brep.TryConvertBrep(rhinoObj.Geometry);
                if (brep is not null)
                {
                    var formattedBrep = JiaGongTuCommand.FormatBrep(brep, 1.0, 0.01, true);
                    sourceBreps.Add((formattedBrep, rhinoObj.Attributes.Duplicate()));
                }
            }
        }

        var sourceSidePieces = new List<(Brep Piece, ObjectAttributes? Attributes)>();
        var targetInputs = new List<(Brep Piece, ObjectAttributes? Attributes)>();
        foreach (var sourceInput in sourceBreps)
        {
            var sourceBrep = sourceInput.Piece;
            var sourceInputAttributes = sourceInput.Attributes;
            // Split by the source plane; an empty result means nothing was cut, so the whole brep
            // goes on as a single piece.
            var splitPieces = SeamGeometry.SplitWithPlaneSurfaceCoveringProjection(sourceBrep, sourcePlane, tolerance, 0.05).ToList();
            if (splitPieces.Count == 0)
            {
                splitPieces.Add(sourceBrep);
            }

            foreach (var piece in splitPieces)
            {
                // Pieces whose centroid is closer to the source plane stay on the source side, and
                // the rest go on to the target split. With the source at x=0 and the target at
                // x=10, a centroid at x=-3 (3 vs 13) is source side and one at x=7 (7 vs 3)
                // becomes a target input.
                var centroid = SeamGeometry.BrepCentroid(piece);
                if (Math.Abs(sourcePlane.DistanceTo(centroid)) < Math.Abs(targetPlane.DistanceTo(centroid)))
                {
                    sourceSidePieces.Add((piece, sourceInputAttributes));
                }
                else
                {
                    targetInputs.Add((piece, sourceInputAttributes));
                }
            }
        }

        var seamPieces = new List<Brep>();
        var targetSidePieces = new List<(Brep Piece, ObjectAttributes? Attributes)>();
        foreach (var targetInput in targetInputs)
        {
            var targetBrep = targetInput.Piece;
            var targetAttributes = targetInput.Attributes;
            var splitPieces = SeamGeometry.SplitWithPlaneSurfaceCoveringProjection(targetBrep, targetPlane, tolerance, 0.05).ToList();
            if (splitPieces.Count == 0)
            {
                splitPieces.Add(targetBrep);
            }

            foreach (var piece in splitPieces)
            {
                var centroid = SeamGeometry.BrepCentroid(piece);
                var toTargetPlane = SeamGeometry.VectorCenterToPlanePerp(centroid, targetPlane, tolerance).dir;

                var toSourcePlane = SeamGeometry.VectorCenterToPlanePerp(centroid, sourcePlane, tolerance).dir;

                // A piece counts as seam band when the sum of the two direction vectors is shorter
                // than one of them, which needs them to point largely against each other. For
                // example, (5,0,0) and (-5,0,0) sum to zero and mark the band, while (-5,0,0) and
                // (-15,0,0) sum to length 20 and mark the target side.
                var additionProj = toTargetPlane + toSourcePlane;
                if (additionProj.Length < toTargetPlane.Length || additionProj.Length < toSourcePlane.Length)
                {
                    // Band pieces drop the original attributes; they get the seam layer when added
                    // below.
                    seamPieces.Add(piece);
                }
                else
                {
                    targetSidePieces.Add((piece, targetAttributes));
                }
            }
        }

        // Originals are removed only after all splitting, since the pieces are held in memory and
        // re-added below; the true argument deletes quietly.
        foreach (var brepId in selectedBreps)
        {
            _doc.Objects.Delete(brepId, true);
        }

        // Only a preselected cut line is removed here; a drawn line and the perpendicular
        // duplicates stay in the document.
        if (hasLinePreselection)
        {
            _doc.Objects.Delete(cutLineId, true);
        }

        var sourceFoldEdges = new List<BrepEdge>();
        var targetFoldEdges = new List<BrepEdge>();
        var fullJoinCount = 0;
        var partialJoinCount = 0;
        var noJoinCount = 0;

        // GetDirection is called with the planes in opposite order for each side, and each side's
        // folds are built along the negated result.
        var sourceDirection = SeamGeometry.GetDirection(sourcePlane, targetPlane, options.SeamLength);
        foreach (var (piece, sourceAttributes) in sourceSidePieces)
        {
            // A piece with no edge on the source plane was not cut by it, so it is re-added
            // unchanged with its attributes.
            var sourceEdges = SeamGeometry.BrepEdgesOnPlane(piece, sourcePlane, tolerance);
            if (sourceEdges.Count == 0)
            {
                _doc.Objects.AddBrep(piece, sourceAttributes);
                continue;
            }

            var seamFace = new SeamFace(options.FoldHeight, sourceEdges, sourcePlane, -sourceDirection, tolerance: tolerance, angleToleranceRadians: angleToleranceRadians);
            // Bottom edges of every fold are gathered per side for the optional annotation pass.
            sourceFoldEdges.AddRange(seamFace.Bottom);
            // The piece and its folds are added as one joined brep or as separate breps, depending
            // on how many folds joined, and the outcome feeds the summary counts.
            var outcome = TryJoinPieceWithFolds(piece, seamFace.Faces, tolerance, angleToleranceRadians, out var outputBreps);
            AddBrepsWithAttributes(outputBreps, sourceAttributes);
            CollectJoinOutcome(outcome, ref fullJoinCount, ref partialJoinCount, ref noJoinCount);
        }

        var targetDirection = SeamGeometry.GetDirection(targetPlane, sourcePlane, options.SeamLength);
        foreach (var (piece, targetAttributes) in targetSidePieces)
        {
            var targetEdges = SeamGeometry.BrepEdgesOnPlane(piece, targetPlane, tolerance);
            if (targetEdges.Count == 0)
            {
                _doc.Objects.AddBrep(piece, targetAttributes);
                continue;
            }

            var seamFace = new SeamFace(options.FoldHeight, targetEdges, targetPlane, -targetDirection, tolerance: tolerance, angleToleranceRadians: angleToleranceRadians);
            targetFoldEdges.AddRange(seamFace.Bottom);
            var outcome = TryJoinPieceWithFolds(piece, seamFace.Faces, tolerance, angleToleranceRadians, out var outputBreps);
            AddBrepsWithAttributes(outputBreps, targetAttributes);
            CollectJoinOutcome(outcome, ref fullJoinCount, ref partialJoinCount, ref noJoinCount);
        }

        // The seam layer is fetched or created hidden once; if that fails, band pieces are added
        // without explicit attributes.
        var seamLayerAttributes = CreateSeamLayerAttributes(_doc);
        foreach (var piece in seamPieces)
        {
            if (seamLayerAttributes is not null)
            {
                _doc.Objects.AddBrep(piece, seamLayerAttributes);
                continue;
            }

            _doc.Objects.AddBrep(piece);
        }

        if (options.CreateAnnotations)
        {
            // Source-side edges use UpperStartLength and target-side edges use LowerStartLength;
            // the other settings are shared.
            SeamGeometry.AddEdgeDim(_doc, sourceFoldEdges, options.UpperStartLength, options.HoleInterval, options.HoleHeight, options.TextHeight, "角码备注", "Arial");
            SeamGeometry.AddEdgeDim(_doc, targetFoldEdges, options.LowerStartLength, options.HoleInterval, options.HoleHeight, options.TextHeight, "角码备注", "Arial");
        }

        // Only pieces that received folds are counted, so no summary is printed when no piece
        // touched either plane.
        var totalJoinCount = fullJoinCount + partialJoinCount + noJoinCount;
        if (totalJoinCount > 0)
        {
            RhinoApp.WriteLine($"折边合并统计：完全并入 {fullJoinCount}，部分并入 {partialJoinCount}，未并入 {noJoinCount}。");
        }

        _doc.Views.Redraw();
        return Result.Success;
    }

    /// <summary>
    /// Joins each valid fold copy onto a growing copy of the piece, one at a time, so a fold that
    /// cannot connect is kept as its own brep without blocking the rest. Output is the merged brep
    /// followed by the unjoined folds. With three folds, all joined gives FullJoin, one left out
    /// gives PartialJoin, and none joined gives NoJoin while still outputting the folds.
    /// </summary>
    private static FoldJoinOutcome TryJoinPieceWithFolds(
        Brep? piece,
        IReadOnlyList<Brep> foldFaces,
        double tol,
        double angleTol,
        out List<Brep> outputBreps)
    {
        outputBreps = new List<Brep>();
        if (piece is null || !piece.IsValid)
        {
            // A null or invalid piece produces no output at all.
            return FoldJoinOutcome.NoJoin;
        }

        var basePiece = piece.DuplicateBrep();
        if (basePiece is null || !basePiece.IsValid)
        {
            outputBreps.Add(piece);
            return FoldJoinOutcome.NoJoin;
        }

        var validFolds = new List<Brep>();
        // Null or invalid folds are dropped and are not counted as unmerged.
        foreach (var fold in foldFaces ?? Array.Empty<Brep>())
        {
            var foldCopy = fold?.DuplicateBrep();
            if (foldCopy is not null && foldCopy.IsValid)
            {
                validFolds.Add(foldCopy);
            }
        }

        if (validFolds.Count == 0)
        {
            outputBreps.Add(basePiece);
            return FoldJoinOutcome.NoJoin;
        }

        var attempts = BuildJoinToleranceAttempts(tol);
        var merged = basePiece;
        var unmergedFolds = new List<Brep>();
        var successCount = 0;

        foreach (var foldCopy in validFolds)
        {
            if (!TryJoinBrepsIncrementally(merged, foldCopy, attempts, tol, angleTol, out var candidate))
            {
                unmergedFolds.Add(foldCopy);
                continue;
            }

            // Each success replaces the base, so later folds are joined onto the combined brep.
            merged = candidate;
            successCount++;
        }

        outputBreps.Add(merged);
        outputBreps.AddRange(unmergedFolds);

        if (successCount <= 0)
        {
            return FoldJoinOutcome.NoJoin;
        }

        return unmergedFolds.Count == 0
            ? FoldJoinOutcome.FullJoin
            : FoldJoinOutcome.PartialJoin;
    }

    /// <summary>
    /// Returns three join tolerances at 1x, 2x and 5x the model tolerance, each at least
    /// RhinoMath.ZeroTolerance. A tol of 0.01 gives {0.01, 0.02, 0.05}, and a tol of zero or less
    /// gives ZeroTolerance times 1, 2 and 5.
    /// </summary>
    private static double[] BuildJoinToleranceAttempts(double tol)
    {
        var baseTol = Math.Max(tol, RhinoMath.ZeroTolerance);
        return new[] { baseTol, Math.Max(baseTol * 2.0, RhinoMath.ZeroTolerance), Math.Max(baseTol * 5.0, RhinoMath.ZeroTolerance) };
    }

    /// <summary>
    /// Tries each tolerance in order and returns the first join that gives exactly one valid brep,
    /// with coplanar faces merged where possible.
    /// </summary>
    private static bool TryJoinBrepsIncrementally(Brep? baseBrep, Brep? foldBrep, IReadOnlyList<double> toleranceAttempts, double cleanupTol, double angleTol, out Brep? merged)
    {
        merged = null;
        if (baseBrep is null || !baseBrep.IsValid || foldBrep is null || !foldBrep.IsValid)
        {
            return false;
        }

        foreach (var attemptTol in toleranceAttempts)
        {
            // Fresh copies are made for each attempt so each tolerance starts from the unchanged
            // inputs.
            var baseCopy = baseBrep.DuplicateBrep();
            var foldCopy = foldBrep.DuplicateBrep();
            if (baseCopy is null || !baseCopy.IsValid || foldCopy is null || !foldCopy.IsValid)
            {
                continue;
            }

            var candidates = Brep.JoinBreps(new[] { baseCopy, foldCopy }, attemptTol);
            // More than one result means the two breps stayed apart at this tolerance, so the
            // next, looser one is tried.
            if (candidates is null || candidates.Length != 1)
            {
                continue;
            }

            var candidateBrep = candidates[0];
            if (candidateBrep is null || !candidateBrep.IsValid)
            {
                continue;
            }

            try
            {
                // The merge uses the unscaled model tolerance even when the join needed a looser
                // one.
                candidateBrep.MergeCoplanarFaces(cleanupTol, angleTol);
            }
            catch
            {
                // 降级为不合并，保留可用拼接结果
            }

            // An exception leaves the joined brep unmerged, but a merge that leaves it invalid
            // rejects this attempt.
            if (!candidateBrep.IsValid)
            {
                continue;
            }

            merged = candidateBrep;
            return true;
        }

        return false;
    }

    private static void CollectJoinOutcome(FoldJoinOutcome outcome, ref int fullJoinCount, ref int partialJoinCount, ref int noJoinCount)
    {
        // NoJoin and any other value fall to the default branch.
        switch (outcome)
        {
            case FoldJoinOutcome.FullJoin:
                fullJoinCount++;
                break;
            case FoldJoinOutcome.PartialJoin:
                partialJoinCount++;
                break;
            default:
                noJoinCount++;
                break;
        }
    }

    private static bool TryMeasureCurveGap(
        RhinoDoc doc,
        Guid firstCurveId,
        Guid secondCurveId,
        out double gap)
    {
        gap = 0.0;
        if (!TryGetCurve(doc, firstCurveId, out var firstCurve))
        {
            return false;
        }

        if (!TryGetCurve(doc, secondCurveId, out var secondCurve))
        {
            return false;
        }

        var direct = MinSampleDistance(firstCurve, secondCurve);
        var reversed = MinSampleDistance(secondCurve, firstCurve);
        gap = Math.Min(direct, reversed);
        return !double.IsNaN(gap) && !double.IsInfinity(gap);
    }

    /// <summary>
    /// Succeeds only for a valid curve object; on failure, curve is null despite its non-nullable
    /// type.
    /// </summary>
    private static bool TryGetCurve(RhinoDoc doc, Guid objectId, out Curve curve)
    {
        curve = null!;
        if (doc is null || objectId == Guid.Empty)
        {
            return false;
        }

        var rhObj = doc.Objects.FindId(objectId);
        if (rhObj?.Geometry is not Curve c || !c.IsValid)
        {
            return false;
        }

        curve = c;
        return true;
    }

    /// <summary>
    /// Samples only the start, middle and end of source, so the result can be larger than the true
    /// minimum distance but never smaller. It stays PositiveInfinity for invalid curves or when no
    /// closest point is found.
    /// </summary>
    private static double MinSampleDistance(Curve source, Curve target)
    {
        if (source is null || target is null || !source.IsValid || !target.IsValid)
        {
            return double.PositiveInfinity;
        }

        var domain = source.Domain;
        var t0 = domain.T0;
        var t1 = domain.T1;
        var mid = (t0 + t1) * 0.5;

        var seeds = new[] { t0, mid, t1 };
        var best = double.PositiveInfinity;
        foreach (var seed in seeds)
        {
            var pt = source.PointAt(seed);
            if (!target.ClosestPoint(pt, out var tParam))
            {
                continue;
            }

            var closest = target.PointAt(tParam);
            var d = pt.DistanceTo(closest);
            if (d < best)
            {
                best = d;
            }
        }

        return best;
    }

    /// <summary>
    /// Null or invalid breps are skipped and the rest are added with the given attributes.
    /// </summary>
    private void AddBrepsWithAttributes(IEnumerable<Brep> breps, ObjectAttributes? attrs)
    {
        foreach (var brep in breps)
        {
            if (brep is null || !brep.IsValid)
            {
                continue;
            }

            _doc.Objects.AddBrep(brep, attrs);
        }
    }

    /// <summary>
    /// Returns the unit normal of the active viewport's construction plane, or world Z when there
    /// is no active view or the normal cannot be unitized.
    /// </summary>
    private static Vector3d ResolveActiveCPlaneNormal(RhinoDoc doc)
    {
        var activeView = doc?.Views?.ActiveView;
        if (activeView is null)
        {
            return Vector3d.ZAxis;
        }

        var normal = activeView.ActiveViewport.ConstructionPlane().ZAxis;
        if (!normal.Unitize())
        {
            return Vector3d.ZAxis;
        }

        return normal;
    }

    /// <summary>
    /// Returns attributes that point at the seam layer. An existing visible layer is hidden and the
    /// change stored with Modify, and a missing layer is created hidden. Returns null when the
    /// document, layer table or layer creation is unavailable.
    /// </summary>
    private static ObjectAttributes? CreateSeamLayerAttributes(RhinoDoc doc)
    {
        if (doc is null)
        {
            return null;
        }

        var layerTable = doc.Layers;
        if (layerTable is null)
        {
            return null;
        }

        var layerIndex = layerTable.FindByFullPath(SeamLayerName, -2147483647);
        if (layerIndex >= 0)
        {
            var existingLayer = layerTable[layerIndex];
            if (existingLayer.IsVisible)
            {
                existingLayer.IsVisible = false;
                layerTable.Modify(existingLayer, layerIndex, true);
            }

            return new ObjectAttributes { LayerIndex = layerIndex };
        }

        var layer = new Layer { Name = SeamLayerName, IsVisible = false };
        var newLayerIndex = layerTable.Add(layer);
        if (newLayerIndex < 0)
        {
            return null;
        }

        return new ObjectAttributes { LayerIndex = newLayerIndex };
    }

    /// <summary>
    /// Result of joining folds onto one piece, tallied into the summary by CollectJoinOutcome.
    /// </summary>
    private enum FoldJoinOutcome
    {
        NoJoin = 0,
        PartialJoin = 1,
        FullJoin = 2,
    }
}
