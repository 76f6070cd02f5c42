/*
 * Tests the JiaGongTu command on documents built in memory. TwoParts makes a closed plate and an
 * open tray from joined planar quads, SetNotes pushes title-block options through the plugin's web
 * bridge by reflection, and Run executes the command with a scripted input. Assertions inspect the
 * sublayers of 画图匠加工图 for outlines, hidden lines, dimensions, frames, texts and thickness lines.
 * They also check the user strings and red number dots written back onto each source part. Other
 * tests call two private corner helpers by reflection on an L-shaped outline and cover an empty
 * selection and a refused distance. Console.In and Console.Out are captured at construction and
 * restored in Dispose so redirected streams do not outlive a test.
 */
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

// JiaGongTu behind the licence gate: RunCommandImpl by reflection on a document built here, answers fed on Console.In.
public sealed class JiaGongTuTests : IDisposable
{
    /// <summary>
    /// Loaded by name so that non-public plugin types such as the note options and the input bridge
    /// can be reached by reflection.
    /// </summary>
    private static readonly Assembly Plugin = Assembly.Load("ModelingCommands");
    private readonly TextReader _oldIn = Console.In;
    private readonly TextWriter _oldOut = Console.Out;

    public void Dispose()
    {
        Console.SetIn(_oldIn);
        Console.SetOut(_oldOut);
    }

    private static (Result result, string output) Run(RhinoDoc doc, string input) =>
        ModelingCommands.Tests.TestEnv.Run(new ModelingCommands.JiaGongTuCommand(), doc, input);

