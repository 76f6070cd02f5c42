/*
 * Tests the numbering, note, face-marking and template-export commands on small documents built in
 * code. Parts creates three 2-unit-thick extruded plates on two layers, with plates 1 and 3
 * identical in shape. Run creates a command from the plugin assembly by type name and feeds it a
 * scripted input, and Bridge calls static members of the plugin's web input bridge to preset
 * values before a run. Assertions read back object names, num and Quantity user strings and the
 * TextDot and TextEntity objects each command adds. A closing theory checks that cancelled prompts
 * and empty selections leave all three parts unchanged.
 */
using System.Drawing;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

// bianhao, bianhao_click, beizhu, MarkCornerInnerFace, ExportTemplateToJson behind the licence gate: RunCommandImpl by reflection, answers on Console.In.
public sealed class NumberingAndNotesTests : IDisposable
{
    private static readonly Assembly Plugin = Assembly.Load("ModelingCommands");
    private readonly TextReader _oldIn = Console.In;
    private readonly TextWriter _oldOut = Console.Out;

    public NumberingAndNotesTests() => ModelingCommands.Tests.TestEnv.NewAppData();

    public void Dispose()
    {
        Console.SetIn(_oldIn);
        Console.SetOut(_oldOut);
    }

    private static (Result result, string output) Run(string command, RhinoDoc doc, string input) =>
        ModelingCommands.Tests.TestEnv.Run((Command)Activator.CreateInstance(Plugin.GetType("ModelingCommands." + command)!)!, doc, input);

    private static void Bridge(string method, params object?[] args) =>
        Plugin.GetType("ModelingCommands.Web.CommandInputBridge")!.GetMethod(method)!.Invoke(null, args);

    private static PolylineCurve Outline(params double[] xy) =>
        new PolylineCurve(Enumerable.Range(0, xy.Length / 2 + 1).Select(i => new Point3d(xy[i * 2 % xy.Length], xy[(i * 2 + 1) % xy.Length], 0)));

    /// <summary>
    /// A w x h rectangle starting at x, extruded 2 units with capped ends and converted to a Brep.
    /// </summary>
    private static Brep Plate(double x, double w, double h) => Extrusion.Create(Outline(x, 0, x + w, 0, x + w, h, x, h), 2, true).ToBrep(true);

    /// <summary>Two identical 100 x 50 x 2 plates (1 at x=0, 3 at x=400, layer 钢板) and an 80 x 60 x 2 one (2 at x=200, layer 铝板).</summary>
    private static (RhinoDoc doc, RhinoObject[] parts) Parts()
    {
        var doc = RhinoDoc.OpenNew();
        int steel = doc.Layers.Add("钢板", Color.Blue), alu = doc.Layers.Add("铝板", Color.Gray);
        var ids = new[] { (0.0, 100.0, 50.0, steel), (200, 80, 60, alu), (400, 100, 50, steel) }
            .Select(p => doc.Objects.AddBrep(Plate(p.Item1, p.Item2, p.Item3), new ObjectAttributes { LayerIndex = p.Item4 })).ToArray();
        // The added ids are turned back into document objects, whose attributes the tests read
        // after each command.
        return (doc, ids.Select(doc.Objects.FindId).ToArray());
    }

    private static string[] Names(RhinoObject[] parts) => parts.Select(p => p.Attributes.Name).ToArray();

    private static List<TextDot> Dots(RhinoDoc doc, string? layer = null) => doc.Objects
        .Where(o => o.Geometry is TextDot && (layer == null || doc.Layers.FindIndex(o.Attributes.LayerIndex)?.Name == layer))
        .Select(o => (TextDot)o.Geometry).ToList();

    [Fact]
    public void BianhaoNumbersIdenticalPlatesAlikeAndMarksSinglesRed()
    {
        var (doc, parts) = Parts();

        // Prefix P, then parts 1 2 3, and an empty line to end the selection.
        var (result, _) = Run("BianhaoCommand", doc, "P\n1 2 3\n\n");

        Assert.Equal(Result.Success, result);
        Assert.Equal(new[] { "P_1", "P_2", "P_1" }, Names(parts));
        Assert.Equal(new[] { "P_1", "P_2", "P_1" }, parts.Select(p => p.Attributes.GetUserString("num")));
        // The two identical plates share P_1 with Quantity 2, and the other plate gets P_2 with
        // Quantity 1.
        Assert.Equal(new[] { "2", "1", "2" }, parts.Select(p => p.Attributes.GetUserString("Quantity")));
        var dots = doc.Objects.Where(o => o.Geometry is TextDot).ToList();
        Assert.All(dots, d => Assert.Equal("画图匠号", doc.Layers.FindIndex(d.Attributes.LayerIndex)!.Name));
        // Sorted by text, the two shared P_1 dots come first in white, and the single P_2 dot is
        // red.
        Assert.Equal(new[] { ("P_1", "数量:2", Color.White.ToArgb()), ("P_1", "数量:2", Color.White.ToArgb()), ("P_2", "数量:1", Color.Red.ToArgb()) },
            dots.Select(d => (((TextDot)d.Geometry).Text, ((TextDot)d.Geometry).SecondaryText, d.Attributes.ObjectColor.ToArgb())).OrderBy(t => t.Text));
    }

