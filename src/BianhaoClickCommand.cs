/*
 * Runs an interactive numbering session: first gathers a prefix, start number, start suffix letter
 * and increment mode, either from the web bridge or from command-line prompts. It then lets the
 * user click breps one at a time, queuing each object's Id with the next label. Pressing Enter
 * opens a dialog that either applies the queue, resumes picking or quits without writing. On
 * apply, queued objects are compared in pick order by total area and by aligning a distinctive
 * face, and each later match takes the earlier object's label. Each object then gets its name and
 * user strings set and a red text dot on its largest face. A placedDots set is threaded through
 * the apply step so that cleanup for one object never deletes dots already placed for another in
 * the same run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using ModelingCommands.Web;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using RhinoCommand = Rhino.Commands.Command;

namespace ModelingCommands
{
    /// <summary>
    /// Picking happens in RunCommandImpl, which overrides the base class; every other member is a
    /// static helper, and all per-run state lives in locals passed between them.
    /// </summary>
    public sealed class BianhaoClickCommand : ExpiringCommandBase
    {
        /// <summary>
        /// User-string key that receives the final label, written next to the object name so the
        /// label survives renaming.
        /// </summary>
        private const string NumberUserKey = "num";
        /// <summary>
        /// Key read first from the object attributes and then from the brep geometry to get a
        /// quantity, and rewritten on the attributes with the resolved value.
        /// </summary>
        private const string QuantityUserKey = "Quantity";
        /// <summary>
        /// Key holding the Guid of the text dot last placed for this object, so a later run can
        /// delete exactly that dot before adding a new one.
        /// </summary>
        private const string DotUserKey = "auto_number_label";
        private const string DefaultPrefix = "Brep";
        /// <summary>
        /// Absolute area tolerance in model units squared, used for both total and per-face area
        /// comparisons; it is fixed and does not scale with the document units.
        /// </summary>
        private const double AreaTolerance = 10d;
        /// <summary>
        /// Floor for the model tolerance, so that offsets and alignment checks never work with a
        /// zero tolerance.
        /// </summary>
        private const double MinTolerance = 1e-6;

        public override string EnglishName => "bianhao_click";

        /// <summary>
        /// Runs a pick loop that queues labels without touching the document until the user chooses
        /// apply in the completion dialog. A cancel at any prompt returns Cancel, and nothing is
        /// written to the document.
        /// </summary>
        protected override Result RunCommandImpl(RhinoDoc doc, RunMode mode)
        {
            if (doc == null)
            {
                return Result.Failure;
            }

            SessionOptions options;
            // Fails as Cancel when any option prompt is cancelled or the suffix or prefix input is
            // rejected.
            if (!TryResolveSessionOptions(doc, out options) || options == null)
            {
                return Result.Cancel;
            }

            // The counter pair only advances after a successful queue, so skipped or invalid picks
            // do not consume a label.
            int currentNumber = options.StartNumber;
            char currentSuffix = options.StartSuffix;
            // Pick order matters: BuildFinalNumbersWithShapeReuse treats earlier entries as the
            // reference when shapes match.
            var pendingTargets = new List<PendingTarget>();
            // Guards against queuing the same object twice; a repeat click is reported and
            // ignored.
            var pickedIds = new HashSet<Guid>();

            while (true)
            {
                // Recomputed each pass so that the prompt always shows the label the next valid
                // click will receive.
                var nextLabel = BuildNumber(options.Prefix, options.PrefixToNumberSeparator, currentNumber, options.NumberToSuffixSeparator, currentSuffix);
                using (var go = new GetObject())
                {
                    go.SetCommandPrompt("点击需要编号的 Brep，回车结束。下一编号：" + nextLabel);
                    go.GeometryFilter = ObjectType.Brep | ObjectType.Surface | ObjectType.PolysrfFilter;
                    // Preselection is disabled and unacceptable preselected objects are ignored,
                    // so every label comes from an explicit click in this loop.
                    go.EnablePreSelect(false, true);
                    // Keeps earlier picks selected, so the queued objects stay highlighted while
                    // the user continues.
                    go.DeselectAllBeforePostSelect = false;
                    go.SubObjectSelect = false;
                    // Lets Enter return Nothing, which is the only way to reach the completion
                    // dialog.
                    go.AcceptNothing(true);

                    var pickResult = go.Get();
                    if (pickResult == GetResult.Cancel)
                    {
                        return Result.Cancel;
                    }

                    if (pickResult == GetResult.Nothing)
                    {
                        // Continue restarts the loop with the counter unchanged; the queue is
                        // kept.
                        var completion = ShowCompletionDialog(pendingTargets.Count);
                        if (completion == CompletionChoice.Continue)
                        {
                            continue;
                        }

                        if (completion == CompletionChoice.EndWithoutApply)
                        {
                            RhinoApp.WriteLine("结束编号：未写入任何编号。");
                            return Result.Success;
                        }

                        // Apply path: the returned count only includes objects whose attributes
                        // were actually modified.
                        var appliedCount = ApplyPendingNumbers(doc, pendingTargets);
                        doc.Views.Redraw();
                        RhinoApp.WriteLine("点击编号完成，更新 {0} 个对象。", appliedCount);
                        return Result.Success;
                    }

                    if (go.CommandResult() != Result.Success)
                    {
                        return go.CommandResult();
                    }

                    var objRef = go.Object(0);
                    var rhinoObject = objRef.Object();
                    if (rhinoObject == null)
                    {
                        continue;
                    }

                    // A surface is converted to a brep only for this validity check; only the
                    // object Id is queued.
                    var brep = objRef.Brep() ?? objRef.Surface()?.ToBrep();
                    if (brep == null || !brep.IsValid)
                    {
                        RhinoApp.WriteLine("请选择有效的 Brep。");
                        continue;
                    }

                    // A repeated click can toggle the object's selection, so it is reselected to
                    // keep the highlight consistent with the queue.
                    if (pickedIds.Contains(rhinoObject.Id))
                    {
                        rhinoObject.Select(true);
                        RhinoApp.WriteLine("该工件已在本次编号队列中，已跳过。");
                        continue;
                    }

                    // Same value as nextLabel, because the counter has not changed since the
                    // prompt was built.
                    var number = BuildNumber(options.Prefix, options.PrefixToNumberSeparator, currentNumber, options.NumberToSuffixSeparator, currentSuffix);
                    pendingTargets.Add(new PendingTarget(rhinoObject.Id, number));
                    pickedIds.Add(rhinoObject.Id);

                    rhinoObject.Select(true);
                    doc.Views.Redraw();
                    RhinoApp.WriteLine("已加入编号队列：{0}", number);

                    // Number mode keeps the suffix, so 1A becomes 2A; Suffix mode goes from 3Y to
                    // 3Z, then wraps to 4A.
                    Increment(ref currentNumber, ref currentSuffix, options.Mode);
                }
            }
        }

        /// <summary>
        /// Web options take priority and skip every prompt; they are still sanitised by clamping
        /// the start number to at least 1 and normalising the suffix. Otherwise four prompts run in
        /// order (prefix, number, suffix, mode), any cancel returns false, and the separators are
        /// left empty, so prefix Part, start 3 and suffix B give the label Part3B.
        /// </summary>
        private static bool TryResolveSessionOptions(RhinoDoc doc, out SessionOptions options)
        {
            options = null;
            if (CommandInputBridge.TryConsumeBianhaoClickOptions(out var webOptions) && webOptions != null)
            {
                options = new SessionOptions(
                    webOptions.Prefix,
                    webOptions.PrefixToNumberSeparator,
                    Math.Max(1, webOptions.StartNumber),
                    webOptions.NumberToSuffixSeparator,
                    NormalizeSuffix(webOptions.StartSuffix),
                    webOptions.Mode
                );
                return true;
            }

            // Defaults to the document file name without its extension, or the constant prefix
            // when the document is unnamed.
            string prefix = GetDefaultPrefix(doc);
            int startNumber = 1;
            char startSuffix = 'A';

            using (var gsPrefix = new Rhino.Input.Custom.GetString())
            {
                gsPrefix.SetCommandPrompt("输入编号前缀 (Enter 使用默认值)");
                gsPrefix.SetDefaultString(prefix);
                gsPrefix.AcceptNothing(true);
                var prefixResult = gsPrefix.Get();
                if (prefixResult == GetResult.Cancel)
                {
                    return false;
                }

                if (prefixResult != GetResult.Nothing)
                {
                    var raw = gsPrefix.StringResult();
                    // Blank input falls back to the default instead of producing an empty prefix.
                    prefix = string.IsNullOrWhiteSpace(raw) ? prefix : raw.Trim();
                }
            }

            // An empty prefix is rejected outright rather than producing labels that start with a
            // bare number.
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return false;
            }

            using (var giNumber = new GetInteger())
            {
                giNumber.SetCommandPrompt("输入起始数字 (>=1)");
                giNumber.SetDefaultInteger(1);
                giNumber.SetLowerLimit(1, true);
                giNumber.AcceptNothing(true);
                var numberResult = giNumber.Get();
                if (numberResult == GetResult.Cancel)
                {
                    return false;
                }

                if (numberResult != GetResult.Nothing)
                {
                    // The clamp repeats the prompt's lower limit, so startNumber is at least 1 on
                    // every path.
                    startNumber = Math.Max(1, giNumber.Number());
                }
            }

            using (var gsSuffix = new Rhino.Input.Custom.GetString())
            {
                gsSuffix.SetCommandPrompt("输入起始后缀字母 (A-Z)");
                gsSuffix.SetDefaultString("A");
                gsSuffix.AcceptNothing(true);
                var suffixResult = gsSuffix.Get();
                if (suffixResult == GetResult.Cancel)
                {
                    return false;
                }

                // A bad suffix ends option resolution, and therefore the command, instead of
                // prompting again; Enter keeps the default A.
                if (suffixResult != GetResult.Nothing && TryParseSuffix(gsSuffix.StringResult(), out startSuffix) == false)
                {
                    RhinoApp.WriteLine("后缀必须是单个大写字母 A-Z。");
                    return false;
                }
            }

            // Number mode is used when the user presses Enter or the option index matches neither
            // added option.
            var mode = BianhaoClickIncrementMode.Number;
            using (var go = new GetOption())
            {
                go.SetCommandPrompt("选择递增模式");
                var numberIndex = go.AddOption("数字递增");
                var suffixIndex = go.AddOption("后缀递增");
                go.AcceptNothing(true);
                var result = go.Get();
                if (result == GetResult.Cancel)
                {
                    return false;
                }

                if (result == GetResult.Option)
                {
                    if (go.OptionIndex() == suffixIndex)
                    {
                        mode = BianhaoClickIncrementMode.Suffix;
                    }
                    else if (go.OptionIndex() == numberIndex)
                    {
                        mode = BianhaoClickIncrementMode.Number;
                    }
                }
            }

            // The prompt path has no separator inputs, so both separators are empty strings here.
            options = new SessionOptions(prefix.Trim(), string.Empty, startNumber, string.Empty, startSuffix, mode);
            return true;
        }

        /// <summary>
        /// Builds and shows a modal Eto dialog through RhinoApp.InvokeOnUiThread and returns the
        /// button choice captured by the closure. choice starts as Continue, so if no button sets
        /// it, the caller resumes picking and nothing is written.
        /// </summary>
        private static CompletionChoice ShowCompletionDialog(int selectedCount)
        {
            var choice = CompletionChoice.Continue;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var dialog = new Dialog<CompletionChoice>();
                dialog.Title = "点击编号";
                dialog.Padding = new Padding(12);
                dialog.Resizable = false;
                dialog.ClientSize = new Size(420, 140);
                dialog.Topmost = true;

                var label = new Label
                {
                    Text = $"已选择 {selectedCount} 个工件，是否完成编号？",
                    Wrap = WrapMode.Word
                };

                var confirmButton = new Button { Text = "是" };
                var continueButton = new Button { Text = "继续编号" };
                var cancelButton = new Button { Text = "结束编号" };

                confirmButton.Click += (_, __) => dialog.Close(CompletionChoice.ApplyAndEnd);
                continueButton.Click += (_, __) => dialog.Close(CompletionChoice.Continue);
                cancelButton.Click += (_, __) => dialog.Close(CompletionChoice.EndWithoutApply);

                var buttons = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items =
                    {
                        null,
                        confirmButton,
                        continueButton,
                        cancelButton
                    }
                };

                // Enter triggers the apply button, and Escape maps to ending without applying.
                dialog.DefaultButton = confirmButton;
                dialog.AbortButton = cancelButton;
                dialog.Result = CompletionChoice.Continue; // 直接关闭窗口时继续编号，不写入

                var layout = new DynamicLayout
                {
                    Padding = new Padding(0),
                    Spacing = new Size(6, 12)
                };
                layout.AddRow(label);
                layout.AddRow(buttons);
                dialog.Content = layout;

                var owner = RhinoEtoApp.MainWindow;
                // Parents the dialog to the Rhino main window when there is one, so it stays in
                // front of the viewport.
                choice = owner != null ? dialog.ShowModal(owner) : dialog.ShowModal();
            }));
            return choice;
        }

        /// <summary>
        /// Resolves the final labels with shape reuse, then writes each label and places its dot in
        /// pick order. Returns how many objects were updated; 0 for a null document or an empty
        /// queue.
        /// </summary>
        private static int ApplyPendingNumbers(RhinoDoc doc, List<PendingTarget> pendingTargets)
        {
            if (doc == null || pendingTargets == null || pendingTargets.Count == 0)
            {
                return 0;
            }

            var finalNumbers = BuildFinalNumbersWithShapeReuse(doc, pendingTargets);
            // Collects the dots created during this call, so RemoveExistingNumberTexts spares dots
            // just placed for neighbouring objects whose bounding boxes overlap.
            var placedDots = new HashSet<Guid>();
            int updated = 0;
            foreach (var pending in pendingTargets)
            {
                if (!finalNumbers.TryGetValue(pending.ObjectId, out var number) || string.IsNullOrWhiteSpace(number))
                {
                    continue;
                }

                // Objects are looked up again by Id, so anything deleted since it was picked is
                // skipped silently.
                var rhinoObject = doc.Objects.FindId(pending.ObjectId);
                if (rhinoObject == null)
                {
                    continue;
                }

                // A dot is placed only when the attribute write succeeded, so a failed write
                // leaves no orphan dot.
                if (ApplyNumber(doc, rhinoObject, number, placedDots, out var quantity))
                {
                    PlaceTextDot(doc, rhinoObject, number, quantity, placedDots);
                    updated++;
                }
            }

            return updated;
        }

        /// <summary>
        /// Starts from each pick's proposed label and compares every pair (i, j) with i before j. A
        /// match makes j take i's current label. Because referenceNumber is read at the start of
        /// each outer pass, a relabelled object carries its new label forward. Example: A, B and C
        /// queued as 1A, 2A and 3A, with B and C matching A, all end as 1A, and 2A and 3A go
        /// unused.
        /// </summary>
        private static Dictionary<Guid, string> BuildFinalNumbersWithShapeReuse(RhinoDoc doc, List<PendingTarget> pendingTargets)
        {
            var assignments = new Dictionary<Guid, string>();
            if (doc == null || pendingTargets == null || pendingTargets.Count == 0)
            {
                return assignments;
            }

            foreach (var pending in pendingTargets)
            {
                assignments[pending.ObjectId] = pending.ProposedNumber;
            }

            // Uses the document's absolute tolerance, floored at MinTolerance.
            var tol = Math.Max(doc.ModelAbsoluteTolerance, MinTolerance);
            // Objects that cannot produce a descriptor are absent from descriptorMap and keep
            // their proposed label.
            var descriptors = BuildShapeDescriptors(doc, pendingTargets, tol, AreaTolerance);
            var descriptorMap = new Dictionary<Guid, ShapeDescriptor>();
            foreach (var descriptor in descriptors)
            {
                descriptorMap[descriptor.ObjectId] = descriptor;
            }

            for (int i = 0; i < pendingTargets.Count; i++)
            {
                var reference = pendingTargets[i];
                if (!descriptorMap.TryGetValue(reference.ObjectId, out var referenceDescriptor)
                    || !assignments.TryGetValue(reference.ObjectId, out var referenceNumber)
                    || string.IsNullOrWhiteSpace(referenceNumber))
                {
                    continue;
                }

                for (int j = i + 1; j < pendingTargets.Count; j++)
                {
                    var candidate = pendingTargets[j];
                    if (!descriptorMap.TryGetValue(candidate.ObjectId, out var candidateDescriptor))
                    {
                        continue;
                    }

                    // Checked both ways because SameShape takes its reference faces only from its
                    // first argument, so a one-way match could hide a mismatch.
                    var matches = SameShape(referenceDescriptor, candidateDescriptor, tol, AreaTolerance)
                        && SameShape(candidateDescriptor, referenceDescriptor, tol, AreaTolerance);

                    if (matches)
                    {
                        assignments[candidate.ObjectId] = referenceNumber;
                    }
                }
            }

            return assignments;
        }

        /// <summary>
        /// Builds one descriptor per resolvable, valid queued object. Each descriptor works on a
        /// compacted duplicate brep, so the alignment transforms in FacesAlign never alter document
        /// geometry.
        /// </summary>
        private static List<ShapeDescriptor> BuildShapeDescriptors(RhinoDoc doc, List<PendingTarget> pendingTargets, double tol, double areaTol)
        {
            var descriptors = new List<ShapeDescriptor>();
            if (doc == null || pendingTargets == null)
            {
                return descriptors;
            }

            foreach (var pending in pendingTargets)
            {
                if (pending == null || pending.ObjectId == Guid.Empty)
                {
                    continue;
                }

                var rhinoObject = doc.Objects.FindId(pending.ObjectId);
                if ((rhinoObject?.Geometry as Brep ?? (rhinoObject?.Geometry as Surface)?.ToBrep()) is not Brep originalBrep || !originalBrep.IsValid)
                {
                    continue;
                }

                var duplicate = originalBrep.DuplicateBrep();
                if (duplicate == null || !duplicate.IsValid)
                {
                    continue;
                }

                duplicate.Compact();
                var area = ComputeArea(duplicate);
                var faces = BuildFaceDescriptors(duplicate, tol);
                var uniqueFaces = ExtractUniqueFaces(faces, areaTol);
                descriptors.Add(new ShapeDescriptor(pending.ObjectId, duplicate, area, faces, uniqueFaces));
            }

            return descriptors;
        }

        /// <summary>
        /// Returns 0 when area properties cannot be computed, which then only matches other shapes
        /// whose area is within AreaTolerance of 0.
        /// </summary>
        private static double ComputeArea(Brep brep)
        {
            var amp = AreaMassProperties.Compute(brep);
            return amp != null ? Math.Abs(amp.Area) : 0d;
        }

        /// <summary>
        /// Records, for each face with area above tol squared (for example above 0.0001 when tol is
        /// 0.01), its area and a frame placed at the surface point nearest the area centroid. When
        /// the closest-point projection fails, the domain midpoint is used instead. When FrameAt
        /// fails, a plane from the unitised normal is used, or world Z if the normal is degenerate.
        /// </summary>
        private static List<FaceDescriptor> BuildFaceDescriptors(Brep brep, double tol)
        {
            var descriptors = new List<FaceDescriptor>();
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                var face = brep.Faces[i];
                var amp = AreaMassProperties.Compute(face);
                if (amp == null)
                {
                    continue;
                }

                var area = Math.Abs(amp.Area);
                if (area <= tol * tol)
                {
                    continue;
                }

                var centroid = amp.Centroid;
                if (!face.ClosestPoint(centroid, out double u, out double v))
                {
                    u = face.Domain(0).ParameterAt(0.5);
                    v = face.Domain(1).ParameterAt(0.5);
                }

                var point = face.PointAt(u, v);
                if (!point.IsValid)
                {
                    point = centroid;
                }

                Plane plane;
                if (!face.FrameAt(u, v, out plane))
                {
                    var normal = face.NormalAt(u, v);
                    if (!normal.Unitize())
                    {
                        normal = Vector3d.ZAxis;
                    }

                    plane = new Plane(point, normal);
                }
                // The origin is forced to the face point, so that PlaneToPlane later maps the two
                // chosen face points onto each other.
                plane.Origin = point;

                if (!point.IsValid)
                {
                    continue;
                }

                descriptors.Add(new FaceDescriptor(i, area, point, plane));
            }

            return descriptors;
        }

        /// <summary>
        /// Keeps only faces whose area differs by more than areaTol from every other face; this is
        /// O(n²) in the face count. A 10×20×30 box has face areas 200, 200, 300, 300, 600 and 600,
        /// so every face has a twin and the result is empty.
        /// </summary>
        private static List<FaceDescriptor> ExtractUniqueFaces(List<FaceDescriptor> faces, double areaTol)
        {
            var unique = new List<FaceDescriptor>();
            for (int i = 0; i < faces.Count; i++)
            {
                var face = faces[i];
                bool hasPair = false;
                for (int j = 0; j < faces.Count; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    if (Math.Abs(face.Area - faces[j].Area) <= areaTol)
                    {
                        hasPair = true;
                        break;
                    }
                }

                if (!hasPair)
                {
                    unique.Add(face);
                }
            }

            return unique;
        }

        /// <summary>
        /// Rejects the pair when total areas differ by more than areaTol; otherwise it tries every
        /// reference face against every candidate face of similar area. A single aligning pair is
        /// enough to return true.
        /// </summary>
        private static bool SameShape(ShapeDescriptor reference, ShapeDescriptor candidate, double tol, double areaTol)
        {
            if (Math.Abs(reference.Area - candidate.Area) > areaTol)
            {
                return false;
            }

            var referenceFaces = SelectReferenceFaces(reference, areaTol);
            if (referenceFaces.Count == 0)
            {
                return false;
            }

            foreach (var referenceFace in referenceFaces)
            {
                var candidateFaces = GetCandidateFaces(candidate, referenceFace.Area, areaTol);
                foreach (var candidateFace in candidateFaces)
                {
                    if (FacesAlign(reference.Brep, candidate.Brep, referenceFace, candidateFace, tol))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Prefers unique faces, falling back to all faces, sorted by descending area. It takes up
        /// to two faces whose areas differ by more than areaTol, then pads to two from the sorted
        /// list regardless of area. For the box above, unique is empty, the sorted list is 600,
        /// 600, 300 and so on, and the result is one 600 face and one 300 face.
        /// </summary>
        private static List<FaceDescriptor> SelectReferenceFaces(ShapeDescriptor descriptor, double areaTol)
        {
            var source = descriptor.UniqueFaces.Count > 0 ? descriptor.UniqueFaces : descriptor.Faces;
            var ordered = new List<FaceDescriptor>(source);
            ordered.Sort((a, b) => b.Area.CompareTo(a.Area));

            var selected = new List<FaceDescriptor>();
            foreach (var face in ordered)
            {
                if (selected.Count == 0)
                {
                    selected.Add(face);
                    continue;
                }

                bool fuzzyDuplicate = false;
                foreach (var existing in selected)
                {
                    if (Math.Abs(existing.Area - face.Area) <= areaTol)
                    {
                        fuzzyDuplicate = true;
                        break;
                    }
                }

                if (!fuzzyDuplicate)
                {
                    selected.Add(face);
                }

                if (selected.Count >= 2)
                {
                    break;
                }
            }

            if (selected.Count < 2)
            {
                foreach (var face in ordered)
                {
                    if (!selected.Contains(face))
                    {
                        selected.Add(face);
                    }

                    if (selected.Count >= 2)
                    {
                        break;
                    }
                }
            }

            return selected;
        }

        /// <summary>
        /// Returns every face, not only the unique ones, whose area is within areaTol of the given
        /// area, so symmetric twins are all tried.
        /// </summary>
        private static List<FaceDescriptor> GetCandidateFaces(ShapeDescriptor descriptor, double area, double areaTol)
        {
            var result = new List<FaceDescriptor>();
            foreach (var face in descriptor.Faces)
            {
                if (Math.Abs(face.Area - area) <= areaTol)
                {
                    result.Add(face);
                }
            }

            return result;
        }

        /// <summary>
        /// Moves a copy of the candidate brep so its face frame lands on the reference face frame,
        /// then compares the two world-axis bounding boxes corner by corner. Only the in-plane
        /// orientation given by the two frames is tried; no further rotation is searched.
        /// </summary>
        private static bool FacesAlign(Brep baseBrep, Brep candidateBrep, FaceDescriptor faceA, FaceDescriptor faceB, double tol)
        {
            var planeA = faceA.Plane;
            var planeB = faceB.Plane;
            if (!planeA.IsValid || !planeB.IsValid)
            {
                return false;
            }

            var normalA = planeA.Normal;
            var normalB = planeB.Normal;
            normalA.Unitize();
            normalB.Unitize();
            // When the normals point in opposite directions, negating the Y axis reverses the
            // candidate plane's normal (X cross Y), so both frames face the same way before
            // mapping.
            if (normalA * normalB < 0)
            {
                planeB = new Plane(planeB.Origin, planeB.XAxis, -planeB.YAxis);
            }

            var transform = Transform.PlaneToPlane(planeB, planeA);
            if (!transform.IsValid)
            {
                return false;
            }

            var transformed = candidateBrep.DuplicateBrep();
            if (transformed == null || !transformed.Transform(transform))
            {
                return false;
            }

            var bboxA = baseBrep.GetBoundingBox(true);
            var bboxB = transformed.GetBoundingBox(true);
            if (!bboxA.IsValid || !bboxB.IsValid)
            {
                return false;
            }

            // Bounding-box corners may differ by at most the model tolerance, and never by less
            // than 1e-5.
            double axisTol = Math.Max(tol, 1e-5);
            return Math.Abs(bboxA.Min.X - bboxB.Min.X) <= axisTol
                && Math.Abs(bboxA.Min.Y - bboxB.Min.Y) <= axisTol
                && Math.Abs(bboxA.Min.Z - bboxB.Min.Z) <= axisTol
                && Math.Abs(bboxA.Max.X - bboxB.Max.X) <= axisTol
                && Math.Abs(bboxA.Max.Y - bboxB.Max.Y) <= axisTol
                && Math.Abs(bboxA.Max.Z - bboxB.Max.Z) <= axisTol;
        }

        /// <summary>
        /// Deletes old dots inside the object's box, then writes the label as the object name and
        /// user string, and stores the resolved quantity as invariant-culture text. Returns the
        /// ModifyAttributes result; quantity stays 1 on early exit.
        /// </summary>
        private static bool ApplyNumber(RhinoDoc doc, RhinoObject obj, string number, HashSet<Guid> placedDots, out int quantity)
        {
            quantity = 1;
            if (doc == null || obj == null || string.IsNullOrWhiteSpace(number))
            {
                return false;
            }

            RemoveExistingNumberTexts(doc, obj, placedDots);
            quantity = ResolveQuantity(obj);
            var quantityText = quantity.ToString(CultureInfo.InvariantCulture);

            var attr = obj.Attributes.Duplicate();
            attr.Name = number;
            attr.SetUserString(NumberUserKey, number);
            attr.SetUserString(QuantityUserKey, quantityText);
            return doc.Objects.ModifyAttributes(obj, attr, true);
        }

        /// <summary>
        /// Deletes every text dot whose point lies inside the object's world-axis bounding box,
        /// whichever command created it, except those in placedDots.
        /// </summary>
        private static void RemoveExistingNumberTexts(RhinoDoc doc, RhinoObject obj, HashSet<Guid> placedDots)
        {
            if (doc == null || obj?.Geometry == null)
            {
                return;
            }

            var bbox = obj.Geometry.GetBoundingBox(true);
            if (!bbox.IsValid)
            {
                return;
            }

            var textDots = doc.Objects.FindByObjectType(ObjectType.TextDot);
            if (textDots == null)
            {
                return;
            }

            foreach (var textDot in textDots)
            {
                if (textDot.Geometry is TextDot dot && bbox.Contains(dot.Point) && !placedDots.Contains(textDot.Id))
                {
                    doc.Objects.Delete(textDot.Id, true);
                }
            }
        }

        /// <summary>
        /// Removes the dot recorded under DotUserKey, then adds a red dot on the object's layer,
        /// offset along the largest face normal by the model tolerance so it sits just off that
        /// face. The secondary text shows the quantity. The new Id is recorded in placedDots and on
        /// the object for the next run.
        /// </summary>
        private static void PlaceTextDot(RhinoDoc doc, RhinoObject obj, string text, int quantity, HashSet<Guid> placedDots)
        {
            if (doc == null || obj == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            if (Guid.TryParse(obj.Attributes.GetUserString(DotUserKey), out var previous))
            {
                doc.Objects.Delete(previous, true);
            }

            if (!((obj.Geometry as Brep ?? (obj.Geometry as Surface)?.ToBrep()) is Brep brep) || !brep.IsValid)
            {
                return;
            }

            var face = GetLargestFace(brep);
            if (!face.HasValue || !face.Value.plane.IsValid)
            {
                return;
            }

            var center = face.Value.point;
            var normal = face.Value.plane.Normal;

            // The offset is at least MinTolerance, for example 0.001 along the normal when the
            // model tolerance is 0.001.
            var location = center + normal * Math.Max(doc.ModelAbsoluteTolerance, MinTolerance);
            if (quantity <= 0)
            {
                quantity = 1;
            }

            var textDot = new TextDot(text, location)
            {
                SecondaryText = $"数量:{quantity}"
            };
            var attr = new ObjectAttributes
            {
                LayerIndex = obj.Attributes.LayerIndex,
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = System.Drawing.Color.Red
            };

            var id = doc.Objects.AddTextDot(textDot, attr);
            // Guid.Empty means the dot was not added, so nothing is recorded and the object keeps
            // no dot reference.
            if (id == Guid.Empty)
            {
                return;
            }

            placedDots.Add(id);

            var updated = obj.Attributes.Duplicate();
            updated.SetUserString(DotUserKey, id.ToString());
            doc.Objects.ModifyAttributes(obj, updated, true);
        }

        /// <summary>
        /// Picks the face with the largest computed area; ties keep the earlier face because the
        /// comparison is strict. It returns a frame whose origin is the face point nearest that
        /// face's centroid, using the same fallbacks as BuildFaceDescriptors, or null when no face
        /// yields area properties.
        /// </summary>
        private static (Plane plane, Point3d point)? GetLargestFace(Brep brep)
        {
            if (brep == null || !brep.IsValid || brep.Faces.Count == 0)
            {
                return null;
            }

            BrepFace target = null;
            double maxArea = double.MinValue;
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                var face = brep.Faces[i];
                var amp = AreaMassProperties.Compute(face);
                if (amp == null)
                {
                    continue;
                }

                var area = Math.Abs(amp.Area);
                if (area > maxArea)
                {
                    maxArea = area;
                    target = face;
                }
            }

            if (target == null)
            {
                return null;
            }

            var targetAmp = AreaMassProperties.Compute(target);
            if (targetAmp == null)
            {
                return null;
            }

            if (!target.ClosestPoint(targetAmp.Centroid, out double u, out double v))
            {
                u = target.Domain(0).ParameterAt(0.5);
                v = target.Domain(1).ParameterAt(0.5);
            }

            var point = target.PointAt(u, v);
            if (!target.FrameAt(u, v, out var plane))
            {
                var normal = target.NormalAt(u, v);
                if (!normal.Unitize())
                {
                    normal = Vector3d.ZAxis;
                }

                plane = new Plane(point, normal);
            }
            plane.Origin = point;

            return (plane, point);
        }

        /// <summary>
        /// Resolution order: attribute user string, then brep geometry user string, then 1. Invalid
        /// or non-positive values fall through to the next source.
        /// </summary>
        private static int ResolveQuantity(RhinoObject obj)
        {
            if (obj == null)
            {
                return 1;
            }

            if (TryParseQuantity(obj.Attributes.GetUserString(QuantityUserKey), out var quantity))
            {
                return quantity;
            }

            if (obj.Geometry is Brep geometry &&
                TryParseQuantity(geometry.GetUserString(QuantityUserKey), out quantity))
            {
                return quantity;
            }

            return 1;
        }

        /// <summary>
        /// Accepts only positive invariant-culture integers, allowing a sign and surrounding
        /// whitespace; "0", "-2", "3.5" and empty text return false with quantity 1.
        /// </summary>
        private static bool TryParseQuantity(string raw, out int quantity)
        {
            quantity = 1;
            var trimmed = raw?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return false;
            }

            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                return false;
            }

            if (parsed <= 0)
            {
                return false;
            }

            quantity = parsed;
            return true;
        }

        /// <summary>
        /// In Suffix mode, Z wraps to A and bumps the number, so 5Y becomes 5Z and then 6A. If
        /// number + 1 overflows to a negative value, Math.Max restarts it at 1.
        /// </summary>
        private static void Increment(ref int number, ref char suffix, BianhaoClickIncrementMode mode)
        {
            if (mode == BianhaoClickIncrementMode.Suffix)
            {
                number = suffix >= 'Z' ? Math.Max(1, number + 1) : number;
                suffix = suffix >= 'Z' ? 'A' : (char)(suffix + 1);
            }
            else
            {
                number = Math.Max(1, number + 1);
            }
        }

        /// <summary>
        /// Clamps the number to at least 1 and normalises the suffix, so Part, -, 12, an empty
        /// separator and c give Part-12C.
        /// </summary>
        private static string BuildNumber(string prefix, string prefixToNumberSeparator, int number, string numberToSuffixSeparator, char suffix)
        {
            return $"{prefix}{prefixToNumberSeparator}{Math.Max(1, number).ToString(CultureInfo.InvariantCulture)}{numberToSuffixSeparator}{NormalizeSuffix(suffix)}";
        }

        /// <summary>
        /// Uppercases with the invariant culture and maps anything outside A to Z to A, so c
        /// becomes C and 5 becomes A.
        /// </summary>
        private static char NormalizeSuffix(char suffix)
        {
            var upper = char.ToUpperInvariant(suffix);
            return upper < 'A' || upper > 'Z' ? 'A' : upper;
        }
        /// <summary>
        /// Accepts exactly one character after trimming, uppercased into A to Z; on failure, suffix
        /// is left as A.
        /// </summary>
        private static bool TryParseSuffix(string raw, out char suffix)
        {
            suffix = 'A';
            var trimmed = raw?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.Length != 1)
            {
                return false;
            }

            var upper = char.ToUpperInvariant(trimmed[0]);
            if (upper < 'A' || upper > 'Z')
            {
                return false;
            }

            suffix = upper;
            return true;
        }

        /// <summary>
        /// Strips a trailing .3dm case-insensitively, so Bracket.3DM gives Bracket; a name that is
        /// only .3dm falls back to the default.
        /// </summary>
        private static string GetDefaultPrefix(RhinoDoc doc)
        {
            var candidate = doc?.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return DefaultPrefix;
            }

            if (candidate.EndsWith(".3dm", StringComparison.OrdinalIgnoreCase))
            {
                candidate = candidate[..^4];
            }

            return string.IsNullOrWhiteSpace(candidate) ? DefaultPrefix : candidate;
        }

        /// <summary>
        /// Immutable per-run settings; null separators become empty strings, so BuildNumber never
        /// concatenates null.
        /// </summary>
        private sealed class SessionOptions
        {
            public SessionOptions(string prefix, string prefixToNumberSeparator, int startNumber, string numberToSuffixSeparator, char startSuffix, BianhaoClickIncrementMode mode)
            {
                Prefix = prefix;
                PrefixToNumberSeparator = prefixToNumberSeparator ?? string.Empty;
                StartNumber = startNumber;
                NumberToSuffixSeparator = numberToSuffixSeparator ?? string.Empty;
                StartSuffix = startSuffix;
                Mode = mode;
            }

            public string Prefix { get; }
            public string PrefixToNumberSeparator { get; }
            public int StartNumber { get; }
            public string NumberToSuffixSeparator { get; }
            public char StartSuffix { get; }
            public BianhaoClickIncrementMode Mode { get; }
        }

        /// <summary>
        /// Holds only the Id and the label chosen at pick time; the object itself is looked up
        /// again when labels are applied.
        /// </summary>
        private sealed class PendingTarget
        {
            public PendingTarget(Guid objectId, string proposedNumber)
            {
                ObjectId = objectId;
                ProposedNumber = proposedNumber;
            }

            public Guid ObjectId { get; }
            public string ProposedNumber { get; }
        }

        /// <summary>
        /// Bundles the duplicate brep with its total area, all qualifying faces and the subset with
        /// no area twin; null face lists become empty lists.
        /// </summary>
        private sealed class ShapeDescriptor
        {
            public ShapeDescriptor(Guid objectId, Brep brep, double area, List<FaceDescriptor> faces, List<FaceDescriptor> uniqueFaces)
            {
                ObjectId = objectId;
                Brep = brep;
                Area = area;
                Faces = faces ?? new List<FaceDescriptor>();
                UniqueFaces = uniqueFaces ?? new List<FaceDescriptor>();
            }

            public Guid ObjectId { get; }
            public Brep Brep { get; }
            public double Area { get; }
            public List<FaceDescriptor> Faces { get; }
            public List<FaceDescriptor> UniqueFaces { get; }
        }

        /// <summary>
        /// Per-face data used for matching; Plane's origin is the same point as Point.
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
            public Plane Plane { get; }
        }

        /// <summary>
        /// One value per dialog button; Continue is also the result when the window is closed
        /// without a button.
        /// </summary>
        private enum CompletionChoice
        {
            ApplyAndEnd,
            Continue,
            EndWithoutApply
        }
    }
}
