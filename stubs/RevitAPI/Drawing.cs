// Stand-in for the Revit API (Revit is a CAD host that can't be had here): what drawing jobs use
// beside views and annotation: elevation markers, datum extents, family instance and host face
// references, leaders, dimension styles and segments, parameter filters and rules, and schedule
// definitions. Nothing is drawn; a dimension measures the distance between the planes or points
// its references stand for.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    /// <summary>A marker that makes up to four elevation views looking out from one point.</summary>
    public class ElevationMarker : Element
    {
        public ElevationMarker() { Category = Category.Of(BuiltInCategory.OST_Views); }
        // The view direction (toward the viewer) each index gives, turning a quarter each time.
        static readonly XYZ[] Dirs = { -XYZ.BasisX, XYZ.BasisY, XYZ.BasisX, -XYZ.BasisY };
        internal XYZ Point;
        internal int Scale;
        readonly ElementId[] views = { ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId };
        public int CurrentViewCount => views.Count(v => Document?.GetElement(v) != null);
        public bool IsAvailableIndex(int i) => i >= 0 && i < 4 && Document.GetElement(views[i]) == null;
        public static ElevationMarker CreateElevationMarker(Document d, ElementId vft, XYZ at, int scale)
        {
            if (!(d.GetElement(vft) is ViewFamilyType t) || t.ViewFamily != ViewFamily.Elevation) throw new Exceptions.ArgumentException("viewFamilyTypeId is not an elevation type.");
            return d.Add(new ElevationMarker { TypeId = vft, Point = at, Scale = scale });
        }
        public ViewSection CreateElevation(Document d, ElementId plan, int i)
        {
            if (!(d.GetElement(plan) is ViewPlan)) throw new Exceptions.ArgumentException("viewPlanId is not a plan view.");
            if (!IsAvailableIndex(i)) throw new Exceptions.ArgumentException("The index is taken or out of range.");
            XYZ v = Dirs[i], u = XYZ.BasisZ, r = u.CrossProduct(v);
            var o = new XYZ(Point.X, Point.Y, (d.GetElement(plan) as View).GenLevel?.Elevation ?? 0);
            var box = new BoundingBoxXYZ(new XYZ(-30, -5, -50), new XYZ(30, 30, 0)) { Transform = new Transform { Origin = o, BasisX = r, BasisY = u, BasisZ = v } };
            var e = d.Add(new ViewSection { TypeId = TypeId, ViewType = ViewType.Elevation, CropBox = box, CropBoxActive = true, Origin = o, RightDirection = r, UpDirection = u, ViewDirection = v, Scale = Scale });
            e.SetParam("Far Clip Offset", StorageType.Double, 50.0, BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, SpecTypeId.Length);
            e.Name = d.Unique("Elevation " + Id.Value + " - " + "abcd"[i]);
            views[i] = e.Id;
            return e;
        }
    }

    public enum DatumExtentType { Model, ViewSpecific }

    public enum FamilyInstanceReferenceType { Left, CenterLeftRight, Right, Front, CenterFrontBack, Back, Bottom, CenterElevation, Top, NotAReference, StrongReference, WeakReference }

    /// <summary>The top and bottom faces of floors, ceilings and roofs.</summary>
    public static class HostObjectUtils
    {
        public static IList<Reference> GetTopFaces(HostObject h) => Flat(h, 1);
        public static IList<Reference> GetBottomFaces(HostObject h) => Flat(h, -1);
        static IList<Reference> Flat(HostObject h, int up)
        {
            if (!(h is SlabBase)) throw new Exceptions.ArgumentException("The host has no top or bottom faces.");
            return (h.get_Geometry(new Options())?.OfType<Solid>() ?? Enumerable.Empty<Solid>())
                .SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>().Where(f => f.FaceNormal.Z * up > 0.01 && f.Reference != null).Select(f => f.Reference).ToList();
        }
    }

    public enum TextNoteLeaderTypes { TNLT_ARC_L, TNLT_ARC_R, TNLT_STRAIGHT_L, TNLT_STRAIGHT_R }
    public class Leader
    {
        public XYZ End { get; set; }
        public XYZ Anchor { get; internal set; }
    }

    public enum LeaderEndCondition { Attached, Free }

    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, SpotSlope, Diameter, LinearFixed, Alignment }
    public class SpotDimensionType : DimensionType { public SpotDimensionType() { StyleType = DimensionStyleType.SpotElevation; } }

    public class DimensionSegment
    {
        public double? Value { get; internal set; }
        public XYZ Origin { get; internal set; }
    }
    public class DimensionSegmentArray : List<DimensionSegment> { public int Size => Count; public DimensionSegment get_Item(int i) => this[i]; }

    /// <summary>The parameters a filter of these categories can test: the built-in ones their elements
    /// and types carry or always have, and the project and shared parameters bound to all of them.</summary>
    public static class ParameterFilterUtilities
    {
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document d, ICollection<ElementId> cats)
        {
            ISet<long> Of(ElementId c)
            {
                var cat = Category.GetCategory(d, c) ?? throw new Exceptions.ArgumentException("Not a category.");
                var ids = new HashSet<long>();
                if (cat.CategoryType == CategoryType.Model)
                    foreach (var b in new[] { BuiltInParameter.ALL_MODEL_TYPE_MARK, BuiltInParameter.ALL_MODEL_MARK, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, BuiltInParameter.SYMBOL_NAME_PARAM })
                        ids.Add((long)b);
                // Built-in parameters are gathered only from elements of the category that exist
                // in the document, and from their types, so a category with no elements yields
                // only the bound parameters, plus the four mark, comment and type-name ones for
                // model categories; Revit lists a category's filterable parameters whether or not
                // any element exists.
                var els = d.Elements.Where(e => e.Category?.Id == c && !(e is ElementType)).ToList();
                foreach (var e in els.Concat(els.Select(e => d.GetElement(e.GetTypeId())).Where(t => t != null)))
                    foreach (var p in e.Params)
                        if (p.Definition is InternalDefinition i)
                            ids.Add(i.BuiltInParameter != BuiltInParameter.INVALID ? (long)i.BuiltInParameter : i.Id.Value);
                var it = d.ParameterBindings.ForwardIterator();
                while (it.MoveNext())
                    if (((ElementBinding)it.Current).Categories.Cast<Category>().Any(x => x.Id == c)) ids.Add(((InternalDefinition)it.Key).Id.Value);
                ids.Remove(-1);
                return ids;
            }
            var all = cats.Select(Of).ToList();
            return all.Count == 0 ? new List<ElementId>() : all.Skip(1).Aggregate(new HashSet<long>(all[0]), (a, b) => { a.IntersectWith(b); return a; }).Select(x => new ElementId(x)).ToList();
        }
    }

    /// <summary>A rule on one parameter's value, as a filter's element filter holds it.</summary>
    public abstract class FilterRule { internal abstract bool Passes(Element e); }
    public class FilterStringRule : FilterRule
    {
        internal ElementId Param; internal string Value;
        internal override bool Passes(Element e)
        {
            Parameter P(Element x) => x == null ? null : Param.Value < 0 ? x.get_Parameter((BuiltInParameter)Param.Value)
                : x.Params.FirstOrDefault(p => p.Definition is InternalDefinition i && i.Id == Param) ?? x.Document?.Bound(x, x.Document.GetElement(Param)?.Name ?? "");
            var p = P(e) ?? P(e.Document?.GetElement(e.GetTypeId()));
            return string.Equals(p?.AsString(), Value, StringComparison.OrdinalIgnoreCase);
        }
    }
    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId param, string value) => new FilterStringRule { Param = param, Value = value };
    }
    public class ElementParameterFilter : ElementFilter
    {
        public ElementParameterFilter(FilterRule r) { Rules = new List<FilterRule> { r }; }
        public ElementParameterFilter(IList<FilterRule> r) { Rules = r.ToList(); }
        internal List<FilterRule> Rules;
        public override bool PassesFilter(Element e) => e != null && Rules.All(r => r.Passes(e));
    }

    // ------------------------------------------------------------------ schedules
    public class SchedulableField
    {
        internal SchedulableField(ElementId p, string name) { ParameterId = p; name_ = name; }
        readonly string name_;
        public ElementId ParameterId { get; }
        public string GetName(Document d) => name_;
    }
    public class ScheduleField
    {
        internal ScheduleField(SchedulableField f) { ParameterId = f.ParameterId; ColumnHeading = name = f.GetName(null); }
        readonly string name;
        public ElementId ParameterId { get; }
        public string ColumnHeading { get; set; }
        public string GetName() => name;
    }
    /// <summary>A schedule's columns: the category's parameters, and the count.</summary>
    public class ScheduleDefinition
    {
        readonly ViewSchedule s;
        internal ScheduleDefinition(ViewSchedule s) { this.s = s; }
        internal readonly List<ScheduleField> Fields = new List<ScheduleField>();
        public IList<SchedulableField> GetSchedulableFields()
        {
            var d = s.Document;
            var f = new List<SchedulableField> { new SchedulableField(ElementId.InvalidElementId, "Count") };
            if (Category.GetCategory(d, s.CategoryIdOfSchedule) == null) return f;
            foreach (var id in ParameterFilterUtilities.GetFilterableParametersInCommon(d, new List<ElementId> { s.CategoryIdOfSchedule }))
                f.Add(new SchedulableField(id, id.Value < 0 ? LabelUtils.GetLabelFor((BuiltInParameter)id.Value) : d.GetElement(id)?.Name ?? ""));
            return f;
        }
        public ScheduleField AddField(SchedulableField f) { var x = new ScheduleField(f); Fields.Add(x); s.Document?.Touch(s); return x; }
        public ScheduleField GetField(int i) => Fields[i];
    }
}
