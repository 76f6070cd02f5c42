/*
 * Numbers the selected Breps so that copies of one shape share a label. A prefix comes from a web
 * bridge or a prompt that defaults to the document name. Each selected Brep or surface is copied
 * and described by its total area, its bounding-box center and each face's area, point and frame.
 * The descriptors are sorted by position on the active construction plane and grouped by total
 * area. Within each group a shape matches an earlier one when aligning matching faces brings their
 * bounding boxes together. Each object then gets its name and user strings, plus a text dot on a
 * label layer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using ModelingCommands.Web;

namespace ModelingCommands
{
    /// <summary>
    /// Rhino command run as "bianhao". The work happens in RunCommandImpl, called through
    /// ExpiringCommandBase.
    /// </summary>
    public class BianhaoCommand : ExpiringCommandBase
    {
        private const string LabelLayerName = "画图匠号";
        /// <summary>
        /// User-string key on the numbered object that holds the id of its current text dot, so a
        /// rerun can delete the old dot.
        /// </summary>
        private const string DotUserKey = "auto_number_label";
        /// <summary>
        /// User-string key that receives the full label text, the same value written to the object
        /// name.
        /// </summary>
        private const string NumberUserKey = "num";
        private const string QuantityUserKey = "Quantity";
        private const string DefaultPrefix = "Brep";

        /// <summary>
        /// Absolute area difference used both to group whole Breps and to compare face areas,
        /// independent of the model tolerance.
        /// </summary>
        private const double AreaTolerance = 10.0;
        /// <summary>
        /// Lower bound for the model tolerance, so a zero document tolerance cannot make the
        /// face-area cutoff or the dot offset vanish.
        /// </summary>
        private const double MinTolerance = 0.000001;

        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed instance.
        /// </summary>
        public static BianhaoCommand Instance { get; private set; }

        public BianhaoCommand()
        {
            Instance = this;
        }

        public override string EnglishName => "bianhao";

        /// <summary>
        /// The steps depend on each other: sorting must come before grouping and numbering, because
        /// groups and number order follow the sorted order. Any step that yields nothing ends the
        /// command before the document is changed.
        /// </summary>
        protected override Result RunCommandImpl(RhinoDoc doc, RunMode mode)
        {
            var prefixResult = TryGetPrefix(doc, out var prefix);
            if (prefixResult != Result.Success)
                return prefixResult;

            var collectResult = TryCollectBreps(doc, out var inputs);
            if (collectResult != Result.Success)
                return collectResult;

            // The model tolerance, floored at MinTolerance, drives the face-area cutoff and the
            // bounding-box comparison in FacesAlign.
            var tol = Math.Max(doc.ModelAbsoluteTolerance, MinTolerance);

            var descriptors = BuildDescriptors(inputs, tol, AreaTolerance);
            if (descriptors.Count == 0)
            {
                RhinoApp.WriteLine("No valid Brep geometry was provided.");
                return Result.Cancel;
            }

            // Sorting uses the active viewport's construction plane, so the same model can number
            // differently depending on the view that is active.
            var plane = GetSortPlane(doc, true);
            descriptors.Sort((a, b) => CompareDescriptors(a, b, plane, NumberingOrder.LeftRightTopBottom));

            // Groups keep the sorted order, and numbers are handed out group by group. Every
            // distinct shape in the first group is numbered before any shape in the second.
            var groups = GroupByArea(descriptors, AreaTolerance);
            var assignments = AssignNumbers(groups, tol, AreaTolerance);
            if (assignments.Count == 0)
            {
                RhinoApp.WriteLine("Unable to create numbering assignments.");
                return Result.Failure;
            }

            // Maps each number to how many objects received it, so all copies of a shape report
            // the same quantity.
            var counts = BuildNumberCounts(assignments);
            var updatedCount = 0;
            var textColorNormal = System.Drawing.Color.White;
            var textColorSingle = System.Drawing.Color.Red;

            // Walks descriptors in sorted order, so the metadata and dots are written in numbering
            // order.
            foreach (var desc in descriptors)
            {
                if (!assignments.TryGetValue(desc.Id, out var number))
                    continue;

                var text = $"{prefix}_{number}";
                // Falls back to 1 if a number is missing from the counts, so the dot never shows
                // zero.
                var quantity = counts.TryGetValue(number, out var freq) && freq > 0 ? freq : 1;

                // Only objects whose attributes actually changed are counted. On a rerun with the
                // same prefix the count can be zero while dots are still recreated.
                if (UpdateObjectMetadata(doc, desc.Id, text, quantity))
                    updatedCount++;

                // Red marks shapes that occur only once, and white marks shapes with copies.
                var textColor = quantity == 1 ? textColorSingle : textColorNormal;
                PlaceTextDot(doc, desc, text, quantity, textColor);
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine("自动编号完成，更新 {0} 个对象。", updatedCount);
            return Result.Success;
        }

        /// <summary>
        /// Returns Success with a non-empty prefix, or Cancel with an empty prefix. A prefix
        /// supplied by the web bridge skips the prompt entirely.
        /// </summary>
        private static Result TryGetPrefix(RhinoDoc doc, out string prefix)
        {
            if (CommandInputBridge.TryConsumeBianhaoPrefix(out prefix))
            {
                RhinoApp.WriteLine("使用 Web 预填编号前缀：{0}", prefix);
                return Result.Success;
            }

            // Computed before prompting so it can be offered as the default and reused when the
            // user enters nothing or only whitespace.
            prefix = GetDefaultPrefix(doc);

            using (var gs = new GetString())
            {
                gs.SetCommandPrompt("输入编号前缀");
                gs.SetDefaultString(prefix);
                gs.AcceptNothing(true);

                switch (gs.Get())
                {
                    case GetResult.Cancel:
                        prefix = string.Empty;
                        return Result.Cancel;
                    // Pressing Enter with no text keeps the default prefix computed above.
                    case GetResult.Nothing:
                        return Result.Success;
                    default:
                        var value = gs.StringResult();
                        // Whitespace-only input keeps the default. Other input is trimmed, so " A1
                        // " becomes "A1".
                        prefix = string.IsNullOrWhiteSpace(value) ? prefix : value.Trim();
                        return Result.Success;
                }
            }
        }

        /// <summary>
        /// Strips a case-insensitive ".3dm" suffix from the document name. "Part.3DM" gives "Part".
        /// A null or empty name, or a name of exactly ".3dm", falls back to "Brep".
        /// </summary>
        private static string GetDefaultPrefix(RhinoDoc doc)
        {
            var docName = doc?.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(docName))
                return DefaultPrefix;

            if (docName.EndsWith(".3dm", StringComparison.OrdinalIgnoreCase))
                docName = docName.Substring(0, docName.Length - 4);

            return string.IsNullOrWhiteSpace(docName)
                ? DefaultPrefix
                : docName;
        }

        /// <summary>
        /// Lets the user pick one or more Breps, surfaces or polysurfaces, preselection included,
        /// and returns an independent copy of each valid one with its document id. Returns Cancel
        /// when nothing valid remains or with the picker's result when picking fails.
        /// </summary>
        private static Result TryCollectBreps(RhinoDoc doc, out List<BrepInput> inputs)
        {
            inputs = new List<BrepInput>();

            using (var go = new GetObject())
            {
                go.SetCommandPrompt("选择需要编号的 Brep");
                go.GeometryFilter = ObjectType.Brep | ObjectType.Surface | ObjectType.PolysrfFilter;
                go.EnablePreSelect(true, true);
                go.DeselectAllBeforePostSelect = false;
                go.SubObjectSelect = false;
                go.AcceptNothing(false);

                // A minimum of 1 and maximum of 0 means at least one object, with no upper limit.
                go.GetMultiple(1, 0);
                if (go.CommandResult() != Result.Success)
                    return go.CommandResult();

                foreach (var objRef in go.Objects())
                {
                    var brep = objRef.Brep();
                    if (brep == null)
                    {
                        // Single surfaces may not yield a Brep directly, so they are converted
                        // here.
                        var surface = objRef.Surface();
                        if (surface != null)
                            brep = surface.ToBrep();
                    }

                    if (brep == null || !brep.IsValid)
                        continue;

                    // Later steps transform Brep copies and query their faces. Working on
                    // duplicates keeps the document geometry untouched.
                    var dup = brep.DuplicateBrep();
                    if (dup == null || !dup.IsValid)
                        continue;

                    dup.Compact();
                    inputs.Add(new BrepInput(objRef.ObjectId, dup));
                }
            }

            if (inputs.Count == 0)
            {
                RhinoApp.WriteLine("未找到有效 Brep。");
                return Result.Cancel;
            }

            return Result.Success;
        }

        /// <summary>
        /// Pairs the document object id with its detached Brep copy until descriptors are built.
        /// </summary>
        private sealed class BrepInput
        {
            public BrepInput(Guid id, Brep brep)
            {
                Id = id;
                Brep = brep;
            }

            public Guid Id { get; }
            public Brep Brep { get; }
        }

        /// <summary>
        /// Builds one descriptor per input in input order, computing every face's data once so the
        /// pairwise shape comparisons later only read stored values.
        /// </summary>
        private static List<BrepDescriptor> BuildDescriptors(IEnumerable<BrepInput> inputs, double tol, double areaTol)
        {
            var descriptors = new List<BrepDescriptor>();
            foreach (var input in inputs)
            {
                // Total surface area. It is zero when mass properties fail, and such Breps are
                // still kept and grouped.
                var area = ComputeArea(input.Brep);
                var faces = BuildFaceDescriptors(input.Brep, tol);
                // Unique faces use the coarse area tolerance, not the model tolerance, so faces
                // within 10 area units of each other count as alike.
                var uniqueFaces = ExtractUniqueFaces(faces, areaTol);
                var center = GetBrepCenter(input.Brep);
                descriptors.Add(new BrepDescriptor(input.Id, input.Brep, area, center, faces, uniqueFaces));
            }

            return descriptors;
        }

        private static double ComputeArea(Brep brep)
        {
            var props = AreaMassProperties.Compute(brep);
            // Area is taken as absolute so face orientation cannot make it negative.
            return props == null ? 0.0 : Math.Abs(props.Area);
        }

        /// <summary>
        /// Describes each usable face by its original face index, area, a point on the face and a
        /// frame there. Faces are skipped when mass properties fail or the area is at most tol
        /// squared. With tol 0.001 that cutoff is 0.000001.
        /// </summary>
        private static List<FaceDescriptor> BuildFaceDescriptors(Brep brep, double tol)
        {
            var faces = new List<FaceDescriptor>();
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                var face = brep.Faces[i];
                var props = AreaMassProperties.Compute(face);
                if (props == null)
                    continue;

                var area = Math.Abs(props.Area);
                if (area <= tol * tol)
                    continue;

                var centroid = props.Centroid;
                // The area centroid can lie off a curved or trimmed face. Projecting it back gives
                // the parameters of a point on the face, with the domain midpoint as fallback.
                if (!face.ClosestPoint(centroid, out var u, out var v))
                {
                    u = face.Domain(0).ParameterAt(0.5);
                    v = face.Domain(1).ParameterAt(0.5);
                }

                var point = face.PointAt(u, v);
                if (!point.IsValid)
                {
                    point = centroid;
                }

                // Reached only when both the evaluated point and the centroid are invalid, so such
                // a face is dropped.
                if (!point.IsValid)
                    continue;

                Plane plane;
                // When no frame can be built, a plane is built from the surface normal, with world
                // Z used if the normal cannot be unitized.
                if (!face.FrameAt(u, v, out plane))
                {
                    var normal = face.NormalAt(u, v);
                    if (!normal.Unitize())
                        normal = Vector3d.ZAxis;

                    plane = new Plane(point, normal);
                }

                // The frame is moved onto the chosen point so plane-to-plane transforms in
                // FacesAlign pivot about that point.
                plane.Origin = point;

                faces.Add(new FaceDescriptor(i, area, point, plane));
            }

            return faces;
        }

        /// <summary>
        /// Keeps only faces whose area differs by more than areaTol from every other face of the
        /// same Brep. A box whose opposite faces match in pairs gives an empty list, and
        /// SelectReferenceFaces then falls back to all faces. The check compares every pair of
        /// faces.
        /// </summary>
        private static List<FaceDescriptor> ExtractUniqueFaces(List<FaceDescriptor> faces, double areaTol)
        {
            var unique = new List<FaceDescriptor>();
            for (int i = 0; i < faces.Count; i++)
            {
                var duplicated = false;
                for (int j = 0; j < faces.Count; j++)
                {
                    if (i == j)
                        continue;

                    if (Math.Abs(faces[i].Area - faces[j].Area) <= areaTol)
                    {
                        duplicated = true;
                        break;
                    }
                }

                if (!duplicated)
                {
                    unique.Add(faces[i]);
                }
            }

            return unique;
        }

        /// <summary>
        /// Prefers the bounding-box center. It falls back to the volume centroid, then the area
        /// centroid, and finally Point3d.Unset, which ComputeSortKey sorts last.
        /// </summary>
        private static Point3d GetBrepCenter(Brep brep)
        {
            var boundingBox = brep.GetBoundingBox(true);
            if (boundingBox.IsValid)
            {
                return boundingBox.Center;
            }

            var volume = VolumeMassProperties.Compute(brep);
            if (volume != null)
                return volume.Centroid;

            var area = AreaMassProperties.Compute(brep);
            if (area != null)
                return area.Centroid;

            return Point3d.Unset;
        }

        /// <summary>
        /// With useCPlane set, returns the active viewport's construction plane. Without an active
        /// view it returns world XY.
        /// </summary>
        private static Plane GetSortPlane(RhinoDoc doc, bool useCPlane)
        {
            if (useCPlane)
            {
                var view = doc?.Views?.ActiveView;
                if (view != null)
                    return view.ActiveViewport.ConstructionPlane();
            }

            return Plane.WorldXY;
        }

        /// <summary>
        /// Compares the sort keys element by element and returns the first difference. Total area
        /// is the final tie-breaker.
        /// </summary>
        private static int CompareDescriptors(BrepDescriptor a, BrepDescriptor b, Plane plane, NumberingOrder order)
        {
            var keyA = ComputeSortKey(a, plane, order);
            var keyB = ComputeSortKey(b, plane, order);

            for (int i = 0; i < keyA.Length; i++)
            {
                var cmp = keyA[i].CompareTo(keyB[i]);
                if (cmp != 0)
                    return cmp;
            }

            return a.Area.CompareTo(b.Area);
        }

        /// <summary>
        /// Expresses the center in the sort plane's u and v coordinates and returns (u, -v, area)
        /// for left-right order. A center at plane coordinates (3, 5) gives {3, -5, area}, and (3,
        /// 8) gives {3, -8, area}, which sorts first. The v term only matters when u values are
        /// exactly equal.
        /// </summary>
        private static double[] ComputeSortKey(BrepDescriptor desc, Plane plane, NumberingOrder order)
        {
            if (!desc.Center.IsValid)
                return new[] { double.MaxValue, double.MaxValue, desc.Area };

            // If projection fails, world X and Y stand in for the plane coordinates.
            if (!plane.ClosestParameter(desc.Center, out var u, out var v))
            {
                u = desc.Center.X;
                v = desc.Center.Y;
            }

            // TopBottomLeftRight swaps the priority, so a larger v sorts first and u breaks ties.
            return order == NumberingOrder.TopBottomLeftRight
                ? new[] { -v, u, desc.Area }
                : new[] { u, -v, desc.Area };
        }
        private enum NumberingOrder
        {
            LeftRightTopBottom = 0,
            TopBottomLeftRight = 1
        }

        /// <summary>
        /// Index is the face's position in the Brep's face list. Skipped faces leave gaps, so it is
        /// not a position in the descriptor list.
        /// </summary>
        private sealed class FaceDescriptor
        {
            public FaceDescriptor(int index, double area, Point3d point, Plane plane)
            {
                Index = index;
                Area = area;
                Point = point;
                Plane = plane;
            }

            public int Index { get; }
            public double Area { get; }
            public Point3d Point { get; }
            /// <summary>
            /// Frame of the face whose origin is Point. FacesAlign maps one face frame onto another
            /// with it.
            /// </summary>
            public Plane Plane { get; }
        }

        private sealed class BrepDescriptor
        {
            public BrepDescriptor(Guid id, Brep brep, double area, Point3d center, List<FaceDescriptor> faces, List<FaceDescriptor> uniqueFaces)
            {
                Id = id;
                Brep = brep;
                Area = area;
                Center = center;
                // Null face lists become empty lists, so later code can iterate without null
                // checks.
                Faces = faces ?? new List<FaceDescriptor>();
                UniqueFaces = uniqueFaces ?? new List<FaceDescriptor>();
            }

            public Guid Id { get; }
            public Brep Brep { get; }
            public double Area { get; }
            public Point3d Center { get; }
            public List<FaceDescriptor> Faces { get; }
            public List<FaceDescriptor> UniqueFaces { get; }
        }

        /// <summary>
        /// Area is fixed to the first member's area. Later members are compared against that seed,
        /// not against a running average.
        /// </summary>
        private sealed class AreaGroup
        {
            public AreaGroup(double area)
            {
                Area = area;
            }

            public double Area { get; }
            public List<BrepDescriptor> Items { get; } = new List<BrepDescriptor>();
        }

        /// <summary>
        /// The first descriptor seen for a distinct shape within a group, with the number every
        /// matching descriptor reuses.
        /// </summary>
        private sealed class Representative
        {
            public Representative(BrepDescriptor descriptor, int number)
            {
                Descriptor = descriptor;
                Number = number;
            }

            public BrepDescriptor Descriptor { get; }
            public int Number { get; }
        }

        /// <summary>
        /// Puts each descriptor in the first group whose seed area is within areaTol, or starts a
        /// new group. With areas 100, 108 and 115, 108 joins 100 because the difference is 8. 115
        /// starts a new group because it differs from 100 by 15, although it is within 10 of 108.
        /// </summary>
        private static List<AreaGroup> GroupByArea(IEnumerable<BrepDescriptor> descriptors, double areaTol)
        {
            var groups = new List<AreaGroup>();
            foreach (var descriptor in descriptors)
            {
                AreaGroup target = null;
                foreach (var group in groups)
                {
                    if (Math.Abs(group.Area - descriptor.Area) <= areaTol)
                    {
                        target = group;
                        break;
                    }
                }

                if (target == null)
                {
                    target = new AreaGroup(descriptor.Area);
                    groups.Add(target);
                }

                target.Items.Add(descriptor);
            }

            return groups;
        }

        /// <summary>
        /// Numbers start at 1 and continue across groups. A descriptor takes the number of the
        /// first representative in its group that matches in both directions. Otherwise it becomes
        /// a new representative with the next number. Zero serves as the not-found marker because
        /// real numbers start at 1.
        /// </summary>
        private static Dictionary<Guid, int> AssignNumbers(IEnumerable<AreaGroup> groups, double tol, double areaTol)
        {
            var assignments = new Dictionary<Guid, int>();
            int number = 1;

            foreach (var group in groups)
            {
                var representatives = new List<Representative>();
                foreach (var descriptor in group.Items)
                {
                    var resolved = 0;
                    foreach (var representative in representatives)
                    {
                        // SameShape tests faces chosen from its first argument only, so the test
                        // is run both ways before two shapes count as equal.
                        if (SameShape(descriptor, representative.Descriptor, tol, areaTol) &&
                            SameShape(representative.Descriptor, descriptor, tol, areaTol))
                        {
                            resolved = representative.Number;
                            break;
                        }
                    }

                    if (resolved == 0)
                    {
                        resolved = number++;
                        representatives.Add(new Representative(descriptor, resolved));
                    }

                    assignments[descriptor.Id] = resolved;
                }
            }

            return assignments;
        }

        /// <summary>
        /// Counts how many objects share each number. Assignments {A:1, B:1, C:2} give {1:2, 2:1}.
        /// </summary>
        private static Dictionary<int, int> BuildNumberCounts(Dictionary<Guid, int> assignments)
        {
            var counts = new Dictionary<int, int>();
            foreach (var kvp in assignments)
            {
                counts.TryGetValue(kvp.Value, out var current);
                counts[kvp.Value] = current + 1;
            }

            return counts;
        }

        /// <summary>
        /// Fails fast when total areas differ by more than areaTol. It then tries every pairing of
        /// up to two reference faces with candidate faces of similar area and succeeds on the first
        /// pairing that aligns. A reference with no faces never matches.
        /// </summary>
        private static bool SameShape(BrepDescriptor reference, BrepDescriptor candidate, double tol, double areaTol)
        {
            if (Math.Abs(reference.Area - candidate.Area) > areaTol)
                return false;

            var referenceFaces = SelectReferenceFaces(reference, areaTol);
            if (referenceFaces.Count == 0)
                return false;

            foreach (var faceA in referenceFaces)
            {
                var candidateFaces = GetCandidateFaces(candidate, faceA.Area, areaTol);
                foreach (var faceB in candidateFaces)
                {
                    if (FacesAlign(reference.Brep, candidate.Brep, faceA, faceB, tol))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks at most two faces, largest first, from the unique faces or, if there are none,
        /// from all faces. The second pick must differ in area from the first by more than areaTol.
        /// If no such face exists, the next face in size order is used instead, so the result holds
        /// two faces whenever two are available.
        /// </summary>
        private static List<FaceDescriptor> SelectReferenceFaces(BrepDescriptor descriptor, double areaTol)
        {
            var faces = new List<FaceDescriptor>(descriptor.UniqueFaces.Count > 0 ? descriptor.UniqueFaces : descriptor.Faces);
            faces.Sort((a, b) => b.Area.CompareTo(a.Area));

            var picks = new List<FaceDescriptor>();
            foreach (var face in faces)
            {
                if (picks.Count == 0)
                {
                    picks.Add(face);
                    continue;
                }

                var different = true;
                foreach (var selected in picks)
                {
                    if (Math.Abs(selected.Area - face.Area) <= areaTol)
                    {
                        different = false;
                        break;
                    }
                }

                if (different)
                    picks.Add(face);

                if (picks.Count >= 2)
                    break;
            }

            if (picks.Count < 2)
            {
                foreach (var face in faces)
                {
                    if (!picks.Contains(face))
                        picks.Add(face);
                    if (picks.Count >= 2)
                        break;
                }
            }

            return picks;
        }

        /// <summary>
        /// Searches all of the candidate's faces, not only its unique ones, for faces whose area is
        /// within areaTol of the reference face.
        /// </summary>
        private static List<FaceDescriptor> GetCandidateFaces(BrepDescriptor descriptor, double area, double areaTol)
        {
            var result = new List<FaceDescriptor>();
            foreach (var face in descriptor.Faces)
            {
                if (Math.Abs(face.Area - area) <= areaTol)
                    result.Add(face);
            }

            return result;
        }

        /// <summary>
        /// Maps face B's frame onto face A's frame and applies that transform to a copy of the
        /// candidate Brep. The faces align when the world bounding boxes of that copy and the
        /// reference Brep match within tolerance at every min and max coordinate.
        /// </summary>
        private static bool FacesAlign(Brep baseBrep, Brep candidateBrep, FaceDescriptor faceA, FaceDescriptor faceB, double tol)
        {
            var planeA = faceA.Plane;
            var planeB = faceB.Plane;
            if (!planeA.IsValid || !planeB.IsValid)
                return false;

            var normalA = planeA.Normal;
            var normalB = planeB.Normal;
            normalA.Unitize();
            normalB.Unitize();
            // Negating the Y axis reverses the plane normal, so opposite-facing frames are brought
            // to the same side before mapping.
            if (normalA * normalB < 0.0)
            {
                // 反转法线，保证对齐顺序一致
                planeB = new Plane(planeB.Origin, planeB.XAxis, -planeB.YAxis);
            }

            var xform = Transform.PlaneToPlane(planeB, planeA);
            if (!xform.IsValid)
                return false;

            // The transform is applied to a throwaway copy, so the stored candidate Brep keeps its
            // original position for later comparisons.
            var transformed = candidateBrep.DuplicateBrep();
            if (transformed == null || !transformed.Transform(xform))
                return false;

            var boxA = baseBrep.GetBoundingBox(true);
            var boxB = transformed.GetBoundingBox(true);
            if (!boxA.IsValid || !boxB.IsValid)
                return false;

            // Comparison tolerance, floored at 0.00001 independently of MinTolerance.
            var tolAbs = Math.Max(tol, 0.00001);
            return Math.Abs(boxA.Min.X - boxB.Min.X) <= tolAbs &&
                   Math.Abs(boxA.Min.Y - boxB.Min.Y) <= tolAbs &&
                   Math.Abs(boxA.Min.Z - boxB.Min.Z) <= tolAbs &&
                   Math.Abs(boxA.Max.X - boxB.Max.X) <= tolAbs &&
                   Math.Abs(boxA.Max.Y - boxB.Max.Y) <= tolAbs &&
                   Math.Abs(boxA.Max.Z - boxB.Max.Z) <= tolAbs;
        }

        /// <summary>
        /// Writes the label as the object name and as the user string read by NumberUserKey, and
        /// writes the quantity as text. The document is modified only when at least one value
        /// differs, and the return value reports whether it was. A missing object returns false.
        /// </summary>
        private static bool UpdateObjectMetadata(RhinoDoc doc, Guid id, string name, int quantity)
        {
            var rhinoObject = doc.Objects.FindId(id);
            if (rhinoObject == null)
                return false;

            if (quantity <= 0)
                quantity = 1;

            // Edits go to a copy of the attributes that is committed through ModifyAttributes, not
            // to the live attributes.
            var attributes = rhinoObject.Attributes.Duplicate();
            var changed = false;

            if (!string.Equals(attributes.Name, name, StringComparison.Ordinal))
            {
                attributes.Name = name;
                changed = true;
            }

            if (!string.Equals(attributes.GetUserString(NumberUserKey), name, StringComparison.Ordinal))
            {
                attributes.SetUserString(NumberUserKey, name);
                changed = true;
            }

            var quantityText = quantity.ToString();
            if (!string.Equals(attributes.GetUserString(QuantityUserKey), quantityText, StringComparison.Ordinal))
            {
                attributes.SetUserString(QuantityUserKey, quantityText);
                changed = true;
            }

            if (changed)
                doc.Objects.ModifyAttributes(id, attributes, true);

            return changed;
        }

        /// <summary>
        /// Replaces the object's label dot. The dot recorded on the object is deleted first, so
        /// reruns do not stack dots. A new dot is placed just off the largest face and its id is
        /// stored back on the object.
        /// </summary>
        private static void PlaceTextDot(RhinoDoc doc, BrepDescriptor descriptor, string text, int quantity, System.Drawing.Color color)
        {
            var rhinoObject = doc.Objects.FindId(descriptor.Id);
            if (rhinoObject == null)
                return;

            if (rhinoObject.Attributes.GetUserString(DotUserKey) is string previous &&
                Guid.TryParse(previous, out var existingId))
            {
                doc.Objects.Delete(existingId, true);
            }

            // The dot goes at the largest face's point, pushed along the face normal by the model
            // tolerance so it sits just off the surface.
            FaceDescriptor face = GetLargestFace(descriptor);
            if (face == null || !face.Plane.IsValid)
                return;

            if (quantity <= 0)
                quantity = 1;

            var tol = Math.Max(doc.ModelAbsoluteTolerance, MinTolerance);
            var position = face.Point + face.Plane.Normal * tol;

            var textDot = new TextDot(text, position)
            {
                SecondaryText = $"数量:{quantity}"
            };

            // The dot uses its own color, red or white from the caller, rather than the layer
            // color.
            var attributes = new ObjectAttributes
            {
                LayerIndex = EnsureLabelLayer(doc, rhinoObject),
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = color
            };

            var dotId = doc.Objects.AddTextDot(textDot, attributes);
            // If adding the dot fails, no id is stored on the object.
            if (dotId == Guid.Empty)
                return;

            // The dot id is written through a fresh copy of the object's attributes, so the next
            // run can find and delete this dot.
            var updatedAttributes = rhinoObject.Attributes.Duplicate();
            updatedAttributes.SetUserString(DotUserKey, dotId.ToString());
            doc.Objects.ModifyAttributes(descriptor.Id, updatedAttributes, true);
        }

        /// <summary>
        /// Returns the face with the greatest area. Ties keep the earliest face because the test is
        /// strictly greater. Null is returned when there are no faces.
        /// </summary>
        private static FaceDescriptor GetLargestFace(BrepDescriptor descriptor)
        {
            if (descriptor?.Faces == null || descriptor.Faces.Count == 0)
                return null;

            FaceDescriptor best = null;
            var bestArea = double.MinValue;
            foreach (var face in descriptor.Faces)
            {
                if (face == null)
                    continue;

                if (face.Area > bestArea)
                {
                    bestArea = face.Area;
                    best = face;
                }
            }

            return best;
        }

        /// <summary>
        /// Reuses the label layer if one with that name exists. Otherwise it creates it, colored
        /// like the source object's display color, or white without a source. If creation fails, it
        /// falls back to the source's layer or the current layer.
        /// </summary>
        private static int EnsureLabelLayer(RhinoDoc doc, RhinoObject source)
        {
            var layer = doc.Layers.FindName(LabelLayerName);
            if (layer != null)
                return layer.Index;

            var color = source?.Attributes?.DrawColor(doc) ?? System.Drawing.Color.White;

            var index = doc.Layers.Add(LabelLayerName, color);
            if (index >= 0)
                return index;

            return source?.Attributes?.LayerIndex ?? doc.Layers.CurrentLayerIndex;
        }
    }
}
