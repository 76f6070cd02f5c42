// Stand-in for Rhino's API (Rhino.DocObjects.RhinoObject and kin): a document object, its kind and its selection state.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Annotation = 0x200,
        InstanceReference = 0x1000, TextDot = 0x2000, EdgeFilter = 0x80000, PolysrfFilter = 0x200000,
        Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF,
    }

    public class RhinoObject
    {
        internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Id = id;
            Geometry = geometry;
            Attributes = attributes;
        }

        internal static RhinoObject Create(Guid id, GeometryBase geometry, ObjectAttributes attributes)
            => geometry is Extrusion ? new ExtrusionObject(id, geometry, attributes) : new RhinoObject(id, geometry, attributes);

        internal bool IsSelected { get; set; }

        public Guid Id { get; }
        public ObjectAttributes Attributes { get; internal set; }
        public string Name => Attributes.Name;
        public GeometryBase Geometry { get; }
        public bool IsDeleted { get; internal set; }

        /// <summary>The kind of the geometry; a brep of one face is a surface, as in Rhino.</summary>
        public ObjectType ObjectType => Kind(Geometry);

        internal static ObjectType Kind(GeometryBase g) => g switch
        {
            Brep b => b.Faces.Count == 1 ? ObjectType.Surface : ObjectType.Brep,
            Extrusion => ObjectType.Extrusion,
            Surface => ObjectType.Surface,
            Curve => ObjectType.Curve,
            Mesh => ObjectType.Mesh,
            TextDot => ObjectType.TextDot,
            AnnotationBase => ObjectType.Annotation,
            Point => ObjectType.Point,
            _ => ObjectType.None,
        };

        /// <summary>Selects or unselects the object; returns 1 when selected, 0 when not.</summary>
        public int Select(bool on)
        {
            IsSelected = on && !IsDeleted;
            return IsSelected ? 1 : 0;
        }
    }

    public class ExtrusionObject : RhinoObject
    {
        internal ExtrusionObject(Guid id, GeometryBase geometry, ObjectAttributes attributes) : base(id, geometry, attributes) { }
    }

    /// <summary>Block instances are never created by the stand-in document; the type exists for the plug-in's type tests.</summary>
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(Guid id, GeometryBase geometry, ObjectAttributes attributes) : base(id, geometry, attributes) { }

        public InstanceDefinition InstanceDefinition { get; internal set; }
    }

    public class InstanceDefinition : ModelComponent
    {
    }
}
