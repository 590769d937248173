// Stand-in for the Revit API (Revit is a CAD host that can't be had here): views, sheets and
// viewports, annotation (text, tags, regions, dimensions, grids), rooms, filters and overrides.
// Annotation elements are kept in the model with their owner view; nothing is drawn.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps every view, sheet, viewport, annotation, room, link and filter as an element added to
    /// a document. An element belongs to a view or sheet through its OwnerViewId: a view's Shows
    /// test, viewport boxes and view duplication all look for elements with that id. Views are
    /// named through their name parameter, and names are made unique with the document's Unique
    /// helper. Geometry joins sit in a static table keyed by document, so they last only as long as
    /// the process, whatever happens to the document.
    /// </summary>
    public class View : Element
    {
        public View() { Category = Category.Of(BuiltInCategory.OST_Views); }
        // The name is a parameter ("View Name", "Sheet Name") and two views of one kind can't share it.
        public override string Name
        {
            get => get_Parameter(this is ViewSheet ? BuiltInParameter.SHEET_NAME : BuiltInParameter.VIEW_NAME)?.AsString() ?? "";
            set
            {
                if (!(this is ViewSheet) && Document != null && Document.Elements.OfType<View>().Any(v => v != this && v.ViewType == ViewType && v.Name == value))
                    throw new Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                SetParam(this is ViewSheet ? "Sheet Name" : "View Name", StorageType.String, value ?? "", this is ViewSheet ? BuiltInParameter.SHEET_NAME : BuiltInParameter.VIEW_NAME);
            }
        }
        public ViewType ViewType { get; internal set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; internal set; }
        public int Scale { get => scale; set { scale = value; Touch(); } }
        int scale = 100;
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public ElementId GenLevelId { get; internal set; } = ElementId.InvalidElementId;
        public Level GenLevel => Document?.GetElement(GenLevelId) as Level;
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;
        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
        public XYZ RightDirection { get; internal set; } = XYZ.BasisX;
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ(new XYZ(-50, -50, -50), new XYZ(50, 50, 50));
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; } = true;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        public string Title => ViewType + ": " + Name;
        public bool CanBePrinted => !IsTemplate && ViewType != ViewType.Schedule || this is ViewSchedule;
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Architectural;
        /// <summary>
        /// This always gives true in this stub, whatever the view. In Revit it gives false for
        /// views that have no discipline setting.
        /// </summary>
        public bool HasViewDiscipline() => true;
        internal HashSet<long> HiddenCategories = new HashSet<long>();
        internal HashSet<long> HiddenElements = new HashSet<long>();
        internal Dictionary<long, OverrideGraphicSettings> FilterOverrides = new Dictionary<long, OverrideGraphicSettings>();
        internal Dictionary<long, OverrideGraphicSettings> ElementOverrides = new Dictionary<long, OverrideGraphicSettings>();
        /// <summary>A copy's own settings (a duplicate or a template starts with the view's).</summary>
        internal void Unshare()
        {
            HiddenCategories = new HashSet<long>(HiddenCategories); HiddenElements = new HashSet<long>(HiddenElements);
            FilterOverrides = new Dictionary<long, OverrideGraphicSettings>(FilterOverrides); ElementOverrides = new Dictionary<long, OverrideGraphicSettings>(ElementOverrides);
            CategoryOverrides = new Dictionary<long, OverrideGraphicSettings>(CategoryOverrides);
        }
        public bool GetCategoryHidden(ElementId c) => HiddenCategories.Contains(c.Value);
        internal Dictionary<long, OverrideGraphicSettings> CategoryOverrides = new Dictionary<long, OverrideGraphicSettings>();
        public void SetCategoryOverrides(ElementId c, OverrideGraphicSettings o) => CategoryOverrides[c.Value] = o;
        /// <summary>
        /// In this stub any category can be hidden, with no check that hiding is allowed. Revit
        /// throws for a category that can't be hidden in the view.
        /// </summary>
        public void SetCategoryHidden(ElementId c, bool hide) { if (hide) HiddenCategories.Add(c.Value); else HiddenCategories.Remove(c.Value); }
        public void AddFilter(ElementId f) { if (!FilterOverrides.ContainsKey(f.Value)) FilterOverrides[f.Value] = new OverrideGraphicSettings(); }
        public void SetFilterOverrides(ElementId f, OverrideGraphicSettings o) => FilterOverrides[f.Value] = o;
        public bool IsFilterApplied(ElementId f) => FilterOverrides.ContainsKey(f.Value);
        public bool CanViewBeDuplicated(ViewDuplicateOption o) => !IsTemplate && ViewType != ViewType.DrawingSheet;
        public ElementId Duplicate(ViewDuplicateOption o)
        {
            if (!CanViewBeDuplicated(o)) throw new Exceptions.InvalidOperationException("The view can't be duplicated.");
            var c = (View)Document.Clone(this);
            c.Name = Document.Unique(Name + " Copy 1");
            if (o != ViewDuplicateOption.Duplicate)
                foreach (var a in Document.Elements.Where(x => x.OwnerViewId == Id && x is not Viewport).ToList())
                    Document.Clone(a).OwnerViewId = c.Id;
            if (o == ViewDuplicateOption.AsDependent) c.PrimaryViewId = Id;
            return c.Id;
        }
        internal ElementId PrimaryViewId = ElementId.InvalidElementId;
        public ElementId GetPrimaryViewId() => PrimaryViewId;
        public View CreateViewTemplate()
        {
            var t = (View)Document.Clone(this); t.IsTemplate = true; t.Name = Document.Unique("Template of " + Name); return t;
        }
        public SketchPlane SketchPlane { get; set; }
        public bool IsPerspective => false;
        public bool IsSectionBoxActive { get; set; }
        public SunAndShadowSettings SunAndShadowSettings => null;
        /// <summary>What the view shows, for collectors made with a view: model elements (a plan's
        /// rooms on its level), levels and grids, and annotation owned by it.</summary>
        internal bool Shows(Element e)
        {
            if (e is ElementType || e is View || HiddenElements.Contains(e.Id.Value)) return false;
            if (e.Category != null && HiddenCategories.Contains(e.Category.Id.Value)) return false;
            if (e.OwnerViewId != ElementId.InvalidElementId) return e.OwnerViewId == Id;
            if (e is Grid || e is Level) return !(this is ViewSheet || this is ViewDrafting || this is ViewSchedule);
            // A plan shows the rooms of its own level.
            if (this is ViewPlan && e is SpatialElement && e.LevelId != GenLevelId) return false;
            return e.Category != null && e.Category.CategoryType == CategoryType.Model;
        }
        void Touch() => Document?.Touch(this);
    }

    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 4095, Coordination = 4096 }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType() { Category = null; }
        public ViewFamily ViewFamily { get; internal set; }
    }

    public class ViewPlan : View
    {
        public static ViewPlan Create(Document d, ElementId typeId, ElementId levelId)
        {
            var t = d.GetElement(typeId) as ViewFamilyType;
            var lv = d.GetElement(levelId) as Level ?? throw new Exceptions.ArgumentException("levelId is not a level.");
            var v = d.Add(new ViewPlan { TypeId = typeId, GenLevelId = levelId, ViewType = t?.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan });
            v.Name = d.Unique(lv.Name);
            return v;
        }
    }

    public class ViewSection : View
    {
        public static View CreateCallout(Document d, ElementId parent, ElementId typeId, XYZ a, XYZ b)
        {
            var p = d.GetElement(parent) as View ?? throw new Exceptions.ArgumentException("parent is not a view.");
            var v = (View)d.Clone(p);
            v.TypeId = typeId; v.PrimaryViewId = ElementId.InvalidElementId; v.CropBoxActive = true;
            v.CropBox = new BoundingBoxXYZ(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), p.CropBox.Min.Z), new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), p.CropBox.Max.Z));
            v.Name = d.Unique("Callout of " + p.Name);
            return v;
        }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eye, XYZ up, XYZ forward) { EyePosition = eye; UpDirection = up; ForwardDirection = forward; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        public static View3D CreateIsometric(Document d, ElementId typeId)
        {
            var v = d.Add(new View3D { TypeId = typeId, ViewType = ViewType.ThreeD });
            v.Name = d.Unique("{3D}");
            // The eye and directions here are fixed, whatever the model holds. Revit fits the
            // isometric view to the model's extents.
            v.orientation = new ViewOrientation3D(new XYZ(-100, -100, 100), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize());
            return v;
        }
        bool perspective;
        ViewOrientation3D orientation = new ViewOrientation3D(new XYZ(-100, -100, 100), new XYZ(0.408, 0.408, 0.816), new XYZ(0.577, 0.577, -0.577));
        public new bool IsPerspective => perspective;
        public ViewOrientation3D GetOrientation() => orientation;
        public bool AreAnnotationCategoriesHidden { get; set; }
        /// <summary>
        /// This always gives true in this stub. Revit gives false for categories that can't be
        /// hidden in the view.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId id) => true;
    }

    public class ViewDrafting : View
    {
        public static ViewDrafting Create(Document d, ElementId typeId)
        {
            var v = d.Add(new ViewDrafting { TypeId = typeId, ViewType = ViewType.DraftingView });
            v.Name = d.Unique("Drafting 1");
            return v;
        }
    }

    public class ViewSchedule : View
    {
        public ViewSchedule() { ViewType = ViewType.Schedule; Category = Category.Of(BuiltInCategory.OST_Schedules); }
        public static ViewSchedule CreateSchedule(Document d, ElementId categoryId)
        {
            var v = d.Add(new ViewSchedule { CategoryIdOfSchedule = categoryId });
            v.Name = d.Unique((Category.GetCategory(d, categoryId)?.Name ?? "Multi-Category") + " Schedule");
            return v;
        }
        public ElementId CategoryIdOfSchedule { get; private set; } = ElementId.InvalidElementId;
        public ScheduleDefinition Definition => definition ??= new ScheduleDefinition(this);
        ScheduleDefinition definition;
        public bool IsTitleblockRevisionSchedule => false;
        public bool IsInternalKeynoteSchedule => false;
    }

    public class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; Category = Category.Of(BuiltInCategory.OST_Sheets); }
        public string SheetNumber
        {
            get => get_Parameter(BuiltInParameter.SHEET_NUMBER)?.AsString() ?? "";
            set
            {
                if (Document != null && Document.Elements.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                    throw new Exceptions.ArgumentException("Sheet number is already in use.");
                SetParam("Sheet Number", StorageType.String, value, BuiltInParameter.SHEET_NUMBER);
            }
        }
        public bool IsPlaceholder { get; internal set; }
        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));
        /// <summary>
        /// The sheet is always the same size here, whatever title block was placed. In Revit the
        /// outline follows the sheet's title block.
        /// </summary>
        public BoundingBoxUV Outline => new BoundingBoxUV(0, 0, 841 / 304.8, 594 / 304.8);

        public static ViewSheet Create(Document d, ElementId titleBlock)
        {
            var s = d.Add(new ViewSheet());
            s.SheetNumber = d.NextSheetNumber();
            s.Name = "Unnamed";
            if (titleBlock != null && titleBlock != ElementId.InvalidElementId)
            {
                var sym = d.GetElement(titleBlock) as FamilySymbol ?? throw new Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
                var tb = d.Add(new FamilyInstance { TypeId = sym.Id, Category = Category.Of(BuiltInCategory.OST_TitleBlocks) });
                tb.OwnerViewId = s.Id;
            }
            return s;
        }
        public static ViewSheet CreatePlaceholder(Document d) { var s = Create(d, ElementId.InvalidElementId); s.IsPlaceholder = true; return s; }
    }

    public class Viewport : Element
    {
        public Viewport() { Category = Category.Of(BuiltInCategory.OST_Viewports); }
        public ElementId SheetId { get; internal set; }
        public ElementId ViewId { get; internal set; }
        XYZ center = XYZ.Zero;
        public XYZ GetBoxCenter() => center;
        public void SetBoxCenter(XYZ p) { center = p; Document?.Touch(this); }
        public Outline GetBoxOutline()
        {
            var v = Document.GetElement(ViewId) as View; var b = v?.CropBox;
            // A drafting view or legend has no crop: its box is what it draws.
            var drawn = v?.ViewType == ViewType.DraftingView || v?.ViewType == ViewType.Legend ? Drawn(Document, ViewId).ToList() : null;
            if (drawn?.Count > 0) b = new BoundingBoxXYZ(new XYZ(drawn.Min(p => p.X), drawn.Min(p => p.Y), 0), new XYZ(drawn.Max(p => p.X), drawn.Max(p => p.Y), 0));
            double w = b == null ? 0.3 : (b.Max.X - b.Min.X) / v.Scale / 2, h = b == null ? 0.2 : (b.Max.Y - b.Min.Y) / v.Scale / 2;
            return new Outline(new XYZ(center.X - w, center.Y - h, 0), new XYZ(center.X + w, center.Y + h, 0));
        }
        static IEnumerable<XYZ> Drawn(Document d, ElementId view) => d.Elements.Where(e => e.OwnerViewId == view).SelectMany(e =>
            e is CurveElement c && c.GeometryCurve != null ? new[] { c.GeometryCurve.GetEndPoint(0), c.GeometryCurve.GetEndPoint(1) }
            : e is FilledRegion r ? r.Boundaries.SelectMany(l => l).Select(k => k.GetEndPoint(0))
            : e is TextNote t ? new[] { t.Coord, t.Coord + new XYZ(t.Width, 0, 0) } : new XYZ[0]);
        internal override void Apply(Transform t) => SetBoxCenter(t.OfPoint(center));
        public ViewportRotation Rotation { get; set; }
        public static bool CanAddViewToSheet(Document d, ElementId sheet, ElementId view)
        {
            var v = d.GetElement(view) as View;
            if (v == null || v.IsTemplate || v is ViewSheet || v is ViewSchedule || !(d.GetElement(sheet) is ViewSheet)) return false;
            return v.ViewType == ViewType.Legend ? true : !d.Elements.OfType<Viewport>().Any(p => p.ViewId == view);
        }
        public static Viewport Create(Document d, ElementId sheet, ElementId view, XYZ at)
        {
            if (!CanAddViewToSheet(d, sheet, view)) throw new Exceptions.ArgumentException("The view can't be added to the sheet.");
            var p = d.Add(new Viewport { SheetId = sheet, ViewId = view, center = at });
            p.OwnerViewId = sheet;
            return p;
        }
    }
    public enum ViewportRotation { None, Clockwise, Counterclockwise }

    public class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; internal set; }
        public bool IsTitleblockRevisionSchedule => (Document.GetElement(ScheduleId) as ViewSchedule)?.IsTitleblockRevisionSchedule ?? false;
        public XYZ Point { get; set; }
        public static ScheduleSheetInstance Create(Document d, ElementId sheet, ElementId schedule, XYZ at)
        {
            if (!(d.GetElement(schedule) is ViewSchedule)) throw new Exceptions.ArgumentException("scheduleId is not a schedule.");
            var s = d.Add(new ScheduleSheetInstance { ScheduleId = schedule, Point = at, Category = Category.Of(BuiltInCategory.OST_ScheduleGraphics) });
            s.OwnerViewId = sheet;
            return s;
        }
        // Its top left corner stands at Point: a 25 mm column a field, a 7 mm row for the title,
        // the headings and each element of its category.
        public override BoundingBoxXYZ get_BoundingBox(View v)
        {
            var s = (ViewSchedule)Document.GetElement(ScheduleId);
            int rows = Document.Elements.Count(e => !(e is ElementType) && e.Category != null && e.Category.Id == s.CategoryIdOfSchedule);
            double w = Math.Max(1, s.Definition.Fields.Count) * 25 / 304.8, h = (2 + rows) * 7 / 304.8;
            return new BoundingBoxXYZ(new XYZ(Point.X, Point.Y - h, 0), new XYZ(Point.X + w, Point.Y, 0));
        }
        internal override void Apply(Transform t) { Point = t.OfPoint(Point); Document?.Touch(this); }
    }

    // ------------------------------------------------------------------ annotation
    public class TextNoteType : ElementType { public TextNoteType() { Category = null; } }
    public class TextNoteOptions
    {
        public TextNoteOptions() { }
        public TextNoteOptions(ElementId type) { TypeId = type; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
        public double Rotation { get; set; }
    }

    /// <summary>Text in a view or family; a family's labels are text elements of their own.</summary>
    public class TextElement : Element
    {
        public string Text { get; set; } = "";
    }

    public class TextNote : TextElement
    {
        public TextNote() { Category = Category.Of(BuiltInCategory.OST_TextNotes); }
        public XYZ Coord { get; set; } = XYZ.Zero;
        public double Width { get; set; }
        public TextNoteType TextNoteType => Document?.GetElement(TypeId) as TextNoteType;
        internal readonly List<Leader> Leaders = new List<Leader>();
        /// <summary>
        /// The leader type is ignored in this stub, and both ends of the leader start at the note's
        /// Coord. Revit makes a straight or arc leader as asked and places its ends away from the
        /// text.
        /// </summary>
        public Leader AddLeader(TextNoteLeaderTypes t) { var l = new Leader { Anchor = Coord, End = Coord }; Leaders.Add(l); return l; }
        public static TextNote Create(Document d, ElementId view, XYZ at, string text, ElementId type) => Make(d, view, at, 0, text, type);
        /// <summary>
        /// Only the type is taken from the options in this stub: their alignment and rotation are
        /// ignored. Revit applies them to the note it creates.
        /// </summary>
        public static TextNote Create(Document d, ElementId view, XYZ at, string text, TextNoteOptions o) => Make(d, view, at, 0, text, o.TypeId);
        public static TextNote Create(Document d, ElementId view, XYZ at, double width, string text, ElementId type) => Make(d, view, at, width, text, type);
        public static TextNote Create(Document d, ElementId view, XYZ at, double width, string text, TextNoteOptions o) => Make(d, view, at, width, text, o.TypeId);
        static TextNote Make(Document d, ElementId view, XYZ at, double width, string text, ElementId type)
        {
            if (!(d.GetElement(view) is View)) throw new Exceptions.ArgumentException("viewId is not a view.");
            if (!(d.GetElement(type) is TextNoteType)) throw new Exceptions.ArgumentException("typeId is not a text note type.");
            if (string.IsNullOrEmpty(text)) throw new Exceptions.ArgumentException("The text is empty.");
            var n = d.Add(new TextNote { Text = text, Coord = at, Width = width, TypeId = type });
            n.OwnerViewId = view;
            return n;
        }
    }

    public class FilledRegionType : ElementType
    {
        public FilledRegionType() { Category = null; }
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color ForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
    }

    public class FilledRegion : Element
    {
        public FilledRegion() { Category = Category.Of(BuiltInCategory.OST_DetailComponents); }
        public IList<CurveLoop> Boundaries { get; internal set; }
        public static FilledRegion Create(Document d, ElementId type, ElementId view, IList<CurveLoop> loops)
        {
            if (!(d.GetElement(type) is FilledRegionType)) throw new Exceptions.ArgumentException("typeId is not a filled region type.");
            if (loops == null || loops.Count == 0) throw new Exceptions.ArgumentException("No boundary.");
            var r = d.Add(new FilledRegion { TypeId = type, Boundaries = loops.ToList() });
            r.OwnerViewId = view;
            return r;
        }
    }

    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; internal set; }
        public bool IsReferenceLine { get; set; }
        public SketchPlane SketchPlane { get; set; }
    }
    public class DetailCurve : CurveElement { public DetailCurve() { Category = Category.Of(BuiltInCategory.OST_Lines); } }
    public class DetailLine : DetailCurve { }
    public class ModelCurve : CurveElement { public ModelCurve() { Category = Category.Of(BuiltInCategory.OST_Lines); } }
    public class ModelLine : ModelCurve { }
    public class CurveByPoints : CurveElement { }

    public class ReferencePlane : Element
    {
        internal Plane Plane;
        public Reference GetReference() => new Reference(this) { GlobalPoint = Plane.Origin };
    }

    public class SketchPlane : Element
    {
        internal Plane plane;
        public static SketchPlane Create(Document d, Plane p) => d.Add(new SketchPlane { plane = p });
        public static SketchPlane Create(Document d, ElementId level) => d.Add(new SketchPlane { plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, (d.GetElement(level) as Level)?.Elevation ?? 0)) });
    }

    public class Grid : Element
    {
        public Grid() { Category = Category.Of(BuiltInCategory.OST_Grids); }
        public Curve Curve { get; internal set; }
        public bool IsCurved => Curve is Arc;
        /// <summary>
        /// This gives the grid's one model curve whatever the extent type and view. Revit gives the
        /// extents as drawn in that view, which can differ from the model curve.
        /// </summary>
        public IList<Curve> GetCurvesInView(DatumExtentType t, View v) => new List<Curve> { Curve };
        public static Grid Create(Document d, Line l)
        {
            var g = d.Add(new Grid { Curve = l });
            var n = 1; while (d.Elements.OfType<Grid>().Any(x => x != g && x.Name == n.ToString())) n++;
            g.Name = n.ToString();
            return g;
        }
        public static Grid Create(Document d, Arc a) { var g = d.Add(new Grid { Curve = a }); g.Name = d.Unique("A"); return g; }
    }

    public class DimensionType : ElementType
    {
        public DimensionType() { Category = null; }
        public DimensionStyleType StyleType { get; internal set; } = DimensionStyleType.Linear;
    }
    public class Dimension : Element
    {
        public Dimension() { Category = Category.Of(BuiltInCategory.OST_Dimensions); }
        public Curve Curve { get; internal set; }
        public ReferenceArray References { get; internal set; }
        public DimensionType DimensionType => Document?.GetElement(TypeId) as DimensionType;
        // The distance between neighbouring references along the line; one dimension of two references has no segments.
        public double? Value => NumberOfSegments == 0 && Segments.Count == 1 ? Segments[0].Value : null;
        public int NumberOfSegments => (References?.Size ?? 0) > 2 ? References.Size - 1 : 0;
        public DimensionSegmentArray Segments
        {
            get
            {
                var a = new DimensionSegmentArray();
                if (!(Curve is Line l) || References == null) return a;
                var s = References.Items.Select(r => Document.PointOf(r).DotProduct(l.Direction)).OrderBy(x => x).ToList();
                for (int i = 1; i < s.Count; i++) a.Add(new DimensionSegment { Value = s[i] - s[i - 1], Origin = l.Origin + l.Direction * ((s[i] + s[i - 1]) / 2 - l.Origin.DotProduct(l.Direction)) });
                return a;
            }
        }
        public View View => Document?.GetElement(OwnerViewId) as View;
        internal bool Diameter;
        public bool AreSegmentsEqual { get; set; }
        /// <summary>A label on a family's form flexes the form: across the two faces the dimension
        /// measures, or both ways in the plane of the circle whose edge it measures.</summary>
        public FamilyParameter FamilyLabel
        {
            get => label;
            set
            {
                label = value;
                var r = References?.Items.FirstOrDefault();
                if (value == null || r == null || r.Face < 0 && !Diameter || !(Document?.GetElement(r.ElementId) is GenericForm f)) return;
                foreach (var a in Diameter ? new[] { 0, 1, 2 }.Where(x => x != (f as Extrusion)?.Axis) : new[] { 2 - r.Face / 2 })
                    f.Ties[a] = (value.Definition.Name, false);
            }
        }
        FamilyParameter label;
    }
    public class SpotDimension : Dimension { public SpotDimension() { Category = Category.Of(BuiltInCategory.OST_SpotElevations); } public XYZ Origin { get; internal set; } }

    public class IndependentTag : Element
    {
        public IndependentTag() { Category = Category.Of(BuiltInCategory.OST_Tags); }
        internal Reference Ref;
        public XYZ TagHeadPosition { get; set; }
        public bool HasLeader { get; set; }
        public TagOrientation TagOrientation { get; set; }
        public bool IsMaterialTag { get; internal set; }
        public LeaderEndCondition LeaderEndCondition { get; set; }
        internal XYZ LeaderEnd;
        /// <summary>
        /// The reference is ignored in this stub, so a tag has only one leader end. Revit sets the
        /// end of the leader that points to the given reference.
        /// </summary>
        public void SetLeaderEnd(Reference r, XYZ p) { if (!HasLeader || LeaderEndCondition != LeaderEndCondition.Free) throw new Exceptions.InvalidOperationException("The leader end is not free."); LeaderEnd = p; }
        /// <summary>
        /// This gives the name of the tagged element. Revit gives the text that the tag's label
        /// actually shows, which comes from the tag family and need not be the element's name.
        /// </summary>
        public string TagText => Document?.GetElement(Ref?.ElementId)?.Name ?? "";
        public ISet<ElementId> GetTaggedLocalElementIds() => new HashSet<ElementId> { Ref.ElementId };
        public ICollection<Reference> GetTaggedReferences() => new List<Reference> { Ref };
        public static IndependentTag Create(Document d, ElementId view, Reference r, bool leader, TagMode mode, TagOrientation o, XYZ at)
        {
            var host = d.GetElement(r) ?? throw new Exceptions.ArgumentException("The reference is not valid.");
            var tagCat = BuiltInCategory.OST_Tags;
            if (mode == TagMode.TM_ADDBY_CATEGORY)
            {
                var want = host.Category == null ? (BuiltInCategory?)null : Category.TagCategoryOf((BuiltInCategory)host.Category.Id.Value);
                var sym = want == null ? null : d.Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.Category?.Id.Value == (long)want.Value);
                if (sym == null) throw new Exceptions.InvalidOperationException("No tag family is loaded for this category.");
                return Make(d, sym.Id, view, r, leader, o, at, false);
            }
            var mat = d.Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.Category?.Id.Value == (long)(mode == TagMode.TM_ADDBY_MATERIAL ? BuiltInCategory.OST_MaterialTags : BuiltInCategory.OST_MultiCategoryTags))
                      ?? throw new Exceptions.InvalidOperationException("No tag family is loaded for this mode.");
            return Make(d, mat.Id, view, r, leader, o, at, mode == TagMode.TM_ADDBY_MATERIAL);
        }
        public static IndependentTag Create(Document d, ElementId type, ElementId view, Reference r, bool leader, TagOrientation o, XYZ at)
        {
            if (!(d.GetElement(type) is FamilySymbol)) throw new Exceptions.ArgumentException("typeId is not a tag type.");
            if (d.GetElement(r) == null) throw new Exceptions.ArgumentException("The reference is not valid.");
            return Make(d, type, view, r, leader, o, at, false);
        }
        static IndependentTag Make(Document d, ElementId type, ElementId view, Reference r, bool leader, TagOrientation o, XYZ at, bool material)
        {
            if (!(d.GetElement(view) is View)) throw new Exceptions.ArgumentException("viewId is not a view.");
            var t = new IndependentTag { TypeId = type, Ref = r, HasLeader = leader, TagOrientation = o, TagHeadPosition = at, IsMaterialTag = material };
            t.Category = d.GetElement(type)?.Category ?? t.Category;
            d.Add(t).OwnerViewId = view;
            return t;
        }
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public int Transparency { get; private set; }
        public bool Halftone { get; private set; }
        public int ProjectionLineWeight { get; private set; } = -1;
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfaceForegroundPatternColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId i) { SurfaceForegroundPatternId = i; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color c) { CutForegroundPatternColor = c; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId i) { CutForegroundPatternId = i; return this; }
        public OverrideGraphicSettings SetHalftone(bool h) { Halftone = h; return this; }
    }

    public class ParameterFilterElement : Element
    {
        public ICollection<ElementId> Categories { get; private set; }
        public ElementFilter Filter { get; private set; }
        public void SetElementFilter(ElementFilter f) => Filter = f;
        public bool SetCategories(ICollection<ElementId> c) { Categories = c.ToList(); return true; }
        public static bool IsNameUnique(Document d, string n) => !d.Elements.OfType<ParameterFilterElement>().Any(e => e.Name == n);
        public static ParameterFilterElement Create(Document d, string name, ICollection<ElementId> cats) => Create(d, name, cats, null);
        public static ParameterFilterElement Create(Document d, string name, ICollection<ElementId> cats, ElementFilter f)
        {
            if (!IsNameUnique(d, name)) throw new Exceptions.ArgumentException("The name is already in use.");
            var e = d.Add(new ParameterFilterElement { Categories = cats.ToList(), Filter = f });
            e.Name = name;
            return e;
        }
    }

    // ------------------------------------------------------------------ moving and joining
    public static class ElementTransformUtils
    {
        public static void MoveElement(Document d, ElementId id, XYZ v)
        {
            var e = d.GetElement(id) ?? throw new Exceptions.ArgumentException("The element does not exist.");
            e.Move(v);
        }
        public static void RotateElement(Document d, ElementId id, Line axis, double angle)
        {
            var e = d.GetElement(id) ?? throw new Exceptions.ArgumentException("The element does not exist.");
            e.Rotate(axis, angle);
        }
    }

    public static class JoinGeometryUtils
    {
        // (first, second): first cuts second
        internal static readonly Dictionary<Document, List<(long A, long B)>> Joins = new Dictionary<Document, List<(long, long)>>();
        internal static List<(long A, long B)> Of(Document d) => Joins.TryGetValue(d, out var l) ? l : Joins[d] = new List<(long, long)>();
        static int Find(Document d, Element a, Element b) => Of(d).FindIndex(j => j.A == a.Id.Value && j.B == b.Id.Value || j.A == b.Id.Value && j.B == a.Id.Value);
        public static bool AreElementsJoined(Document d, Element a, Element b) => Find(d, a, b) >= 0;
        public static void JoinGeometry(Document d, Element a, Element b)
        {
            if (a.Id == b.Id) throw new Exceptions.ArgumentException("An element can't be joined to itself.");
            if (AreElementsJoined(d, a, b)) throw new Exceptions.ArgumentException("The elements are already joined.");
            var ba = a.get_BoundingBox(null); var bb = b.get_BoundingBox(null);
            // Overlapping bounding boxes count as intersecting in this stub. Revit checks the
            // elements' actual solids, so two boxes can overlap while Revit still refuses the
            // join.
            if (ba == null || bb == null || !ba.Overlaps(bb)) throw new Exceptions.ArgumentException("The elements are not intersecting.");
            Of(d).Add((a.Id.Value, b.Id.Value));
        }
        public static void UnjoinGeometry(Document d, Element a, Element b)
        {
            int i = Find(d, a, b); if (i < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
            Of(d).RemoveAt(i);
        }
        public static void SwitchJoinOrder(Document d, Element a, Element b)
        {
            int i = Find(d, a, b); if (i < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
            var j = Of(d)[i]; Of(d)[i] = (j.B, j.A);
        }
        public static bool IsCuttingElementInJoin(Document d, Element a, Element b)
        {
            int i = Find(d, a, b); if (i < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
            return Of(d)[i].A == a.Id.Value;
        }
    }

    // ------------------------------------------------------------------ links and locations
    public class RevitLinkType : ElementType
    {
        public string PathName { get; internal set; } = "";
        public static LinkLoadResult Create(Document d, ModelPath p, RevitLinkOptions o)
        {
            if (!File.Exists(p.Path)) return new LinkLoadResult { ElementId = ElementId.InvalidElementId, LoadResult = LinkLoadResultType.LinkNotFound };
            var t = d.Add(new RevitLinkType { PathName = p.Path, Name = System.IO.Path.GetFileName(p.Path) });
            return new LinkLoadResult { ElementId = t.Id, LoadResult = LinkLoadResultType.LinkLoaded };
        }
    }
    /// <summary>
    /// The relative flag is thrown away in this stub. Revit keeps it as the way the link path is
    /// stored.
    /// </summary>
    public class RevitLinkOptions { public RevitLinkOptions(bool relative) { } }
    public enum LinkLoadResultType { LinkLoaded, LinkNotFound }
    public class LinkLoadResult { public ElementId ElementId { get; internal set; } public LinkLoadResultType LoadResult { get; internal set; } }
    public abstract class Instance : Element
    {
        public abstract Transform GetTotalTransform();
        public abstract Transform GetTransform();
    }
    public class RevitLinkInstance : Instance
    {
        public RevitLinkInstance() { Category = Category.Of(BuiltInCategory.OST_RvtLinks); }
        internal Document Linked;
        internal Transform Xf = Transform.Identity;
        public Document GetLinkDocument() => Linked;
        public override Transform GetTotalTransform() => Xf;
        public override Transform GetTransform() => Xf;
        public static RevitLinkInstance Create(Document d, ElementId type)
        {
            var t = d.GetElement(type) as RevitLinkType ?? throw new Exceptions.ArgumentException("typeId is not a link type.");
            var li = d.Add(new RevitLinkInstance { TypeId = type, Linked = Families.LinkedDocument(d, t) });
            li.Name = t.Name;
            return li;
        }
        // Moving or turning the instance moves the whole linked model.
        internal override void Apply(Transform t) { Xf = t.Multiply(Xf); Document?.Touch(this); }
    }

    public class ProjectPosition
    {
        public ProjectPosition(double ew, double ns, double elev, double angle) { EastWest = ew; NorthSouth = ns; Elevation = elev; Angle = angle; }
        public double EastWest { get; } public double NorthSouth { get; } public double Elevation { get; } public double Angle { get; }
    }
    public class ProjectLocation
    {
        /// <summary>
        /// The point is ignored in this stub, so every point gives the same stored position. Revit
        /// gives the shared coordinates of the point passed in.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ p) => Position;
        public ProjectPosition Position { get; set; } = new ProjectPosition(0, 0, 0, 0);
        /// <summary>
        /// Only the angle is used in this stub: the offsets east/west, north/south and the
        /// elevation are left out. Revit's transform includes that translation as well.
        /// </summary>
        public Transform GetTotalTransform() => Transform.CreateRotation(XYZ.BasisZ, Position.Angle);
        public string Name { get; set; } = "Internal";
    }
    public class LinkElementId
    {
        public LinkElementId(ElementId host) { HostElementId = host; }
        public LinkElementId(ElementId link, ElementId linked) { LinkInstanceId = link; LinkedElementId = linked; }
        public ElementId HostElementId { get; } = ElementId.InvalidElementId;
        public ElementId LinkInstanceId { get; } = ElementId.InvalidElementId;
        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
    }

    // ------------------------------------------------------------------ rooms and areas
    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    }
    public class BoundarySegment
    {
        internal BoundarySegment(Curve c, ElementId e) { curve = c; ElementId = e; }
        readonly Curve curve;
        public Curve GetCurve() => curve;
        public ElementId ElementId { get; }
    }

    public class SpatialElement : Element
    {
        internal CurveLoop Boundary;
        public Level Level => Document?.GetElement(LevelId) as Level;
        public string Number { get => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? ""; set => SetParam("Number", StorageType.String, value, BuiltInParameter.ROOM_NUMBER); }
        public double Area => Boundary == null ? 0 : Shape.AreaOf(Boundary);
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions o)
            => Boundary == null ? new List<IList<BoundarySegment>>() : new List<IList<BoundarySegment>> { Boundary.Select(c => new BoundarySegment(c, WallAlong(c))).ToList() };
        /// <summary>The straight wall whose face or centre line the segment runs along.</summary>
        ElementId WallAlong(Curve c)
        {
            XYZ m = c.Evaluate(0.5, true), cd = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
            foreach (var w in Document.Elements.OfType<Wall>())
            {
                if (!((w.Location as LocationCurve)?.Curve is Line l) || Math.Abs(cd.DotProduct(l.Direction)) < 0.999) continue;
                var q = m - l.GetEndPoint(0);
                double along = q.DotProduct(l.Direction), off = Math.Abs(q.DotProduct(new XYZ(-l.Direction.Y, l.Direction.X, 0)));
                if (along > -0.01 && along < l.Length + 0.01 && (Math.Abs(off - w.Width / 2) < 0.01 || off < 0.01)) return w.Id;
            }
            return ElementId.InvalidElementId;
        }
    }
    public class Area : SpatialElement { public Area() { Category = Category.Of(BuiltInCategory.OST_Areas); } }
    public class SpatialElementTag : Element { public XYZ TagHeadPosition { get; set; } }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public Room() { Category = Category.Of(BuiltInCategory.OST_Rooms); }
        public double UnboundedHeight { get; set; } = 10;
        public double Volume => Area * UnboundedHeight;
        public double BaseOffset { get; set; }
        public bool IsPointInRoom(XYZ p)
        {
            if (Boundary == null) return false;
            var lv = Level?.Elevation ?? 0;
            return p.Z >= lv + BaseOffset - 1e-6 && p.Z <= lv + BaseOffset + UnboundedHeight + 1e-6 && Shape.Contains(Boundary, p);
        }
        public override BoundingBoxXYZ get_BoundingBox(View v)
        {
            if (Boundary == null) return null;
            var lv = Level?.Elevation ?? 0;
            return Shape.Around(Boundary.Select(c => c.GetEndPoint(0)), lv + BaseOffset, lv + BaseOffset + UnboundedHeight, 0);
        }
    }
    public class RoomTag : SpatialElementTag
    {
        public RoomTag() { Category = Category.Of(BuiltInCategory.OST_RoomTags); }
        public Room Room { get; internal set; }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>The sun of a view; the stand-in's views have none.</summary>
    public class SunAndShadowSettings : Element
    {
        public int ActiveFrame { get; set; }
        public double Altitude { get; set; }
        public double Azimuth { get; set; }
        /// <summary>
        /// The frame is ignored in this stub, so every frame gives the one stored altitude. In
        /// Revit a sun study with several frames gives the altitude of the frame asked for.
        /// </summary>
        public double GetFrameAltitude(int frame) => Altitude;
        /// <summary>
        /// The frame is ignored here too: every frame gives the one stored azimuth. Revit gives the
        /// azimuth of the frame asked for.
        /// </summary>
        public double GetFrameAzimuth(int frame) => Azimuth;
    }

    public enum ElementTypeGroup { TextNoteType, DimensionType, FilledRegionType, ViewTypeDrafting }

    public class ModelPath { internal readonly string Path; internal ModelPath(string p) { Path = p; } }
    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath p) => p.Path;
        public static ModelPath ConvertUserVisiblePathToModelPath(string p) => new ModelPath(p);
    }
}
