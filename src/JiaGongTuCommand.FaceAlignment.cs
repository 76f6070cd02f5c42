/*
 * Orients a part brep for drawing output. AlignFaceEdgesToXAxis copies the brep and uses
 * FindLinearFace and CollectLinearEdges to pick the largest face that has straight edges. It then
 * rotates the copy about Z through a given center so that the longest such edge, projected to XY,
 * lies along ±X; NormalizeAngle helps choose the smaller of the two possible turns.
 * CreateAxonSourceBrepFromCopyPose works on an already oriented brep and mirrors a copy across the
 * world XZ plane when its largest Y-facing planar face sits on the +Y side.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;

namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        #region Build planar frame section
        /// <summary>
        /// 在含线性边的面中挑选面积最大的面，并返回其线性边
        /// </summary>
        private static (BrepFace? Face, List<BrepEdge> LinearEdges) FindLinearFace(Brep brep, double tolerance)
        {
            BrepFace? bestFace = null;
            List<BrepEdge> bestEdges = new List<BrepEdge>();
            // Starting from MinValue lets the first face with any straight edge win even if its
            // area computes to 0; later faces replace it only with strictly greater area, so ties
            // keep the earlier face.
            double bestArea = double.MinValue;

            foreach (BrepFace face in brep.Faces)
            {
                List<BrepEdge> linearEdges = CollectLinearEdges(face, tolerance);
                if (linearEdges.Count == 0)
                    continue;

                // Area is measured on a single-face copy so that trims are respected; a face whose
                // copy fails is skipped entirely.
                Brep? faceBrep = face.DuplicateFace(true);
                if (faceBrep is null)
                    continue;

                AreaMassProperties? properties = AreaMassProperties.Compute(faceBrep);
                double area = properties?.Area ?? 0.0;

                if (area > bestArea)
                {
                    bestArea = area;
                    bestFace = face;
                    bestEdges = linearEdges;
                }
            }

            return (bestFace, bestEdges);
        }

        private static List<BrepEdge> CollectLinearEdges(BrepFace face, double tolerance)
        {
            List<BrepEdge> result = new List<BrepEdge>();

            // Every loop is walked, inner ones included, so edges around holes count too; the list
            // is not deduplicated.
            foreach (BrepLoop loop in face.Loops)
            {
                foreach (BrepTrim trim in loop.Trims)
                {
                    BrepEdge? edge = trim.Edge;
                    if (edge is null)
                        continue;

                    if (edge.IsLinear(tolerance))
                        result.Add(edge);
                }
            }

            return result;
        }

        private static Vector3d FindLongestEdgeDirection(IEnumerable<BrepEdge> edges)
        {
            double maxLength = 0.0;
            // The result is the raw start-to-end chord, not unitized, so its length equals the
            // edge length; it stays Zero when edges is empty or every edge has zero length.
            Vector3d bestDirection = Vector3d.Zero;

            foreach (BrepEdge edge in edges)
            {
                Vector3d direction = edge.PointAtEnd - edge.PointAtStart;
                double length = direction.Length;
                if (length > maxLength)
                {
                    maxLength = length;
                    bestDirection = direction;
                }
            }

            return bestDirection;
        }
        #endregion

        #region Align to XY plane (X outward)
        // 将最大平面的“最长边”投影到 XY 并绕 Z 轴旋转至与 X 轴平行；若已有边与 X 轴平行，则不再旋转。
        private static Brep AlignFaceEdgesToXAxis(Brep brep, Point3d center, double tolerance)
        {

            Brep? aligned = brep.DuplicateBrep();

            var (face, edges) = FindLinearFace(aligned, tolerance);

            if (face is null || edges.Count ==0)
                return aligned;

            Vector3d axis = Vector3d.ZAxis;
            Vector3d? chosenDirection = null;
            double maxLength = 0.0;

            Vector3d xAxis = Vector3d.XAxis;

            // Edges whose XY projection is this short are ignored because their direction is not
            // dependable.
            double minLength = Math.Max(DistanceTolerance, tolerance * 0.1);

            foreach (BrepEdge edge in edges)
            {
                Point3d pointStart = edge.PointAtStart;
                Point3d pointEnd = edge.PointAtEnd;

                // Z is dropped so that only the plan-view direction drives the rotation about Z.
                Vector3d segment = new Vector3d(
                    pointEnd.X - pointStart.X,
                    pointEnd.Y - pointStart.Y,
                    0.0);

                double segmentLength = segment.Length;
                if (segmentLength <= minLength)
                    continue;

                Vector3d normalized = segment;
                if (!normalized.Unitize())
                    continue;

                // A dot product of 0.99999 allows about 0.26 degrees; as soon as any qualifying
                // edge is this close to ±X, the copy is returned unrotated, even if a longer edge
                // points elsewhere.
                if (Math.Abs(Vector3d.Multiply(normalized, xAxis)) >= 0.99999)
                {
                    return aligned;
                }

                if (segmentLength > maxLength)
                {
                    maxLength = segmentLength;
                    chosenDirection = normalized;
                }
            }

            if (chosenDirection is null)
                return aligned;

            double angle = Math.Atan2(chosenDirection.Value.Y, chosenDirection.Value.X);

            // The chosen edge already runs along +X or -X.
            if (Math.Abs(angle) <= 1e-5 || Math.Abs(Math.Abs(angle) - Math.PI) <= 1e-5)
                return aligned;

            // Example: for an edge at 150°, candidate1 is -150° and candidate2 is 30°, so the 30°
            // turn is used and the edge ends along -X; for an edge at 30°, -30° wins and the edge
            // ends along +X.
            double rotationCandidate1 = NormalizeAngle(-angle);
            double rotationCandidate2 = NormalizeAngle(Math.PI - angle);

            double rotationAngle = Math.Abs(rotationCandidate1) <= Math.Abs(rotationCandidate2)
                ? rotationCandidate1
                : rotationCandidate2;

            if (Math.Abs(rotationAngle) <= 1e-5)
                return aligned;

            // The axis runs parallel to Z through center, so center stays fixed.
            Transform rotation = Transform.Rotation(rotationAngle, axis, center);
            aligned.Transform(rotation);
            return aligned;
        }
        #endregion

        #region CreateAxonBrep
        /// <summary>
        /// 基于复制平面对齐后的几何：若面积最大的 Y 向平面位于 +Y 一侧，则沿 XZ 平面镜像。
        /// </summary>
        private static Brep CreateAxonSourceBrepFromCopyPose(Brep orientedBrep, double tolerance)
        {
            Brep? duplicate = orientedBrep.DuplicateBrep();
            if (duplicate is null || !duplicate.IsValid)
                return orientedBrep;

            BoundingBox localBox = duplicate.GetBoundingBox(true);
            if (!localBox.IsValid)
                return duplicate;

            double depth = Math.Abs(localBox.Max.Y - localBox.Min.Y);
            double minSize = Math.Max(tolerance, DistanceTolerance);
            // Bodies thinner than ten times minSize in Y are left as they are.
            if (depth <= minSize * 10.0)
                return duplicate;

            double bestArea = 0.0;
            double bestCenterY = double.NaN;

            foreach (BrepFace face in duplicate.Faces)
            {
                if (face is null || !TryGetPlane(face, out Plane plane))
                    continue;

                Vector3d normal = plane.Normal;
                if (!normal.Unitize())
                    continue;

                // 0.999 accepts normals within about 2.6 degrees of ±Y; the sign is ignored, so
                // faces on both sides compete.
                double alignment = Math.Abs(Vector3d.Multiply(normal, Vector3d.YAxis));
                if (alignment < 0.999)
                    continue;

                double area;
                try
                {
                    Brep? faceBrep = face.DuplicateFace(true);
                    area = faceBrep != null
                        ? AreaMassProperties.Compute(faceBrep)?.Area ?? 0.0
                        : 0.0;
                }
                catch
                {
                    area = 0.0;
                }

                // Strictly greater, so the first of several equal-area faces is kept.
                if (area <= bestArea)
                    continue;

                bestArea = area;
                BoundingBox faceBox = face.GetBoundingBox(true);
                bestCenterY = faceBox.IsValid ? faceBox.Center.Y : double.NaN;
            }

            // Returns unchanged when there is no Y-facing planar face with measurable area, or
            // when the winning face's box was invalid.
            if (bestArea <= RhinoMath.ZeroTolerance || double.IsNaN(bestCenterY))
                return duplicate;

            double bodyCenterY = localBox.Center.Y;
            // Example: a body spanning Y 0 to 10 has its center at 5; if the biggest such face
            // lies at Y 10, the copy is mirrored.
            if (bestCenterY > bodyCenterY + minSize)
            {
                // The mirror plane passes through the world origin, not the body center, so y
                // becomes -y: the example body moves to Y -10 to 0, with that face at -10.
                var mirror = Transform.Mirror(new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis));
                if (mirror.IsValid)
                    duplicate.Transform(mirror);
            }

            return duplicate;
        }
        #endregion

        private static double NormalizeAngle(double angle)
        {
            double twoPi = Math.PI * 2.0;
            // Only angles outside (-π, π] are wrapped; for example, 270° becomes (450° % 360°) -
            // 180° = -90°. Here -angle already lies inside that range, and π - angle lies in (0,
            // 2π), so only the second input can need wrapping.
            if (angle <= -Math.PI || angle > Math.PI)
                angle = (angle + Math.PI) % twoPi - Math.PI;
            return angle;
        }
    }
}
