// Stand-in for Rhino's API (Rhino.DocObjects.ObjRef): a picked object, or one face or edge of a picked brep.
using Rhino.Geometry;
using GBrep = Rhino.Geometry.Brep;
using GSurface = Rhino.Geometry.Surface;

namespace Rhino.DocObjects
{
    public class ObjRef
    {
        readonly RhinoObject obj;
        readonly char component;
        readonly int componentIndex;

        /// <summary><paramref name="component"/> is 'f' (face), 'e' (edge) or '\0' (the whole object).</summary>
        internal ObjRef(RhinoObject obj, char component = '\0', int componentIndex = -1)
        {
            this.obj = obj;
            this.component = component;
            this.componentIndex = componentIndex;
        }

        internal string Key => $"{ObjectId}/{component}{componentIndex}";

        public Guid ObjectId => obj?.Id ?? Guid.Empty;

        public RhinoObject Object() => obj;

        /// <summary>The brep of the object (the parent brep for a face or an edge); extrusions and surfaces as breps.</summary>
        public GBrep Brep() => obj?.Geometry switch
        {
            GBrep b => b,
            Extrusion e => e.ToBrep(true),
            GSurface s => s.ToBrep(),
            _ => null,
        };

        /// <summary>The picked face, or the only face of a one-face brep.</summary>
        public BrepFace Face() => obj?.Geometry is GBrep b
            ? component == 'f' ? b.Faces[componentIndex] : component == '\0' && b.Faces.Count == 1 ? b.Faces[0] : null
            : null;

        public BrepEdge Edge() => component == 'e' && obj?.Geometry is GBrep b ? b.Edges[componentIndex] : null;

        /// <summary>The picked face, a one-face brep's face, or a surface object.</summary>
        public GSurface Surface() => Face() ?? (component == '\0' ? obj?.Geometry as GSurface : null);
    }
}
