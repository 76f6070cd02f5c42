/*
 * Converts a user-chosen 3DM drawing file into a JSON template. The command reads the file, then
 * ObjectsFromFile3dm walks its objects. The TemplateObjectDto factory methods flatten each
 * supported object into a kind, a layer name, flat coordinates, text and a height. The resulting
 * SimpleTemplateDto is written with Newtonsoft.Json as indented JSON to template.json beside the
 * plugin assembly. The 3DM file is disposed only after extraction, because the factories read
 * geometry straight from its objects.
 */
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ModelingCommands;

public sealed class ExportTemplateToJsonCommand : ExpiringCommandBase
{
    public override string EnglishName => "ExportTemplateToJson";

    /// <summary>
    /// Returns Cancel when the dialog is dismissed and Success once the JSON is written. It returns
    /// Failure for a bad path, an unreadable file or a failed write. The prompt is printed only for
    /// interactive runs.
    /// </summary>
    protected override Result RunCommandImpl(RhinoDoc doc, RunMode mode)
    {
        if (mode == RunMode.Interactive)
            RhinoApp.WriteLine("请选择要转换为 JSON 的 3DM 图纸文件。");

        var open = new Rhino.UI.OpenFileDialog
        {
            Filter = "Rhino 3DM (*.3dm)|*.3dm",
            Title = "选择制图标准 3DM 文件"
        };
        if (!open.ShowOpenDialog())
            return Result.Cancel;

        string path = open.FileName;
        // Rejects a blank name or a path that does not exist on disk before any read is attempted.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            RhinoApp.WriteLine("文件无效：{0}", path);
            return Result.Failure;
        }

        Rhino.FileIO.File3dm? file3dm;
        try
        {
            file3dm = Rhino.FileIO.File3dm.Read(path);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("无法读取 3DM 文件：{0}", ex.Message);
            return Result.Failure;
        }

        // A null result from Read is treated the same as a thrown read error.
        if (file3dm == null)
        {
            RhinoApp.WriteLine("读取 3DM 失败。");
            return Result.Failure;
        }
        var template = new SimpleTemplateDto
        {
            Name = Path.GetFileNameWithoutExtension(path) ?? string.Empty,
            Objects = SimpleTemplateDto.ObjectsFromFile3dm(file3dm)
        };
        file3dm.Dispose();

        // Falls back to the current directory when the assembly location yields no directory part.
        // The fixed file name means each run overwrites the previous template.json.
        var dllDir = Path.GetDirectoryName(typeof(ExportTemplateToJsonCommand).Assembly.Location)
            ?? Environment.CurrentDirectory;
        string outPath = Path.Combine(dllDir, "template.json");
        try
        {
            var json = JsonConvert.SerializeObject(template, Formatting.Indented);
            File.WriteAllText(outPath, json);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("写入 JSON 文件失败：{0}", ex.Message);
            return Result.Failure;
        }

        RhinoApp.WriteLine("已将 {0} 导出为 JSON：{1}", Path.GetFileName(path), outPath);

        return Result.Success;
    }

    public sealed class SimpleTemplateDto
    {
        public string Name { get; set; } = string.Empty;
        public TemplateObjectDto[] Objects { get; set; } = Array.Empty<TemplateObjectDto>();

        public static TemplateObjectDto[] ObjectsFromFile3dm(Rhino.FileIO.File3dm file)
        {
            var list = new List<TemplateObjectDto>();

            // Only lines, polylines, text entities and text dots are kept. Any other geometry is
            // skipped without a message, so the array can hold fewer entries than the file has
            // objects.
            foreach (var obj in file.Objects)
            {
                // A negative layer index, or one not found among the file's layers, leaves the
                // layer name empty instead of failing.
                int li = obj.Attributes.LayerIndex;
                string layer = string.Empty;
                if (li >= 0)
                {
                    var l = file.AllLayers.FindIndex(li);
                    if (l != null)
                        layer = l.Name;
                }

                switch (obj.Geometry)
                {
                    case LineCurve lc:
                        list.Add(TemplateObjectDto.FromLineCurve(lc, layer));
                        break;
                    case PolylineCurve plc:
                        list.Add(TemplateObjectDto.FromPolylineCurve(plc, layer));
                        break;
                    case Rhino.Geometry.TextEntity te:
                        list.Add(TemplateObjectDto.FromText(te, layer));
                        break;
                    case TextDot td:
                        list.Add(TemplateObjectDto.FromTextDot(td, layer));
                        break;
                }
            }

            return list.ToArray();
        }
    }

    public sealed class TemplateObjectDto
    {
        public string Kind { get; set; } = string.Empty;
        public string Layer { get; set; } = string.Empty;
        /// <summary>
        /// Coordinates are flattened as x, y, z triples: a line has 6 values, text and dots have 3,
        /// and a polyline of n vertices has 3n.
        /// </summary>
        public double[] Points { get; set; } = Array.Empty<double>();
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// Stays 0 for lines, polylines and text dots; only text entities set it.
        /// </summary>
        public double Height { get; set; }

        public static TemplateObjectDto FromLineCurve(Rhino.Geometry.LineCurve lc, string layer)
        {
            var line = lc.Line;
            return new TemplateObjectDto
            {
                Kind = "Line",
                Layer = layer,
                Points = [line.FromX, line.FromY, line.FromZ, line.ToX, line.ToY, line.ToZ]
            };
        }

        public static TemplateObjectDto FromPolylineCurve(Rhino.Geometry.PolylineCurve plc, string layer)
        {
            var pts = plc.ToPolyline();
            // For example, a 4-vertex polyline gives 12 doubles, with vertex i at indices 3i to
            // 3i+2, so vertex 2 fills indices 6, 7 and 8.
            var arr = new double[pts.Count * 3];
            for (int i = 0; i < pts.Count; i++)
            {
                arr[i * 3] = pts[i].X;
                arr[i * 3 + 1] = pts[i].Y;
                arr[i * 3 + 2] = pts[i].Z;
            }

            return new TemplateObjectDto { Kind = "Polyline", Layer = layer, Points = arr };
        }

        public static TemplateObjectDto FromText(Rhino.Geometry.TextEntity te, string layer)
        {
            return new TemplateObjectDto
            {
                Kind = "Text",
                Layer = layer,
                Text = te.PlainText,
                Height = te.TextHeight,
                Points = [te.Plane.OriginX, te.Plane.OriginY, te.Plane.OriginZ]
            };
        }

        public static TemplateObjectDto FromTextDot(Rhino.Geometry.TextDot td, string layer)
        {
            return new TemplateObjectDto
            {
                Kind = "TextDot",
                Layer = layer,
                Text = td.Text ?? string.Empty,
                Height = 0.0,
                Points = [td.Point.X, td.Point.Y, td.Point.Z]
            };
        }
    }
}
