/*
 * Turns a workpiece Brep into flat drawing content. Its edges are projected onto a view plane,
 * marked hidden or visible by ray tests against a mesh of the Brep, and then carried onto a target
 * plane. Helpers filter the results, fit arcs and measure extents. On the document side, output
 * goes onto child layers of MainLayerName, which are created and coloured on first use. The
 * document content is a rectangular frame curve, a note grid of labels and values hung below the
 * frame, and a moved copy of the workpiece with its extra geometry placed beneath that.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Linq;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using SR = ModelingCommands.Resources.Strings;

namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand
    {
        /// <summary>
        /// Returns one CurveProjection per projected piece of each Brep edge, tagged with the edge
        /// index, the whole edge's length and a hidden flag. An edge yields several entries when
        /// ProjectToBrep splits it, and none when both projection paths fail.
        /// </summary>
        private static IEnumerable<CurveProjection> ProjectCurvesToView(Brep brep, Plane viewPlane, Plane targetPlane, double distance, double tolerance)
        {
            var projections = new List<CurveProjection>();
            // The screen is a finite square on the view plane. Its half size is at least 1000, or
            // twice the distance when that is larger, so for distance 800 it spans -1600 to 1600
            // on each axis. Edges that project outside it take the fallback path below.
            double halfSize = Math.Max(distance * 2.0, 1000.0);
            var extent = new Interval(-halfSize, halfSize);
            Brep screen = new PlaneSurface(viewPlane, extent, extent).ToBrep();

            // Looks along the negative view normal. Each fallback applies only when the previous
            // vector has zero length, so the ray and projection direction is always a unit vector.
            Vector3d direction = -viewPlane.Normal;
            if (!direction.Unitize())
                direction = viewPlane.Normal;
            if (!direction.Unitize())
                direction = new Vector3d(0.0, 0.0, -1.0);

            Transform toTarget = Transform.PlaneToPlane(viewPlane, targetPlane);
            Transform flatten = Transform.PlanarProjection(viewPlane);

            // The render meshes of all faces are joined into one mesh so that a single MeshRay
            // call per sample sees every face that could block it.
            var mesh = new Mesh();
            foreach (Mesh part in Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh) ?? Array.Empty<Mesh>())
            {
                if (part != null)
                    mesh.Append(part);
            }
            mesh.Normals.ComputeNormals();
            mesh.Compact();

            BoundingBox meshBox = mesh.GetBoundingBox(true);
            // Rays must start outside the part. Twice the mesh's bounding-box diagonal guarantees
            // that, and the later fallback keeps the length positive when the mesh is empty or
            // degenerate.
            double rayLength = meshBox.IsValid ? meshBox.Diagonal.Length * 2.0 : distance * 2.0;
            if (rayLength <= RhinoMath.ZeroTolerance)
                rayLength = Math.Max(distance, 1000.0);

            for (int edgeIndex = 0; edgeIndex < brep.Edges.Count; edgeIndex++)
            {
                Curve edge = brep.Edges[edgeIndex].DuplicateCurve();
                if (edge == null)
                    continue;

                double length = CurveLength(edge);
                bool projected = false;
                Interval domain = edge.Domain;
                // Three interior samples at 25, 50 and 75 percent of the domain avoid the
                // endpoints, where adjacent faces meet the edge and would always register a hit.
                double[] samples = { domain.ParameterAt(0.25), domain.ParameterAt(0.5), domain.ParameterAt(0.75) };

                // The edge counts as hidden only if every sample is blocked. One clear sample
                // makes the whole edge visible.
                bool hidden = true;
                foreach (double t in samples)
                {
                    // The ray starts rayLength behind the sample point and travels along the view
                    // direction. Because the direction is unit, the hit parameter is a distance,
                    // and a clear path first hits at about rayLength, the sample point itself.
                    // With rayLength 200 and tolerance 0.01 the cutoff is 199.9, so a hit at 150
                    // means a face lies 50 units in front of the sample. A negative result means
                    // no hit.
                    Point3d start = edge.PointAt(t) - direction * rayLength;
                    double hit = Intersection.MeshRay(mesh, new Ray3d(start, direction));
                    if (hit < 0.0 || hit >= rayLength - tolerance * 10.0)
                    {
                        hidden = false;
                        break;
                    }
                }

                if (screen != null)
                {
                    // Projecting onto the screen Brep along the view direction gives the curve as
                    // seen from the view. Each valid piece is duplicated before the target
                    // transform so that the returned array is not changed.
                    Curve[] results = Curve.ProjectToBrep(edge, new[] { screen }, direction, tolerance);
                    if (results != null && results.Length != 0)
                    {
                        foreach (Curve result in results)
                        {
                            if (result == null || !result.IsValid)
                                continue;
                            Curve placed = result.DuplicateCurve() ?? result;
                            placed.Transform(toTarget);
                            projections.Add(new CurveProjection(placed, length, hidden, edgeIndex));
                            projected = true;
                        }
                    }
                }

                // Used when the screen projection produced nothing. The edge is flattened with a
                // planar projection onto the view plane, which is not limited by the screen's
                // extent, and then mapped to the target plane.
                if (!projected)
                {
                    Curve fallback = edge.DuplicateCurve();
                    if (fallback != null && fallback.IsValid)
                    {
                        fallback.Transform(flatten);
                        fallback.Transform(toTarget);
                        projections.Add(new CurveProjection(fallback, length, hidden, edgeIndex));
                    }
                }
            }

            return projections;
        }

        /// <summary>
        /// Gives 0 for a null curve, for a NaN length or when GetLength throws, so callers can sum
        /// or compare lengths without checks.
        /// </summary>
        private static double CurveLength(Curve curve)
        {
            if (curve == null)
                return 0.0;
            try
            {
                double length = curve.GetLength();
                return double.IsNaN(length) ? 0.0 : length;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Accepts an exact arc, or else a planar, non-linear curve that a three-point arc matches
        /// within tolerance. On false, arc is left as default.
        /// </summary>
        private static bool TryGetArcOrFit(Curve curve, double tolerance, out Arc arc)
        {
            if (curve.TryGetArc(out arc))
                return true;

            arc = default(Arc);
            if (curve.IsLinear(tolerance))
                return false;
            if (!curve.IsPlanar())
                return false;

            Interval domain = curve.Domain;
            Point3d start = curve.PointAtStart;
            Point3d end = curve.PointAtEnd;
            Point3d mid = curve.PointAt(domain.ParameterAt(0.5));
            // The candidate passes through the start point, the parameter midpoint and the end
            // point.
            var candidate = new Arc(start, mid, end);
            if (!candidate.IsValid || candidate.Radius <= RhinoMath.ZeroTolerance)
                return false;

            double curveLength = CurveLength(curve);
            double arcLength = candidate.Length;
            if (curveLength <= RhinoMath.ZeroTolerance || arcLength <= RhinoMath.ZeroTolerance)
                return false;

            // Allowed length error is 1 percent of the curve length or ten times the tolerance,
            // whichever is larger. A curve of length 50 with tolerance 0.01 allows 0.5.
            double lengthTolerance = Math.Max(curveLength * 0.01, tolerance * 10.0);
            if (Math.Abs(curveLength - arcLength) > lengthTolerance)
                return false;

            double radius = candidate.Radius;
            // The same rule applies to the radius: a radius of 20 with tolerance 0.01 allows 0.2
            // of deviation at each quarter-domain sample.
            double radiusTolerance = Math.Max(radius * 0.01, tolerance * 10.0);
            Point3d center = candidate.Center;
            // Samples at 25, 50 and 75 percent of the domain must lie within the band around the
            // center. The 50 percent sample is the candidate's own midpoint, so the two quarter
            // points do the real checking.
            for (int i = 1; i <= 3; i++)
            {
                double t = domain.ParameterAt(i / 4.0);
                if (Math.Abs((curve.PointAt(t) - center).Length - radius) > radiusTolerance)
                    return false;
            }

            arc = candidate;
            return true;
        }

        /// <summary>
        /// Lazy filter that drops entries whose curve is null or invalid. It is evaluated again
        /// each time the result is enumerated.
        /// </summary>
        private static IEnumerable<CurveProjection> FilterCurves(IEnumerable<CurveProjection> infos)
        {
            foreach (CurveProjection info in infos)
            {
                if (info.Curve != null && info.Curve.IsValid)
                    yield return info;
            }
        }

        /// <summary>
        /// Eager counterpart that keeps only the valid curves, dropping the length, hidden flag and
        /// edge index.
        /// </summary>
        private static List<Curve> ExtractCurves(IEnumerable<CurveProjection> infos)
        {
            var curves = new List<Curve>();
            foreach (CurveProjection info in infos)
            {
                if (info.Curve != null && info.Curve.IsValid)
                    curves.Add(info.Curve);
            }
            return curves;
        }

        /// <summary>
        /// Null geometries and invalid boxes are skipped. The result is null when nothing
        /// contributes, and otherwise the union of accurate (tight) boxes.
        /// </summary>
        private static BoundingBox? CombinedBoundingBox(IEnumerable<GeometryBase> geometries)
        {
            BoundingBox? combined = null;
            foreach (GeometryBase geometry in geometries)
            {
                if (geometry == null)
                    continue;
                BoundingBox box = geometry.GetBoundingBox(true);
                if (box.IsValid)
                    combined = combined.HasValue ? BoundingBox.Union(combined.Value, box) : box;
            }
            return combined;
        }

        /// <summary>
        /// Same union, built from document objects. Empty ids and ids not found in the document are
        /// ignored, and a null document gives null.
        /// </summary>
        private static BoundingBox? CombinedBoundingBoxFromIds(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            if (doc == null)
                return null;

            BoundingBox? combined = null;
            foreach (Guid id in ids)
            {
                if (id == Guid.Empty)
                    continue;
                RhinoObject obj = doc.Objects.FindId(id);
                if (obj == null)
                    continue;
                BoundingBox box = obj.Geometry.GetBoundingBox(true);
                if (box.IsValid)
                    combined = combined.HasValue ? BoundingBox.Union(combined.Value, box) : box;
            }
            return combined;
        }

        /// <summary>
        /// Closed rectangle at height z, traced from (minX, minY) through the other three corners
        /// and back. Returns null when the polyline is not valid.
        /// </summary>
        private static Curve CreateFrameCurve(double minX, double maxX, double minY, double maxY, double z)
        {
            var polyline = new Polyline(new[]
            {
                new Point3d(minX, minY, z),
                new Point3d(maxX, minY, z),
                new Point3d(maxX, maxY, z),
                new Point3d(minX, maxY, z),
                new Point3d(minX, minY, z)
            });
            if (!polyline.IsValid)
                return null;
            return new PolylineCurve(polyline);
        }

        /// <summary>
        /// Returns the index of a child layer of MainLayerName with the given name, creating the
        /// parent and then the child as needed. A blank name, or a parent that could not be added,
        /// yields the current layer instead. The name is used as given, so callers that want the
        /// JG_ mapping must normalize it first.
        /// </summary>
        private static int EnsureProcessingLayer(RhinoDoc doc, string subLayerName)
        {
            if (doc == null)
                return -1;
            if (string.IsNullOrWhiteSpace(subLayerName))
                return doc.Layers.CurrentLayerIndex;

            string layerName = subLayerName;
            int mainIndex = FindLayerIndex(doc, MainLayerName, Guid.Empty);
            if (mainIndex < 0)
            {
                var mainLayer = new Layer { Name = MainLayerName };
                mainIndex = doc.Layers.Add(mainLayer);
            }
            if (mainIndex < 0 || mainIndex >= doc.Layers.Count)
                return doc.Layers.CurrentLayerIndex;

            Guid parentId = doc.Layers[mainIndex].Id;
            int existing = FindLayerIndex(doc, layerName, parentId);
            if (existing >= 0)
                return existing;

            var layer = new Layer { Name = layerName, ParentLayerId = parentId };
            // The colour is set only when the layer is created. An existing layer keeps whatever
            // colour it already has.
            layer.Color = ResolveLayerColor(layerName);
            return doc.Layers.Add(layer);
        }

        /// <summary>
        /// Linear scan for the first layer that is not deleted and whose name matches exactly and
        /// case-sensitively under the given parent. Guid.Empty as parent matches top-level layers
        /// only.
        /// </summary>
        private static int FindLayerIndex(RhinoDoc doc, string name, Guid parentId)
        {
            if (doc == null || string.IsNullOrWhiteSpace(name))
                return -1;
            for (int i = 0; i < doc.Layers.Count; i++)
            {
                Layer layer = doc.Layers[i];
                if (layer != null && !layer.IsDeleted && layer.Name == name && layer.ParentLayerId == parentId)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Blank input maps to the LORLARIA_其它线 layer. Otherwise the input is trimmed and a leading
        /// JG_ is replaced by LORLARIA_, so "  JG_实线 " becomes "LORLARIA_实线". Any other name passes
        /// through trimmed.
        /// </summary>
        private static string NormalizeLayerName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "LORLARIA_其它线";
            string name = raw.Trim();
            if (name.StartsWith("JG_", StringComparison.Ordinal))
                name = "LORLARIA_" + name.Substring("JG_".Length);
            return name;
        }

        /// <summary>
        /// Reads only the layer's own name, not its full parent path, trimmed. Returns false for a
        /// null document, an index out of range, a missing layer or a blank name.
        /// </summary>
        private static bool TryGetLeafLayerName(RhinoDoc doc, int layerIndex, out string layerName)
        {
            layerName = string.Empty;
            if (doc == null || layerIndex < 0 || layerIndex >= doc.Layers.Count)
                return false;
            Layer layer = doc.Layers.FindIndex(layerIndex);
            if (layer == null)
                return false;
            layerName = (layer.Name ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(layerName);
        }

        private static System.Drawing.Color ResolveLayerColor(string subLayerName)
        {
            if (string.IsNullOrWhiteSpace(subLayerName))
                return System.Drawing.Color.Black;

            // The name is normalized first, so a JG_ name gets the colour of its LORLARIA_ form.
            // Unlisted names, like blank ones, fall back to black.
            switch (NormalizeLayerName(subLayerName))
            {
                case "LORLARIA_固定文字":
                case "LORLARIA_变值文字":
                    return System.Drawing.Color.Black;
                case "LORLARIA_实线":
                    return System.Drawing.Color.White;
                case "LORLARIA_虚线":
                    return System.Drawing.Color.Orange;
                case "LORLARIA_图框":
                    return System.Drawing.Color.Purple;
                case "总图框":
                    return System.Drawing.Color.Purple;
                case "LORLARIA_加工图标注":
                    return System.Drawing.Color.Blue;
                case "LORLARIA_料厚线":
                    return System.Drawing.Color.Green;
                case CornerInnerFaceHighlightLayer:
                    return System.Drawing.Color.Green;
                case FoldInnerFaceHighlightLayer:
                    return System.Drawing.Color.Blue;
                case FoldInnerFaceRejectedHighlightLayer:
                    return System.Drawing.Color.Orange;
                case "LORLARIA_三维模型":
                    return System.Drawing.Color.Gray;
                case "LORLARIA_其它线":
                    return System.Drawing.Color.Black;
                default:
                    return System.Drawing.Color.Black;
            }
        }

        /// <summary>
        /// Objects created with these attributes take their colour from their layer, which makes
        /// ResolveLayerColor decide their display colour. A blank name leaves the object unnamed.
        /// </summary>
        private static ObjectAttributes CreateLayerColorAttributes(string name = null)
        {
            var attributes = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromLayer };
            if (!string.IsNullOrWhiteSpace(name))
                attributes.Name = name;
            return attributes;
        }

        /// <summary>
        /// Draws a notes table hanging below the frame, whose top edge is frameBox.Min.Y, and adds
        /// every created Guid to ids. Rows 0 to 3 hold five label and value pairs across ten equal
        /// columns. Row 4 holds two pairs in wider cells. Any later rows get horizontal lines but
        /// no text. Empty or missing cells still add Guid.Empty to ids, because AddCenteredText
        /// rejects blank text.
        /// </summary>
        private static void DrawNoteGridAndTexts(RhinoDoc doc, BoundingBox frameBox, double planeZ, IReadOnlyList<IReadOnlyList<(string, string)>> rows, double noteTextHeight, double gridBaseTextHeight, Guid noteDimStyleId, List<Guid> ids)
        {
            if (doc == null)
                return;
            if (rows == null)
                return;

            double textHeight = noteTextHeight > RhinoMath.ZeroTolerance ? noteTextHeight : DefaultTextHeight;
            // Local helper that fixes the plane height, the chosen text height and the dimension
            // style, so the placement code only supplies the text, position and layer.
            Guid AddText(string text, double x, double y, string layer)
            {
                return AddCenteredText(doc, text, new Point3d(x, y, planeZ), textHeight, layer, noteDimStyleId);
            }

            double baseHeight = gridBaseTextHeight > RhinoMath.ZeroTolerance ? gridBaseTextHeight : DefaultTextHeight;
            double width = frameBox.Max.X - frameBox.Min.X;
            if (width <= RhinoMath.ZeroTolerance)
                return;
            int rowCount = rows.Count;
            if (rowCount <= 0)
                return;

            double top = frameBox.Min.Y;
            // Row height is four times the base text height, but no less than MinNoteCellHeight.
            // The ten columns split the frame width, so a width of 1000 gives columns 100 wide.
            double rowHeight = Math.Max(MinNoteCellHeight, baseHeight * 4.0);
            double bottom = top - rowHeight * rowCount;
            double column = width / 10.0;
            if (column <= RhinoMath.ZeroTolerance)
                return;

            ids.Add(AddLineCurve(doc, new Point3d(frameBox.Min.X, top, planeZ), new Point3d(frameBox.Max.X, top, planeZ), "LORLARIA_图框"));
            ids.Add(AddLineCurve(doc, new Point3d(frameBox.Min.X, bottom, planeZ), new Point3d(frameBox.Max.X, bottom, planeZ), "LORLARIA_图框"));
            // Inner separators lie between rows, so rowCount rows need rowCount - 1 of them on top
            // of the top and bottom lines.
            for (int row = 1; row < rowCount; row++)
            {
                double y = top - row * rowHeight;
                ids.Add(AddLineCurve(doc, new Point3d(frameBox.Min.X, y, planeZ), new Point3d(frameBox.Max.X, y, planeZ), "LORLARIA_图框"));
            }

            // The vertical lines follow a fixed layout whatever rowCount is: eleven full-column
            // lines over the first four rows, then five lines over the fifth row at columns 0, 1,
            // 5, 6 and 10.
            double gridBottom = top - 4.0 * rowHeight;
            double lastRowBottom = top - 5.0 * rowHeight;
            for (int col = 0; col <= 10; col++)
            {
                double x = frameBox.Min.X + col * column;
                ids.Add(AddLineCurve(doc, new Point3d(x, top, planeZ), new Point3d(x, gridBottom, planeZ), "LORLARIA_图框"));
            }
            double[] lastRowColumns =
            {
                frameBox.Min.X,
                frameBox.Min.X + 1.0 * column,
                frameBox.Min.X + 5.0 * column,
                frameBox.Min.X + 6.0 * column,
                frameBox.Min.X + 10.0 * column
            };
            foreach (double x in lastRowColumns)
                ids.Add(AddLineCurve(doc, new Point3d(x, gridBottom, planeZ), new Point3d(x, lastRowBottom, planeZ), "LORLARIA_图框"));

            for (int row = 0; row < rowCount; row++)
            {
                IReadOnlyList<(string, string)> cells = rows[row];
                if (cells == null || cells.Count == 0)
                    continue;

                double rowTop = top - row * rowHeight;
                double rowBottom = rowTop - rowHeight;
                double centerY = 0.5 * (rowTop + rowBottom);

                if (row <= 3)
                {
                    for (int cell = 0; cell < 5; cell++)
                    {
                        (string, string) pair = cell < cells.Count ? cells[cell] : (string.Empty, string.Empty);
                        // Cell pair c takes columns 2c and 2c+1, and the text sits at each
                        // column's center. With c = 2 the label is at 4.5 columns and the value at
                        // 5.5 columns from the left edge.
                        double labelX = frameBox.Min.X + (2 * cell + 0.5) * column;
                        double valueX = frameBox.Min.X + (2 * cell + 1.5) * column;
                        ids.Add(AddText(pair.Item1, labelX, centerY, "LORLARIA_固定文字"));
                        ids.Add(AddText(pair.Item2, valueX, centerY, "LORLARIA_变值文字"));
                    }
                }
                else if (row == 4)
                {
                    (string, string) first = cells.Count > 0 ? cells[0] : (string.Empty, string.Empty);
                    (string, string) second = cells.Count > 1 ? cells[1] : (string.Empty, string.Empty);
                    // The x positions are the centers of the fifth row's cells: 0 to 1, 1 to 5, 5
                    // to 6 and 6 to 10 columns.
                    ids.Add(AddText(first.Item1, frameBox.Min.X + 0.5 * column, centerY, "LORLARIA_固定文字"));
                    ids.Add(AddText(first.Item2, frameBox.Min.X + 3.0 * column, centerY, "LORLARIA_变值文字"));
                    ids.Add(AddText(second.Item1, frameBox.Min.X + 5.5 * column, centerY, "LORLARIA_固定文字"));
                    ids.Add(AddText(second.Item2, frameBox.Min.X + 8.0 * column, centerY, "LORLARIA_变值文字"));
                }
            }
        }

        /// <summary>
        /// Gives Guid.Empty without adding anything when the line is not valid, as with identical
        /// end points. A blank layer name keeps the document's default layer in the attributes.
        /// </summary>
        private static Guid AddLineCurve(RhinoDoc doc, Point3d a, Point3d b, string layerName = null)
        {
            var line = new Line(a, b);
            if (!line.IsValid)
                return Guid.Empty;
            ObjectAttributes attributes = CreateLayerColorAttributes(null);
            if (!string.IsNullOrWhiteSpace(layerName))
                attributes.LayerIndex = EnsureProcessingLayer(doc, layerName);
            return doc.Objects.AddLine(line, attributes);
        }

        /// <summary>
        /// Gives Guid.Empty for a null document, blank text or an invalid point. The text lies in a
        /// world-XY-parallel plane through pt and is justified MiddleCenter, so pt is the center of
        /// the text. When no dimension style id is passed, the document's current style is used.
        /// </summary>
        private static Guid AddCenteredText(RhinoDoc doc, string text, Point3d pt, double height, string layerName, Guid dimStyleId)
        {
            if (doc == null || string.IsNullOrWhiteSpace(text) || !pt.IsValid)
                return Guid.Empty;

            double textHeight = height > RhinoMath.ZeroTolerance ? height : DefaultTextHeight;
            var plane = new Plane(pt, Vector3d.XAxis, Vector3d.YAxis);
            var entity = new TextEntity
            {
                Plane = plane,
                PlainText = text,
                TextHeight = textHeight,
                Justification = TextJustification.MiddleCenter,
                DimensionStyleId = dimStyleId != Guid.Empty ? dimStyleId : doc.DimStyles.Current.Id
            };
            ObjectAttributes attributes = CreateLayerColorAttributes(null);
            if (!string.IsNullOrWhiteSpace(layerName))
                attributes.LayerIndex = EnsureProcessingLayer(doc, layerName);
            return doc.Objects.AddText(entity, attributes);
        }

        /// <summary>
        /// Copies the workpiece below the frame and applies one shared translation to every extra
        /// Brep, curve and highlight, so they stay aligned with it. It returns the new ids with the
        /// workpiece first. Null or invalid inputs are skipped, and an unusable document, Brep or
        /// frame gives an empty list.
        /// </summary>
        private static List<Guid> PlaceReferenceBrepBelow(RhinoDoc doc, Brep orientedBrep, Guid sourceId, string sourceName, BoundingBox frameBox, IReadOnlyList<Brep> extraBreps, IReadOnlyList<Curve> extraCurves, IReadOnlyList<Brep> highlightBreps)
        {
            var ids = new List<Guid>();
            if (doc == null || orientedBrep == null || !orientedBrep.IsValid || !frameBox.IsValid)
                return ids;

            Brep reference = orientedBrep.DuplicateBrep();
            if (reference == null || !reference.IsValid)
                return ids;

            BoundingBox box = reference.GetBoundingBox(true);
            if (!box.IsValid)
                return ids;

            double centerX = (frameBox.Min.X + frameBox.Max.X) * 0.5;
            // The copy's top edge sits two ReferenceExtraYOffset steps below the frame's bottom
            // edge. Its center is then moved half its height further down, it is centered on the
            // frame in X, and it keeps its own Z.
            double topY = frameBox.Min.Y - ReferenceExtraYOffset - ReferenceExtraYOffset;
            double height = box.Max.Y - box.Min.Y;
            double centerY = topY - height * 0.5;
            Point3d center = box.Center;
            Transform move = Transform.Translation(new Point3d(centerX, centerY, center.Z) - center);
            if (!move.IsValid)
                return ids;

            reference.Transform(move);
            ApplyGeneratedCornerHighlightMetadata(reference, sourceId, sourceName, "reference-workpiece");
            ObjectAttributes referenceAttributes = CreateLayerColorAttributes(null);
            referenceAttributes.LayerIndex = EnsureProcessingLayer(doc, "LORLARIA_三维模型");
            ids.Add(doc.Objects.AddBrep(reference, referenceAttributes));

            if (extraBreps != null)
            {
                foreach (Brep extra in extraBreps)
                {
                    if (extra == null || !extra.IsValid)
                        continue;
                    Brep copy = extra.DuplicateBrep();
                    if (copy == null || !copy.IsValid)
                        continue;
                    copy.Transform(move);
                    ApplyGeneratedCornerHighlightMetadata(copy, sourceId, sourceName, "reference-extra-brep");
                    ObjectAttributes attributes = CreateLayerColorAttributes(null);
                    // Each extra takes the layer named in its LayerUserKey user string,
                    // normalized. A missing or blank value ends up on the LORLARIA_其它线 layer.
                    string layerName = NormalizeLayerName(copy.GetUserString(LayerUserKey));
                    attributes.LayerIndex = EnsureProcessingLayer(doc, layerName);
                    ids.Add(doc.Objects.AddBrep(copy, attributes));
                }
            }

            if (extraCurves != null)
            {
                foreach (Curve extra in extraCurves)
                {
                    if (extra == null || !extra.IsValid)
                        continue;
                    Curve copy = extra.DuplicateCurve();
                    if (copy == null || !copy.IsValid)
                        continue;
                    copy.Transform(move);
                    ApplyGeneratedCornerHighlightMetadata(copy, sourceId, sourceName, "reference-extra-curve");
                    ObjectAttributes attributes = CreateLayerColorAttributes(null);
                    string layerName = NormalizeLayerName(copy.GetUserString(LayerUserKey));
                    attributes.LayerIndex = EnsureProcessingLayer(doc, layerName);
                    ids.Add(doc.Objects.AddCurve(copy, attributes));
                }
            }

            if (highlightBreps != null)
            {
                foreach (Brep highlight in highlightBreps)
                {
                    if (highlight == null || !highlight.IsValid)
                        continue;
                    Brep copy = highlight.DuplicateBrep();
                    if (copy == null || !copy.IsValid)
                        continue;
                    copy.Transform(move);
                    ApplyGeneratedCornerHighlightMetadata(copy, sourceId, sourceName, "reference-highlight");
                    ObjectAttributes attributes = CreateLayerColorAttributes(null);
                    string layerName = NormalizeLayerName(copy.GetUserString(LayerUserKey));
                    attributes.LayerIndex = EnsureProcessingLayer(doc, layerName);
                    ids.Add(doc.Objects.AddBrep(copy, attributes));

                    // A highlight that supplies a label gets a yellow text dot on its own layer.
                    // The dot uses an object colour so that it stays yellow whatever the layer's
                    // colour is. A dot is listed only when it was actually added.
                    if (TryGetFoldHighlightLabel(copy, out string label, out Point3d labelPoint))
                    {
                        var dot = new TextDot(label, labelPoint);
                        var dotAttributes = new ObjectAttributes
                        {
                            LayerIndex = attributes.LayerIndex,
                            ColorSource = ObjectColorSource.ColorFromObject,
                            ObjectColor = System.Drawing.Color.Yellow
                        };
                        Guid dotId = doc.Objects.AddTextDot(dot, dotAttributes);
                        if (dotId != Guid.Empty)
                            ids.Add(dotId);
                    }
                }
            }

            return ids;
        }

        /// <summary>
        /// Returns the first listed id whose document object is a Brep, or Guid.Empty if there is
        /// none. With a list from PlaceReferenceBrepBelow, this is the workpiece copy whenever it
        /// was added.
        /// </summary>
        private static Guid ResolvePrimaryReferenceId(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            if (doc == null || ids == null)
                return Guid.Empty;
            foreach (Guid id in ids)
            {
                if (id == Guid.Empty)
                    continue;
                if (doc.Objects.FindId(id)?.Geometry is Brep)
                    return id;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Builds an orthonormal plane from an edge direction and an inward direction by removing
        /// the inward vector's component along the edge. With edge (1,0,0) and inward (1,1,0), y
        /// becomes (0.707,0.707,0), then (0,0.707,0), then (0,1,0).
        /// </summary>
        private static Plane CreateTargetPlacementPlane(Point3d origin, Vector3d edgeDir, Vector3d inward)
        {
            Vector3d xAxis = edgeDir;
            if (!xAxis.Unitize())
                xAxis = Vector3d.XAxis;

            Vector3d yAxis = inward;
            if (!yAxis.Unitize())
                yAxis = Vector3d.YAxis;

            yAxis -= xAxis * Vector3d.Multiply(yAxis, xAxis);
            // The inward vector is parallel to the edge, so y is taken as x cross world Z instead.
            // For x = (1,0,0) that gives (0,-1,0). World Y is the last fallback, used when x
            // itself is vertical.
            if (!yAxis.Unitize())
            {
                yAxis = Vector3d.CrossProduct(xAxis, Vector3d.ZAxis);
                if (!yAxis.Unitize())
                    yAxis = Vector3d.YAxis;
            }
            return new Plane(origin, xAxis, yAxis);
        }

        /// <summary>
        /// An invalid box is ignored on either side. If both are invalid, current is returned
        /// unchanged.
        /// </summary>
        private static BoundingBox UnionBox(BoundingBox current, BoundingBox next)
        {
            if (!next.IsValid)
                return current;
            if (!current.IsValid)
                return next;
            return BoundingBox.Union(current, next);
        }
    }
}
