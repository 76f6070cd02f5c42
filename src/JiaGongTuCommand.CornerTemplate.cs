/*
 * Loads and caches the corner template, and provides the geometry helpers used to turn split
 * pieces into one solid. GetCornerTemplate reads the raw template geometry and finds an insertion
 * point, preferring a concave vertex of a closed planar polyline and falling back to the
 * bounding-box minimum. It translates every remaining brep, extrusion, surface and curve so that
 * point sits at the origin, then fits a placement plane and resolves the tagged inner-face
 * reference. Results are kept in shared static fields (s_cornerTemplate, s_cornerInnerDir,
 * s_cornerInnerFaceNormal, s_cornerInnerFacePoint and their flags), which later fitting code
 * reads. The solid helpers try the pieces as they are, then Brep.CreateSolid, then Brep.JoinBreps,
 * and keep the largest solid each stage yields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        /// <summary>
        /// Returns true with one solid built from the given pieces, or false with solid null. Null
        /// or invalid inputs are dropped, and the rest are duplicated, so the caller's breps are
        /// never handed on or altered here. If no valid piece remains, nothing is attempted. Each
        /// stage is tried only when the previous one produced no solid, so a piece that is already
        /// closed wins over any joined result.
        /// </summary>
        private static bool TryCreateSolidBrep(IEnumerable<Brep> sourceBreps, double tolerance, out Brep solid)
        {
            solid = null;
            if (sourceBreps == null)
            {
                return false;
            }

            var validPieces = sourceBreps
                .Where(b => b != null && b.IsValid)
                .Select(b => b.DuplicateBrep())
                .Where(b => b != null && b.IsValid)
                .ToList();
            if (validPieces.Count == 0)
            {
                return false;
            }

            // Fallback path: some split sub-volumes may need join/cap to form a legal solid.
            solid = SelectSolidCandidate(validPieces, tolerance);
            if (solid != null)
            {
                return true;
            }

            // Brep.CreateSolid rebuilds closed volumes from the pieces' faces. Its output goes
            // through the same filter and capping as the raw pieces did.
            var joinedVolumes = Brep.CreateSolid(validPieces, tolerance);
            solid = SelectSolidCandidate(joinedVolumes, tolerance);
            if (solid != null)
            {
                return true;
            }

            // This is the last resort. Joined open shells still get a chance to become solid
            // through CapPlanarHoles inside SelectSolidCandidate.
            var joined = Brep.JoinBreps(validPieces, tolerance);
            solid = SelectSolidCandidate(joined, tolerance);
            return solid != null;
        }

        /// <summary>
        /// Keeps each valid brep that is already solid, plus any open one that becomes solid after
        /// its planar holes are capped. It returns SelectLargestBrep's choice among them, or null
        /// when the input is null or nothing qualifies.
        /// </summary>
        private static Brep SelectSolidCandidate(IEnumerable<Brep> breps, double tolerance)
        {
            if (breps == null)
            {
                return null;
            }

            var candidates = new List<Brep>();
            foreach (var brep in breps)
            {
                if (brep == null || !brep.IsValid)
                {
                    continue;
                }

                if (brep.IsSolid)
                {
                    candidates.Add(brep);
                    continue;
                }

                // Capping can throw on awkward geometry. The exception is swallowed so that one
                // bad piece only drops out of the candidates and does not abort the whole search.
                try
                {
                    var capped = brep.CapPlanarHoles(tolerance);
                    if (capped != null && capped.IsValid && capped.IsSolid)
                    {
                        candidates.Add(capped);
                    }
                }
                catch
                {
                    // ignored
                }
            }

            return SelectLargestBrep(candidates.ToArray());
        }

        /// <summary>
        /// Reduces a list of corner breps to a single output brep where possible. A null list gives
        /// a new empty list, and a list of zero or one brep is returned unchanged, as the same
        /// instance. Otherwise it returns a one-item list holding a solid, or else the largest
        /// joined brep. When both attempts fail, it returns the original list itself.
        /// </summary>
        private static List<Brep> CollapseCornerBrepsForOutput(List<Brep> breps, double tolerance)
        {
            if (breps == null || breps.Count <= 1)
            {
                return breps ?? new List<Brep>();
            }

            if (TryCreateSolidBrep(breps, tolerance, out var solid) && solid != null && solid.IsValid)
            {
                return new List<Brep> { solid };
            }

            // Reached only when no solid could be formed. Joining may still merge the pieces into
            // one open brep, which is preferred over handing back separate pieces.
            var joined = Brep.JoinBreps(breps, tolerance);
            if (joined == null || joined.Length == 0)
            {
                return breps;
            }

            var largest = SelectLargestBrep(joined);
            if (largest != null && largest.IsValid)
            {
                return new List<Brep> { largest };
            }

            return breps;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Float, so "1.5" and "-2e3" succeed.
        /// "1,5" fails, because Float allows no thousands separator and the invariant decimal mark
        /// is a dot.
        /// </summary>
        private static bool TryParseDouble(string raw, out double value)
        {
            return double.TryParse(
                raw,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Builds the corner template once and returns the cached instance on every later call.
        /// Failures return null and leave s_cornerTemplate unset, so the next call reloads from
        /// scratch. The static inner-face and inner-direction fields are overwritten on each such
        /// attempt. They can already be set even when this call returns null at the no-geometry
        /// check.
        /// </summary>
        private static CornerTemplate GetCornerTemplate(double tolerance)
        {
            if (s_cornerTemplate != null)
            {
                return s_cornerTemplate;
            }

            var rawTemplate = TemplateLoader.LoadCornerTemplate();
            if (rawTemplate == null || rawTemplate.Count == 0)
            {
                WriteCornerFitDiagnostic("[CornerTemplate] failed: TemplateLoader.LoadCornerTemplate returned empty result.");
                return null;
            }

            var raw = rawTemplate.Select(r => r.Item1).Where(g => g != null).ToList();
            if (raw.Count == 0)
            {
                WriteCornerFitDiagnostic("[CornerTemplate] failed: template geometries are empty.");
                return null;
            }

            // The polyline-based search also yields an inward direction. When it fails, only a
            // point is sought, with the same concave-vertex rule but in world XY. If that fails as
            // well, the bounding-box minimum is used, so insertion is always a set point
            // afterwards.
            Vector3d innerDir = Vector3d.Unset;
            bool hasInnerDir = TryGetCornerInsertionAndInnerDir(raw, out var insertion, out innerDir);
            if (!hasInnerDir)
            {
                if (!TryFindCornerInsertionPoint(raw, out insertion))
                {
                    insertion = FallbackCornerInsertionPoint(raw);
                }
            }

            // This has to run before the copy loop, because it supplies the indices of a
            // single-face marker that must be left out of the template volume.
            s_cornerHasInnerFaceNormal = TryGetCornerInnerFaceNormal(rawTemplate, out s_cornerInnerFaceNormal, out var skipIndices, out var markedIndex);
            var innerFacePointRaw = Point3d.Unset;
            // The marker's face centroid is read from the untransformed geometry here. It is moved
            // into template space further down with the same translation as everything else.
            if (markedIndex >= 0 && markedIndex < rawTemplate.Count)
            {
                var markedGeo = rawTemplate[markedIndex].Item1;
                if (markedGeo != null && TryExtractFaceNormal(markedGeo, out _, out _, out var markedPoint) && markedPoint.IsValid)
                {
                    innerFacePointRaw = markedPoint;
                }
            }

            // Shifting by minus the insertion point puts the corner at the origin. For example, an
            // insertion point at (10, 5, 0) maps to (0, 0, 0), and a point at (12, 5, 0) maps to
            // (2, 0, 0).
            var xform = Transform.Translation(-insertion.X, -insertion.Y, -insertion.Z);
            var breps = new List<Brep>();
            var curves = new List<Curve>();
            var bbox = BoundingBox.Empty;
            // Each geometry is copied before transforming, so the loaded template data stays in
            // its original position. Extrusions and surfaces are converted to breps, and invalid
            // results are dropped. Curves are kept separately. The bounding box grows only from
            // geometry that is kept.
            for (int i = 0; i < rawTemplate.Count; i++)
            {
                if (skipIndices != null && skipIndices.Contains(i))
                {
                    continue;
                }

                var src = rawTemplate[i].Item1;
                if (src == null)
                {
                    continue;
                }

                var dup = src.Duplicate();
                if (dup == null)
                {
                    continue;
                }

                dup.Transform(xform);
                if (dup is Brep b)
                {
                    if (!b.IsValid)
                    {
                        continue;
                    }
                    breps.Add(b);
                    bbox = UnionBox(bbox, b.GetBoundingBox(true));
                    continue;
                }

                if (dup is Extrusion ext)
                {
                    var brep = ext.ToBrep();
                    if (brep != null && brep.IsValid)
                    {
                        breps.Add(brep);
                        bbox = UnionBox(bbox, brep.GetBoundingBox(true));
                    }
                    continue;
                }

                if (dup is Surface surf)
                {
                    var brep = Brep.CreateFromSurface(surf);
                    if (brep != null && brep.IsValid)
                    {
                        breps.Add(brep);
                        bbox = UnionBox(bbox, brep.GetBoundingBox(true));
                    }
                    continue;
                }

                if (dup is Curve crv)
                {
                    if (crv.IsValid)
                    {
                        curves.Add(crv);
                        bbox = UnionBox(bbox, crv.GetBoundingBox(true));
                    }
                }
            }

            if (breps.Count == 0 && curves.Count == 0)
            {
                WriteCornerFitDiagnostic("[CornerTemplate] failed: no valid breps or curves remain after template preprocessing.");
                return null;
            }

            // The plane comes from the translated breps when TryGetTemplatePlacementPlane
            // succeeds, and is world XY otherwise.
            var templatePlane = TryGetTemplatePlacementPlane(breps, insertion, tolerance, out var fittedTemplatePlane)
                ? fittedTemplatePlane
                : Plane.WorldXY;
            // The inner direction is projected onto the plane by removing its component along the
            // unit normal. For example, with normal (0,0,1), the direction (0.6,0,0.8) becomes
            // (0.6,0,0) and then (1,0,0) after unitizing. A direction parallel to the normal
            // collapses to zero and clears hasInnerDir, as does a normal that cannot be unitized.
            if (hasInnerDir && templatePlane.IsValid)
            {
                var normal = templatePlane.Normal;
                if (normal.Unitize())
                {
                    innerDir -= normal * Vector3d.Multiply(innerDir, normal);
                    if (!innerDir.Unitize())
                    {
                        hasInnerDir = false;
                    }
                }
                else
                {
                    hasInnerDir = false;
                }
            }

            if (hasInnerDir && templatePlane.IsValid)
            {
                var normal = templatePlane.Normal;
                if (normal.Unitize())
                {
                    innerDir -= normal * Vector3d.Multiply(innerDir, normal);
                    if (!innerDir.Unitize())
                    {
                        hasInnerDir = false;
                    }
                }
                else
                {
                    hasInnerDir = false;
                }
            }
            // The bounding-box centre serves as a reference point, and the origin is used when
            // nothing contributed a valid box.
            var bulkCenter = bbox.IsValid ? bbox.Center : Point3d.Origin;
            var bulkPoint = ComputeTemplateBulkPoint(breps, curves, templatePlane, bulkCenter);
            s_cornerInnerDir = innerDir;
            s_cornerHasInnerDir = hasInnerDir;

            var innerFacePoint = Point3d.Unset;
            var hasInnerFacePoint = false;
            if (innerFacePointRaw.IsValid)
            {
                innerFacePoint = innerFacePointRaw;
                // The marker point gets the same translation as the breps, so it lies in template
                // space before the face-plane check below uses it.
                if (xform.IsValid)
                {
                    innerFacePoint.Transform(xform);
                }
                hasInnerFacePoint = innerFacePoint.IsValid;
            }

            s_cornerInnerFacePoint = hasInnerFacePoint ? innerFacePoint : Point3d.Unset;
            s_cornerHasInnerFacePoint = s_cornerInnerFacePoint.IsValid;
            if (!s_cornerHasInnerFacePoint)
            {
                WriteCornerFitDiagnostic("[CornerTemplate] failed: CornerInnerFace marker point is missing; run MarkCornerInnerFace on a sub-face.");
            }
            // This runs only when both a tagged normal and a tagged point exist. The resolved face
            // normal replaces the tagged one. The offset between the tagged point and the resolved
            // face plane is compared to a tolerance of at least 1e-3: a tolerance of 0.01 gives
            // 0.05, and 1e-5 gives 1e-3. An offset beyond that only writes a diagnostic; loading
            // continues.
            if (s_cornerHasInnerFaceNormal
                && s_cornerHasInnerFacePoint
                && TryResolveTemplateInnerFaceReference(
                    breps,
                    s_cornerInnerFaceNormal,
                    s_cornerInnerFacePoint,
                    hasTaggedPoint: true,
                    tolerance,
                    out var canonicalNormal,
                    out _,
                    out var offset))
            {
                s_cornerInnerFaceNormal = canonicalNormal;
                var tolHit = Math.Max(tolerance * 5.0, 1e-3);
                if (offset > tolHit)
                {
                    WriteCornerFitDiagnostic(string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "[CornerTemplate] failed: tagged CornerInnerFace point is off resolved face plane, offset={0:F4}, tol={1:F4}",
                        offset,
                        tolHit));
                }
            }
            // A constraint that cannot be resolved is logged but does not stop loading. The
            // template is then built with FaceEdgeConstraintRef.Unset, and the loaded diagnostic
            // reports hasConstraint as false.
            var constraint = FaceEdgeConstraintRef.Unset;
            if (!TryBuildCornerConstraintReference(breps, templatePlane, tolerance, out constraint))
            {
                WriteCornerFitDiagnostic("[CornerTemplate] failed: cannot resolve unique CornerInnerFace + ContactEdge reference.");
            }
            WriteCornerFitDiagnostic(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "[CornerTemplate] loaded: breps={0} curves={1} hasInnerDir={2} hasInnerFaceNormal={3} hasInnerFacePoint={4} hasConstraint={5}",
                breps.Count,
                curves.Count,
                s_cornerHasInnerDir,
                s_cornerHasInnerFaceNormal,
                s_cornerHasInnerFacePoint,
                constraint.IsValid));
            s_cornerTemplate = new CornerTemplate(breps, curves, templatePlane, bulkCenter, bulkPoint, constraint);

            return s_cornerTemplate;
        }

        /// <summary>
        /// Among the entries tagged as the corner inner face, picks the one whose largest planar
        /// face has the greatest area, and returns that face's unit normal and its index. The area
        /// must strictly exceed the current best, so a zero-area face never wins and ties keep the
        /// earlier entry. A marker is listed in skipIndices only when it is a surface or a one-face
        /// brep. A multi-face tagged solid stays part of the template volume.
        /// </summary>
        private static bool TryGetCornerInnerFaceNormal(
            IReadOnlyList<(GeometryBase Geometry, ObjectAttributes Attributes)> raw,
            out Vector3d normal,
            out HashSet<int> skipIndices,
            out int markedIndex)
        {
            normal = Vector3d.Unset;
            skipIndices = null;
            markedIndex = -1;
            if (raw == null || raw.Count == 0)
            {
                return false;
            }

            var bestArea = 0.0;
            var bestNormal = Vector3d.Unset;
            var bestIndex = -1;
            for (int i = 0; i < raw.Count; i++)
            {
                var (geo, attr) = raw[i];
                if (geo == null || attr == null)
                {
                    continue;
                }

                if (!IsCornerInnerFaceTag(attr))
                {
                    continue;
                }

                if (!TryExtractFaceNormal(geo, out var n, out var area, out _))
                {
                    continue;
                }

                if (area <= bestArea || !n.IsValid || n.Length <= RhinoMath.ZeroTolerance)
                {
                    continue;
                }

                bestArea = area;
                bestNormal = n;
                bestIndex = i;
            }

            if (bestIndex < 0)
            {
                return false;
            }

            if (!bestNormal.Unitize())
            {
                return false;
            }

            normal = bestNormal;
            markedIndex = bestIndex;
            if (raw[bestIndex].Geometry is Surface || (raw[bestIndex].Geometry is Brep b && b.Faces.Count == 1))
            {
                // Marker geometry is a single sub-face; skip it from the base volume.
                skipIndices = new HashSet<int> { bestIndex };
            }
            return true;
        }

        /// <summary>
        /// An entry counts as tagged if any one of three things holds. Its object name equals
        /// CornerInnerFaceTag, ignoring case. Or it has a non-blank user string stored under
        /// CornerInnerFaceTag as the key. Or its user string under LayerUserKey equals the tag,
        /// again ignoring case.
        /// </summary>
        private static bool IsCornerInnerFaceTag(ObjectAttributes attr)
        {
            if (attr == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(attr.Name)
                && attr.Name.Equals(CornerInnerFaceTag, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(attr.GetUserString(CornerInnerFaceTag)))
            {
                return true;
            }

            var layer = attr.GetUserString(LayerUserKey);
            if (!string.IsNullOrWhiteSpace(layer)
                && layer.Equals(CornerInnerFaceTag, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts a brep, extrusion or surface to a brep, then picks the face with the largest
        /// area among those for which TryGetPlane yields a plane. It reports that plane's normal,
        /// the area, and a centre point. Other geometry types, or breps without faces, return
        /// false.
        /// </summary>
        private static bool TryExtractFaceNormal(GeometryBase geo, out Vector3d normal, out double area, out Point3d center)
        {
            normal = Vector3d.Unset;
            area = 0.0;
            center = Point3d.Unset;
            if (geo == null)
            {
                return false;
            }

            Brep brep = null;
            if (geo is Brep b)
            {
                brep = b;
            }
            else if (geo is Extrusion ext)
            {
                brep = ext.ToBrep();
            }
            else if (geo is Surface surf)
            {
                brep = Brep.CreateFromSurface(surf);
            }

            if (brep == null || brep.Faces.Count == 0)
            {
                return false;
            }

            var best = Plane.Unset;
            BrepFace bestFace = null;
            var bestArea = 0.0;
            foreach (var f in brep.Faces)
            {
                if (f == null || !TryGetPlane(f, out var p))
                {
                    continue;
                }

                var fArea = 0.0;
                // Area is measured on a duplicated single face. A failed or throwing computation
                // counts as zero area, so that face is never chosen.
                try
                {
                    var faceBrep = f.DuplicateFace(true);
                    fArea = AreaMassProperties.Compute(faceBrep)?.Area ?? 0.0;
                }
                catch
                {
                    fArea = 0.0;
                }

                if (fArea <= bestArea)
                {
                    continue;
                }

                bestArea = fArea;
                best = p;
                bestFace = f;
            }

            if (bestFace == null || !best.IsValid || bestArea <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            normal = best.Normal;
            area = bestArea;
            // The centre is the face's area centroid when that can be computed. Otherwise it is
            // the surface point at the middle of both parameter domains, which may differ from the
            // centroid on trimmed faces.
            try
            {
                var faceBrep = bestFace.DuplicateFace(true);
                var mp = AreaMassProperties.Compute(faceBrep);
                if (mp != null && mp.Centroid.IsValid)
                {
                    center = mp.Centroid;
                }
            }
            catch
            {
                center = Point3d.Unset;
            }
            if (!center.IsValid && bestFace != null)
            {
                var u = bestFace.Domain(0).ParameterAt(0.5);
                var v = bestFace.Domain(1).ParameterAt(0.5);
                var p = bestFace.PointAt(u, v);
                if (p.IsValid)
                {
                    center = p;
                }
            }
            return normal.IsValid;
        }

        /// <summary>
        /// Scans closed polylines of at least four points, meaning three distinct vertices plus the
        /// closing point, that fit a plane. In each, it takes the concave vertex with the widest
        /// edge angle, and keeps the best such vertex across all polylines. A candidate only
        /// replaces the current best when its angle is strictly larger and its direction test below
        /// succeeds.
        /// </summary>
        private static bool TryGetCornerInsertionAndInnerDir(IEnumerable<GeometryBase> geometries, out Point3d insertion, out Vector3d innerDir)
        {
            insertion = Point3d.Unset;
            innerDir = Vector3d.Unset;
            var bestAngle = 0.0;
            var found = false;

            foreach (var geo in geometries)
            {
                var curve = geo as Curve;
                if (curve == null || !curve.TryGetPolyline(out var polyline))
                {
                    continue;
                }

                if (!polyline.IsClosed || polyline.Count < 4)
                {
                    continue;
                }

                if (!TryGetPolylinePlane(polyline, out var plane))
                {
                    continue;
                }

                if (!TryFindConcaveVertexWithNeighbors(polyline, plane, out var prev, out var curr, out var next, out var angle))
                {
                    continue;
                }

                if (found && angle <= bestAngle)
                {
                    continue;
                }

                var v0 = prev - curr;
                var v1 = next - curr;
                if (!v0.Unitize() || !v1.Unitize())
                {
                    continue;
                }

                // Bisector of the two edges sharing the concave corner.
                var dir = v0 + v1;
                if (!dir.Unitize())
                {
                    continue;
                }

                var ptsLocal = ToPlanePolyline(polyline, plane);
                if (ptsLocal == null || ptsLocal.Count < 3)
                {
                    continue;
                }

                // The probe distance is 1% of the polyline's 2D diagonal, but never less than 1. A
                // diagonal of 500 gives 5, and a diagonal of 50 gives 1.
                var scale = Math.Max(1.0, ComputePolylineScale(ptsLocal) * 0.01);
                var probePos = curr + dir * scale;
                var probeNeg = curr - dir * scale;
                if (!plane.RemapToPlaneSpace(probePos, out var probePosLocal))
                {
                    continue;
                }
                if (!plane.RemapToPlaneSpace(probeNeg, out var probeNegLocal))
                {
                    continue;
                }

                // Probing both ways along the bisector tells which side the polygon covers. If
                // both probes land on the same side, the direction is ambiguous and the vertex is
                // skipped.
                var posInside = IsPointInPolygon(ptsLocal, new Point2d(probePosLocal.X, probePosLocal.Y));
                var negInside = IsPointInPolygon(ptsLocal, new Point2d(probeNegLocal.X, probeNegLocal.Y));
                if (posInside == negInside)
                {
                    continue;
                }

                bestAngle = angle;
                insertion = curr;
                // The result points toward the probe that fell outside the polygon. If the
                // positive probe is inside, the direction is flipped to minus dir; if it is
                // outside, dir is kept.
                innerDir = posInside ? -dir : dir;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// This is the fallback search that returns only a point. It uses the same polyline filters
        /// and the same widest-concave-vertex rule, but needs no plane fit or probe test.
        /// </summary>
        private static bool TryFindCornerInsertionPoint(IEnumerable<GeometryBase> geometries, out Point3d insertion)
        {
            insertion = Point3d.Unset;
            var bestAngle = 0.0;
            var found = false;

            foreach (var geo in geometries)
            {
                var curve = geo as Curve;
                if (curve == null || !curve.TryGetPolyline(out var polyline))
                {
                    continue;
                }

                if (!polyline.IsClosed || polyline.Count < 4)
                {
                    continue;
                }

                if (!TryFindConcaveVertex(polyline, out var point, out var angle))
                {
                    continue;
                }

                if (found && angle <= bestAngle)
                {
                    continue;
                }

                bestAngle = angle;
                insertion = point;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Works in world X and Y only, so Z is ignored and the polyline is assumed to be roughly
        /// parallel to the XY plane. The last point duplicates the first, so Count minus 1 distinct
        /// vertices are walked with wrap-around neighbours.
        /// </summary>
        private static bool TryFindConcaveVertex(Polyline polyline, out Point3d point, out double angle)
        {
            point = Point3d.Unset;
            angle = 0.0;
            if (polyline == null || polyline.Count < 4 || !polyline.IsClosed)
            {
                return false;
            }

            var vertexCount = polyline.Count - 1;
            var signedArea = 0.0;
            for (int i = 0; i < vertexCount; i++)
            {
                var a = polyline[i];
                var b = polyline[i + 1];
                signedArea += a.X * b.Y - b.X * a.Y;
            }
            // Math.Sign returns an int, so this test rejects exactly the zero-area case, where the
            // winding cannot be told.
            var sense = Math.Sign(signedArea);
            if (Math.Abs(sense) <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            var found = false;
            for (int i = 0; i < vertexCount; i++)
            {
                var prev = polyline[(i - 1 + vertexCount) % vertexCount];
                var curr = polyline[i];
                var next = polyline[(i + 1) % vertexCount];

                var v0 = new Vector3d(prev.X - curr.X, prev.Y - curr.Y, 0.0);
                var v1 = new Vector3d(next.X - curr.X, next.Y - curr.Y, 0.0);
                if (!v0.Unitize() || !v1.Unitize())
                {
                    continue;
                }

                // A convex vertex has a cross product of the opposite sign to the winding. For a
                // counter-clockwise square, vertex (1,0) has prev (0,0) and next (1,1), giving
                // v0=(-1,0), v1=(0,1), cross -1 against sense +1, so it is skipped. Only reflex
                // vertices pass, and collinear ones are rejected by the zero check.
                var cross = v0.X * v1.Y - v0.Y * v1.X;
                if (Math.Abs(cross) <= RhinoMath.ZeroTolerance || Math.Sign(cross) != sense)
                {
                    continue;
                }

                // The angle between the two edge directions lies in 0 to π. The vertex with the
                // largest such angle is kept, and the first one wins on a tie.
                var interior = Vector3d.VectorAngle(v0, v1);
                if (found && interior <= angle)
                {
                    continue;
                }

                angle = interior;
                point = curr;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Same concave-vertex rule as TryFindConcaveVertex, but applied in the coordinates of the
        /// given plane, so tilted polylines work. It returns the chosen vertex and its two
        /// neighbours as the original 3D points.
        /// </summary>
        private static bool TryFindConcaveVertexWithNeighbors(
            Polyline polyline,
            Plane plane,
            out Point3d prev,
            out Point3d curr,
            out Point3d next,
            out double angle)
        {
            prev = Point3d.Unset;
            curr = Point3d.Unset;
            next = Point3d.Unset;
            angle = 0.0;
            if (polyline == null || polyline.Count < 4 || !polyline.IsClosed)
            {
                return false;
            }

            // The 2D list keeps the closing point, so its signed area covers every edge, while the
            // vertex loop below still uses only the Count minus 1 distinct points.
            var pts2d = ToPlanePolyline(polyline, plane);
            if (pts2d == null || pts2d.Count < 3)
            {
                return false;
            }

            var vertexCount = polyline.Count - 1;
            var sense = Math.Sign(SignedArea2d(pts2d));
            if (Math.Abs(sense) <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            var found = false;
            for (int i = 0; i < vertexCount; i++)
            {
                var p0 = pts2d[(i - 1 + vertexCount) % vertexCount];
                var p1 = pts2d[i];
                var p2 = pts2d[(i + 1) % vertexCount];

                var v0 = new Vector2d(p0.X - p1.X, p0.Y - p1.Y);
                var v1 = new Vector2d(p2.X - p1.X, p2.Y - p1.Y);
                if (!v0.Unitize() || !v1.Unitize())
                {
                    continue;
                }

                var cross = v0.X * v1.Y - v0.Y * v1.X;
                if (Math.Abs(cross) <= RhinoMath.ZeroTolerance || Math.Sign(cross) != sense)
                {
                    continue;
                }

                var interior = Vector3d.VectorAngle(new Vector3d(v0.X, v0.Y, 0.0), new Vector3d(v1.X, v1.Y, 0.0));
                if (found && interior <= angle)
                {
                    continue;
                }

                angle = interior;
                prev = polyline[(i - 1 + vertexCount) % vertexCount];
                curr = polyline[i];
                next = polyline[(i + 1) % vertexCount];
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Least-squares plane through the polyline's points. It fails for fewer than three points,
        /// or when the fit does not report success with a valid plane.
        /// </summary>
        private static bool TryGetPolylinePlane(Polyline polyline, out Plane plane)
        {
            plane = Plane.Unset;
            if (polyline == null || polyline.Count < 3)
            {
                return false;
            }

            var result = Plane.FitPlaneToPoints(polyline, out plane);
            if (result == PlaneFitResult.Success && plane.IsValid)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps every point, including the closing duplicate, to plane-space X and Y; the distance
        /// along the normal is dropped. Returns null for an invalid plane, or as soon as any single
        /// point fails to map.
        /// </summary>
        private static List<Point2d> ToPlanePolyline(Polyline polyline, Plane plane)
        {
            if (!plane.IsValid)
            {
                return null;
            }

            var pts = new List<Point2d>(polyline.Count);
            for (int i = 0; i < polyline.Count; i++)
            {
                if (!plane.RemapToPlaneSpace(polyline[i], out var p))
                {
                    return null;
                }

                pts.Add(new Point2d(p.X, p.Y));
            }

            return pts;
        }

        /// <summary>
        /// Shoelace formula over consecutive pairs. It expects the last point to repeat the first,
        /// so the closing edge is already included. The sign gives the winding: positive for
        /// counter-clockwise. Fewer than three points yield zero.
        /// </summary>
        private static double SignedArea2d(IReadOnlyList<Point2d> points)
        {
            if (points == null || points.Count < 3)
            {
                return 0.0;
            }

            var area = 0.0;
            var count = points.Count - 1;
            for (int i = 0; i < count; i++)
            {
                var a = points[i];
                var b = points[i + 1];
                area += a.X * b.Y - b.X * a.Y;
            }

            return area * 0.5;
        }

        /// <summary>
        /// Returns the diagonal of the points' 2D bounding box. For points spanning 30 by 40, it
        /// returns 50.
        /// </summary>
        private static double ComputePolylineScale(IReadOnlyList<Point2d> points)
        {
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            foreach (var p in points)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            var dx = maxX - minX;
            var dy = maxY - minY;
            return Math.Sqrt(Math.Max(0.0, dx * dx + dy * dy));
        }

        /// <summary>
        /// Even-odd ray casting toward positive X: each edge that straddles the point's Y and
        /// crosses to its right toggles the result. The closing duplicate point forms a zero-length
        /// edge that never straddles, so it has no effect. The small term added to the denominator
        /// only guards the division.
        /// </summary>
        private static bool IsPointInPolygon(IReadOnlyList<Point2d> poly, Point2d point)
        {
            var inside = false;
            var n = poly.Count;
            if (n < 3)
            {
                return false;
            }

            var j = n - 1;
            for (int i = 0; i < n; i++)
            {
                var pi = poly[i];
                var pj = poly[j];
                var yInBetween = pi.Y > point.Y != pj.Y > point.Y;
                if (yInBetween)
                {
                    var intersectX = (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y + RhinoMath.ZeroTolerance) + pi.X;
                    if (point.X < intersectX)
                    {
                        inside = !inside;
                    }
                }
                j = i;
            }
            return inside;
        }

        /// <summary>
        /// Last-resort insertion point: the minimum corner of the union of all non-null geometry
        /// bounding boxes. If no geometry has a valid box, the world origin is used.
        /// </summary>
        private static Point3d FallbackCornerInsertionPoint(IEnumerable<GeometryBase> geometries)
        {
            var bbox = BoundingBox.Empty;
            foreach (var geo in geometries)
            {
                if (geo == null)
                {
                    continue;
                }

                var gbb = geo.GetBoundingBox(true);
                if (gbb.IsValid)
                {
                    bbox = bbox.IsValid ? BoundingBox.Union(bbox, gbb) : gbb;
                }
            }

            if (!bbox.IsValid)
            {
                return Point3d.Origin;
            }

            return new Point3d(bbox.Min.X, bbox.Min.Y, bbox.Min.Z);
        }
    }
}
