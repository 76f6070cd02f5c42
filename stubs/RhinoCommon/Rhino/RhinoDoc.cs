// Stand-in for Rhino's API (Rhino.RhinoDoc): the active document with its tables, units (mm), tolerances, and stand-in .3dm files.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        static readonly object gate = new object();
        static readonly Dictionary<uint, RhinoDoc> open = new Dictionary<uint, RhinoDoc>();
        static RhinoDoc active;
        static uint lastSerial;

        RhinoDoc()
        {
            RuntimeSerialNumber = ++lastSerial;
            Objects = new ObjectTable(this);
            Groups = new GroupTable(this);
        }

        /// <summary>The active document; an empty one is opened on first use.</summary>
        public static RhinoDoc ActiveDoc { get { lock (gate) return active ?? OpenNew(); } }

        /// <summary>Closes the active document and makes a fresh empty one active.</summary>
        internal static RhinoDoc OpenNew()
        {
            lock (gate)
            {
                if (active != null) open.Remove(active.RuntimeSerialNumber);
                active = new RhinoDoc();
                open[active.RuntimeSerialNumber] = active;
                return active;
            }
        }

        /// <summary>Opens a stand-in .3dm as the active document (same layers, object ids and attributes); null when the file cannot be read.</summary>
        internal static RhinoDoc OpenFile(string path)
        {
            var file = File3dm.Read(path);
            if (file == null) return null;
            var doc = OpenNew();
            if (file.AllLayers.Count > 0) doc.Layers.Clear();
            doc.Merge(file);
            doc.Path = System.IO.Path.GetFullPath(path);
            return doc;
        }

        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber)
        {
            lock (gate) return open.TryGetValue(serialNumber, out var d) ? d : null;
        }

        public uint RuntimeSerialNumber { get; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; } = new LayerTable();
        public DimStyleTable DimStyles { get; } = new DimStyleTable();
        public GroupTable Groups { get; }
        public ViewTable Views { get; } = new ViewTable();

        public UnitSystem ModelUnitSystem => UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance => 0.001;
        public double ModelAngleToleranceDegrees => 1.0;
        public double ModelAngleToleranceRadians => RhinoMath.ToRadians(ModelAngleToleranceDegrees);

        /// <summary>Full path of the document's file; empty for an unsaved document.</summary>
        public string Path { get; private set; } = string.Empty;

        /// <summary>File name of the document (with ".3dm"); empty for an unsaved document.</summary>
        public string Name => System.IO.Path.GetFileName(Path);

        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

        /// <summary>Adds a stand-in .3dm's layers (merged by full path) and objects (ids kept when free).</summary>
        public bool Import(string path)
        {
            var file = File3dm.Read(path);
            if (file == null) return false;
            Merge(file);
            return true;
        }

        /// <summary>Adds the file's layers not yet here (parents first, matched by full path) and its objects on the matching layers.</summary>
        void Merge(File3dm file)
        {
            var map = new Dictionary<int, int>();
            foreach (var layer in file.AllLayers.OrderBy(l => l.FullPath.Split("::").Length))
            {
                int index = Layers.FindByFullPath(layer.FullPath, -1);
                if (index < 0)
                {
                    var copy = layer.Copy();
                    var parent = file.AllLayers.FirstOrDefault(l => l.Id == layer.ParentLayerId && l != layer);
                    copy.ParentLayerId = parent == null ? Guid.Empty : Layers.FindIndex(Layers.FindByFullPath(parent.FullPath, -1))?.Id ?? Guid.Empty;
                    index = Layers.Add(copy);
                }
                if (index >= 0) map[layer.Index] = index;
            }
            if (Layers.Count == 0) Layers.Add(new Layer { Name = "Default" });
            foreach (var o in file.Objects)
            {
                var attr = o.Attributes.Duplicate();
                attr.LayerIndex = map.TryGetValue(attr.LayerIndex, out var i) ? i : Layers.CurrentLayerIndex;
                Objects.Add(o.Geometry, attr);
            }
        }

        /// <summary>Writes the document's layers and objects as a stand-in .3dm and makes it the document's file.</summary>
        internal bool SaveAs(string path)
        {
            var file = new File3dm();
            foreach (var layer in Layers.All) file.AllLayers.Add(layer);
            foreach (var o in Objects) file.Objects.Add(o.Geometry, o.Attributes);
            if (!file.Write(path, 8)) return false;
            Path = System.IO.Path.GetFullPath(path);
            return true;
        }
    }
}