    /// <summary>
    /// Builds an axis-aligned rectangle from two corners, with the constant coordinate choosing its
    /// plane: x0 == x1 gives a YZ rectangle, y0 == y1 an XZ one, and otherwise an XY one at z0 with
    /// z1 ignored; Quad(0, 0, 0, 100, 0, 2) is the 100 x 2 wall at y = 0.
    /// </summary>
    private static Point3d[] Quad(double x0, double y0, double z0, double x1, double y1, double z1) =>
        x0 == x1 ? new[] { new Point3d(x0, y0, z0), new Point3d(x0, y1, z0), new Point3d(x0, y1, z1), new Point3d(x0, y0, z1) }
        : y0 == y1 ? new[] { new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y0, z1), new Point3d(x0, y0, z1) }
        : new[] { new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0) };

    /// <summary>
    /// Each quad is closed by repeating its first point, turned into a planar Brep at 0.001
    /// tolerance, and all are joined; Single throws unless they join into exactly one Brep.
    /// </summary>
    private static Brep Join(params Point3d[][] faces) =>
        Brep.JoinBreps(faces.Select(f => Brep.CreatePlanarBreps(new PolylineCurve(f.Append(f[0])), 0.001)[0]), 0.001).Single();

    private static Guid AddPart(RhinoDoc doc, Brep brep, params (string Key, string Value)[] strings)
    {
        var attributes = new ObjectAttributes();
        // User strings go on the attributes before AddBrep, so the part carries them from the
        // moment it is added.
        foreach (var (key, value) in strings) attributes.SetUserString(key, value);
        return doc.Objects.AddBrep(brep, attributes);
    }

    /// <summary>A 100 x 50 x 2 plate (num=1, thickness=2) and an open 200 x 100 tray with 20 high folds going down,
    /// normals outward as the fold commands make it (num=2, thickness=2).</summary>
    private static (RhinoDoc doc, Guid plate, Guid tray) TwoParts()
    {
        var doc = RhinoDoc.OpenNew();
        // Six quads close the 100 x 50 box between z = 0 and z = 2.
        var plate = AddPart(doc, Join(Quad(0, 0, 0, 100, 50, 0), Quad(0, 0, 2, 100, 50, 2), Quad(0, 0, 0, 100, 0, 2),
            Quad(0, 50, 0, 100, 50, 2), Quad(0, 0, 0, 0, 50, 2), Quad(100, 0, 0, 100, 50, 2)), ("num", "1"), ("thickness", "2"));
        // Five quads: the 200 x 100 base at z = 0 and four walls down to z = -20, with one side
        // left open; x from 300 keeps it clear of the plate.
        var tray = AddPart(doc, Join(Quad(300, 0, 0, 500, 100, 0), Quad(300, 0, 0, 500, 0, -20), Quad(300, 100, 0, 500, 100, -20),
            Quad(300, 0, 0, 300, 100, -20), Quad(500, 0, 0, 500, 100, -20)), ("num", "2"), ("thickness", "2"));
        return (doc, plate, tray);
    }

    private static List<RhinoObject> OnLayer(RhinoDoc doc, string subLayer) =>
        doc.Objects.Where(o => doc.Layers.FindIndex(o.Attributes.LayerIndex)?.FullPath == "画图匠加工图::" + subLayer).ToList();

    private static void SetNotes(string company, string layoutStart1)
    {
        var type = Plugin.GetType("ModelingCommands.Web.JiaGongTuNoteOptions")!;
        // The options type is built from 27 positional arguments, all empty strings except index 0
        // (company), index 4 (false) and index 18 (layout start); the binding flags let Activator
        // use a non-public constructor that takes them.
        var args = Enumerable.Repeat<object>(string.Empty, 27).ToArray();
        args[0] = company;
        args[4] = false;
        args[18] = layoutStart1;
        var notes = Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        // SetJiaGongTuNotes is static, so the options are stored before the command runs and are
        // picked up by it.
        Plugin.GetType("ModelingCommands.Web.CommandInputBridge")!.GetMethod("SetJiaGongTuNotes")!.Invoke(null, new[] { notes });
    }

    [Fact]
    public void DrawsViewsFrameNotesDotsAndWritesBackForEachNumber()
    {
        var (doc, plate, tray) = TwoParts();
        SetNotes("测试公司", "80");

        // Selects the two parts by number, ends the selection with an empty line and answers 100
        // at the distance prompt.
        var (result, output) = Run(doc, "1 2\n\n100\n");

        Assert.Equal(Result.Success, result);
        Assert.Contains("加工图排版完成，唯一编号 2 个，总工件 2 个。", output);
        Assert.Contains(OnLayer(doc, "LORLARIA_实线"), o => o.Geometry is Curve);
        Assert.Contains(OnLayer(doc, "LORLARIA_虚线"), o => o.Geometry is Curve);
        var dimensions = OnLayer(doc, "LORLARIA_加工图标注");
        Assert.Contains(dimensions, o => o.Geometry is LinearDimension);
        Assert.NotNull(doc.DimStyles.FindName("LORLARIA-50"));
        // Every dimension uses the LORLARIA-5 style; LORLARIA-50 only has to exist in the table.
        Assert.All(dimensions, o => Assert.Equal("LORLARIA-5", doc.DimStyles.FindId(((AnnotationBase)o.Geometry).DimensionStyleId)?.Name));
        // One frame curve named box_crv for each of the two unique numbers.
        Assert.Equal(2, OnLayer(doc, "总图框").Count(o => o.Attributes.Name == "box_crv"));
        var texts = OnLayer(doc, "LORLARIA_变值文字").Concat(OnLayer(doc, "LORLARIA_固定文字"))
            .Select(o => (o.Geometry as TextEntity)?.PlainText).ToList();
        Assert.Contains("测试公司", texts);
        Assert.Contains("数量", texts);
        // The layout-start text passed through SetNotes is drawn, and 70 does not appear among the
        // texts.
        Assert.Contains("80", texts);
        Assert.DoesNotContain("70", texts);
        Assert.Contains("[CornerTemplate] loaded: breps=1 curves=0 hasInnerDir=False hasInnerFaceNormal=True hasInnerFacePoint=True hasConstraint=True", output);
        Assert.Contains("[CornerFitStats] strict-pass=2 strict-reject-overlap=0 fallback-pass=0", output);
        // The tray's thickness lines lie inside its outline (200 x 100, 20 high folds, 2 thick).
        Assert.Equal(new[] { 18.0, 96, 196 }, OnLayer(doc, "LORLARIA_料厚线").Select(o => Math.Round(((Curve)o.Geometry).GetLength(), 3)).Distinct().Order());

        // Each source part gets Quantity on both its attributes and its geometry, the FancyColor
        // and LaserCut flags, and in auto_number_label the id of a red TextDot showing its number.
        foreach (var (id, number) in new[] { (plate, "1"), (tray, "2") })
        {
            var source = doc.Objects.FindId(id)!;
            Assert.Equal("1", source.Attributes.GetUserString("Quantity"));
            Assert.Equal("F", source.Attributes.GetUserString("FancyColor"));
            Assert.Equal("T", source.Attributes.GetUserString("LaserCut"));
            Assert.Equal("1", source.Geometry.GetUserString("Quantity"));
            var dot = doc.Objects.FindId(Guid.Parse(source.Attributes.GetUserString("auto_number_label")))!;
            Assert.Equal(number, ((TextDot)dot.Geometry).Text);
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), dot.Attributes.ObjectColor.ToArgb());
        }
    }

    [Fact]
    public void ACornerTemplateOutlineIsInsertedAtItsConcaveCorner()
    {
        // A 100 x 100 square with its 60 x 60 top-right quarter cut away, so (40, 40) is its only
        // concave vertex.
        var outline = new GeometryBase[] { new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 40, 0),
            new Point3d(40, 40, 0), new Point3d(40, 100, 0), new Point3d(0, 100, 0), new Point3d(0, 0, 0) }) };
        // The null slots stand for out parameters; Invoke writes the out values back into these
        // arrays, which are read afterwards.
        var withDir = new object?[] { outline, null, null };
        var pointOnly = new object?[] { outline, null };
        MethodInfo method(string name) => typeof(ModelingCommands.JiaGongTuCommand).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!;

        Assert.True((bool)method("TryGetCornerInsertionAndInnerDir").Invoke(null, withDir)!);
        Assert.True((bool)method("TryFindCornerInsertionPoint").Invoke(null, pointOnly)!);
        Assert.Equal((new Point3d(40, 40, 0), new Point3d(40, 40, 0)), ((Point3d)withDir[1]!, (Point3d)pointOnly[1]!));
        var innerDir = (Vector3d)withDir[2]!;
        // The edges leaving (40, 40) run along +X and +Y, so the expected direction is their
        // bisector (1, 1, 0) normalised, about 0.7071 each.
        Assert.Equal((0.7071, 0.7071, 0.0), (Math.Round(innerDir.X, 4), Math.Round(innerDir.Y, 4), Math.Round(innerDir.Z, 4)));
    }

    [Fact]
    public void EmptySelectionCancelsBeforeTheDistancePrompt()
    {
        var (doc, _, _) = TwoParts();
        // A single empty line is an empty selection, so the command cancels before asking for a
        // distance and adds nothing.
        var (result, output) = Run(doc, "\n");

        Assert.Equal(Result.Cancel, result);
        Assert.DoesNotContain("请输入模型之间的距离", output);
        Assert.Equal(2, doc.Objects.Count());
    }

    [Fact]
    public void NegativeDistanceIsRefusedAtThePrompt()
    {
        var (doc, plate, _) = TwoParts();
        // After -5 is refused, Esc at the repeated prompt cancels; no Quantity on the plate shows
        // that write-back happens only after a valid distance.
        var (result, output) = Run(doc, "1\n\n-5\nEsc\n");

        Assert.Equal(Result.Cancel, result);
        Assert.Contains("数值必须大于 0。", output);
        Assert.Equal(2, doc.Objects.Count());
        Assert.Null(doc.Objects.FindId(plate)!.Attributes.GetUserString("Quantity"));
    }
}
