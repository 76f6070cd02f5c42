// Stand-in for Rhino's API (Rhino.DocObjects.Tables.LayerTable): a document's layers; layer 0 "Default" is the current one.
using System.Drawing;

namespace Rhino.DocObjects.Tables
{
    public sealed class LayerTable
    {
        readonly List<Layer> layers = new List<Layer>();

        internal LayerTable() => Add(new Layer { Name = "Default" });

        public int Count => layers.Count;
        public int CurrentLayerIndex { get; internal set; }

        public Layer this[int index] => FindIndex(index);

        internal void Clear() => layers.Clear();

        /// <summary>Adds a copy of the layer; -1 when the name is empty or a sibling has the same name.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name)) return -1;
            if (layers.Any(l => l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            var copy = layer.Copy();
            if (copy.Id == Guid.Empty || layers.Any(l => l.Id == copy.Id)) copy.Id = Guid.NewGuid();
            copy.Index = layers.Count;
            copy.Owner = layers;
            layers.Add(copy);
            return copy.Index;
        }

        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        public Layer FindIndex(int index) => index >= 0 && index < layers.Count ? layers[index] : null;

        public Layer FindName(string layerName) => layers.FirstOrDefault(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// No layer is ever deleted in this stub, so ignoreDeletedLayers has no effect; the first
        /// layer of that name under any parent matches.
        /// </summary>
        public int Find(string layerName, bool ignoreDeletedLayers) => FindName(layerName)?.Index ?? -1;

        public int Find(Guid layerId, bool ignoreDeletedLayers, int notFoundReturnValue) => layers.FirstOrDefault(l => l.Id == layerId)?.Index ?? notFoundReturnValue;

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
            => layers.FirstOrDefault(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;

        /// <summary>Copies name, colour, visibility and parent of <paramref name="newSettings"/> to the layer at that index.</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            // The quiet flag is ignored and only those four settings are copied, whereas Rhino
            // applies all of the layer's settings.
            var target = FindIndex(layerIndex);
            if (target == null || newSettings == null || string.IsNullOrWhiteSpace(newSettings.Name)) return false;
            (target.Name, target.Color, target.IsVisible, target.ParentLayerId) = (newSettings.Name, newSettings.Color, newSettings.IsVisible, newSettings.ParentLayerId);
            return true;
        }

        internal IReadOnlyList<Layer> All => layers;
    }

    public sealed class DimStyleTable
    {
        readonly List<DimensionStyle> styles = new List<DimensionStyle>();
        int current;

        internal DimStyleTable() => styles.Add(new DimensionStyle { Id = Guid.NewGuid(), Index = 0, Name = "Default" });

        public int Count => styles.Count;
        public DimensionStyle this[int index] => index >= 0 && index < styles.Count ? styles[index] : null;
        public DimensionStyle Current => this[current];

        /// <summary>Adds a copy of the style; -1 when the name is empty or taken.</summary>
        public int Add(DimensionStyle dimstyle, bool reference)
        {
            // The reference flag is ignored, while in Rhino it marks the style as coming from a
            // reference file.
            if (dimstyle == null || string.IsNullOrWhiteSpace(dimstyle.Name) || FindName(dimstyle.Name) != null) return -1;
            var copy = (DimensionStyle)dimstyle.MemberwiseCopy();
            if (copy.Id == Guid.Empty || FindId(copy.Id) != null) copy.Id = Guid.NewGuid();
            copy.Index = styles.Count;
            styles.Add(copy);
            return copy.Index;
        }

        public DimensionStyle FindId(Guid id) => styles.FirstOrDefault(s => s.Id == id);

        public DimensionStyle FindName(string name) => styles.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool SetCurrent(int index, bool quiet)
        {
            if (this[index] == null) return false;
            current = index;
            return true;
        }
    }

    public sealed class GroupTable
    {
        readonly List<Guid[]> groups = new List<Guid[]>();
        readonly RhinoDoc doc;

        internal GroupTable(RhinoDoc doc) => this.doc = doc;

        /// <summary>Groups the existing objects among the ids; returns the group index, -1 when none exists.</summary>
        public int Add(IEnumerable<Guid> objectIds)
        {
            var members = (objectIds ?? Enumerable.Empty<Guid>()).Where(id => doc.Objects.FindId(id) != null).Distinct().ToArray();
            if (members.Length == 0) return -1;
            groups.Add(members);
            return groups.Count - 1;
        }
    }
}