    [Fact]
    public void BianhaoGivesAnEqualAreaOfOtherShapeItsOwnNumber()
    {
        var doc = RhinoDoc.OpenNew();
        // The first and third are 100 x 50 rectangles; the second is a parallelogram with the same
        // 100 base and 50 height, so the same 5000 area but a different shape, which must get its
        // own number.
        var outlines = new[] { Outline(0, 0, 100, 0, 100, 50, 0, 50), Outline(200, 0, 300, 0, 330, 50, 230, 50), Outline(400, 0, 500, 0, 500, 50, 400, 50) };
        var parts = outlines.Select(c => doc.Objects.FindId(doc.Objects.AddBrep(Brep.CreatePlanarBreps(c, 0.001)[0]))).ToArray();

        Run("BianhaoCommand", doc, "P\n1 2 3\n\n");

        Assert.Equal(new[] { "P_1", "P_2", "P_1" }, Names(parts));
        Assert.Equal(new[] { "2", "1", "2" }, parts.Select(p => p.Attributes.GetUserString("Quantity")));
    }

    [Fact]
    public void WebPrefixPresetReplacesThePromptAndRenumberingReplacesTheDots()
    {
        var (doc, parts) = Parts();
        Run("BianhaoCommand", doc, "P\n1 2 3\n\n");
        // With the prefix preset through the bridge, the next run gets no prefix line in its
        // input.
        Bridge("SetBianhaoPrefix", "W");

        var (result, output) = Run("BianhaoCommand", doc, "1 2 3\n\n");

        Assert.Equal(Result.Success, result);
        Assert.Contains("使用 Web 预填编号前缀：W", output);
        Assert.Equal(new[] { "W_1", "W_2", "W_1" }, Names(parts));
        // Only three dots remain on 画图匠号, all with the W prefix, so the earlier P dots were
        // replaced, not kept alongside.
        Assert.Equal(new[] { "W_1", "W_1", "W_2" }, Dots(doc, "画图匠号").Select(d => d.Text).OrderBy(t => t));
    }

    [Fact]
    public void BianhaoClickNumbersEachPickReusesAnIdenticalOneAndWritesOnYes()
    {
        var (doc, parts) = Parts();

        // Prefix P, three empty answers, then picks 1, 2 and 3 one per line, an empty line to end
        // picking, and 2 as the final answer.
        var (result, output) = Run("BianhaoClickCommand", doc, "P\n\n\n\n1\n2\n3\n\n2\n");

        Assert.Equal(Result.Success, result);
        Assert.Contains("下一编号：P4A", output);
        // Pick 3 is identical in shape to pick 1 and reuses P1A instead of getting a new number.
        Assert.Equal(new[] { "P1A", "P2A", "P1A" }, Names(parts));
        Assert.Equal(new[] { "P1A", "P2A", "P1A" }, parts.Select(p => p.Attributes.GetUserString("num")));
        Assert.Equal(new[] { "P1A", "P1A", "P2A" }, Dots(doc).Select(d => d.Text).OrderBy(t => t));
    }

    [Fact]
    public void BianhaoClickLabelsASurfaceAndKeepsTheDotOfAPartNestedInALaterOne()
    {
        var doc = RhinoDoc.OpenNew();
        // A 200 x 100 box, 10 high and moved down 4 so it spans z -4 to 6, fully encloses the 100
        // x 50 plate at z 0 to 2.
        var outer = Extrusion.Create(Outline(-50, -25, 150, -25, 150, 75, -50, 75), 10, true).ToBrep(true);
        outer.Translate(0, 0, -4);
        // An untrimmed 80 x 60 surface, not a Brep, which must still be numbered and labelled.
        var surface = new PlaneSurface(new Plane(new Point3d(300, 0, 0), Vector3d.ZAxis), new Interval(0, 80), new Interval(0, 60));
        var parts = new[] { doc.Objects.AddBrep(Plate(0, 100, 50)), doc.Objects.AddBrep(outer), doc.Objects.Add(surface, null) }.Select(doc.Objects.FindId).ToArray();

        var (result, output) = Run("BianhaoClickCommand", doc, "P\n\n\n\n1\n2\n3\n\n2\n");

        Assert.Equal(Result.Success, result);
        Assert.Contains("更新 3 个对象", output);
        Assert.Equal(new[] { "P1A", "P2A", "P3A" }, Names(parts));
        // Each of the three gets its own dot, so the plate inside the later box keeps its dot.
        Assert.Equal(new[] { "P1A", "P2A", "P3A" }, Dots(doc).Select(d => d.Text).OrderBy(t => t));
    }

