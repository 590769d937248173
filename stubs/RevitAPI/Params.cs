// Stand-in for the Revit API (Revit is a CAD host that can't be had here): spec, unit and group ids,
// the shared parameter file (read from and written to its tab-separated text form), project
// parameter bindings, extensible storage, and the label and unit helpers.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public static class SpecTypeId
    {
        static ForgeTypeId S(string n) => new ForgeTypeId("autodesk.spec.aec:" + n + "-2.0.0");
        public static ForgeTypeId Length { get; } = S("length");
        public static ForgeTypeId Area { get; } = S("area");
        public static ForgeTypeId Volume { get; } = S("volume");
        public static ForgeTypeId Angle { get; } = S("angle");
        public static ForgeTypeId Slope { get; } = S("slope");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec:spec.float64-2.0.0");
        public static ForgeTypeId Currency { get; } = S("currency");
        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
            public static ForgeTypeId MultilineText { get; } = new ForgeTypeId("autodesk.spec:spec.string.multiline-2.0.0");
            public static ForgeTypeId Url { get; } = new ForgeTypeId("autodesk.spec.string:url-2.0.0");
        }
        public static class Int { public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0"); }
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0"); }
        public static class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material-1.0.0");
            public static ForgeTypeId Image { get; } = new ForgeTypeId("autodesk.spec.reference:image-1.0.0");
        }
        // label, discipline, measurable, shared-file type name
        internal static readonly (ForgeTypeId Id, string Label, string Disc, string File)[] All =
        {
            (String.Text, "Text", null, "TEXT"), (String.MultilineText, "Multiline Text", null, "MULTILINETEXT"), (String.Url, "URL", null, "URL"),
            (Int.Integer, "Integer", null, "INTEGER"), (Boolean.YesNo, "Yes/No", null, "YESNO"), (Number, "Number", "Common", "NUMBER"),
            (Length, "Length", "Common", "LENGTH"), (Area, "Area", "Common", "AREA"), (Volume, "Volume", "Common", "VOLUME"),
            (Angle, "Angle", "Common", "ANGLE"), (Slope, "Slope", "Common", "SLOPE"), (Currency, "Currency", "Common", "CURRENCY"),
            (Reference.Material, "Material", null, "MATERIAL"), (Reference.Image, "Image", null, "IMAGE"),
        };
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        internal static double PerFoot(ForgeTypeId u) => u == Millimeters ? 304.8 : u == Meters ? 0.3048 : 1;
    }

    public static class GroupTypeId
    {
        static ForgeTypeId G(string n) => new ForgeTypeId("autodesk.parameter.group:" + n + "-1.0.0");
        public static ForgeTypeId Data { get; } = G("data");
        public static ForgeTypeId Geometry { get; } = G("geometry");
        public static ForgeTypeId IdentityData { get; } = G("identityData");
        public static ForgeTypeId Materials { get; } = G("materials");
        public static ForgeTypeId Text { get; } = G("text");
        public static ForgeTypeId Constraints { get; } = G("constraints");
        internal static readonly (ForgeTypeId Id, string Label)[] All =
            { (Constraints, "Constraints"), (Data, "Data"), (Geometry, "Dimensions"), (IdentityData, "Identity Data"), (Materials, "Materials and Finishes"), (Text, "Text") };
    }

    public static class SpecUtils { public static IList<ForgeTypeId> GetAllSpecs() => SpecTypeId.All.Select(s => s.Id).ToList(); }
    public static class ParameterUtils { public static IList<ForgeTypeId> GetAllBuiltInGroups() => GroupTypeId.All.Select(g => g.Id).ToList(); }

    public static class UnitUtils
    {
        public static bool IsMeasurableSpec(ForgeTypeId s) => SpecTypeId.All.Any(x => x.Id == s && x.Disc != null);
        public static ForgeTypeId GetDiscipline(ForgeTypeId s)
        {
            if (!IsMeasurableSpec(s)) throw new Exceptions.ArgumentException("The spec is not measurable.");
            return new ForgeTypeId("autodesk.spec:discipline-1.0.0");
        }
        public static double Convert(double v, ForgeTypeId from, ForgeTypeId to) => v / UnitTypeId.PerFoot(from) * UnitTypeId.PerFoot(to);
        public static double ConvertToInternalUnits(double v, ForgeTypeId u) => v / UnitTypeId.PerFoot(u);
    }

    public static class LabelUtils
    {
        public static string GetLabelForSpec(ForgeTypeId s) => SpecTypeId.All.FirstOrDefault(x => x.Id == s).Label ?? throw new Exceptions.ArgumentException("Unknown spec.");
        public static string GetLabelForGroup(ForgeTypeId g) => GroupTypeId.All.FirstOrDefault(x => x.Id == g).Label ?? throw new Exceptions.ArgumentException("Unknown group.");
        public static string GetLabelForDiscipline(ForgeTypeId d) => "Common";
        public static string GetLabelFor(BuiltInParameter p)
        {
            if (p == BuiltInParameter.INVALID) throw new Exceptions.ArgumentException("Invalid parameter.");
            if (Parameter.Kinds.TryGetValue(p, out var k)) return k.Name;
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(p.ToString().ToLowerInvariant().Replace('_', ' '));
        }
        public static string GetLabelFor(BuiltInCategory c) => Category.Of(c)?.Name ?? c.ToString();
    }

    // ------------------------------------------------------------------ shared parameter file
    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId spec) { Name = name; Spec = spec; }
        public string Name { get; }
        public ForgeTypeId Spec { get; }
        public string Description { get; set; } = "";
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public Guid? GUID { get; set; }
    }

    public class ExternalDefinition : Definition
    {
        public Guid GUID { get; internal set; }
        public string Description { get; internal set; } = "";
        public bool Visible { get; internal set; } = true;
        public bool UserModifiable { get; internal set; } = true;
        public DefinitionGroup OwnerGroup { get; internal set; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        internal readonly List<ExternalDefinition> List = new List<ExternalDefinition>();
        readonly DefinitionGroup group;
        internal Definitions(DefinitionGroup g) { group = g; }
        public Definition this[string name] => List.FirstOrDefault(d => d.Name == name);
        public int Size => List.Count;
        public Definition Create(ExternalDefinitionCreationOptions o)
        {
            if (group.File.Groups.SelectMany(g => g.Definitions.List).Any(d => d.Name == o.Name)) throw new Exceptions.ArgumentException("A definition with this name already exists.");
            var d = new ExternalDefinition { Name = o.Name, DataType = o.Spec, GUID = o.GUID ?? Guid.NewGuid(), Description = o.Description, Visible = o.Visible, UserModifiable = o.UserModifiable, OwnerGroup = group };
            List.Add(d);
            group.File.Save();
            return d;
        }
        public IEnumerator<Definition> GetEnumerator() => List.Cast<Definition>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile f, int id, string name) { File = f; Id = id; Name = name; Definitions = new Definitions(this); }
        internal DefinitionFile File; internal int Id;
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        internal readonly List<DefinitionGroup> List = new List<DefinitionGroup>();
        readonly DefinitionFile file;
        internal DefinitionGroups(DefinitionFile f) { file = f; }
        public DefinitionGroup this[string name] => List.FirstOrDefault(g => g.Name == name);
        public int Size => List.Count;
        public DefinitionGroup Create(string name)
        {
            var g = new DefinitionGroup(file, List.Count == 0 ? 1 : List.Max(x => x.Id) + 1, name);
            List.Add(g); file.Save();
            return g;
        }
        public IEnumerator<DefinitionGroup> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The shared parameter file: *GROUP and *PARAM rows, tab separated.</summary>
    public class DefinitionFile
    {
        DefinitionFile(string path) { Filename = path; Groups = new DefinitionGroups(this); }
        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal static DefinitionFile Read(string path)
        {
            var f = new DefinitionFile(path);
            var rows = File.ReadAllLines(path).Select(l => l.Split('\t')).ToList();
            foreach (var r in rows.Where(r => r[0] == "GROUP" && r.Length >= 3))
                f.Groups.List.Add(new DefinitionGroup(f, int.Parse(r[1], CultureInfo.InvariantCulture), r[2]));
            foreach (var r in rows.Where(r => r[0] == "PARAM" && r.Length >= 6))
            {
                var g = f.Groups.List.FirstOrDefault(x => x.Id.ToString(CultureInfo.InvariantCulture) == r[5]);
                if (g == null) continue;
                var spec = SpecTypeId.All.FirstOrDefault(s => s.File == r[3]).Id ?? SpecTypeId.String.Text;
                g.Definitions.List.Add(new ExternalDefinition
                {
                    GUID = Guid.Parse(r[1]), Name = r[2], DataType = spec, OwnerGroup = g,
                    Visible = r.Length <= 6 || r[6] != "0", Description = r.Length > 7 ? r[7] : "", UserModifiable = r.Length <= 8 || r[8] != "0",
                });
            }
            return f;
        }

        internal void Save()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("# This is a Revit shared parameter file.\n# Do not edit manually.\n*META\tVERSION\tMINVERSION\nMETA\t2\t1\n");
            sb.Append("*GROUP\tID\tNAME\n");
            foreach (var g in Groups.List) sb.Append("GROUP\t" + g.Id + "\t" + g.Name + "\n");
            sb.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\n");
            foreach (var g in Groups.List)
                foreach (var d in g.Definitions.List)
                    sb.Append("PARAM\t" + d.GUID + "\t" + d.Name + "\t" + SpecTypeId.All.First(s => s.Id == d.GetDataType()).File + "\t\t" + g.Id + "\t"
                              + (d.Visible ? 1 : 0) + "\t" + d.Description + "\t" + (d.UserModifiable ? 1 : 0) + "\t0\n");
            File.WriteAllText(Filename, sb.ToString());
        }
    }

    // ------------------------------------------------------------------ project parameter bindings
    public abstract class Binding { }
    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet c) { Categories = c; }
        public CategorySet Categories { get; set; }
    }
    public class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet c) : base(c) { } }
    public class TypeBinding : ElementBinding { public TypeBinding(CategorySet c) : base(c) { } }

    public class SharedParameterElement : ParameterElement
    {
        public Guid GuidValue { get; internal set; }
        public static SharedParameterElement Lookup(Document d, Guid g) => d.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == g);
    }
    public class ParameterElement : Element
    {
        internal InternalDefinition Def;
        public InternalDefinition GetDefinition() => Def;
    }

    public class DefinitionBindingMapIterator
    {
        readonly List<KeyValuePair<InternalDefinition, ElementBinding>> list; int i = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<InternalDefinition, ElementBinding>> l) { list = l; }
        public bool MoveNext() => ++i < list.Count;
        public Definition Key => list[i].Key;
        public object Current => list[i].Value;
    }

    /// <summary>The document's project and shared parameter bindings, by definition.</summary>
    public class BindingMap
    {
        readonly Document doc;
        readonly List<KeyValuePair<InternalDefinition, ElementBinding>> map = new List<KeyValuePair<InternalDefinition, ElementBinding>>();
        internal BindingMap(Document d) { doc = d; }
        public int Size => map.Count;
        public bool IsEmpty => map.Count == 0;

        int IndexOf(Definition d) => map.FindIndex(kv => kv.Key == d || kv.Key.Name == d.Name && (d is not ExternalDefinition x || kv.Key.Guid == x.GUID));
        public Binding this[Definition d] => IndexOf(d) is int i && i >= 0 ? map[i].Value : null;
        public bool Contains(Definition d) => IndexOf(d) >= 0;

        public bool Insert(Definition d, Binding b) => Insert(d, b, d.GetGroupTypeId());
        public bool Insert(Definition d, Binding b, ForgeTypeId group)
        {
            if (b is not ElementBinding eb || IndexOf(d) >= 0 || map.Any(kv => kv.Key.Name == d.Name)) return false;
            var idef = new InternalDefinition { Name = d.Name, DataType = d.GetDataType(), Group = group, Guid = (d as ExternalDefinition)?.GUID ?? Guid.Empty };
            Element pe = d is ExternalDefinition x
                ? new SharedParameterElement { Name = d.Name, GuidValue = x.GUID, Def = idef }
                : new ParameterElement { Name = d.Name, Def = idef };
            doc.Add(pe);
            idef.Id = pe.Id;
            map.Add(new KeyValuePair<InternalDefinition, ElementBinding>(idef, eb));
            return true;
        }
        public bool ReInsert(Definition d, Binding b) => ReInsert(d, b, d.GetGroupTypeId());
        public bool ReInsert(Definition d, Binding b, ForgeTypeId group)
        {
            int i = IndexOf(d);
            if (i < 0) return Insert(d, b, group);
            if (b is not ElementBinding eb) return false;
            map[i].Key.Group = group;
            map[i] = new KeyValuePair<InternalDefinition, ElementBinding>(map[i].Key, eb);
            return true;
        }
        // Unbinding deletes the values the elements held.
        public bool Remove(Definition d)
        {
            int i = IndexOf(d); if (i < 0) return false;
            foreach (var e in doc.Elements) e.Params.RemoveAll(p => p.Definition == map[i].Key);
            map.RemoveAt(i); return true;
        }
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(map);

        bool Applies(Element e, ElementBinding b)
            => b.Categories.Cast<Category>().Any(c => c.Id == e.Category.Id) && (b is InstanceBinding ? e is not ElementType : e is ElementType);
        internal Definition Find(Element e, string name) => map.FirstOrDefault(kv => kv.Key.Name == name && Applies(e, kv.Value)).Key;
        internal Definition Find(Element e, Guid g) => map.FirstOrDefault(kv => kv.Key.Guid == g && Applies(e, kv.Value)).Key;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    public partial class Application
    {
        public InstanceBinding NewInstanceBinding(CategorySet c) => new InstanceBinding(c);
        public TypeBinding NewTypeBinding(CategorySet c) => new TypeBinding(c);
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        internal static readonly Dictionary<Guid, Schema> All = new Dictionary<Guid, Schema>();
        internal Schema(Guid g) { GUID = g; }
        public Guid GUID { get; }
        public string SchemaName { get; internal set; }
        internal readonly Dictionary<string, Type> Fields = new Dictionary<string, Type>();
        public static Schema Lookup(Guid g) => All.TryGetValue(g, out var s) ? s : null;
    }

    public class SchemaBuilder
    {
        readonly Schema s;
        public SchemaBuilder(Guid g) { s = new Schema(g); }
        public void SetSchemaName(string n) => s.SchemaName = n;
        public void SetReadAccessLevel(AccessLevel a) { }
        public void SetWriteAccessLevel(AccessLevel a) { }
        public void SetVendorId(string v) { }
        public void SetDocumentation(string d) { }
        public FieldBuilder AddSimpleField(string name, Type t) { s.Fields[name] = t; return new FieldBuilder(); }
        public Schema Finish()
        {
            if (Schema.All.ContainsKey(s.GUID)) throw new Exceptions.InvalidOperationException("A schema with this GUID already exists.");
            return Schema.All[s.GUID] = s;
        }
    }
    public class FieldBuilder { public void SetDocumentation(string d) { } }

    public class Entity
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema s) { Schema = s; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(string field, T v)
        {
            if (Schema == null || !Schema.Fields.ContainsKey(field)) throw new Exceptions.ArgumentException("No such field: " + field);
            values[field] = v;
        }
        public T Get<T>(string field)
        {
            if (Schema == null || !Schema.Fields.ContainsKey(field)) throw new Exceptions.ArgumentException("No such field: " + field);
            return values.TryGetValue(field, out var v) ? (T)v : default;
        }
    }

    public class DataStorage : Element
    {
        public static DataStorage Create(Document d) => d.Add(new DataStorage());
    }
}
