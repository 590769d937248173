// Stand-in for the Revit API (Revit is a CAD host that can't be had here): the geometry of
// conceptual and pattern-based families as plain records: reference points (placed, on a line, on
// a point's plane), lines through points, loft and cap forms (kept as the box around their
// profiles), tile patterns and the pattern grid's placement points, and divided surfaces.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public enum PointOnCurveMeasurementType { NormalizedCurveParameter, NonNormalizedCurveParameter, SegmentLength, NormalizedSegmentLength, ChordLength }
    public enum PointOnCurveMeasureFrom { Beginning, End }

    public class PointLocationOnCurve
    {
        public PointLocationOnCurve(PointOnCurveMeasurementType t, double v, PointOnCurveMeasureFrom from) { Type = t; Value = v; From = from; }
        public PointOnCurveMeasurementType Type { get; }
        public double Value { get; }
        public PointOnCurveMeasureFrom From { get; }
    }

    /// <summary>Where a reference point is hosted; the point takes its position from it.</summary>
    public abstract class PointElementReference { internal abstract XYZ At(Document d); }

    public class PointOnEdge : PointElementReference
    {
        readonly Reference edge; internal readonly PointLocationOnCurve loc;
        internal PointOnEdge(Reference r, PointLocationOnCurve l) { edge = r; loc = l; }
        internal override XYZ At(Document d)
        {
            var c = (d.GetElement(edge) as CurveElement)?.GeometryCurve ?? throw new Exceptions.ArgumentException("The reference is no curve.");
            double t = loc.From == PointOnCurveMeasureFrom.Beginning ? loc.Value : 1 - loc.Value;
            return c.Evaluate(loc.Type == PointOnCurveMeasurementType.NormalizedCurveParameter ? t : t / c.Length, true);
        }
    }

    public class PointOnPlane : PointElementReference
    {
        readonly XYZ p;
        PointOnPlane(XYZ at) { p = at; }
        /// <summary>
        /// The plane reference and the x direction are ignored in this stub, so the point keeps
        /// only the given position and is not tied to any plane; in Revit the point is hosted on
        /// the referenced plane and its orientation follows the x vector.
        /// </summary>
        public static PointOnPlane NewPointOnPlane(Document d, Reference plane, XYZ at, XYZ xvec) => new PointOnPlane(at);
        internal override XYZ At(Document d) => p;
    }

    public class ReferencePointArray : List<ReferencePoint>
    {
        public void Append(ReferencePoint p) => Add(p);
        public int Size => Count;
    }

    public class Form : GenericForm
    {
        /// <summary>The ends of the profile edges; a surface's face runs through them.</summary>
        internal List<XYZ> Profile = new List<XYZ>();
        public override GeometryElement get_Geometry(Options o)
        {
            if (IsSolid || Profile.Count < 3) return base.get_Geometry(o);
            var g = new GeometryElement();
            // Two lines lofted: their ends, the second one's reversed, go round the surface.
            var ring = Profile.Count == 4 ? new[] { Profile[0], Profile[1], Profile[3], Profile[2] } : Profile.ToArray();
            g.Items.Add(new PlanarFace(ring) { Reference = new Reference(this) });
            return g;
        }
    }

    /// <summary>A tile pattern of a divided surface or a pattern grid: how many corners a tile has.</summary>
    public class TilePattern : ElementType
    {
        internal int N;
        internal TilePatternsBuiltIn Kind;
    }

    public class TilePatterns
    {
        readonly Document d;
        internal TilePatterns(Document doc) { d = doc; }
        public TilePattern GetTilePattern(TilePatternsBuiltIn t)
        {
            int n = t == TilePatternsBuiltIn.TriangleFlat || t == TilePatternsBuiltIn.TriangleBent ? 3
                  : t == TilePatternsBuiltIn.Hexagon ? 6 : t == TilePatternsBuiltIn.Octagon || t == TilePatternsBuiltIn.OctagonRotate ? 8 : 4;
            return d.Elements.OfType<TilePattern>().FirstOrDefault(x => x.Kind == t) ?? d.Add(new TilePattern { Name = t.ToString(), Kind = t, N = n });
        }
    }

    public static class AdaptiveComponentFamilyUtils
    {
        public static bool IsAdaptivePlacementPoint(Document d, ElementId id) => d.GetElement(id) is ReferencePoint p && p.Placement > 0;
        public static int GetPlacementNumber(Document d, ElementId id) => (d.GetElement(id) as ReferencePoint)?.Placement ?? 0;
    }

    /// <summary>A surface divided into a grid of panels; its type is the panel family's.</summary>
    public class DividedSurface : Element
    {
        public DividedSurface() { Category = Category.Of(BuiltInCategory.OST_Mass); }
        public ElementId HostId { get; private set; }
        public SpacingRule USpacingRule { get; } = new SpacingRule();
        public SpacingRule VSpacingRule { get; } = new SpacingRule();
        public static DividedSurface Create(Document d, Reference face)
        {
            if (!(d.GetElement(face) is GenericForm g)) throw new Exceptions.ArgumentException("The reference is no face of a form.");
            return d.Add(new DividedSurface { HostId = g.Id });
        }
    }

    public class SpacingRule { public int Number { get; set; } = 10; }

    /// <summary>The pattern grid of a pattern-based family: regenerating lays out one placement point a tile corner.</summary>
    static class PatternGrids
    {
        internal static void Make(Document d)
        {
            var tp = new TilePatterns(d).GetTilePattern(TilePatternsBuiltIn.Rectangle);
            d.Add(new FamilyInstance { Category = Category.Of(BuiltInCategory.OST_PatternGrid), TypeId = tp.Id });
            Regenerate(d);
        }

        internal static void Regenerate(Document d)
        {
            var grid = d.Elements.FirstOrDefault(e => e.Category?.Id.Value == (long)BuiltInCategory.OST_PatternGrid);
            if (!(d.GetElement(grid?.TypeId ?? ElementId.InvalidElementId) is TilePattern tp)) return;
            var pts = d.Elements.OfType<ReferencePoint>().Where(p => p.Placement > 0).OrderBy(p => p.Placement).ToList();
            if (pts.Count == tp.N) return;
            foreach (var p in pts) d.Elements.Remove(p);
            // The corners of a regular polygon of radius 1 ft (1.5 m tiles are Revit's default).
            for (int k = 0; k < tp.N; k++)
            {
                double a = 2 * Math.PI * k / tp.N;
                d.Add(new ReferencePoint { Position = new XYZ(Math.Cos(a), Math.Sin(a), 0), Placement = k + 1 });
            }
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class Extrusion : GenericForm
    {
        internal CurveArrArray Sketch;
        // The axis it runs along: its sketch plane's normal.
        internal int Axis = 2;
        public override GeometryElement get_Geometry(Options o)
        {
            var g = base.get_Geometry(o);
            foreach (var s in g?.OfType<Solid>() ?? Enumerable.Empty<Solid>())
                s.Arcs = Sketch.Items.SelectMany(a => a.Cast<Curve>()).OfType<Arc>().Select(c => new Edge(c) { Reference = new Reference(this) }).ToList();
            return g;
        }
    }

    /// <summary>Which family instances' voids cut which elements.</summary>
    public static class InstanceVoidCutUtils
    {
        static readonly Dictionary<Document, List<(long Host, long Void)>> cuts = new Dictionary<Document, List<(long, long)>>();
        static List<(long Host, long Void)> Of(Document d) => cuts.TryGetValue(d, out var l) ? l : cuts[d] = new List<(long, long)>();
        public static bool CanBeCutWithVoid(Element e) => e is HostObject || e is FamilyInstance;
        public static bool IsVoidInstanceCuttingElement(Element e) => e is FamilyInstance fi && fi.Symbol?.Family?.Source?.Elements.OfType<GenericForm>().Any(g => !g.IsSolid) == true;
        public static void AddInstanceVoidCut(Document d, Element e, Element cutting)
        {
            if (!CanBeCutWithVoid(e) || !IsVoidInstanceCuttingElement(cutting)) throw new Exceptions.ArgumentException("The element can't be cut by that instance.");
            if (!InstanceVoidCutExists(e, cutting)) { Of(d).Add((e.Id.Value, cutting.Id.Value)); d.Touch(e); }
        }
        public static void RemoveInstanceVoidCut(Document d, Element e, Element cutting)
        {
            if (Of(d).RemoveAll(c => c.Host == e.Id.Value && c.Void == cutting.Id.Value) == 0) throw new Exceptions.ArgumentException("There is no such cut.");
            d.Touch(e);
        }
        public static bool InstanceVoidCutExists(Element e, Element cutting) => Of(e.Document).Any(c => c.Host == e.Id.Value && c.Void == cutting.Id.Value);
        public static ICollection<ElementId> GetElementsBeingCut(Element cutting) =>
            Of(cutting.Document).Where(c => c.Void == cutting.Id.Value && cutting.Document.GetElement(new ElementId(c.Host)) != null).Select(c => new ElementId(c.Host)).ToList();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class FamilyItemFactory
    {
        public ReferencePoint NewReferencePoint(XYZ at) => Point(at);
        public ReferencePoint NewReferencePoint(PointElementReference r)
        {
            var p = Point(r.At(doc));
            // A point on a line is placed by its position along it.
            if (r is PointOnEdge e && e.loc.Type == PointOnCurveMeasurementType.NormalizedCurveParameter)
                p.SetParam("Normalized Curve Parameter", StorageType.Double, e.loc.Value, BuiltInParameter.POINT_ELEMENT_NORMALIZED_CURVE_PARAMATER, SpecTypeId.Number);
            return p;
        }

        ReferencePoint Point(XYZ at)
        {
            if (!doc.IsFamilyDocument) throw new Exceptions.InvalidOperationException("Reference points live in family documents.");
            var p = doc.Add(new ReferencePoint { Position = at });
            p.SetParam("Offset", StorageType.Double, 0.0, BuiltInParameter.REF_PLANE_PARAM_OFFSET, SpecTypeId.Length);
            return p;
        }

        public CurveByPoints NewCurveByPoints(ReferencePointArray pts)
        {
            if (pts.Count < 2) throw new Exceptions.ArgumentException("A curve needs two points.");
            var c = doc.Add(new CurveByPoints());
            // This stub always makes a straight line from the first point to the last, so any
            // points between them change nothing; Revit instead runs a spline through every point
            // when more than two are given.
            c.GeometryCurve = Line.CreateBound(pts[0].Position, pts[pts.Count - 1].Position);
            c.GeometryCurve.Reference = new Reference(c);
            return c;
        }

        public Form NewLoftForm(bool solid, ReferenceArrayArray profiles)
        {
            if (profiles.Size < 2) throw new Exceptions.ArgumentException("A loft needs two profiles.");
            return Form(solid, profiles.Items.SelectMany(a => a.Items));
        }

        public Form NewFormByCap(bool solid, ReferenceArray profile) => Form(solid, profile.Items);

        /// <summary>A solid or void extrusion of the profile, along its sketch plane's normal.</summary>
        public Extrusion NewExtrusion(bool solid, CurveArrArray profile, SketchPlane sp, double end)
        {
            var pts = profile.Items.SelectMany(a => a.Cast<Curve>()).SelectMany(c => c.Tessellate()).ToList();
            if (pts.Count < 3) throw new Exceptions.ArgumentException("The profile is empty.");
            var n = sp?.plane?.Normal ?? XYZ.BasisZ;
            pts.AddRange(pts.Select(p => p + n * end).ToList());
            var x = doc.Add(new Extrusion { IsSolid = solid, Box = Shape.Around(pts, pts.Min(p => p.Z), pts.Max(p => p.Z), 0), Sketch = profile, Axis = Math.Abs(n.X) > 0.5 ? 0 : Math.Abs(n.Y) > 0.5 ? 1 : 2 });
            x.SetParam("Extrusion End", StorageType.Double, end, BuiltInParameter.EXTRUSION_END_PARAM, SpecTypeId.Length);
            return x;
        }

        public Dimension NewDimension(View v, Line l, ReferenceArray refs) => doc.Create.NewDimension(v, l, refs);
        public Dimension NewDiameterDimension(View v, Reference arc, XYZ origin)
        {
            var d = doc.Add(new Dimension { Curve = Line.CreateBound(origin, origin + XYZ.BasisX), References = new ReferenceArray { arc }, Diameter = true });
            d.OwnerViewId = v.Id;
            return d;
        }

        Form Form(bool solid, IEnumerable<Reference> edges)
        {
            var pts = edges.Select(r => (doc.GetElement(r) as CurveElement)?.GeometryCurve ?? throw new Exceptions.ArgumentException("A profile edge is no curve."))
                .SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            var f = doc.Add(new Form { IsSolid = solid, Box = Shape.Around(pts, pts.Min(p => p.Z), pts.Max(p => p.Z), 0), Profile = pts });
            f.SetParam("Material", StorageType.ElementId, ElementId.InvalidElementId, BuiltInParameter.MATERIAL_ID_PARAM);
            return f;
        }
    }

    public partial class Application
    {
        public PointOnEdge NewPointOnEdge(Reference edge, PointLocationOnCurve loc) => new PointOnEdge(edge, loc);
    }
}
