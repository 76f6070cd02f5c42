/*
 * Runs the three fold commands and the seam geometry on small planar Breps and checks the results
 * by face areas and bounding boxes. Commands are created by type name from the ModelingCommands
 * assembly and run through TestEnv.Run with typed answers. The constructor clears every preset the
 * web panel may have left in CommandInputBridge, so only the tests that set presets see them.
 * Plates lie in XY from the origin. A flange on an edge of length L with fold height h has area L
 * x h, so with height 20, areas 12000 and 8000 mark folds on 600 and 400 edges.
 */
using System.Reflection;
using ModelingCommands.Seam;
using ModelingCommands.Web;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace ModelingCommands.Tests;

// JiandanZhebian, ZidongZhebian, JiaofengZhebian behind the licence gate: RunCommandImpl by reflection, answers on Console.In.
public sealed class FoldAndSeamTests : IDisposable
{
    /// <summary>
    /// Loaded by name so command types can be looked up from a string.
    /// </summary>
    private static readonly Assembly Plugin = Assembly.Load("ModelingCommands");
    private readonly TextReader _oldIn = Console.In;
    private readonly TextWriter _oldOut = Console.Out;

    public FoldAndSeamTests()
    {
        TestEnv.NewAppData();
        // Each TryConsume drops a value an earlier test may have set; the out values are
        // discarded.
        CommandInputBridge.TryConsumeJiandanHeight(out _);
        CommandInputBridge.TryConsumeZidongAutoDetect(out _);
        CommandInputBridge.TryConsumeZidongLeastLength(out _);
        CommandInputBridge.TryConsumeSeamOptions(out _);
    }

    public void Dispose()
    {
        Console.SetIn(_oldIn);
        Console.SetOut(_oldOut);
    }

    /// <summary>
    /// Builds the command from the type ModelingCommands.&lt;command&gt;, so the string must match
    /// the class name, such as SeamCommand.
    /// </summary>
    private static (Result result, string output) Run(string command, RhinoDoc doc, string input) =>
        ModelingCommands.Tests.TestEnv.Run((Command)Activator.CreateInstance(Plugin.GetType("ModelingCommands." + command)!)!, doc, input);

    /// <summary>
    /// Closes the corner list by repeating the first point and takes the first planar Brep built
    /// from it.
    /// </summary>
    private static Brep Quad(params Point3d[] p) => Brep.CreatePlanarBreps(new PolylineCurve(p.Append(p[0])), 0.001)[0];

    private static Brep Plate(double w, double h) => Quad(new Point3d(0, 0, 0), new Point3d(w, 0, 0), new Point3d(w, h, 0), new Point3d(0, h, 0));

    /// <summary>A 600 x 400 plate already folded 20 down along y = 0 (two faces sharing that edge, edge 0).</summary>
    private static Brep LBracket() => Brep.JoinBreps(new[] { Plate(600, 400),
        Quad(new Point3d(0, 0, 0), new Point3d(600, 0, 0), new Point3d(600, 0, -20), new Point3d(0, 0, -20)) }, 0.001).Single();

    /// <summary>
    /// Breps on the layer with the given full path; objects whose layer index is not found are
    /// skipped.
    /// </summary>
    private static List<Brep> Breps(RhinoDoc doc, string layer = "Default") =>
        doc.Objects.Where(o => doc.Layers.FindIndex(o.Attributes.LayerIndex)?.FullPath == layer).Select(o => o.Geometry).OfType<Brep>().ToList();

    private static BoundingBox Box(Brep b) => b.GetBoundingBox(true);

    /// <summary>
    /// Areas rounded to 3 decimals and sorted ascending, so comparisons ignore face order and small
    /// floating-point error.
    /// </summary>
    private static double[] FaceAreas(Brep b) => b.Faces.Select(f => Math.Round(f.DuplicateFace(false).GetArea(), 3)).OrderBy(a => a).ToArray();

