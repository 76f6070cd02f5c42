// Stand-in for Rhino's API (Rhino.DocObjects.Tables.ObjectTable): the objects of a document; geometry is stored as a copy.
using System.Collections;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) => this.doc = doc;

        RhinoObject[] Live() { lock (objects) return objects.ToArray(); }

        /// <summary>Adds a copy of the geometry; the attributes' ObjectId is used when it is free. Guid.Empty when the geometry is invalid.</summary>
        internal Guid Add(GeometryBase geometry, ObjectAttributes attributes, bool copy)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var attr = attributes?.Duplicate() ?? doc.CreateDefaultAttributes();
            if (doc.Layers.FindIndex(attr.LayerIndex) == null) attr.LayerIndex = doc.Layers.CurrentLayerIndex;
            lock (objects)
            {
                if (attr.ObjectId == Guid.Empty || objects.Any(o => o.Id == attr.ObjectId)) attr.ObjectId = Guid.NewGuid();
                objects.Add(RhinoObject.Create(attr.ObjectId, copy ? geometry.Duplicate() : geometry, attr));
            }
            return attr.ObjectId;
        }

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => Add(geometry, attributes, true);
        public Guid AddBrep(Brep brep) => Add(brep, null);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddLine(Point3d from, Point3d to) => Add(new LineCurve(from, to), null, false);
        public Guid AddLine(Line line, ObjectAttributes attributes) => Add(new LineCurve(line), attributes, false);
        public Guid AddLinearDimension(LinearDimension dimension, ObjectAttributes attributes) => Add(dimension, attributes);
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);
        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes) => Add(dot, attributes);

        /// <summary>The object with that id; deleted objects are not found.</summary>
        public RhinoObject FindId(Guid id) => Live().FirstOrDefault(o => o.Id == id);
        public RhinoObject Find(Guid id) => FindId(id);

        public bool Delete(Guid objectId, bool quiet)
        {
            lock (objects)
            {
                var o = objects.FirstOrDefault(x => x.Id == objectId);
                if (o == null) return false;
                objects.Remove(o);
                o.IsDeleted = true;
                o.IsSelected = false;
                return true;
            }
        }

        /// <summary>Puts a copy of the geometry in place of the object's, keeping id and attributes (a new RhinoObject, as in Rhino).</summary>
        bool ReplaceGeometry(Guid id, GeometryBase geometry, bool copy)
        {
            if (geometry == null || !geometry.IsValid) return false;
            lock (objects)
            {
                int i = objects.FindIndex(x => x.Id == id);
                if (i < 0) return false;
                var old = objects[i];
                objects[i] = RhinoObject.Create(id, copy ? geometry.Duplicate() : geometry, old.Attributes);
                objects[i].IsSelected = old.IsSelected;
                old.IsDeleted = true;
                return true;
            }
        }

        public bool Replace(Guid objectId, Brep brep) => ReplaceGeometry(objectId, brep, true);
        public bool Replace(Guid objectId, TextDot dot) => ReplaceGeometry(objectId, dot, true);

        /// <summary>Transforms the object (deleteOriginal) or a copy of it; returns the id of the transformed object, Guid.Empty on failure.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var o = FindId(objectId);
            var g = o?.Geometry.Duplicate();
            if (g == null || !g.Transform(xform)) return Guid.Empty;
            if (deleteOriginal) return ReplaceGeometry(objectId, g, false) ? objectId : Guid.Empty;
            var attr = o.Attributes.Duplicate();
            attr.ObjectId = Guid.Empty;
            return Add(g, attr, false);
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(FindId(objectId), newAttributes, quiet);

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || obj.IsDeleted || newAttributes == null) return false;
            var attr = newAttributes.Duplicate();
            attr.ObjectId = obj.Id;
            if (doc.Layers.FindIndex(attr.LayerIndex) == null) attr.LayerIndex = obj.Attributes.LayerIndex;
            obj.Attributes = attr;
            return true;
        }

        static bool Matches(RhinoObject o, ObjectType filter) => (o.ObjectType & filter) != 0;

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => Live().Where(o => Matches(o, typeFilter)).ToList();

        public RhinoObject[] FindByObjectType(ObjectType filter) => Live().Where(o => Matches(o, filter)).ToArray();

        /// <summary>
        /// Both flags are ignored in this stub, so every selected object is returned; in Rhino they
        /// decide whether selected lights and selected grips are included.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => Live().Where(o => o.IsSelected).ToList();

        /// <summary>Unselects every object; returns how many were selected.</summary>
        public int UnselectAll()
        {
            int n = 0;
            foreach (var o in Live()) if (o.IsSelected) { o.IsSelected = false; n++; }
            return n;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => ((IEnumerable<RhinoObject>)Live()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
