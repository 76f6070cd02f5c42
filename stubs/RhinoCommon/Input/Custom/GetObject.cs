// Stand-in for Rhino's API (Rhino.Input.Custom.GetObject): picks objects by listed index or id, a face or an edge by "/f<n>" or "/e<n>".
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    public class GetObject : GetBaseClass
    {
        readonly List<ObjRef> picked = new List<ObjRef>();
        bool preSelect = true, ignoreUnacceptable = true, postSelect = true;
        internal bool Highlight = true;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public bool SubObjectSelect { get; set; } = true;
        public bool DeselectAllBeforePostSelect { get; set; } = true;
        /// <summary>
        /// GroupSelect is only stored: the picking in GetMultiple never reads it, so a group member
        /// is taken alone, whereas RhinoCommon with GroupSelect on takes the whole group.
        /// </summary>
        public bool GroupSelect { get; set; }
        public bool ObjectsWerePreselected { get; private set; }

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => (preSelect, ignoreUnacceptable) = (enable, ignoreUnacceptablePreselectedObjects);
        public void EnablePostSelect(bool enable) => postSelect = enable;
        public void EnableHighlight(bool enable) => Highlight = enable;

        public int ObjectCount => picked.Count;
        public ObjRef Object(int index) => index >= 0 && index < picked.Count ? picked[index] : null;
        public ObjRef[] Objects() => picked.ToArray();

        bool Whole(RhinoObject o) => (o.ObjectType & GeometryFilter) != 0 || (o.ObjectType == ObjectType.Brep && (GeometryFilter & ObjectType.PolysrfFilter) != 0);
        bool Faces(RhinoObject o) => o.Geometry is Brep && SubObjectSelect && (GeometryFilter & ObjectType.Surface) != 0;
        bool Edges(RhinoObject o) => o.Geometry is Brep && ((GeometryFilter & ObjectType.EdgeFilter) != 0 || SubObjectSelect && (GeometryFilter & ObjectType.Curve) != 0);

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>
        /// Takes the preselected objects that match (when preselection is on), else reads picks until Enter (or until
        /// <paramref name="maximumNumber"/> are picked; 0 = any number).
        /// </summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            picked.Clear();
            ObjectsWerePreselected = false;
            var doc = RhinoDoc.ActiveDoc;
            int min = Math.Max(1, minimumNumber), max = maximumNumber == 1 ? 1 : Math.Max(0, maximumNumber);
            if (preSelect)
            {
                var selected = doc.Objects.GetSelectedObjects(false, false).ToList();
                var ok = selected.Where(Whole).ToList();
                if (ok.Count >= min && (max == 0 || ok.Count <= max) && (ignoreUnacceptable || ok.Count == selected.Count))
                {
                    picked.AddRange(ok.Select(o => new ObjRef(o)));
                    ObjectsWerePreselected = true;
                    return Done(GetResult.Object);
                }
            }
            if (!postSelect) return Done(GetResult.Cancel);
            if (DeselectAllBeforePostSelect) doc.Objects.UnselectAll();
            var candidates = doc.Objects.Where(o => Whole(o) || Faces(o) || Edges(o)).ToList();
            Console.WriteLine(candidates.Count == 0 ? "（没有可选的对象）"
                : "候选对象（输入序号或 id，空格分隔" + (candidates.Any(o => Faces(o) || Edges(o)) ? "；面加 /f<n>，边加 /e<n>" : string.Empty) + "）：");
            for (int i = 0; i < candidates.Count; i++) Console.WriteLine($"  {i + 1}  {candidates[i].Id}  {Describe(candidates[i], doc)}");
            while (true)
            {
                var r = Read(null, out var line);
                if (r == GetResult.NoResult) continue;
                if (r != null) return r.Value;
                if (line.Length == 0)
                {
                    if (picked.Count == 0) return Enter(false, GetResult.Object);
                    if (picked.Count >= min) return Done(GetResult.Object);
                    Console.WriteLine($"至少需要选择 {min} 个。");
                    continue;
                }
                var refs = new List<ObjRef>();
                string error = null;
                foreach (var token in line.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var pick = Parse(token, candidates, doc, out error);
                    if (pick == null) break;
                    refs.Add(pick);
                }
                if (error == null && max == 1 && refs.Count != 1) error = "只能选择一个。";
                if (error != null) { Console.WriteLine(error); continue; }
                picked.AddRange(refs.Where(p => !picked.Any(x => x.Key == p.Key)).DistinctBy(p => p.Key));
                if (max > 0 && picked.Count >= max)
                {
                    picked.RemoveRange(max, picked.Count - max);
                    return Done(GetResult.Object);
                }
            }
        }

        ObjRef Parse(string token, List<RhinoObject> candidates, RhinoDoc doc, out string error)
        {
            error = null;
            var parts = token.Split('/');
            var o = int.TryParse(parts[0], out var n) && n >= 1 && n <= candidates.Count ? candidates[n - 1]
                : Guid.TryParse(parts[0], out var id) ? doc.Objects.FindId(id) : null;
            int index = -1;
            char kind = parts.Length == 2 && parts[1].Length > 1 ? char.ToLowerInvariant(parts[1][0]) : '\0';
            if (o == null) error = "找不到对象：" + parts[0];
            else if (parts.Length > 2 || parts.Length == 2 && !((kind == 'f' || kind == 'e') && int.TryParse(parts[1][1..], out index))) error = "无法识别：" + token;
            else if (kind == '\0' && !Whole(o)) error = "该对象不符合要求：" + token;
            else if (kind == 'f' && !(Faces(o) && index >= 0 && index < ((Brep)o.Geometry).Faces.Count)) error = "不能选择该面：" + token;
            else if (kind == 'e' && !(Edges(o) && index >= 0 && index < ((Brep)o.Geometry).Edges.Count)) error = "不能选择该边：" + token;
            return error == null ? new ObjRef(o, kind, index) : null;
        }

        static string Describe(RhinoObject o, RhinoDoc doc)
        {
            var kind = o.Geometry switch
            {
                Brep b => $"{o.ObjectType} faces={b.Faces.Count} edges={b.Edges.Count}",
                TextDot d => $"TextDot \"{d.Text}\"",
                _ => o.Geometry.GetType().Name,
            };
            return $"{kind}  name=\"{o.Attributes.Name}\"  layer={doc.Layers.FindIndex(o.Attributes.LayerIndex)?.FullPath}";
        }
    }
}