    /// <summary>
    /// A selected 1000 x 500 plate named B1; optionally also a selected line at x = 500 that
    /// crosses it from y = -50 to 550.
    /// </summary>
    private static RhinoDoc SeamPlate(bool preselectLine)
    {
        var doc = RhinoDoc.OpenNew();
        var plate = doc.Objects.AddBrep(Plate(1000, 500), new ObjectAttributes { Name = "B1" });
        doc.Objects.FindId(plate).Select(true);
        if (preselectLine)
            doc.Objects.FindId(doc.Objects.AddLine(new Point3d(500, -50, 0), new Point3d(500, 550, 0))).Select(true);
        return doc;
    }

    /// <summary>
    /// All four edges fold 20 down: two 600 x 20 = 12000 and two 400 x 20 = 8000 flanges around the
    /// 240000 base, joined into one Brep that keeps the name P1.
    /// </summary>
    [Fact]
    public void ZidongZhebian_FoldsAllFourEdgesOfAPlateIntoOneTray()
    {
        var doc = RhinoDoc.OpenNew();
        doc.Objects.AddBrep(Plate(600, 400), new ObjectAttributes { Name = "P1" });

        var (result, _) = Run("ZidongZhebian", doc, "1\n\n\n");

        Assert.Equal(Result.Success, result);
        var tray = Assert.Single(Breps(doc));
        Assert.Equal(new[] { 8000.0, 8000, 12000, 12000, 240000 }, FaceAreas(tray));
        Assert.Equal(4, tray.Edges.Count(e => e.Valence == EdgeAdjacency.Naked));
        Assert.Equal(-20, Box(tray).Min.Z, 6);
        Assert.Equal("P1", doc.Objects.Single().Attributes.Name);
    }

    [Fact]
    public void JiandanZhebian_AddsAFlangeOnThePickedEdge()
    {
        var doc = RhinoDoc.OpenNew();
        var plate = doc.Objects.AddBrep(Plate(600, 400));

        // 1/e0 picks edge 0 of part 1; the plate is replaced by one new Brep with a 600 x 20
        // flange.
        var (result, _) = Run("JiandanZhebian", doc, "1/e0\n\n");

        Assert.Equal(Result.Success, result);
        Assert.Null(doc.Objects.FindId(plate));
        var part = Assert.Single(Breps(doc));
        Assert.Equal(new[] { 12000.0, 240000 }, FaceAreas(part));
        // The flange is the only face taller than 1 in Z; it stands on y = 0, spans x 0 to 600 and
        // reaches z = -20.
        var flange = part.Faces.Select(f => Box(f.DuplicateFace(false))).Single(b => b.Max.Z - b.Min.Z > 1);
        Assert.Equal((0.0, 0.0, 600.0, 0.0, -20.0, 0.0), (flange.Min.Y, flange.Max.Y, flange.Max.X - flange.Min.X, flange.Min.X, flange.Min.Z, flange.Max.Z));
    }

    /// <summary>
    /// The line at x = 500 splits the plate. Each side stops 30 short of the cut (0 to 470 and 530
    /// to 1000), giving 470 x 500 = 235000 plus a 500 x 20 = 10000 flange along the cut. The
    /// 60-wide strip between them (60 x 500 = 30000) goes to its own hidden layer, and both pieces
    /// keep the name B1.
    /// </summary>
    [Fact]
    public void JiaofengZhebian_SplitsAPlateAtTheLineFoldsBothCutEdgesAndHidesTheStrip()
    {
        var doc = SeamPlate(preselectLine: true);

        var (result, output) = Run("SeamCommand", doc, "\n");

        Assert.Equal(Result.Success, result);
        Assert.Contains("完全并入 2", output);
        var pieces = Breps(doc).OrderBy(b => Box(b).Min.X).ToList();
        Assert.Equal(2, pieces.Count);
        Assert.Equal((0.0, 470.0), (Box(pieces[0]).Min.X, Box(pieces[0]).Max.X));
        Assert.Equal((530.0, 1000.0), (Box(pieces[1]).Min.X, Box(pieces[1]).Max.X));
        Assert.All(pieces, p => Assert.Equal(new[] { 10000.0, 235000 }, FaceAreas(p)));
        Assert.All(pieces, p => Assert.Equal(-20, Box(p).Min.Z, 6));
        var strip = Assert.Single(Breps(doc, "画图匠缝"));
        Assert.Equal((470.0, 530.0, 30000.0), (Box(strip).Min.X, Box(strip).Max.X, FaceAreas(strip).Single()));
        Assert.False(doc.Layers.FindIndex(doc.Objects.Single(o => o.Geometry == strip).Attributes.LayerIndex).IsVisible);
        Assert.All(pieces, p => Assert.Equal("B1", doc.Objects.Single(o => o.Geometry == p).Attributes.Name));
    }