    [Fact]
    public void BianhaoClickContinueKeepsTheQueueAndEndWritesNothing()
    {
        var (doc, parts) = Parts();

        // The same opening as above, but the picks are split by an empty line, and the final
        // answer is 4.
        var (result, output) = Run("BianhaoClickCommand", doc, "P\n\n\n\n1\n\n3\n2\n\n4\n");

        Assert.Equal(Result.Success, result);
        Assert.Contains("已选择 2 个工件", output);
        Assert.Contains("结束编号：未写入任何编号。", output);
        // With that ending nothing is written: no num on any part and no dots.
        Assert.All(parts, p => Assert.Null(p.Attributes.GetUserString("num")));
        Assert.Empty(Dots(doc));
    }

    [Fact]
    public void BeizhuWritesUserStringsAndACentredNoteWithTheLayerAsColour()
    {
        var (doc, parts) = Parts();

        // Sets ThicknessValue to 3.0 and touches Others before selecting all three parts; the
        // other fields keep their defaults.
        var (result, _) = Run("BeizhuCommand", doc, "ThicknessValue\n3.0\nOthers\n\n1 2 3\n\n");

        Assert.Equal(Result.Success, result);
        // The colour user string is taken from each part's layer name.
        Assert.Equal(new[] { "钢板", "铝板", "钢板" }, parts.Select(p => p.Attributes.GetUserString("color")));
        Assert.All(parts, p => Assert.Equal(("3.0", "A类", "7mm", (string?)null),
            (p.Attributes.GetUserString("thickness"), p.Attributes.GetUserString("layout"), p.Attributes.GetUserString("height"), p.Attributes.GetUserString("else"))));
        var notes = doc.Objects.Where(o => o.Geometry is TextEntity).ToList();
        Assert.Equal(3, notes.Count);
        Assert.All(notes, n => Assert.Equal("画图匠注", doc.Layers.FindIndex(n.Attributes.LayerIndex)!.Name));
        // The second note belongs to plate 2 on layer 铝板, so its colour line reads 铝板.
        var note = (TextEntity)notes[1].Geometry;
        Assert.Equal(string.Join(Environment.NewLine, "材料厚度：3.0", "铝板颜色：铝板", "角码布局：A类", "角码高度：7mm"), note.PlainText);
        // The note is centred on plate 2: x (200 + 280) / 2 = 240, y 60 / 2 = 30, z 2 / 2 = 1,
        // with MiddleCenter justification.
        Assert.Equal((new Point3d(240, 30, 1), TextJustification.MiddleCenter), (note.Plane.Origin, note.Justification));
    }

    [Fact]
    public void MarkCornerInnerFaceTagsAPickedFaceCopyThenAWholePartDeletingTheCopy()
    {
        var (doc, parts) = Parts();

        // Picks face 0 of part 2; the command adds a one-face copy of that face as the marker,
        // which is the last object.
        var (first, _) = Run("MarkCornerInnerFaceCommand", doc, "2/f0\n");
        var marker = doc.Objects.Last();
        Assert.Equal(("CornerInnerFace", "1", "CornerInnerFace"), (marker.Attributes.Name, marker.Attributes.GetUserString("CornerInnerFace"), marker.Attributes.GetUserString("TargetLayer")));
        // Picking part 1 whole tags the part itself and deletes the earlier face copy, so the
        // count returns to 3.
        var (second, _) = Run("MarkCornerInnerFaceCommand", doc, "1\n");

        Assert.Equal((Result.Success, Result.Success), (first, second));
        Assert.Equal(3, doc.Objects.Count());
        Assert.Null(doc.Objects.FindId(marker.Id));
        // Areas agree to 6 decimal places, so the copy is the picked face.
        Assert.Equal(AreaMassProperties.Compute(((Brep)parts[1].Geometry).Faces[0])!.Area, AreaMassProperties.Compute((Brep)marker.Geometry)!.Area, 6);
        Assert.Equal((1, parts[1].Attributes.LayerIndex), (((Brep)marker.Geometry).Faces.Count, marker.Attributes.LayerIndex));
        Assert.Equal(("CornerInnerFace", "1", "CornerInnerFace"),
            (parts[0].Attributes.Name, parts[0].Attributes.GetUserString("CornerInnerFace"), parts[0].Attributes.GetUserString("TargetLayer")));
    }

