// Stand-in for the Revit API (Revit is a CAD host that can't be had here): ids, elements,
// parameters, categories, the in-memory document and its collectors and transactions. Only the
// members that the add-in calls are here; the model is plain objects that the calls read and change.
using System.Collections;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long v) { Value = v; }
        public ElementId(int v) { Value = v; }
        public ElementId(BuiltInCategory c) { Value = (long)c; }
        public ElementId(BuiltInParameter p) { Value = (long)p; }
        public long Value { get; }
        public bool Equals(ElementId o) => o is not null && o.Value == Value;
        public override bool Equals(object o) => Equals(o as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId o) => Value.CompareTo(o.Value);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string id) { TypeId = id ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId o) => o is not null && o.TypeId == TypeId;
        public override bool Equals(object o) => Equals(o as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Category
    {
        internal static readonly Dictionary<long, Category> All = new Dictionary<long, Category>();
        public ElementId Id { get; internal set; }
        public string Name { get; internal set; }
        public CategoryType CategoryType { get; internal set; } = CategoryType.Model;
        public bool IsTagCategory { get; internal set; }
        /// <summary>
        /// Always true in this stub, for every category; Revit's property is false for categories
        /// that can't take project or shared parameters.
        /// </summary>
        public bool AllowsBoundParameters => true;
        public Category Parent { get; internal set; }
        public Material Material { get; set; }
        public BuiltInCategory BuiltInCategory => (BuiltInCategory)Id.Value;
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        /// <summary>
        /// The document argument is ignored here: every document shares one static table of
        /// categories.
        /// </summary>
        public static Category GetCategory(Document doc, BuiltInCategory bic) => Of(bic);
        public static Category GetCategory(Document doc, ElementId id) => All.TryGetValue(id.Value, out var c) ? c : null;

        /// <summary>The tag category of a model category: OST_Doors → OST_DoorTags.</summary>
        internal static BuiltInCategory? TagCategoryOf(BuiltInCategory bic)
        {
            var n = bic.ToString();
            foreach (var t in new[] { n + "Tags", n.TrimEnd('s') + "Tags" })
                if (Enum.TryParse<BuiltInCategory>(t, out var c)) return c;
            return null;
        }

        internal static Category Of(BuiltInCategory bic)
        {
            if (bic == BuiltInCategory.INVALID) return null;
            lock (All)
            {
                if (All.TryGetValue((long)bic, out var c)) return c;
                var n = bic.ToString().Substring(4);
                var words = System.Text.RegularExpressions.Regex.Replace(n, "([a-z])([A-Z])", "$1 $2");
                c = new Category { Id = new ElementId(bic), Name = words };
                if (n.EndsWith("Tags")) { c.IsTagCategory = true; c.CategoryType = CategoryType.Annotation; }
                else if (Annotation.Contains(bic)) c.CategoryType = CategoryType.Annotation;
                else if (Internal.Contains(bic)) c.CategoryType = CategoryType.Internal;
                All[(long)bic] = c;
                return c;
            }
        }

        static readonly HashSet<BuiltInCategory> Annotation = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels, BuiltInCategory.OST_Dimensions,
            BuiltInCategory.OST_TextNotes, BuiltInCategory.OST_Lines, BuiltInCategory.OST_DetailComponents,
            BuiltInCategory.OST_TitleBlocks, BuiltInCategory.OST_Viewports, BuiltInCategory.OST_SpotElevations,
            BuiltInCategory.OST_Views, BuiltInCategory.OST_Sheets, BuiltInCategory.OST_GenericAnnotation,
            BuiltInCategory.OST_FilledRegion, BuiltInCategory.OST_Cameras, BuiltInCategory.OST_SectionBox,
        };
        static readonly HashSet<BuiltInCategory> Internal = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_RvtLinks, BuiltInCategory.OST_ProjectBasePoint, BuiltInCategory.OST_PatternGrid,
            BuiltInCategory.OST_CLines, BuiltInCategory.OST_Materials,
        };
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        readonly Dictionary<string, Category> map = new Dictionary<string, Category>();
        public int Size => map.Count;
        public bool Contains(string n) => map.ContainsKey(n);
        public Category get_Item(string n) => map.TryGetValue(n, out var c) ? c : null;
        internal void Add(Category c) => map[c.Name] = c;
        public IEnumerator<Category> GetEnumerator() => map.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Categories : IEnumerable<Category>
    {
        readonly Document doc;
        internal Categories(Document d) { doc = d; }
        public Category get_Item(BuiltInCategory bic) => Category.Of(bic);
        public Category get_Item(string name) => this.FirstOrDefault(c => c.Name == name);
        public IEnumerator<Category> GetEnumerator()
        {
            foreach (BuiltInCategory b in Enum.GetValues(typeof(BuiltInCategory)))
                if (b != BuiltInCategory.INVALID) yield return Category.Of(b);
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable<Category>
    {
        internal readonly List<Category> Items = new List<Category>();
        public bool Insert(Category c) { if (c == null || Items.Contains(c)) return false; Items.Add(c); return true; }
        public bool Contains(Category c) => Items.Contains(c);
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public IEnumerator<Category> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        internal Settings(Document d) { Categories = new Categories(d); TilePatterns = new TilePatterns(d); }
        public Categories Categories { get; }
        public TilePatterns TilePatterns { get; }
    }

    // --------------------------------------------------------------- parameters
    public class Definition
    {
        public string Name { get; internal set; }
        public ForgeTypeId GetDataType() => DataType ?? SpecTypeId.String.Text;
        public ForgeTypeId GetGroupTypeId() => Group ?? GroupTypeId.Data;
        internal ForgeTypeId DataType, Group;
    }

    public class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; internal set; } = BuiltInParameter.INVALID;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        internal Guid Guid;
        /// <summary>
        /// Changes nothing and just hands back the flag passed in, unlike Revit, which stores
        /// whether the parameter's values may vary between group instances.
        /// </summary>
        public bool SetAllowVaryBetweenGroups(Document d, bool v) => v;
    }

    public class Parameter
    {
        // The name and storage of each built-in parameter, as its label and storage type read them;
        // shared by every document, which may be built on several threads at once.
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<BuiltInParameter, (string Name, StorageType St)> Kinds = new System.Collections.Concurrent.ConcurrentDictionary<BuiltInParameter, (string, StorageType)>
        {
            [BuiltInParameter.SYMBOL_NAME_PARAM] = ("Type Name", StorageType.String), [BuiltInParameter.ALL_MODEL_TYPE_MARK] = ("Type Mark", StorageType.String),
            [BuiltInParameter.ALL_MODEL_MARK] = ("Mark", StorageType.String), [BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS] = ("Comments", StorageType.String),
        };
        internal object Val;
        public Parameter(Element owner, Definition d, StorageType st, object v = null)
        {
            Element = owner; Definition = d; StorageType = st; Val = v;
            if (d is InternalDefinition i && i.BuiltInParameter != BuiltInParameter.INVALID) Id = new ElementId(i.BuiltInParameter);
            // A bound (project or shared) parameter's id is its parameter element's.
            else if (d is InternalDefinition b && b.Id.Value > 0) Id = b.Id;
            else Id = new ElementId(-1000000L - Math.Abs((long)(d.Name ?? "").GetHashCode()));
        }
        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public ElementId Id { get; internal set; }
        public bool IsReadOnly { get; internal set; }
        public Guid GUID { get; internal set; }
        public bool UserModifiable => !IsReadOnly;
        public bool HasValue => Val != null;
        public string AsString() => Val as string ?? (StorageType == StorageType.String ? null : null);
        public double AsDouble() => Val is double d ? d : Val is int i ? i : 0;
        public int AsInteger() => Val is int i ? i : Val is double d ? (int)d : 0;
        public ElementId AsElementId() => Val as ElementId ?? ElementId.InvalidElementId;
        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.String: return AsString();
                case StorageType.Integer: return AsInteger().ToString();
                case StorageType.ElementId:
                    var e = Element?.Document?.GetElement(AsElementId());
                    return e?.Name ?? (AsElementId() == ElementId.InvalidElementId ? "<None>" : AsElementId().ToString());
                case StorageType.Double:
                    var dt = Definition.GetDataType();
                    // Lengths are always shown as whole millimetres, rounded from feet, with no
                    // unit suffix. Revit formats the value with the document's own unit settings,
                    // so a test string built here can differ from Revit's. For example, 1.0 ft
                    // gives "305" here.
                    if (dt == SpecTypeId.Length) return Math.Round(AsDouble() * 304.8).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            return null;
        }
        /// <summary>
        /// Always gives millimetres, whatever the parameter's spec or the project's units, unlike
        /// Revit, which reports the unit the value is displayed in.
        /// </summary>
        public ForgeTypeId GetUnitTypeId() => UnitTypeId.Millimeters;
        /// <summary>
        /// None of these setters checks for an open transaction, and none checks the parameter's
        /// storage type. Revit throws when a model is changed outside a transaction, so code that
        /// passes here without one fails in Revit.
        /// </summary>
        public bool Set(string v) { if (IsReadOnly) return false; Val = v; return true; }
        public bool Set(double v) { if (IsReadOnly) return false; Val = StorageType == StorageType.Integer ? (object)(int)v : v; return true; }
        public bool Set(int v) { if (IsReadOnly) return false; Val = StorageType == StorageType.Double ? (object)(double)v : v; return true; }
        public bool Set(ElementId v) { if (IsReadOnly) return false; Val = v; return true; }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        readonly IEnumerable<Parameter> items;
        internal ParameterSet(IEnumerable<Parameter> p) { items = p; }
        public int Size => items.Count();
        public bool IsEmpty => !items.Any();
        public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ------------------------------------------------------------------ elements
    public class Element : IDisposable
    {
        internal readonly List<Parameter> Params = new List<Parameter>();
        internal ElementId TypeId = ElementId.InvalidElementId;
        internal Dictionary<Guid, ExtensibleStorage.Entity> Entities = new Dictionary<Guid, ExtensibleStorage.Entity>();
        string name = "";

        public Element() { }
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = Guid.NewGuid().ToString();
        // An instance without a name of its own answers with its type's, as Revit's do.
        public virtual string Name { get => name == "" && !(this is ElementType) && Document?.GetElement(TypeId) is Element t ? t.Name : name; set => name = value ?? ""; }
        public Category Category { get; set; }
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public virtual Location Location { get; set; }
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;
        public ParameterSet Parameters => new ParameterSet(Params);
        internal BoundingBoxXYZ Box;
        internal List<ElementId> MaterialIds = new List<ElementId>();

        public virtual ElementId GetTypeId() => TypeId;
        public virtual ElementId ChangeTypeId(ElementId id) { TypeId = id; return id; }
        public Parameter LookupParameter(string n)
        {
            var p = Params.FirstOrDefault(x => x.Definition.Name == n);
            // Marks every element has, made on first use.
            if (p == null && (n == "Type Mark" && this is ElementType || n == "Mark" && !(this is ElementType)))
                p = get_Parameter(n == "Mark" ? BuiltInParameter.ALL_MODEL_MARK : BuiltInParameter.ALL_MODEL_TYPE_MARK);
            return p ?? Document?.Bound(this, n);
        }
        public IList<Parameter> GetParameters(string n) => Params.Where(x => x.Definition.Name == n).ToList();
        public Parameter get_Parameter(BuiltInParameter b) => Params.FirstOrDefault(x => x.Definition is InternalDefinition i && i.BuiltInParameter == b) ?? Computed(b);
        public Parameter get_Parameter(Guid g) => Params.FirstOrDefault(x => x.GUID == g) ?? Document?.Bound(this, g);
        public Parameter get_Parameter(Definition d) => d == null ? null : d is InternalDefinition i && i.BuiltInParameter != BuiltInParameter.INVALID ? get_Parameter(i.BuiltInParameter) : LookupParameter(d.Name);
        /// <summary>
        /// The view is ignored: every view, and null, gets the same stored box. Revit can give a
        /// view-specific box, or null where the element has none in that view.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View v) => Box;
        public virtual GeometryElement get_Geometry(Options o) => Box == null ? null : GeometryElement.BoxOf(Box).Own(this);
        /// <summary>The face a face reference names, else the element's first solid.</summary>
        public GeometryObject GetGeometryObjectFromReference(Reference r)
        {
            var s = get_Geometry(new Options { ComputeReferences = true })?.OfType<Solid>().FirstOrDefault();
            return s == null ? null : r.Face >= 0 && r.Face < s.Faces.Size ? s.Faces[r.Face] : (GeometryObject)s;
        }
        /// <summary>
        /// With paint set to true this stub always gives an empty list, whereas Revit returns the
        /// materials painted on the element's faces.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool paint) => paint ? new List<ElementId>() : MaterialIds.ToList();
        public ICollection<ElementId> GetDependentElements(ElementFilter f) =>
            Document.Elements.Where(e => e.Host == this || e.OwnerViewId == Id && this is View).Where(e => f == null || f.PassesFilter(e)).Select(e => e.Id).ToList();
        public void SetEntity(ExtensibleStorage.Entity e) => Entities[e.Schema.GUID] = e;
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema s) => Entities.TryGetValue(s.GUID, out var e) ? e : new ExtensibleStorage.Entity();
        public void Dispose() { }
        internal Element Host;

        /// <summary>Moves or turns the element's location and box (ElementTransformUtils calls these).</summary>
        internal virtual void Move(XYZ v) => Apply(Transform.CreateTranslation(v));
        internal virtual void Rotate(Line axis, double a) => Apply(Transform.CreateRotationAtPoint(axis.Direction, a, axis.GetEndPoint(0)));
        internal virtual void Apply(Transform t)
        {
            if (Location is LocationPoint lp) { lp.Point = t.OfPoint(lp.Point); lp.Rotation += Math.Atan2(t.BasisX.Y, t.BasisX.X); }
            else if (Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(t);
            if (Box != null) Box = Shape.Around(new[] { t.OfPoint(Box.Min), t.OfPoint(Box.Max) }, Math.Min(t.OfPoint(Box.Min).Z, t.OfPoint(Box.Max).Z), Math.Max(t.OfPoint(Box.Min).Z, t.OfPoint(Box.Max).Z), 0);
            Document?.Touch(this);
        }

        public static ChangeType GetChangeTypeAny() => ChangeType.Any;
        public static ChangeType GetChangeTypeGeometry() => ChangeType.Geometry;
        public static ChangeType GetChangeTypeElementAddition() => ChangeType.Addition;

        /// <summary>Adds (or replaces) a parameter; the model loader and the stand-in's own types use it.</summary>
        public Parameter SetParam(string name, StorageType st, object v, BuiltInParameter bip = BuiltInParameter.INVALID, ForgeTypeId spec = null, bool ro = false)
        {
            var p = bip != BuiltInParameter.INVALID ? Params.FirstOrDefault(x => x.Definition is InternalDefinition i && i.BuiltInParameter == bip)
                                                      : Params.FirstOrDefault(x => x.Definition.Name == name);
            if (p == null)
            {
                p = new Parameter(this, new InternalDefinition { Name = name, BuiltInParameter = bip, DataType = spec }, st, v) { IsReadOnly = ro };
                if (bip != BuiltInParameter.INVALID) Parameter.Kinds[bip] = (name, st);
                Params.Add(p);
            }
            else p.Val = v;
            return p;
        }

        /// <summary>Built-in parameters that Revit derives from the element itself rather than storing.</summary>
        protected virtual Parameter Computed(BuiltInParameter b)
        {
            switch (b)
            {
                case BuiltInParameter.ELEM_TYPE_PARAM:
                case BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM:
                case BuiltInParameter.SYMBOL_ID_PARAM:
                    return GetTypeId() == ElementId.InvalidElementId ? null : new Parameter(this, new InternalDefinition { Name = "Type", BuiltInParameter = b }, StorageType.ElementId, GetTypeId()) { IsReadOnly = true };
                case BuiltInParameter.SYMBOL_NAME_PARAM:
                case BuiltInParameter.ALL_MODEL_TYPE_NAME:
                    return this is ElementType ? new Parameter(this, new InternalDefinition { Name = "Type Name", BuiltInParameter = b }, StorageType.String, Name) { IsReadOnly = true } : null;
                case BuiltInParameter.ALL_MODEL_TYPE_MARK:
                case BuiltInParameter.ALL_MODEL_MARK:
                    return (this is ElementType) == (b == BuiltInParameter.ALL_MODEL_TYPE_MARK)
                        ? SetParam(b == BuiltInParameter.ALL_MODEL_MARK ? "Mark" : "Type Mark", StorageType.String, "", b) : null;
                case BuiltInParameter.ELEM_CATEGORY_PARAM:
                    return Category == null ? null : new Parameter(this, new InternalDefinition { Name = "Category", BuiltInParameter = b }, StorageType.ElementId, Category.Id) { IsReadOnly = true };
                case BuiltInParameter.ELEM_FAMILY_PARAM:
                    return new Parameter(this, new InternalDefinition { Name = "Family", BuiltInParameter = b }, StorageType.ElementId, (this as FamilyInstance)?.Symbol?.Family?.Id ?? (this as FamilySymbol)?.Family?.Id ?? ElementId.InvalidElementId) { IsReadOnly = true };
            }
            return null;
        }
    }

    public enum ChangeType { Any, Geometry, Addition, Deletion }

    public class ElementType : Element
    {
        public virtual string FamilyName { get => familyName; set => familyName = value; }
        string familyName = "";
        // Two types of one family can't share a name.
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && value != base.Name && Document.Elements.Any(e => e != this && e is ElementType t && t.GetType() == GetType() && t.FamilyName == FamilyName && t.Name == value))
                    throw new Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }
        public virtual ElementType Duplicate(string name)
        {
            if (Document.Elements.Any(e => e is ElementType t && t.GetType() == GetType() && t.FamilyName == FamilyName && t.Name == name))
                throw new Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            var copy = (ElementType)Document.Clone(this);
            copy.Name = name;
            return copy;
        }
    }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ p, double r = 0) { Point = p; Rotation = r; }
        public XYZ Point { get; set; }
        public double Rotation { get; set; }
    }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve c) { Curve = c; }
        public Curve Curve { get; set; }
    }

    public class ElementSet : IEnumerable
    {
        readonly List<Element> items = new List<Element>();
        public bool Insert(Element e) { if (items.Contains(e)) return false; items.Add(e); return true; }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    // ------------------------------------------------------------------ document
    public class Document
    {
        internal readonly List<Element> Elements = new List<Element>();
        readonly Dictionary<long, Element> byId = new Dictionary<long, Element>();
        long next = 100000;
        internal int TxDepth;
        internal Dictionary<string, Dictionary<long, Element>> Snapshots;

        public Document(Application app = null) { Application = app ?? new Application(); Settings = new Settings(this); Create = new Creation.Document(this); FamilyCreate = new Creation.FamilyItemFactory(this); }
        public Application Application { get; }
        public Settings Settings { get; }
        public Creation.Document Create { get; }
        public Creation.FamilyItemFactory FamilyCreate { get; }
        public string Title { get; set; } = "Project1";
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; set; }
        public bool IsLinked { get; set; }
        /// <summary>
        /// Fixed values here: a document is never workshared or read-only, so the paths for central
        /// models and read-only files are never taken.
        /// </summary>
        public bool IsWorkshared => false;
        public bool IsReadOnly => false;
        public bool IsModified { get; internal set; }
        public bool IsModifiable => TxDepth > 0;
        public View ActiveView { get; set; }
        public Family OwnerFamily { get; internal set; }
        public FamilyManager FamilyManager { get; internal set; }
        public BindingMap ParameterBindings => bindings ??= new BindingMap(this);
        BindingMap bindings;
        public ProjectLocation ActiveProjectLocation { get; } = new ProjectLocation();
        public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault() ?? Add(new ProjectInfo());
        public event EventHandler<Events.DocumentChangedEventArgs> DocumentChanged;

        internal long NextId() => ++next;
        /// <summary>A name no element of the model has yet: "A", else "A 2", "A 3" …</summary>
        internal string Unique(string n)
        {
            if (!Elements.Any(e => e.Name == n)) return n;
            int i = 2; while (Elements.Any(e => e.Name == n + " " + i)) i++;
            return n + " " + i;
        }
        internal string NextSheetNumber()
        {
            int i = 101; while (Elements.OfType<ViewSheet>().Any(s => s.SheetNumber == "A" + i)) i++;
            return "A" + i;
        }
        internal void Forget(Element e) => byId.Remove(e.Id.Value);

        /// <summary>Puts an element into the model with a fresh id and returns it.</summary>
        public T Add<T>(T e, long id = 0) where T : Element
        {
            if (id > 0) { e.Id = new ElementId(id); if (id > next) next = id; }
            else e.Id = new ElementId(NextId());
            e.Document = this;
            Elements.Add(e);
            byId[e.Id.Value] = e;
            Added?.Add(e.Id);
            IsModified = true;
            return e;
        }

        internal Element Clone(Element src)
        {
            var c = (Element)src.GetType().GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(src, null);
            var ps = typeof(Element).GetField("Params", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var list = new List<Parameter>();
            foreach (var p in src.Params)
                list.Add(new Parameter(c, p.Definition, p.StorageType, p.Val) { IsReadOnly = p.IsReadOnly, GUID = p.GUID, Id = p.Id });
            ps.SetValue(c, list);
            c.UniqueId = Guid.NewGuid().ToString();
            c.MaterialIds = src.MaterialIds.ToList();
            c.Entities = new Dictionary<Guid, ExtensibleStorage.Entity>(src.Entities);
            if (c is HostObjAttributes h && h.Structure != null) h.Structure = h.Structure.Copy();
            if (c is View v) v.Unshare();
            return Add(c);
        }

        public Element GetElement(ElementId id) => id == null ? null : byId.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => Elements.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference r) => r == null ? null : GetElement(r.ElementId);
        public Architecture.Room GetRoomAtPoint(XYZ p) => Elements.OfType<Architecture.Room>().FirstOrDefault(r => r.IsPointInRoom(p));
        public StorageType get_TypeOfStorage(BuiltInParameter b) => Parameter.Kinds.TryGetValue(b, out var k) ? k.St : throw new Exceptions.ArgumentException("Unknown parameter.");
        /// <summary>A point on what a reference stands for: its face or end, a level's plane, a grid's line, an element's place.</summary>
        internal XYZ PointOf(Reference r)
        {
            if (r.GlobalPoint != null) return r.GlobalPoint;
            var e = GetElement(r);
            return e is Level l ? new XYZ(0, 0, l.Elevation) : e is Grid g ? g.Curve.GetEndPoint(0)
                : (e?.Location as LocationPoint)?.Point ?? ((e?.Location as LocationCurve)?.Curve.Evaluate(0.5, true)) ?? XYZ.Zero;
        }

        public ICollection<ElementId> Delete(ElementId id)
        {
            var gone = new List<ElementId>();
            var e = GetElement(id);
            if (e == null) throw new Exceptions.ArgumentException("The element does not exist in the document.");
            Remove(e, gone);
            return gone;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var gone = new List<ElementId>();
            foreach (var id in ids.ToList()) { var e = GetElement(id); if (e != null) Remove(e, gone); }
            return gone;
        }

        void Remove(Element e, List<ElementId> gone)
        {
            if (!byId.Remove(e.Id.Value)) return;
            Elements.Remove(e);
            gone.Add(e.Id);
            Deleted?.Add(e.Id);
            IsModified = true;
            // dependants go with their owner: instances of a deleted type, elements hosted by or
            // owned by it, and the types of a deleted family
            foreach (var d in Elements.Where(x => x.Host == e || x.OwnerViewId == e.Id || x.GetTypeId() == e.Id
                                                   || x is FamilySymbol s && s.Family == e || x is Viewport v && v.ViewId == e.Id).ToList())
                Remove(d, gone);
        }

        /// <summary>
        /// Does nothing for a project document. Revit regenerates the whole model here, so geometry
        /// and boxes read after it can differ from this stub's.
        /// </summary>
        public void Regenerate() { if (IsFamilyDocument) PatternGrids.Regenerate(this); }
        public bool IsValidObject => true;
        public ModelPath GetWorksharingCentralModelPath() => IsWorkshared ? new ModelPath(PathName) : null;
        public ElementId GetDefaultElementTypeId(ElementTypeGroup g) =>
            g == ElementTypeGroup.TextNoteType ? (Elements.OfType<TextNoteType>().FirstOrDefault() ?? Add(new TextNoteType { Name = "2.5mm Arial" })).Id : ElementId.InvalidElementId;
        /// <summary>
        /// Only clears IsModified and writes nothing to disk, unlike Revit's Save, which writes the
        /// file and fails for a document that has never been saved.
        /// </summary>
        public bool Save() { IsModified = false; return true; }
        /// <summary>
        /// Closes nothing and never saves, whatever the argument; the document stays usable
        /// afterwards, unlike in Revit.
        /// </summary>
        public bool Close(bool save = false) => true;
        public void SaveAs(string path, SaveAsOptions o = null)
        {
            PathName = path; Title = Path.GetFileNameWithoutExtension(path);
            // A family takes its name from its file, which holds the family.
            if (IsFamilyDocument) { OwnerFamily.Name = Title; Families.Save(this, path); }
            else ModelFile.Save(this, path);
        }

        /// <summary>Called on a family document: loads it into the target project.</summary>
        public Family LoadFamily(Document target, IFamilyLoadOptions o) => Families.Load(target, PathName, this);
        public bool LoadFamily(string path, out Family f) => (f = Families.Load(this, path, null)) != null;
        public bool LoadFamily(string path) => Families.Load(this, path, null) != null;
        public bool LoadFamily(string path, IFamilyLoadOptions o, out Family f) => (f = Families.Load(this, path, null)) != null;
        public Document EditFamily(Family f) => Families.Edit(this, f);
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions o) => Exporting.Write(this, folder, name, views, "dwg");
        public bool Export(string folder, string name, ICollection<ElementId> views, DXFExportOptions o) => Exporting.Write(this, folder, name, views, "dxf");
        public bool Export(string folder, string name, ViewSet views, DWFExportOptions o) => Exporting.Write(this, folder, name, views.Cast<View>().Select(v => v.Id).ToList(), "dwf");
        public bool Export(string folder, IList<ElementId> views, PDFExportOptions o) => Exporting.Pdf(this, folder, views, o);
        public void ExportImage(ImageExportOptions o) => Exporting.Image(this, o);
        public PrintManager PrintManager => print ??= new PrintManager(this);
        PrintManager print;

        // change tracking for DocumentChanged and the updaters
        internal List<ElementId> Added, Deleted, Modified;
        internal void Touch(Element e) { IsModified = true; if (Modified != null && !Modified.Contains(e.Id)) Modified.Add(e.Id); }
        internal void RaiseChanged(string tx, List<ElementId> a, List<ElementId> m, List<ElementId> d)
        {
            UpdaterRegistry.Run(this, a, m, d);
            DocumentChanged?.Invoke(this, new Events.DocumentChangedEventArgs(this, tx, a, m, d));
            Application.RaiseChanged(this, tx, a, m, d);
        }

        /// <summary>A shared or project parameter bound to the element's category, made on first read.</summary>
        internal Parameter Bound(Element e, string name)
        {
            if (e.Category == null) return null;
            var def = ParameterBindings.Find(e, name);
            if (def == null) return null;
            return Attach(e, def);
        }
        internal Parameter Bound(Element e, Guid g)
        {
            if (e.Category == null) return null;
            var def = ParameterBindings.Find(e, g);
            return def == null ? null : Attach(e, def);
        }
        Parameter Attach(Element e, Definition def)
        {
            var dt = def.GetDataType();
            var st = dt == SpecTypeId.String.Text || dt == SpecTypeId.String.MultilineText || dt == SpecTypeId.String.Url ? StorageType.String
                   : dt == SpecTypeId.Int.Integer || dt == SpecTypeId.Boolean.YesNo ? StorageType.Integer
                   : dt == SpecTypeId.Reference.Material ? StorageType.ElementId : StorageType.Double;
            var p = new Parameter(e, def, st) { GUID = (def as ExternalDefinition)?.GUID ?? Guid.Empty };
            e.Params.Add(p);
            return p;
        }
    }

    public class SaveAsOptions { public bool OverwriteExistingFile { get; set; } public int MaximumBackups { get; set; } = 20; }
    public class ProjectInfo : Element { public ProjectInfo() { Category = Category.Of(BuiltInCategory.OST_ProjectInformation); Name = "Project Information"; } }

    // -------------------------------------------------------------- transactions
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    /// <summary>Common start/commit/roll back of Transaction, SubTransaction and TransactionGroup:
    /// a roll back puts the model back as it was at Start.</summary>
    public abstract class TxBase : IDisposable
    {
        protected readonly Document doc;
        TransactionStatus status = TransactionStatus.Uninitialized;
        List<Element> before;
        Dictionary<Element, object[]> state;
        List<ElementId> a0, m0, d0;
        protected TxBase(Document d) { doc = d; }
        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status == TransactionStatus.Started;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;
        protected virtual bool Outer => false;

        /// <summary>
        /// Transactions may nest here: each Start just raises TxDepth. Revit refuses to start a
        /// Transaction while another one is open in the same document. Revit also won't start one
        /// that has already ended, whereas this check only refuses one that is still started.
        /// </summary>
        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            before = doc.Elements.ToList();
            state = before.ToDictionary(e => e, Snap);
            doc.TxDepth++;
            a0 = doc.Added; m0 = doc.Modified; d0 = doc.Deleted;
            if (Outer || doc.Added == null) { doc.Added = new List<ElementId>(); doc.Modified = new List<ElementId>(); doc.Deleted = new List<ElementId>(); }
            return status = TransactionStatus.Started;
        }

        public virtual TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            doc.TxDepth--;
            status = TransactionStatus.Committed;
            if (Outer)
            {
                var a = doc.Added; var d = doc.Deleted;
                var m = doc.Elements.Where(e => state.TryGetValue(e, out var s) && !Same(s, Snap(e))).Select(e => e.Id).Union(doc.Modified).Except(a).Except(d).ToList();
                doc.Added = a0; doc.Modified = m0; doc.Deleted = d0;
                if (a.Count + m.Count + d.Count > 0) doc.RaiseChanged(Name, a, m, d);
            }
            return status;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            doc.TxDepth--;
            foreach (var e in doc.Elements.Except(before).ToList()) doc.Delete(e.Id);
            foreach (var e in before)
            {
                if (doc.GetElement(e.Id) == null) doc.Add(e, e.Id.Value);
                Restore(e, state[e]);
            }
            if (Outer) { doc.Added = a0; doc.Modified = m0; doc.Deleted = d0; }
            return status = TransactionStatus.RolledBack;
        }

        public virtual string Name => "";

        static readonly System.Reflection.FieldInfo[] noFields = new System.Reflection.FieldInfo[0];
        static IEnumerable<System.Reflection.FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    yield return f;
        }
        static object[] Snap(Element e)
        {
            var fs = Fields(e.GetType()).ToList();
            var v = new object[fs.Count + 1];
            for (var i = 0; i < fs.Count; i++) v[i] = fs[i].GetValue(e);
            v[fs.Count] = e.Params.Select(p => p.Val).ToArray();
            return v;
        }
        static bool Same(object[] a, object[] b)
        {
            if (a.Length != b.Length) return false;
            for (var i = 0; i < a.Length - 1; i++) if (!Equals(a[i], b[i])) return false;
            var pa = (object[])a[a.Length - 1]; var pb = (object[])b[b.Length - 1];
            return pa.Length == pb.Length && pa.Zip(pb, Equals).All(x => x);
        }
        static void Restore(Element e, object[] v)
        {
            var fs = Fields(e.GetType()).ToList();
            for (var i = 0; i < fs.Count; i++) fs[i].SetValue(e, v[i]);
            var pv = (object[])v[fs.Count];
            if (e.Params.Count > pv.Length) e.Params.RemoveRange(pv.Length, e.Params.Count - pv.Length);
            for (var i = 0; i < e.Params.Count; i++) e.Params[i].Val = pv[i];
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class Transaction : TxBase
    {
        readonly string name;
        FailureHandlingOptions fho = new FailureHandlingOptions();
        public Transaction(Document d) : base(d) { }
        public Transaction(Document d, string n) : base(d) { name = n; }
        protected override bool Outer => true;
        public override string Name => name;
        public FailureHandlingOptions GetFailureHandlingOptions() => fho;
        public void SetFailureHandlingOptions(FailureHandlingOptions o) => fho = o;
        /// <summary>
        /// The name passed in is dropped, so Name keeps the one given to the constructor. Revit's
        /// Start(string) names the transaction with it.
        /// </summary>
        public TransactionStatus Start(string n) => Start();
    }

    public class SubTransaction : TxBase { public SubTransaction(Document d) : base(d) { } }

    public class TransactionGroup : TxBase
    {
        public TransactionGroup(Document d) : base(d) { }
        /// <summary>
        /// The name is ignored here, unlike Revit, which gives the group that name.
        /// </summary>
        public TransactionGroup(Document d, string n) : base(d) { }
        public TransactionStatus Assimilate() => Commit();
    }

    public class FailureHandlingOptions
    {
        public IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
        /// <summary>
        /// Ignores the flag and changes nothing in this stub.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool b) => this;
    }

    public interface IFailuresPreprocessor { FailureProcessingResult PreprocessFailures(FailuresAccessor a); }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public class FailuresAccessor
    {
        internal readonly List<FailureMessageAccessor> Messages = new List<FailureMessageAccessor>();
        public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();
        public void DeleteWarning(FailureMessageAccessor m) => Messages.Remove(m);
        public void ResolveFailure(FailureMessageAccessor m) => Messages.Remove(m);
        public FailureSeverity GetSeverity() => Messages.Count == 0 ? FailureSeverity.None : Messages.Max(m => m.GetSeverity());
    }
    public class FailureMessageAccessor
    {
        internal FailureSeverity Sev = FailureSeverity.Warning;
        internal string Text = "";
        public FailureSeverity GetSeverity() => Sev;
        /// <summary>
        /// Always true here; in Revit a failure message may have no resolution, and resolving one
        /// without it fails.
        /// </summary>
        public bool HasResolutions() => true;
    }

    // -------------------------------------------------------------- collectors
    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element e);
        public bool PassesFilter(Document d, ElementId id) => PassesFilter(d.GetElement(id));
    }

    public class ElementClassFilter : ElementFilter
    {
        readonly Type t; readonly bool inverted;
        public ElementClassFilter(Type t, bool inverted = false) { this.t = t; this.inverted = inverted; }
        public override bool PassesFilter(Element e) => t.IsInstanceOfType(e) != inverted;
    }

    public class ElementCategoryFilter : ElementFilter
    {
        readonly long c; readonly bool inverted;
        public ElementCategoryFilter(BuiltInCategory b, bool inverted = false) { c = (long)b; this.inverted = inverted; }
        public ElementCategoryFilter(ElementId id, bool inverted = false) { c = id.Value; this.inverted = inverted; }
        public override bool PassesFilter(Element e) => (e.Category != null && e.Category.Id.Value == c) != inverted;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<long> c; readonly bool inverted;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> cats, bool inverted = false) { c = new HashSet<long>(cats.Select(x => (long)x)); this.inverted = inverted; }
        public ElementMulticategoryFilter(ICollection<ElementId> cats, bool inverted = false) { c = new HashSet<long>(cats.Select(x => x.Value)); this.inverted = inverted; }
        public override bool PassesFilter(Element e) => (e.Category != null && c.Contains(e.Category.Id.Value)) != inverted;
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        readonly bool inverted;
        public ElementIsElementTypeFilter(bool inverted = false) { this.inverted = inverted; }
        public override bool PassesFilter(Element e) => (e is ElementType) != inverted;
    }

    public class LogicalOrFilter : ElementFilter
    {
        readonly ElementFilter a, b;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { this.a = a; this.b = b; }
        public LogicalOrFilter(IList<ElementFilter> fs) { a = fs[0]; b = fs.Count > 1 ? new LogicalOrFilter(fs.Skip(1).ToList()) : fs[0]; }
        public override bool PassesFilter(Element e) => a.PassesFilter(e) || b.PassesFilter(e);
    }

    public class LogicalAndFilter : ElementFilter
    {
        readonly ElementFilter a, b;
        public LogicalAndFilter(ElementFilter a, ElementFilter b) { this.a = a; this.b = b; }
        public override bool PassesFilter(Element e) => a.PassesFilter(e) && b.PassesFilter(e);
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X;
        public bool Intersects(Outline o, double tol) =>
            MinimumPoint.X <= o.MaximumPoint.X + tol && o.MinimumPoint.X <= MaximumPoint.X + tol &&
            MinimumPoint.Y <= o.MaximumPoint.Y + tol && o.MinimumPoint.Y <= MaximumPoint.Y + tol &&
            MinimumPoint.Z <= o.MaximumPoint.Z + tol && o.MinimumPoint.Z <= MaximumPoint.Z + tol;
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        readonly Outline o; readonly double tol; readonly bool inverted;
        public BoundingBoxIntersectsFilter(Outline o, bool inverted = false) : this(o, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline o, double tol, bool inverted = false) { this.o = o; this.tol = tol; this.inverted = inverted; }
        public override bool PassesFilter(Element e)
        {
            var b = e.get_BoundingBox(null);
            var hit = b != null && new Outline(b.Transform.OfPoint(b.Min), b.Transform.OfPoint(b.Max)).Intersects(o, tol);
            return hit != inverted;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document doc;
        IEnumerable<Element> q;
        public FilteredElementCollector(Document d) { doc = d; q = d.Elements.ToList(); }
        public FilteredElementCollector(Document d, ElementId viewId)
        {
            doc = d;
            var v = d.GetElement(viewId) as View;
            // A viewId that names no view gives every element of the model here. Revit throws for
            // an id that isn't a view.
            q = d.Elements.Where(e => v == null || v.Shows(e)).ToList();
        }
        public FilteredElementCollector(Document d, ICollection<ElementId> ids) { doc = d; q = ids.Select(d.GetElement).Where(e => e != null).ToList(); }
        public FilteredElementCollector OfClass(Type t) { q = q.Where(t.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory b) { q = q.Where(e => e.Category != null && e.Category.Id.Value == (long)b); return this; }
        public FilteredElementCollector OfCategoryId(ElementId id) { q = q.Where(e => e.Category != null && e.Category.Id == id); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { q = q.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WhereElementIsElementType() { q = q.Where(e => e is ElementType); return this; }
        public FilteredElementCollector WherePasses(ElementFilter f) { q = q.Where(f.PassesFilter); return this; }
        public IList<Element> ToElements() => q.ToList();
        public Element FirstElement() => q.FirstOrDefault();
        public ElementId FirstElementId() => q.FirstOrDefault()?.Id;
        public int GetElementCount() => q.Count();
        public IEnumerator<Element> GetEnumerator() => q.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
