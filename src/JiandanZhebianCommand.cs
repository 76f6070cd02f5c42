/*
 * Adds a flat flange face along a naked edge of a polysurface and joins it back onto that
 * polysurface. The user picks one edge, which must border exactly one face. The height comes from
 * a value queued through CommandInputBridge, or else from a prompt that starts at 20. The flange
 * is offset along the reversed face normal at the edge midpoint and built as an edge surface from
 * a four-curve loop. The result is joined to a copy of the parent, and the original object is
 * replaced only after every geometry step succeeds.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using ModelingCommands.Web;

namespace ModelingCommands
{
    public class JiandanZhebian : ExpiringCommandBase
    {
        /// <summary>
        /// Instance returns whichever object of this class was constructed most recently.
        /// </summary>
        public JiandanZhebian()
        {
            Instance = this;
        }

        public static JiandanZhebian Instance { get; private set; }

        public override string EnglishName => "JiandanZhebian";

        protected override Result RunCommandImpl(RhinoDoc doc, RunMode mode)
        {
            var pick = new GetObject();
            pick.SetCommandPrompt("请选择只属于一个面的 Brep 边缘");
            // Sub-object selection together with the edge filter lets the user click a single edge
            // of a polysurface instead of the whole object, which objRef.Edge() below relies on.
            pick.SubObjectSelect = true;
            pick.GeometryFilter = ObjectType.EdgeFilter;
            pick.EnablePreSelect(true, true);
            pick.DeselectAllBeforePostSelect = false;
            pick.EnableHighlight(true);

            if (pick.Get() != GetResult.Object)
            {
                return Rhino.Commands.Result.Cancel;
            }

            var objRef = pick.Object(0);
            if (objRef == null)
            {
                return Rhino.Commands.Result.Failure;
            }

            var edge = objRef.Edge();
            var parentBrep = objRef.Brep();
            var parentObject = objRef.Object();

            if (edge == null || parentBrep == null || parentObject == null)
            {
                RhinoApp.WriteLine("无法获取到有效的 Brep 边。");
                return Rhino.Commands.Result.Failure;
            }

            Guid parentGuid = parentObject.Id;

            // If the edge came from a preselection, the document selection is cleared and the
            // views are redrawn before any geometry is built.
            if (pick.ObjectsWerePreselected)
            {
                doc.Objects.UnselectAll();
                doc.Views.Redraw();
            }

            // An edge shared by two faces, or one with no face at all, is rejected, because the
            // flange direction is taken from a single face's normal.
            int[] adjacentFaces = edge.AdjacentFaces();
            if (adjacentFaces == null || adjacentFaces.Length != 1)
            {
                RhinoApp.WriteLine("所选边必须只附属于一个面（裸露边）。");
                return Rhino.Commands.Result.Failure;
            }

            BrepFace parentFace = parentBrep.Faces[adjacentFaces[0]];

            // The queued value takes precedence and skips the prompt entirely. Only when nothing
            // is queued is the user asked, and 20 is the value kept if they just press Enter.
            double height = 20.0;
            if (CommandInputBridge.TryConsumeJiandanHeight(out var webHeight))
            {
                height = webHeight;
            }
            else if (!TryGetEdgeHeight(doc, ref height))
            {
                return Rhino.Commands.Result.Cancel;
            }

            Point3d pStart = edge.PointAtStart;
            Point3d pEnd = edge.PointAtEnd;
            // This is the midpoint of the chord between the endpoints, not of the curve. For a
            // curved edge it can lie off the face, so ClosestPoint projects it back onto the face
            // before the normal is sampled.
            Point3d mid = new Point3d(
                (pStart.X + pEnd.X) * 0.5,
                (pStart.Y + pEnd.Y) * 0.5,
                (pStart.Z + pEnd.Z) * 0.5);

            double u, v;
            if (!parentFace.ClosestPoint(mid, out u, out v))
            {
                RhinoApp.WriteLine("无法获取所选边所在面的法向量。");
                return Rhino.Commands.Result.Failure;
            }

            // The flange runs against the face normal. Example: a face normal of (0,0,1) and a
            // height of 20 give moveVec (0,0,-20), so an edge from (0,0,0) to (100,0,0) gets far
            // corners at (0,0,-20) and (100,0,-20).
            Vector3d normal = -parentFace.NormalAt(u, v);
            if (!normal.Unitize())
            {
                RhinoApp.WriteLine("法向量长度为 0，命令中止。");
                return Rhino.Commands.Result.Failure;
            }

            Vector3d moveVec = normal * height;
            Point3d pEdgeStart = pStart + moveVec;
            Point3d pEdgeEnd = pEnd + moveVec;

            Curve curveBottom = edge.DuplicateCurve();
            Curve curveTopMoved = edge.DuplicateCurve();
            if (curveBottom == null || curveTopMoved == null)
            {
                RhinoApp.WriteLine("无法复制边缘曲线。");
                return Rhino.Commands.Result.Failure;
            }

            Transform move = Transform.Translation(moveVec);
            curveTopMoved.Transform(move);
            // Reversing the moved copy makes the four curves chain head to tail. The loop runs
            // from start to end, from end out to the moved end, back along the moved edge, then
            // back to start. JoinCurves is called with direction preserved, so without this
            // reversal the loop cannot close.
            curveTopMoved.Reverse();

            NurbsCurve endSide = new Line(pEnd, pEdgeEnd).ToNurbsCurve();
            NurbsCurve startSide = new Line(pEdgeStart, pStart).ToNurbsCurve();

            Curve[] frameCurves = {
                curveBottom,
                endSide,
                curveTopMoved,
                startSide
            };

            // The join only verifies that the loop closes. CreateEdgeSurface still receives the
            // four separate curves.
            Curve[] joinedFrame = Curve.JoinCurves(frameCurves, doc.ModelAbsoluteTolerance, true);
            if (joinedFrame == null || joinedFrame.Length != 1 || !joinedFrame[0].IsClosed)
            {
                RhinoApp.WriteLine("无法将折边轮廓 Join 成闭合曲线，请检查输入。");
                return Rhino.Commands.Result.Failure;
            }

            Brep newSurface = Brep.CreateEdgeSurface(frameCurves);
            if (newSurface == null)
            {
                RhinoApp.WriteLine("Brep.CreateEdgeSurface 失败，无法生成折边面。");
                return Rhino.Commands.Result.Failure;
            }

            // Only a copy is modified. The original object is deleted only after the join
            // succeeds, so any earlier failure leaves the document untouched.
            Brep newParent = parentBrep.DuplicateBrep();

            var joinedSet = Brep.JoinBreps(new[] { newParent, newSurface }, doc.ModelAbsoluteTolerance);
            if (joinedSet == null || joinedSet.Length == 0)
            {
                RhinoApp.WriteLine("Brep.JoinBreps 失败。");
                return Rhino.Commands.Result.Failure;
            }

            doc.Objects.Delete(parentGuid, true);

            // Each brep returned by the join becomes its own new object. AddBrep is called without
            // attributes, so the parent's attributes are not carried over.
            foreach (Brep b in joinedSet)
            {
                doc.Objects.AddBrep(b);
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine("JiandanZhebian 完成。");

            return Rhino.Commands.Result.Success;
        }

        /// <summary>
        /// The prompt bounds the number between the model absolute tolerance and double.MaxValue.
        /// Success, or Nothing (Enter keeps the current value), returns true. Cancel and any other
        /// result return false, which the caller turns into a cancelled command.
        /// </summary>
        private static bool TryGetEdgeHeight(RhinoDoc doc, ref double height)
        {
            var result = RhinoGet.GetNumber("设置折边高度（默认 20）", false, ref height, doc.ModelAbsoluteTolerance, double.MaxValue);
            if (result == Rhino.Commands.Result.Cancel)
            {
                return false;
            }

            return result == Rhino.Commands.Result.Success || result == Rhino.Commands.Result.Nothing;
        }
    }
}
