// Stand-in for the Revit API's model elements (Revit is a CAD host that can't be had here):
// walls, floors, ceilings and their layered types, materials, fill patterns, levels, families and
// instances, kept as plain records in the in-memory Document.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class Color
    {
        public Color(byte r, byte g, byte b) { Red = r; Green = g; Blue = b; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// IsValid is always true here, so InvalidColorValue reads as valid black; in Revit,
        /// InvalidColorValue reports IsValid as false.
        /// </summary>
        public bool IsValid => true;
        public static Color InvalidColorValue => new Color(0, 0, 0);
        public override bool Equals(object o) => o is Color c && c.Red == Red && c.Green == Green && c.Blue == Blue;
        public override int GetHashCode() => Red << 16 | Green << 8 | Blue;
    }

    // ------------------------------------------------------------ compound structure
    public class CompoundStructureLayer
    {
        public CompoundStructureLayer() { }
        public CompoundStructureLayer(double width, MaterialFunctionAssignment f, ElementId mat) { Width = width; Function = f; MaterialId = mat; }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public int LayerId { get; internal set; }
        public bool LayerCapFlag { get; set; }
    }

    public class CompoundStructure
    {
        List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();
        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> ls)
        {
            var cs = new CompoundStructure();
            cs.SetLayers(ls);
            return cs;
        }
        public IList<CompoundStructureLayer> GetLayers() => layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId) { LayerCapFlag = l.LayerCapFlag, LayerId = l.LayerId }).ToList();
        public void SetLayers(IList<CompoundStructureLayer> ls)
        {
            layers = ls.Select((l, i) => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId) { LayerCapFlag = l.LayerCapFlag, LayerId = i }).ToList();
            if (layers.Count > 0 && (FirstCore >= layers.Count || LastCore >= layers.Count)) { FirstCore = 0; LastCore = layers.Count - 1; }
        }
        public int LayerCount => layers.Count;
        public double GetWidth() => layers.Sum(l => l.Width);
        public ElementId GetMaterialId(int i) => layers[i].MaterialId;
        public void SetMaterialId(int i, ElementId m) => layers[i].MaterialId = m;
        public bool IsVerticallyCompound { get; internal set; }
        public bool IsVerticallyHomogeneous() => !IsVerticallyCompound;
        public int VariableLayerIndex { get; set; } = -1;
        public EndCapCondition EndCap { get; set; } = EndCapCondition.NoEndCap;
        public OpeningWrappingCondition OpeningWrapping { get; set; } = OpeningWrappingCondition.None;
        public int StructuralMaterialIndex { get; set; } = -1;
        int FirstCore = 0, LastCore = 0;
        public int GetFirstCoreLayerIndex() => FirstCore;
        public int GetLastCoreLayerIndex() => LastCore;
        public void SetNumberOfShellLayers(ShellLayerType t, int n)
        {
            if (t == ShellLayerType.Exterior) FirstCore = n; else LastCore = layers.Count - 1 - n;
        }
        /// <summary>
        /// The document is not used and only layer widths are checked: a negative width, or a
        /// positive one under the bound, is an error, and an empty layer list is invalid; pairs is
        /// always left empty. Revit's check also covers other rules of the structure, such as where
        /// the core and the variable layer sit.
        /// </summary>
        public bool IsValid(Document d, out IDictionary<int, CompoundStructureError> errs, out IDictionary<int, int> pairs)
        {
            errs = new Dictionary<int, CompoundStructureError>();
            pairs = new Dictionary<int, int>();
            for (var i = 0; i < layers.Count; i++)
                if (layers[i].Width < 0 || layers[i].Width > 0 && layers[i].Width < 1.0 / 256 / 12) errs[i] = CompoundStructureError.WidthTooSmall;
            return errs.Count == 0 && layers.Count > 0;
        }
        internal CompoundStructure Copy()
        {
            var c = CreateSimpleCompoundStructure(layers);
            c.FirstCore = FirstCore; c.LastCore = LastCore; c.VariableLayerIndex = VariableLayerIndex; c.IsVerticallyCompound = IsVerticallyCompound;
            c.EndCap = EndCap; c.OpeningWrapping = OpeningWrapping; c.StructuralMaterialIndex = StructuralMaterialIndex;
            return c;
        }
    }

    public enum EndCapCondition { NoEndCap, Exterior, Interior }
    public enum OpeningWrappingCondition { None, Exterior, Interior, ExteriorAndInterior }
    public enum CompoundStructureError { WidthTooSmall }

    public class HostObjAttributes : ElementType
    {
        internal CompoundStructure Structure;
        public CompoundStructure GetCompoundStructure() => Structure?.Copy();
        public void SetCompoundStructure(CompoundStructure cs)
        {
            IDictionary<int, CompoundStructureError> e; IDictionary<int, int> p;
            if (!cs.IsValid(Document, out e, out p)) throw new Exceptions.ArgumentException("The compound structure is not valid.");
            Structure = cs.Copy();
            Document?.Touch(this);
        }
    }

    public class WallType : HostObjAttributes
    {
        public WallType() { Category = Category.Of(BuiltInCategory.OST_Walls); FamilyName = "Basic Wall"; }
        public WallKind Kind { get; set; } = WallKind.Basic;
        public double Width => Structure?.GetWidth() ?? 0;
    }

    public class FloorType : HostObjAttributes
    {
        public FloorType() { Category = Category.Of(BuiltInCategory.OST_Floors); FamilyName = "Floor"; }
        /// <summary>
        /// Always false in this stub; Revit returns true for a foundation slab type.
        /// </summary>
        public bool IsFoundationSlab => false;
    }

    public class CeilingType : HostObjAttributes
    {
        public CeilingType() { Category = Category.Of(BuiltInCategory.OST_Ceilings); FamilyName = "Compound Ceiling"; }
    }

    public class RoofType : HostObjAttributes { public RoofType() { Category = Category.Of(BuiltInCategory.OST_Roofs); FamilyName = "Basic Roof"; } }

    public class HostObject : Element
    {
        internal BoundingBoxXYZ Extent()
        {
            return Box;
        }
        /// <summary>
        /// All four flags are ignored and every element hosted by this one is returned; Revit
        /// filters the inserts by these flags.
        /// </summary>
        public IList<ElementId> FindInserts(bool openings, bool shadows, bool embedded, bool shared) =>
            Document.Elements.Where(e => e.Host == this).Select(e => e.Id).ToList();
    }

    /// <summary>Keeps an element's box in step with its curve or outline and thickness.</summary>
    static class Shape
    {
        internal static BoundingBoxXYZ Around(IEnumerable<XYZ> pts, double zLo, double zHi, double pad)
        {
            var ps = pts.ToList();
            return new BoundingBoxXYZ(new XYZ(ps.Min(p => p.X) - pad, ps.Min(p => p.Y) - pad, zLo), new XYZ(ps.Max(p => p.X) + pad, ps.Max(p => p.Y) + pad, zHi));
        }
        internal static double AreaOf(CurveLoop l)
        {
            var p = l.Select(c => c.GetEndPoint(0)).ToList(); double a = 0;
            for (int i = 0; i < p.Count; i++) { var q = p[(i + 1) % p.Count]; a += p[i].X * q.Y - q.X * p[i].Y; }
            return Math.Abs(a) / 2;
        }
        internal static bool Contains(CurveLoop l, XYZ pt)
        {
            var p = l.Select(c => c.GetEndPoint(0)).ToList(); bool inside = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].Y > pt.Y) != (p[j].Y > pt.Y) && pt.X < (p[j].X - p[i].X) * (pt.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) inside = !inside;
            return inside;
        }
        internal static double Elev(Document d, ElementId lvl) => (d.GetElement(lvl) as Level)?.Elevation ?? 0;
    }

    public class Wall : HostObject
    {
        public Wall() { Category = Category.Of(BuiltInCategory.OST_Walls); }
        public WallType WallType => Document.GetElement(TypeId) as WallType;
        public double Width => WallType?.Width ?? 0;
        public bool Flipped { get; private set; }
        public void Flip() { Flipped = !Flipped; Document.Touch(this); }
        public XYZ Orientation
        {
            get
            {
                var c = (Location as LocationCurve)?.Curve;
                if (c == null) return XYZ.BasisY;
                var d = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
                var o = new XYZ(d.Y, -d.X, 0);
                return Flipped ? -o : o;
            }
        }
        /// <summary>
        /// Always null here, even when Kind is Curtain; Revit returns the grid of a curtain wall.
        /// </summary>
        public CurtainGrid CurtainGrid => null;
        public WallKind Kind => WallType?.Kind ?? WallKind.Basic;
        public double Height => Double(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
        double Double(BuiltInParameter b) => get_Parameter(b)?.AsDouble() ?? 0;

        public override BoundingBoxXYZ get_BoundingBox(View v)
        {
            var c = (Location as LocationCurve)?.Curve;
            if (c == null) return Box;
            var z = Shape.Elev(Document, LevelId) + Double(BuiltInParameter.WALL_BASE_OFFSET);
            return Shape.Around(c.Tessellate(), z, z + Height, Width / 2);
        }

        /// <summary>A straight wall's solid: its box along the location line (an arc by its chord).</summary>
        public override GeometryElement get_Geometry(Options o)
        {
            var c = (Location as LocationCurve)?.Curve;
            if (c == null) return base.get_Geometry(o);
            XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1), d = new XYZ(b.X - a.X, b.Y - a.Y, 0).Normalize();
            var z = Shape.Elev(Document, LevelId) + Double(BuiltInParameter.WALL_BASE_OFFSET);
            var t = new Transform { Origin = new XYZ(a.X, a.Y, 0), BasisX = d, BasisY = XYZ.BasisZ.CrossProduct(d), BasisZ = XYZ.BasisZ };
            var g = new GeometryElement();
            g.Items.Add(new Solid(new BoundingBoxXYZ(new XYZ(0, -Width / 2, z), new XYZ(a.DistanceTo(new XYZ(b.X, b.Y, a.Z)), Width / 2, z + Height))) { T = t });
            return g.Own(this);
        }

        public static Wall Create(Document d, Curve c, ElementId typeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            var w = d.Add(new Wall { TypeId = typeId, LevelId = levelId, Location = new LocationCurve(c) });
            w.SetParam("Unconnected Height", StorageType.Double, height, BuiltInParameter.WALL_USER_HEIGHT_PARAM, SpecTypeId.Length);
            w.SetParam("Base Offset", StorageType.Double, offset, BuiltInParameter.WALL_BASE_OFFSET, SpecTypeId.Length);
            w.SetParam("Base Constraint", StorageType.ElementId, levelId, BuiltInParameter.WALL_BASE_CONSTRAINT);
            w.SetParam("Location Line", StorageType.Integer, 0, BuiltInParameter.WALL_KEY_REF_PARAM);
            w.SetParam("Structural", StorageType.Integer, structural ? 1 : 0, BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
            if (flip) w.Flip();
            return w;
        }
        /// <summary>
        /// Takes the first WallType found in the document, or an invalid id if there is none, and a
        /// height of 10; Revit uses the document's default wall type.
        /// </summary>
        public static Wall Create(Document d, Curve c, ElementId levelId, bool structural)
        {
            var t = d.Elements.OfType<WallType>().FirstOrDefault();
            return Create(d, c, t?.Id ?? ElementId.InvalidElementId, levelId, 10, 0, false, structural);
        }
    }

    public class CurtainGrid { }

    /// <summary>Floors and ceilings: a sketch of loops on a level, offset by a parameter.</summary>
    public abstract class SlabBase : HostObject
    {
        internal List<CurveLoop> Loops = new List<CurveLoop>();
        internal abstract double Thick { get; }
        internal abstract BuiltInParameter OffsetParam { get; }
        public override BoundingBoxXYZ get_BoundingBox(View v) => Loops.Count == 0 ? Box : Body().World();
        public override GeometryElement get_Geometry(Options o)
        {
            if (Loops.Count == 0) return base.get_Geometry(o);
            var g = new GeometryElement(); g.Items.Add(Body()); return g.Own(this);
        }
        /// <summary>The slab's solid: its outline's box under the top; a slope arrow tilts the top
        /// (rising by the slope from the arrow's tail), the thickness staying vertical.</summary>
        internal Solid Body()
        {
            var top = Shape.Elev(Document, LevelId) + (get_Parameter(OffsetParam)?.AsDouble() ?? 0);
            var b = Shape.Around(Loops.SelectMany(l => l.Items.Select(c => c.GetEndPoint(0))), top - Thick, top, 0);
            var s = Arrow == null ? 0 : get_Parameter(BuiltInParameter.ROOF_SLOPE)?.AsDouble() ?? 0;
            if (s == 0) return new Solid(b);
            XYZ tail = Arrow.GetEndPoint(0), h = Arrow.GetEndPoint(1) - tail, d = new XYZ(h.X, h.Y, 0).Normalize();
            return new Solid(b) { T = new Transform { BasisX = new XYZ(1, 0, s * d.X), BasisY = new XYZ(0, 1, s * d.Y), Origin = new XYZ(0, 0, -s * (d.X * tail.X + d.Y * tail.Y)) } };
        }
        internal Curve Arrow;
        internal void Init(ElementId type, ElementId lvl, IList<CurveLoop> loops, string offsetName, double off)
        {
            TypeId = type; LevelId = lvl; Loops = loops.Select(CurveLoop.CreateViaCopy).ToList();
            SetParam("Level", StorageType.ElementId, lvl, this is Floor ? BuiltInParameter.LEVEL_PARAM : BuiltInParameter.LEVEL_PARAM);
            SetParam(offsetName, StorageType.Double, off, OffsetParam, SpecTypeId.Length);
            Document.Add(new Sketch()).Host = this;
        }
        internal IList<CurveLoop> Profile() => Loops.Select(CurveLoop.CreateViaCopy).ToList();
        // A slab moves up and down through its offset from the level, sideways through its sketch.
        internal override void Move(XYZ v)
        {
            var p = get_Parameter(OffsetParam); p?.Set(p.AsDouble() + v.Z);
            Loops = Loops.Select(l => CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(new XYZ(v.X, v.Y, 0)))).ToList();
            Arrow = Arrow?.CreateTransformed(Transform.CreateTranslation(new XYZ(v.X, v.Y, 0)));
            Document?.Touch(this);
        }
        protected override Parameter Computed(BuiltInParameter b) => b == BuiltInParameter.FLOOR_PARAM_STRUCTURE_THICKNESS
            ? new Parameter(this, new InternalDefinition { Name = "Thickness", BuiltInParameter = b }, StorageType.Double, Thick) { IsReadOnly = true } : base.Computed(b);
    }

    /// <summary>The outline of a floor or ceiling; it stands among the slab's dependents.</summary>
    public class Sketch : Element
    {
        public CurveArrArray Profile
        {
            get
            {
                var a = new CurveArrArray();
                foreach (var l in ((SlabBase)Host).Loops) { var c = new CurveArray(); foreach (var x in l.Items) c.Append(x); a.Append(c); }
                return a;
            }
        }
    }

    public class Floor : SlabBase
    {
        public Floor() { Category = Category.Of(BuiltInCategory.OST_Floors); }
        public FloorType FloorType => Document.GetElement(TypeId) as FloorType;
        internal override double Thick => (Document.GetElement(TypeId) as HostObjAttributes)?.Structure?.GetWidth() ?? 0;
        internal override BuiltInParameter OffsetParam => BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM;
        public SlabShapeEditor GetSlabShapeEditor() => shape ??= new SlabShapeEditor();
        SlabShapeEditor shape;
        public static Floor Create(Document d, IList<CurveLoop> loops, ElementId type, ElementId lvl)
        {
            var f = d.Add(new Floor());
            f.Init(type, lvl, loops, "Height Offset From Level", 0);
            f.SetParam("Structural", StorageType.Integer, 0, BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
            return f;
        }
        public static Floor Create(Document d, IList<CurveLoop> loops, ElementId type, ElementId lvl, bool structural, Line slopeArrow, double slope)
        {
            var f = Create(d, loops, type, lvl);
            f.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL).Set(structural ? 1 : 0);
            if (slopeArrow != null) { f.Arrow = slopeArrow; f.SetParam("Slope", StorageType.Double, slope, BuiltInParameter.ROOF_SLOPE, SpecTypeId.Slope); }
            return f;
        }
    }

    public class SlabShapeEditor { public bool IsEnabled { get; internal set; } }

    public class Ceiling : SlabBase
    {
        public Ceiling() { Category = Category.Of(BuiltInCategory.OST_Ceilings); }
        internal override double Thick => (Document.GetElement(TypeId) as HostObjAttributes)?.Structure?.GetWidth() ?? 0;
        internal override BuiltInParameter OffsetParam => BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM;
        public static Ceiling Create(Document d, IList<CurveLoop> loops, ElementId type, ElementId lvl)
        {
            var c = d.Add(new Ceiling());
            c.Init(type, lvl, loops, "Height Offset From Level", 0);
            return c;
        }
    }

    public class Level : Element
    {
        public Level() { Category = Category.Of(BuiltInCategory.OST_Levels); }
        double elev;
        public double Elevation { get => elev; set { elev = value; Document?.Touch(this); } }
        public static Level Create(Document d, double elevation)
        {
            var l = d.Add(new Level { elev = elevation });
            l.Name = "Level " + d.Elements.OfType<Level>().Count();
            return l;
        }
    }

    // ------------------------------------------------------------------ materials
    public class Material : Element
    {
        public Material() { Category = Category.Of(BuiltInCategory.OST_Materials); }
        public Color Color { get; set; } = new Color(128, 128, 128);
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public int Smoothness { get; set; }
        public string MaterialClass { get; set; } = "";
        public string MaterialCategory { get; set; } = "";
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public bool UseRenderAppearanceForShading { get; set; }
        public static ElementId Create(Document d, string name)
        {
            if (d.Elements.OfType<Material>().Any(m => m.Name == name)) throw new Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            return d.Add(new Material { Name = name }).Id;
        }
        public Material Duplicate(string name)
        {
            var m = (Material)Document.Clone(this);
            m.Name = name;
            return m;
        }
    }

    public class FillGrid
    {
        public FillGrid() { }
        public double Angle { get; set; }
        public UV Origin { get; set; } = UV.Zero;
        public double Offset { get; set; }
        public double Shift { get; set; }
        public IList<double> GetSegments() => segs.ToList();
        public void SetSegments(IList<double> s) => segs = s.ToList();
        List<double> segs = new List<double>();
    }

    public enum FillPatternHostOrientation { ToView, ToHost, AsText }

    public class FillPattern
    {
        List<FillGrid> grids = new List<FillGrid>();
        public FillPattern() { }
        public FillPattern(string name, FillPatternTarget t, FillPatternHostOrientation o) { Name = name; Target = t; HostOrientation = o; }
        public FillPattern(string name, FillPatternTarget t, FillPatternHostOrientation o, double angle, double spacing)
        {
            Name = name; Target = t; HostOrientation = o;
            grids.Add(new FillGrid { Angle = angle, Offset = spacing });
        }
        public FillPattern(string name, FillPatternTarget t, FillPatternHostOrientation o, double angle, double spacing, double spacing2)
            : this(name, t, o, angle, spacing)
        {
            grids.Add(new FillGrid { Angle = angle + Math.PI / 2, Offset = spacing2 });
        }
        public string Name { get; set; } = "";
        public FillPatternTarget Target { get; set; }
        public FillPatternHostOrientation HostOrientation { get; set; }
        public bool IsSolidFill => grids.Count == 0 && solid;
        internal bool solid;
        public int GridCount => grids.Count;
        public IList<FillGrid> GetFillGrids() => grids.ToList();
        public void SetFillGrids(IList<FillGrid> g) => grids = g.ToList();
        public static FillPattern CreateSolidFill(FillPatternTarget t) => new FillPattern("<Solid fill>", t, FillPatternHostOrientation.ToView) { solid = true };
    }

    public class FillPatternElement : Element
    {
        internal FillPattern pattern;
        public FillPattern GetFillPattern() => pattern;
        public void SetFillPattern(FillPattern p) { pattern = p; Name = p.Name; Document?.Touch(this); }
        public static FillPatternElement Create(Document d, FillPattern p)
        {
            if (d.Elements.OfType<FillPatternElement>().Any(f => f.Name == p.Name && f.pattern.Target == p.Target))
                throw new Exceptions.ArgumentException("A fill pattern named \"" + p.Name + "\" exists already.");
            return d.Add(new FillPatternElement { pattern = p, Name = p.Name });
        }
        public static FillPatternElement GetFillPatternElementByName(Document d, FillPatternTarget t, string name) =>
            d.Elements.OfType<FillPatternElement>().FirstOrDefault(f => f.Name == name && f.pattern.Target == t);
    }

    // ------------------------------------------------------------------ families
    public class Family : Element
    {
        public Family() { }
        public Category FamilyCategory { get; set; }
        public bool IsInPlace { get; set; }
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
        internal string Path;
        internal Document Source;
    }

    public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased, CurveBasedDetail, CurveDrivenStructural, Adaptive }

    public class FamilySymbol : ElementType
    {
        public FamilySymbol() { }
        public Family Family { get; internal set; }
        public bool IsActive { get; private set; }
        public void Activate() { IsActive = true; }
        public override string FamilyName { get => Family?.Name ?? base.FamilyName; set => base.FamilyName = value; }
    }

    public class AnnotationSymbolType : FamilySymbol { }

    public class FamilyInstance : Element
    {
        public FamilyInstance() { }
        public FamilySymbol Symbol { get => Document.GetElement(TypeId) as FamilySymbol; set => TypeId = value.Id; }
        public Element Host { get => base.Host; internal set => base.Host = value; }
        /// <summary>
        /// Always null in this stub; Revit gives the room the instance stands in.
        /// </summary>
        public Architecture.Room Room => null;
        public bool FacingFlipped { get; private set; }
        public bool HandFlipped { get; private set; }
        public XYZ FacingOrientation { get; internal set; } = XYZ.BasisY;
        public XYZ HandOrientation { get; internal set; } = XYZ.BasisX;
        public StructuralType StructuralType { get; internal set; }
        public ElementId SuperComponent => ElementId.InvalidElementId;
        /// <summary>The family's reference planes: left and right at half the width (the type's, else the
        /// instance's) either side of the insertion point, the centre plane through it.</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType t)
        {
            var p = (Location as LocationPoint)?.Point;
            // Only Left, Right and CenterLeftRight give a reference here, and each gives exactly
            // one point at a fraction of the width; any other type gives an empty list, while
            // Revit returns whatever reference planes of that type the family defines.
            if (p == null || t != FamilyInstanceReferenceType.Left && t != FamilyInstanceReferenceType.Right && t != FamilyInstanceReferenceType.CenterLeftRight) return new List<Reference>();
            var w = (Symbol?.get_Parameter(BuiltInParameter.DOOR_WIDTH) ?? Symbol?.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ?? Symbol?.LookupParameter("Width") ?? LookupParameter("Width"))?.AsDouble() ?? 0;
            var s = t == FamilyInstanceReferenceType.Left ? -0.5 : t == FamilyInstanceReferenceType.Right ? 0.5 : 0;
            return new List<Reference> { new Reference(Id) { GlobalPoint = p + HandOrientation * (w * s) } };
        }
        internal override void Apply(Transform t)
        {
            base.Apply(t);
            HandOrientation = t.OfVector(HandOrientation); FacingOrientation = t.OfVector(FacingOrientation);
        }
        public Transform GetTransform()
        {
            var p = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            return new Transform { Origin = p, BasisX = HandOrientation, BasisY = FacingOrientation, BasisZ = HandOrientation.CrossProduct(FacingOrientation) };
        }
        public override BoundingBoxXYZ get_BoundingBox(View v)
        {
            if (Box != null) return Box;
            // A family whose forms follow its parameters: the forms sized by this instance's values.
            var forms = Symbol?.Family?.Source?.Elements.OfType<GenericForm>().Where(g => g.Ties.Count > 0 && g.Box != null).ToList();
            if (forms?.Count > 0 && Location is LocationPoint)
            {
                var t = GetTransform();
                var pts = forms.Select(g => new Solid(g.Sized(n => (LookupParameter(n) ?? Symbol.LookupParameter(n))?.AsDouble())) { T = t }.World())
                    .SelectMany(w => new[] { w.Min, w.Max }).ToList();
                return Shape.Around(pts, pts.Min(p => p.Z), pts.Max(p => p.Z), 0);
            }
            if (Location is LocationPoint lp)
            {
                var w = LookupParameter("Width")?.AsDouble() ?? 1;
                var h = LookupParameter("Height")?.AsDouble() ?? 1;
                var dp = LookupParameter("Depth")?.AsDouble() ?? (Host as Wall)?.Width ?? 1;
                var t = GetTransform();
                var z = lp.Point.Z + (get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.AsDouble() ?? 0);
                var pts = new[] { -1, 1 }.SelectMany(a => new[] { -1, 1 }.Select(b => lp.Point + t.BasisX * (a * w / 2) + t.BasisY * (b * dp / 2)));
                return Shape.Around(pts, z, z + h, 0);
            }
            if (Location is LocationCurve lc) return Shape.Around(lc.Curve.Tessellate(), lc.Curve.GetEndPoint(0).Z - 0.5, lc.Curve.GetEndPoint(0).Z + 0.5, 0.5);
            return null;
        }
    }
}
