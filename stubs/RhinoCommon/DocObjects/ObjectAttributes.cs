// Stand-in for Rhino's API (Rhino.DocObjects.ObjectAttributes): name, layer, colour, mode, id and user strings of an object.
using System.Drawing;

namespace Rhino.DocObjects
{
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1 }

    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2 }

    public class ObjectAttributes
    {
        internal Dictionary<string, string> UserStrings { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);

        public string Name { get; set; } = string.Empty;
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;
        public Guid ObjectId { get; set; }

        public string GetUserString(string key) => key != null && UserStrings.TryGetValue(key, out var v) ? v : null;

        /// <summary>Sets a user string; a null value deletes the key.</summary>
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) UserStrings.Remove(key);
            else UserStrings[key] = value;
            return true;
        }

        public bool DeleteUserString(string key) => key != null && UserStrings.Remove(key);

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.UserStrings = new Dictionary<string, string>(UserStrings, StringComparer.Ordinal);
            return copy;
        }

        /// <summary>The colour the object is drawn with: its own, or its layer's.</summary>
        public Color DrawColor(RhinoDoc document)
        {
            if (ColorSource == ObjectColorSource.ColorFromObject) return ObjectColor;
            return document?.Layers.FindIndex(LayerIndex)?.Color ?? ObjectColor;
        }
    }
}