    [Fact]
    public void ExportTemplateToJsonWritesLinesPolylinesTextsAndDotsNextToTheDll()
    {
        var doc = RhinoDoc.OpenNew();
        var frame = new ObjectAttributes { LayerIndex = doc.Layers.Add("图框", Color.Black) };
        var notes = new ObjectAttributes { LayerIndex = doc.Layers.Add("注释", Color.Black) };
        doc.Objects.AddLine(new Line(new Point3d(0, 0, 0), new Point3d(420, 0, 0)), frame);
        doc.Objects.AddCurve(Outline(0, 0, 420, 0, 420, 297, 0, 297), frame);
        doc.Objects.AddText(new TextEntity { Plane = new Plane(new Point3d(10, 10, 0), Vector3d.ZAxis), PlainText = "标题", TextHeight = 5 }, notes);
        doc.Objects.AddTextDot(new TextDot("编号", new Point3d(400, 280, 0)), notes);
        doc.Objects.AddBrep(Plate(0, 100, 50), frame);
        // The template model is saved to a uniquely named file under the temp folder and read back
        // by the command from that path.
        var path = Path.Combine(Path.GetTempPath(), "mc-tests", Guid.NewGuid().ToString("N") + ".3dm");
        Assert.True(doc.SaveAs(path));

        // Runs in an empty document with the path as the only answer; the result file is written
        // beside the plugin assembly.
        var (result, _) = Run("ExportTemplateToJsonCommand", RhinoDoc.OpenNew(), path + "\n");

        Assert.Equal(Result.Success, result);
        var json = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Plugin.Location)!, "template.json")));
        var objects = (JArray)json["Objects"]!;
        Assert.Equal(Path.GetFileNameWithoutExtension(path), (string?)json["Name"]);
        // Only the line, polyline, text and dot are exported, in the order they were added; the
        // Brep on the frame layer is left out, and entries without text end with a space.
        Assert.Equal(new[] { "Line 图框 ", "Polyline 图框 ", "Text 注释 标题", "TextDot 注释 编号" }, objects.Select(o => $"{o["Kind"]} {o["Layer"]} {o["Text"]}"));
        Assert.Equal(new double[] { 0, 0, 0, 420, 0, 0 }, objects[0]["Points"]!.ToObject<double[]>());
        // Points are stored flat as x, y, z per vertex, so items 6 to 8 are the third vertex,
        // (420, 297, 0).
        Assert.Equal(new double[] { 420, 297, 0 }, objects[1]["Points"]!.ToObject<double[]>()![6..9]);
        // The text keeps its height of 5, and its first point's x is the 10 of its plane origin.
        Assert.Equal((5.0, 10.0), ((double)objects[2]["Height"]!, (double)objects[2]["Points"]![0]!));
    }

    /// <summary>
    /// Each row is a command, its script and the expected result: Esc or an empty selection
    /// cancels, one click script with no picks still succeeds, and a missing file fails; every case
    /// must leave all three parts with an empty name and no num or thickness.
    /// </summary>
    [Theory]
    [InlineData("BianhaoCommand", "Esc\n", Result.Cancel)]
    [InlineData("BianhaoCommand", "\n\n", Result.Cancel)]
    [InlineData("BianhaoClickCommand", "Esc\n", Result.Cancel)]
    [InlineData("BianhaoClickCommand", "P\n\n\n\n1\nEsc\n", Result.Cancel)]
    [InlineData("BianhaoClickCommand", "P\n\n\n\n\n2\n", Result.Success)]
    [InlineData("BeizhuCommand", "Thickness\nColor\nLayout\nHeight\nOthers\n\nEsc\n", Result.Cancel)]
    [InlineData("BeizhuCommand", "\n\n", Result.Cancel)]
    [InlineData("MarkCornerInnerFaceCommand", "Esc\n", Result.Cancel)]
    [InlineData("MarkCornerInnerFaceCommand", "\n", Result.Cancel)]
    [InlineData("ExportTemplateToJsonCommand", "\n", Result.Cancel)]
    [InlineData("ExportTemplateToJsonCommand", "/nonexistent/part.3dm\n", Result.Failure)]
    public void CancelledPromptsAndEmptySelectionsChangeNothing(string command, string input, Result expected)
    {
        var (doc, parts) = Parts();

        var (result, _) = Run(command, doc, input);

        Assert.Equal(expected, result);
        Assert.Equal(3, doc.Objects.Count());
        Assert.All(parts, p => Assert.Equal((string.Empty, null, null), (p.Attributes.Name, p.Attributes.GetUserString("num"), p.Attributes.GetUserString("thickness"))));
    }
}
