// Stand-in for Rhino's API (Rhino.DocObjects.ModelComponent, Layer, DimensionStyle).
using System.Drawing;

namespace Rhino.DocObjects
{
    public abstract class ModelComponent
    {
        public Guid Id { get; set; }
        public int Index { get; internal set; } = -1;
        public string Name { get; set; } = string.Empty;

        internal ModelComponent MemberwiseCopy() => (ModelComponent)MemberwiseClone();
    }

    public class Layer : ModelComponent
    {
        /// <summary>The layer list the layer belongs to (a document's or a file's); parents are looked up there.</summary>
        internal IReadOnlyList<Layer> Owner { get; set; }

        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public Guid ParentLayerId { get; set; }
        /// <summary>The stand-in document never deletes layers.</summary>
        public bool IsDeleted { get; internal set; }

        /// <summary>Names from the top parent down, joined by "::".</summary>
        public string FullPath
        {
            get
            {
                var parent = ParentLayerId == Guid.Empty ? null : Owner?.FirstOrDefault(l => l.Id == ParentLayerId && l != this);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }

        internal Layer Copy()
        {
            var copy = (Layer)MemberwiseCopy();
            copy.Owner = null;
            copy.Index = -1;
            return copy;
        }
    }

    public class DimensionStyle : ModelComponent
    {
        public double TextHeight { get; set; } = 2.5;
        public double TextGap { get; set; } = 1.0;
        public double ArrowLength { get; set; } = 3.0;
        public double LeaderArrowLength { get; set; } = 3.0;
        public double ExtensionLineOffset { get; set; } = 1.0;
    }
}
