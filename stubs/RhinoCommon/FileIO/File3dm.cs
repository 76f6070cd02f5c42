// Stand-in for Rhino's API (Rhino.FileIO.File3dm): a .3dm here is the stand-in's own JSON text (layers, objects with attributes and geometry).
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class File3dm : IDisposable
    {
        /// <summary>
        /// Releases nothing in this stub, unlike RhinoCommon's File3dm, whose Dispose frees the
        /// native model it wraps.
        /// </summary>
        public void Dispose() { }
        public File3dmLayerTable AllLayers { get; } = new File3dmLayerTable();
        public File3dmObjectTable Objects { get; } = new File3dmObjectTable();

        /// <summary>Reads a stand-in .3dm; null when the file is missing or not in the layout.</summary>
        public static File3dm Read(string path)
        {
            try
            {
                if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root) return null;
                var file = new File3dm();
                foreach (var node in root["layers"] as JsonArray ?? new JsonArray())
                {
                    if (node is not JsonObject l) continue;
                    file.AllLayers.Add(new Layer
                    {
                        Id = Guid.TryParse((string)l["id"], out var id) ? id : Guid.NewGuid(),
                        Name = (string)l["name"] ?? string.Empty,
                        ParentLayerId = Guid.TryParse((string)l["parentId"], out var parent) ? parent : Guid.Empty,
                        Color = ParseColor((string)l["color"]),
                        IsVisible = (bool?)l["visible"] ?? true,
                    });
                }
                foreach (var node in root["objects"] as JsonArray ?? new JsonArray())
                {
                    if (node is not JsonObject o || o["geometry"] is not JsonObject g || GeometryJson.Read(g) is not GeometryBase geometry) continue;
                    var a = o["attributes"] as JsonObject ?? new JsonObject();
                    // Only the name, layer index, colour source, colour and user strings are read
                    // back here, and the other attributes, such as Mode, keep their defaults.
                    // Rhino's reader restores the object attributes stored in the file.
                    var attr = new ObjectAttributes
                    {
                        ObjectId = Guid.TryParse((string)o["id"], out var id) ? id : Guid.Empty,
                        Name = (string)a["name"] ?? string.Empty,
                        LayerIndex = (int?)a["layerIndex"] ?? 0,
                        ColorSource = Enum.TryParse<ObjectColorSource>((string)a["colorSource"], true, out var cs) ? cs : ObjectColorSource.ColorFromLayer,
                        ObjectColor = ParseColor((string)a["color"]),
                    };
                    foreach (var kv in a["userStrings"] as JsonObject ?? new JsonObject()) attr.SetUserString(kv.Key, (string)kv.Value);
                    file.Objects.Add(geometry, attr, false);
                }
                return file;
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is FormatException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>Writes the layers and objects as JSON text (the version is not used); false when the file cannot be written.</summary>
        public bool Write(string path, int version)
        {
            var layers = new JsonArray();
            foreach (var l in AllLayers)
                layers.Add(new JsonObject
                {
                    ["index"] = l.Index, ["id"] = l.Id.ToString("D"), ["name"] = l.Name, ["fullPath"] = l.FullPath,
                    ["parentId"] = l.ParentLayerId == Guid.Empty ? null : l.ParentLayerId.ToString("D"),
                    ["color"] = ColorText(l.Color), ["visible"] = l.IsVisible,
                });
            var objects = new JsonArray();
            foreach (var o in Objects)
            {
                var geometry = GeometryJson.Write(o.Geometry);
                if (geometry == null) continue;
                var strings = new JsonObject();
                foreach (var kv in o.Attributes.UserStrings) strings[kv.Key] = kv.Value;
                objects.Add(new JsonObject
                {
                    ["id"] = o.Attributes.ObjectId.ToString("D"),
                    ["attributes"] = new JsonObject
                    {
                        ["name"] = o.Attributes.Name, ["layerIndex"] = o.Attributes.LayerIndex, ["colorSource"] = o.Attributes.ColorSource.ToString(),
                        ["color"] = ColorText(o.Attributes.ObjectColor), ["userStrings"] = strings,
                    },
                    ["geometry"] = geometry,
                });
            }
            var root = new JsonObject { ["units"] = "mm", ["layers"] = layers, ["objects"] = objects };
            try
            {
                File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return false;
            }
        }

        static string ColorText(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        static Color ParseColor(string text)
            => text != null && text.Length == 7 && text[0] == '#' && int.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
                ? Color.FromArgb(rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255) : Color.Black;
    }

    public class File3dmObject
    {
        internal File3dmObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public ObjectAttributes Attributes { get; }
        public GeometryBase Geometry { get; }
    }

    public class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        readonly List<File3dmObject> objects = new List<File3dmObject>();

        public int Count => objects.Count;

        /// <summary>Adds a copy of the geometry with a copy of the attributes; returns the object's id.</summary>
        internal Guid Add(GeometryBase geometry, ObjectAttributes attributes, bool copy = true)
        {
            if (geometry == null) return Guid.Empty;
            var attr = attributes?.Duplicate() ?? new ObjectAttributes();
            if (attr.ObjectId == Guid.Empty || objects.Any(o => o.Attributes.ObjectId == attr.ObjectId)) attr.ObjectId = Guid.NewGuid();
            objects.Add(new File3dmObject(copy ? geometry.Duplicate() : geometry, attr));
            return attr.ObjectId;
        }

        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => brep == null || !brep.IsValid ? Guid.Empty : Add(brep, attributes);

        public IEnumerator<File3dmObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class File3dmLayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> layers = new List<Layer>();

        public int Count => layers.Count;

        internal void Add(Layer layer)
        {
            var copy = layer.Copy();
            copy.Index = layers.Count;
            copy.Owner = layers;
            layers.Add(copy);
        }

        public Layer FindIndex(int index) => index >= 0 && index < layers.Count ? layers[index] : null;

        public IEnumerator<Layer> GetEnumerator() => layers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