    /// <summary>
    /// The refusal leaves the object as it was: both faces remain and the original id is still
    /// found.
    /// </summary>
    [Fact]
    public void JiandanZhebian_RefusesAnEdgeSharedByTwoFaces()
    {
        var doc = RhinoDoc.OpenNew();
        var part = doc.Objects.AddBrep(LBracket());

        var (result, output) = Run("JiandanZhebian", doc, "1/e0\n\n");

        Assert.Equal(Result.Failure, result);
        Assert.Contains("所选边必须只附属于一个面", output);
        Assert.Equal(2, ((Brep)Assert.Single(doc.Objects).Geometry).Faces.Count);
        Assert.NotNull(doc.Objects.FindId(part));
    }

    /// <summary>
    /// No single edge of the bracket reaches 700, yet the command reports 2 flange faces, so the
    /// part ends with 4; none of them stands on the y = 400 edge.
    /// </summary>
    [Fact]
    public void ZidongZhebian_LeavesSingleEdgesShorterThanMinimumLengthUnfolded()
    {
        var doc = RhinoDoc.OpenNew();
        doc.Objects.AddBrep(LBracket());

        var (result, output) = Run("ZidongZhebian", doc, "1\n\nMinimumLength=700\n\n");

        Assert.Equal(Result.Success, result);
        Assert.Contains("生成 2 个折边面", output);
        var part = Assert.Single(Breps(doc));
        Assert.Equal(4, part.Faces.Count);
        Assert.DoesNotContain(part.Faces, f => Box(f.DuplicateFace(false)).Min.Y == 400 && Box(f.DuplicateFace(false)).Max.Y == 400);
    }

    [Fact]
    public void SeamFace_FoldsAnEdgeOffTheCutPlaneOnItsOwnInsteadOfRepeatingTheOnPlaneOnes()
    {
        var plate = Plate(600, 400);
        var onPlane = plate.Edges.Single(e => e.PointAtStart.Y == 0 && e.PointAtEnd.Y == 0);
        var offPlane = plate.Edges.Single(e => e.PointAtStart.X == 600 && e.PointAtEnd.X == 600);

        // Fold height 20 toward -Z; the cut plane has normal Y through the origin, that is the XZ
        // plane at y = 0.
        var seam = new SeamFace(20, new[] { onPlane, offPlane }, new Plane(Point3d.Origin, Vector3d.YAxis), -Vector3d.ZAxis, tolerance: 0.001);

        // The on-plane edge gives a face spanning x 0 to 600 at y = 0, and the off-plane edge its
        // own face at x = 600 spanning y 0 to 400.
        Assert.Equal(new[] { (0.0, 600.0, 0.0, 0.0), (600, 600, 0, 400) },
            seam.Faces.Select(Box).Select(b => (b.Min.X, b.Max.X, b.Min.Y, b.Max.Y)).OrderBy(b => b.Item1));
    }

    /// <summary>
    /// A perspective view cancels before any change: the plate and the line remain, and no strip is
    /// added.
    /// </summary>
    [Fact]
    public void JiaofengZhebian_RefusesAPerspectiveView()
    {
        var doc = SeamPlate(preselectLine: true);
        doc.Views.ActiveView.ActiveViewport.IsParallelProjection = false;

        var (result, output) = Run("SeamCommand", doc, "\n");

        Assert.Equal(Result.Cancel, result);
        Assert.Contains("请在二维视图中运行 JiaofengZhebian。", output);
        Assert.Equal(new[] { 1, 1 }, new[] { Breps(doc).Count, doc.Objects.Count(o => o.Geometry is LineCurve) });
        Assert.Empty(Breps(doc, "画图匠缝"));
    }

    /// <summary>
    /// With height 35 preset there is no height prompt, and edge 1, 400 long, gets a 400 x 35 =
    /// 14000 flange.
    /// </summary>
    [Fact]
    public void JiandanZhebian_TakesTheWebPanelHeightInsteadOfAsking()
    {
        var doc = RhinoDoc.OpenNew();
        doc.Objects.AddBrep(Plate(600, 400));
        CommandInputBridge.SetJiandanHeight(35);

        var (result, output) = Run("JiandanZhebian", doc, "1/e1\n");

        Assert.Equal(Result.Success, result);
        Assert.DoesNotContain("设置折边高度", output);
        Assert.Equal(new[] { 14000.0, 240000 }, FaceAreas(Assert.Single(Breps(doc))));
    }

    /// <summary>
    /// With presets 25 and 700 there is no parameter prompt; the part still ends with 4 faces, and
    /// its box reaching y = -25 shows the preset height was used.
    /// </summary>
    [Fact]
    public void ZidongZhebian_TakesTheWebPanelPresetsInsteadOfAsking()
    {
        var doc = RhinoDoc.OpenNew();
        doc.Objects.AddBrep(LBracket());
        CommandInputBridge.SetJiandanHeight(25);
        CommandInputBridge.SetZidongLeastLength(700);

        var (result, output) = Run("ZidongZhebian", doc, "1\n\n");

        Assert.Equal(Result.Success, result);
        Assert.DoesNotContain("设置折边参数", output);
        var part = Assert.Single(Breps(doc));
        Assert.Equal(4, part.Faces.Count);
        Assert.Equal(-25, Box(part).Min.Y, 6);
    }

    /// <summary>
    /// With seam options in place there is no parameter prompt, and the cut line comes from two
    /// typed points instead of a selection. Width 100, centred, puts the cut edges at 500 - 50 =
    /// 450 and 500 + 50 = 550, with folds 30 deep. Two dimension notes carry the values 150, 50, 70
    /// and 5 from the options.
    /// </summary>
    [Fact]
    public void JiaofengZhebian_TakesTheWebPanelOptionsAndTwoPickedPoints()
    {
        var doc = SeamPlate(preselectLine: false);
        CommandInputBridge.SetSeamOptions(new SeamWorkflowOptions(100, SeamDirectionMode.Centered, 30, true, 150, 50, 70, 5, 30));

        var (result, output) = Run("SeamCommand", doc, "500,-50,0\n500,550,0\n");

        Assert.Equal(Result.Success, result);
        Assert.DoesNotContain("设置胶缝参数", output);
        var pieces = Breps(doc).OrderBy(b => Box(b).Min.X).ToList();
        Assert.Equal((450.0, 550.0), (Box(pieces[0]).Max.X, Box(pieces[1]).Min.X));
        Assert.All(pieces, p => Assert.Equal(-30, Box(p).Min.Z, 6));
        Assert.Single(Breps(doc, "画图匠缝"));
        var notes = doc.Objects.Select(o => o.Geometry).OfType<LinearDimension>().Select(d => d.PlainText).OrderBy(t => t).ToArray();
        Assert.Equal(new[] { "起始150间隔70角码高度5", "起始50间隔70角码高度5" }, notes);
    }
}
