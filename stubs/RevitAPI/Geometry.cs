// Stand-in for the Revit API's geometry (Revit is a CAD host that can't be had here): points,
// transforms, boxes, lines, loops and box-shaped solids, with plain vector maths.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0), BasisX = new XYZ(1, 0, 0), BasisY = new XYZ(0, 1, 0), BasisZ = new XYZ(0, 0, 1);
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZeroLength() => GetLength() < 1e-9;
        public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : new XYZ(X / l, Y / l, Z / l); }
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public XYZ Add(XYZ o) => this + o;
        public XYZ Multiply(double s) => this * s;
        public XYZ Divide(double s) => this / s;
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public bool IsAlmostEqualTo(XYZ o, double tol) => DistanceTo(o) < tol;
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator *(double s, XYZ a) => a * s;
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);
        public override string ToString() => FormattableString.Invariant($"({X:0.######}, {Y:0.######}, {Z:0.######})");
    }

    public class UV
    {
        public static readonly UV Zero = new UV(0, 0);
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
        public static UV operator *(UV a, double s) => new UV(a.U * s, a.V * s);
        public static UV operator /(UV a, double s) => new UV(a.U / s, a.V / s);
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double u0, double v0, double u1, double v1) { Min = new UV(u0, v0); Max = new UV(u1, v1); }
        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
    }

    public class Transform
    {
        public static Transform Identity => new Transform();
        public Transform() { }
        public Transform(Transform t) { Origin = t.Origin; BasisX = t.BasisX; BasisY = t.BasisY; BasisZ = t.BasisZ; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public double Scale => BasisX.GetLength();
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public static Transform CreateRotation(XYZ axis, double a) => CreateRotationAtPoint(axis, a, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double a, XYZ p)
        {
            var k = axis.Normalize();
            XYZ R(XYZ v) => v * Math.Cos(a) + k.CrossProduct(v) * Math.Sin(a) + k * (k.DotProduct(v) * (1 - Math.Cos(a)));
            var t = new Transform { BasisX = R(XYZ.BasisX), BasisY = R(XYZ.BasisY), BasisZ = R(XYZ.BasisZ) };
            t.Origin = p - t.OfVector(p);
            return t;
        }
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public Transform Multiply(Transform r) => new Transform { Origin = OfPoint(r.Origin), BasisX = OfVector(r.BasisX), BasisY = OfVector(r.BasisY), BasisZ = OfVector(r.BasisZ) };
        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);
        public Transform Inverse
        {
            get
            {
                // rows of the inverse of an orthonormal (optionally uniformly scaled) basis
                var s2 = BasisX.DotProduct(BasisX);
                var bx = new XYZ(BasisX.X, BasisY.X, BasisZ.X) / s2;
                var by = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y) / s2;
                var bz = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z) / s2;
                var t = new Transform { BasisX = bx, BasisY = by, BasisZ = bz };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        public BoundingBoxXYZ(XYZ min, XYZ max) { Min = min; Max = max; }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        internal bool Overlaps(BoundingBoxXYZ o, double tol = 1e-9)
            => Min.X <= o.Max.X + tol && o.Min.X <= Max.X + tol && Min.Y <= o.Max.Y + tol && o.Min.Y <= Max.Y + tol && Min.Z <= o.Max.Z + tol && o.Min.Z <= Max.Z + tol;
    }

    public class Options
    {
        public View View { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public abstract class GeometryObject
    {
        /// <summary>
        /// Fixed value: every object reads as visible here, whatever its category or view settings.
        /// </summary>
        public bool Visibility => true;
        public int Id { get; internal set; }
    }

    public class Point : GeometryObject
    {
        public XYZ Coord { get; private set; }
        public static Point Create(XYZ p) => new Point { Coord = p };
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    // ------------------------------------------------------------------ curves
    public abstract class Curve : GeometryObject
    {
        protected XYZ p0, p1;
        public bool IsBound { get; protected set; } = true;
        public virtual XYZ GetEndPoint(int i) => i == 0 ? p0 : p1;
        public virtual double Length => p0.DistanceTo(p1);
        public abstract XYZ Evaluate(double t, bool normalized);
        public abstract Curve CreateTransformed(Transform t);
        /// <summary>
        /// Arc inherits this body, so its "reversed" curve is an unchanged copy with the same start
        /// and end; Revit returns the curve with its direction flipped.
        /// </summary>
        public virtual Curve CreateReversed() => CreateTransformed(Transform.Identity);
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { p0, p1 };
        public Reference Reference { get; internal set; }
        /// <summary>
        /// Gives the whole curve's reference for either end, where Revit gives a reference to that
        /// end point.
        /// </summary>
        public Reference GetEndPointReference(int i) => Reference;
        public Curve Clone() => CreateTransformed(Transform.Identity);
        public virtual XYZ ComputeDerivatives(double t, bool normalized, out XYZ tangent) { tangent = (p1 - p0).Normalize(); return Evaluate(t, normalized); }
        /// <summary>The point (Origin) and first derivative (BasisX), by central difference over the normalized parameter.</summary>
        public virtual Transform ComputeDerivatives(double t, bool normalized)
        {
            double u = normalized ? t : t / Length, h = 1e-6;
            var d = (Evaluate(Math.Min(1, u + h), true) - Evaluate(Math.Max(0, u - h), true)) / (Math.Min(1, u + h) - Math.Max(0, u - h));
            // BasisY and BasisZ keep the world Y and Z axes; in Revit they carry the second
            // derivative and the binormal.
            return new Transform { Origin = Evaluate(u, true), BasisX = d };
        }
        /// <summary>
        /// Every subclass, arcs and splines included, projects onto the straight chord from start
        /// to end here; Revit projects onto the true curve.
        /// </summary>
        public virtual IntersectionResult Project(XYZ p)
        {
            var d = (p1 - p0); var l2 = d.DotProduct(d);
            var t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - p0).DotProduct(d) / l2));
            var q = p0 + d * t;
            return new IntersectionResult { XYZPoint = q, Parameter = t * Length, Distance = q.DistanceTo(p) };
        }
        public double Distance(XYZ p) => Project(p).Distance;
        public SetComparisonResult Intersect(Curve o) => Intersect(o, out _);
        /// <summary>
        /// Works on the chords only, in plan. Lines that are parallel or collinear in XY come back
        /// Disjoint, and so does a vertical line, whose plan length is zero. Revit intersects in 3D
        /// and reports coincident lines as equal or overlapping.
        /// </summary>
        public SetComparisonResult Intersect(Curve o, out IntersectionResultArray r)
        {
            r = new IntersectionResultArray();
            XYZ a = p0, b = p1, c = o.GetEndPoint(0), dd = o.GetEndPoint(1);
            var u = b - a; var v = dd - c; var w = a - c;
            var den = u.X * v.Y - u.Y * v.X;
            if (Math.Abs(den) < 1e-12) return SetComparisonResult.Disjoint;
            var s = (v.X * w.Y - v.Y * w.X) / den;
            var t = (u.X * w.Y - u.Y * w.X) / den;
            if ((IsBound && (s < -1e-9 || s > 1 + 1e-9)) || (o.IsBound && (t < -1e-9 || t > 1 + 1e-9))) return SetComparisonResult.Disjoint;
            var p = a + u * s;
            if (Math.Abs(p.Z - (c + v * t).Z) > 1e-6) return SetComparisonResult.Disjoint;
            r.Add(new IntersectionResult { XYZPoint = p });
            return SetComparisonResult.Overlap;
        }
    }

    public class Line : Curve
    {
        public static Line CreateBound(XYZ a, XYZ b)
        {
            if (a.DistanceTo(b) < 1.0 / 256 / 12) throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line { p0 = a, p1 = b };
        }
        public XYZ Direction => (p1 - p0).Normalize();
        public XYZ Origin => p0;
        public override XYZ Evaluate(double t, bool n) => n ? p0 + (p1 - p0) * t : p0 + Direction * t;
        public override Curve CreateTransformed(Transform t) => new Line { p0 = t.OfPoint(p0), p1 = t.OfPoint(p1), IsBound = IsBound };
        public override Curve CreateReversed() => new Line { p0 = p1, p1 = p0, IsBound = IsBound };
    }

    public class Arc : Curve
    {
        public XYZ Center { get; private set; }
        public double Radius { get; private set; }
        public XYZ Normal => x.CrossProduct(y);
        double a0, a1;
        XYZ x = XYZ.BasisX, y = XYZ.BasisY;
        public static Arc Create(XYZ c, double r, double start, double end, XYZ xAxis, XYZ yAxis)
        {
            var arc = new Arc { Center = c, Radius = r, a0 = start, a1 = end, x = xAxis.Normalize(), y = yAxis.Normalize() };
            arc.p0 = arc.At(start); arc.p1 = arc.At(end);
            return arc;
        }
        XYZ At(double a) => Center + (x * Math.Cos(a) + y * Math.Sin(a)) * Radius;
        public override double Length => Math.Abs(a1 - a0) * Radius;
        /// <summary>
        /// The raw parameter here is a distance along the arc, where Revit's raw arc parameter is
        /// the angle in radians.
        /// </summary>
        public override XYZ Evaluate(double t, bool n) => At(n ? a0 + (a1 - a0) * t : a0 + t / Radius);
        public override Curve CreateTransformed(Transform t)
        {
            // The radius is copied unscaled, so a scaling transform moves the centre and the end
            // points but not the radius; Revit scales the whole arc.
            var arc = Create(t.OfPoint(Center), Radius, a0, a1, t.OfVector(x), t.OfVector(y));
            arc.p0 = t.OfPoint(p0); arc.p1 = t.OfPoint(p1);
            return arc;
        }
        public override IList<XYZ> Tessellate() => Enumerable.Range(0, 17).Select(i => Evaluate(i / 16.0, true)).ToList();
    }

    /// <summary>A smooth curve through its points (Catmull-Rom between each pair), as flex ducts follow.</summary>
    public class HermiteSpline : Curve
    {
        List<XYZ> pts;
        public IList<XYZ> ControlPoints => pts.ToList();
        public static HermiteSpline Create(IList<XYZ> points, bool periodic)
        {
            if (points == null || points.Count < 2) throw new Exceptions.ArgumentException("A spline needs two points.");
            // The periodic flag is ignored, so the spline is always open, unlike Revit, which
            // builds a closed spline when it is set.
            return new HermiteSpline { pts = points.ToList(), p0 = points[0], p1 = points[points.Count - 1] };
        }
        public override XYZ Evaluate(double t, bool n)
        {
            double u = Math.Max(0, Math.Min(1, n ? t : t / Length)) * (pts.Count - 1);
            int i = Math.Min((int)u, pts.Count - 2); double s = u - i;
            XYZ a = pts[Math.Max(0, i - 1)], b = pts[i], c = pts[i + 1], d = pts[Math.Min(pts.Count - 1, i + 2)];
            XYZ m0 = (c - a) / 2, m1 = (d - b) / 2;
            double s2 = s * s, s3 = s2 * s;
            return b * (2 * s3 - 3 * s2 + 1) + m0 * (s3 - 2 * s2 + s) + c * (-2 * s3 + 3 * s2) + m1 * (s3 - s2);
        }
        public override IList<XYZ> Tessellate() => Enumerable.Range(0, 8 * (pts.Count - 1) + 1).Select(i => Evaluate(i / (8.0 * (pts.Count - 1)), true)).ToList();
        public override double Length { get { var t = Enumerable.Range(0, 8 * (pts.Count - 1) + 1).Select(i => Evaluate(i / (8.0 * (pts.Count - 1)), true)).ToList(); return t.Zip(t.Skip(1), (a, b) => a.DistanceTo(b)).Sum(); } }
        public override Curve CreateTransformed(Transform t) => Create(pts.Select(t.OfPoint).ToList(), false);
        public override Curve CreateReversed() => Create(pts.AsEnumerable().Reverse().ToList(), false);
    }

    public enum SolidCurveIntersectionMode { CurveSegmentsInside, CurveSegmentsOutside }
    public class SolidCurveIntersectionOptions { public SolidCurveIntersectionMode ResultType { get; set; } }
    public class SolidCurveIntersection
    {
        internal readonly List<Curve> Segments = new List<Curve>();
        public int SegmentCount => Segments.Count;
        public Curve GetCurveSegment(int i) => Segments[i];
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }
    public class IntersectionResultArray : List<IntersectionResult> { public int Size => Count; public IntersectionResult get_Item(int i) => this[i]; }
    public enum SetComparisonResult { Disjoint = 4, Overlap = 8, Subset = 16, Superset = 32, Equal = 64 }

    public class CurveArray : IEnumerable
    {
        internal readonly List<Curve> Items = new List<Curve>();
        public void Append(Curve c) => Items.Add(c);
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public Curve this[int i] => Items[i];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class CurveArrArray : IEnumerable
    {
        internal readonly List<CurveArray> Items = new List<CurveArray>();
        public void Append(CurveArray c) => Items.Add(c);
        public int Size => Items.Count;
        public CurveArray this[int i] => Items[i];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        internal readonly List<Curve> Items = new List<Curve>();
        public CurveLoop() { }
        public void Append(Curve c) => Items.Add(c);
        public void Flip()
        {
            var r = Items.AsEnumerable().Reverse().Select(c => c.CreateReversed()).ToList();
            Items.Clear(); Items.AddRange(r);
        }
        /// <summary>
        /// The curves are taken as given, with no check that they join end to end; Revit throws for
        /// a loop that is not contiguous. The copy variant below also shares the same curve objects
        /// rather than copying them.
        /// </summary>
        public static CurveLoop Create(IList<Curve> cs) { var l = new CurveLoop(); l.Items.AddRange(cs); return l; }
        public static CurveLoop CreateViaCopy(CurveLoop o) => Create(o.Items);
        public static CurveLoop CreateViaTransform(CurveLoop o, Transform t) => Create(o.Items.Select(c => c.CreateTransformed(t)).ToList());
        public IEnumerator<Curve> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Plane : GeometryObject
    {
        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public XYZ XVec { get; private set; }
        public XYZ YVec { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ n, XYZ o)
        {
            var nn = n.Normalize();
            var x = Math.Abs(nn.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(nn).Normalize();
            return new Plane { Normal = nn, Origin = o, XVec = x, YVec = nn.CrossProduct(x) };
        }
        public void Project(XYZ p, out UV uv, out double dist)
        {
            var d = p - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            dist = d.DotProduct(Normal);
        }
    }

    // ------------------------------------------------------------------ solids
    public class Edge : GeometryObject
    {
        readonly Curve c;
        internal Edge(Curve c) { this.c = c; }
        public Curve AsCurve() => c;
        public Reference Reference { get; internal set; }
        public IList<XYZ> Tessellate() => c.Tessellate();
    }

    public class EdgeArray : List<Edge> { public int Size => Count; public Edge get_Item(int i) => this[i]; }
    public class EdgeArrayArray : List<EdgeArray> { public int Size => Count; public EdgeArray get_Item(int i) => this[i]; }
    public class FaceArray : List<Face> { public int Size => Count; public Face get_Item(int i) => this[i]; public bool IsEmpty => Count == 0; }

    public abstract class Face : GeometryObject
    {
        internal List<XYZ> Pts = new List<XYZ>();
        public Reference Reference { get; internal set; }
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        public double Area
        {
            get
            {
                var s = XYZ.Zero;
                for (var i = 0; i < Pts.Count; i++) s += Pts[i].CrossProduct(Pts[(i + 1) % Pts.Count]);
                return s.GetLength() / 2;
            }
        }
        public EdgeArrayArray EdgeLoops
        {
            get
            {
                var ea = new EdgeArray();
                for (var i = 0; i < Pts.Count; i++) ea.Add(new Edge(Line.CreateBound(Pts[i], Pts[(i + 1) % Pts.Count])) { Reference = Reference });
                return new EdgeArrayArray { ea };
            }
        }
        public XYZ ComputeNormal(UV uv) => (Pts[1] - Pts[0]).CrossProduct(Pts[2] - Pts[1]).Normalize();
        public XYZ Evaluate(UV uv) => Pts[0] + (Pts[1] - Pts[0]).Normalize() * uv.U + (Pts[Pts.Count - 1] - Pts[0]).Normalize() * uv.V;
        public BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(0, 0, Pts[0].DistanceTo(Pts[1]), Pts[0].DistanceTo(Pts[Pts.Count - 1]));
        public IntersectionResult Project(XYZ p)
        {
            var n = ComputeNormal(null);
            var d = (p - Pts[0]).DotProduct(n);
            return new IntersectionResult { XYZPoint = p - n * d, Distance = Math.Abs(d) };
        }
        public Mesh Triangulate() => Triangulate(0.5);
        /// <summary>
        /// The level of detail is ignored: the mesh is always a fan of triangles from the first
        /// point, as the face polygon is taken to be convex.
        /// </summary>
        public Mesh Triangulate(double lod)
        {
            var m = new Mesh();
            m.Vertices.AddRange(Pts);
            for (var i = 1; i + 1 < Pts.Count; i++) m.Triangles.Add(new MeshTriangle(m, 0, i, i + 1));
            return m;
        }
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(IEnumerable<XYZ> pts) { Pts = pts.ToList(); }
        public XYZ FaceNormal => ComputeNormal(null);
        public XYZ Origin => Pts[0];
        public XYZ XVector => (Pts[1] - Pts[0]).Normalize();
    }

    public class Mesh : GeometryObject
    {
        internal readonly List<XYZ> Vertices = new List<XYZ>();
        internal readonly List<MeshTriangle> Triangles = new List<MeshTriangle>();
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
    }

    public class MeshTriangle
    {
        readonly Mesh m; readonly int[] ix;
        internal MeshTriangle(Mesh m, int a, int b, int c) { this.m = m; ix = new[] { a, b, c }; }
    }

    public class Solid : GeometryObject
    {
        internal BoundingBoxXYZ Box;
        internal Transform T = Transform.Identity;
        // The element the solid belongs to: its faces then carry references to it.
        internal ElementId Owner;
        // Round edges beside the box's own (an extrusion's circle).
        internal List<Edge> Arcs = new List<Edge>();
        internal Solid(BoundingBoxXYZ b) { Box = b; }
        /// <summary>
        /// Volume of the untransformed box alone. A scaling or shearing frame in T does not change
        /// it, whereas Revit measures the solid as placed.
        /// </summary>
        public double Volume => Box == null ? 0 : Math.Abs((Box.Max.X - Box.Min.X) * (Box.Max.Y - Box.Min.Y) * (Box.Max.Z - Box.Min.Z));
        public BoundingBoxXYZ GetBoundingBox() => Box;
        public FaceArray Faces
        {
            get
            {
                var fa = new FaceArray();
                if (Box == null || Volume < 1e-12) return fa;
                XYZ a = Box.Min, b = Box.Max;
                XYZ P(double x, double y, double z) => T.OfPoint(new XYZ(x, y, z));
                fa.Add(new PlanarFace(new[] { P(a.X, a.Y, a.Z), P(a.X, b.Y, a.Z), P(b.X, b.Y, a.Z), P(b.X, a.Y, a.Z) }));   // bottom
                fa.Add(new PlanarFace(new[] { P(a.X, a.Y, b.Z), P(b.X, a.Y, b.Z), P(b.X, b.Y, b.Z), P(a.X, b.Y, b.Z) }));   // top
                fa.Add(new PlanarFace(new[] { P(a.X, a.Y, a.Z), P(b.X, a.Y, a.Z), P(b.X, a.Y, b.Z), P(a.X, a.Y, b.Z) }));   // -Y
                fa.Add(new PlanarFace(new[] { P(a.X, b.Y, a.Z), P(a.X, b.Y, b.Z), P(b.X, b.Y, b.Z), P(b.X, b.Y, a.Z) }));   // +Y
                fa.Add(new PlanarFace(new[] { P(a.X, a.Y, a.Z), P(a.X, a.Y, b.Z), P(a.X, b.Y, b.Z), P(a.X, b.Y, a.Z) }));   // -X
                fa.Add(new PlanarFace(new[] { P(b.X, a.Y, a.Z), P(b.X, b.Y, a.Z), P(b.X, b.Y, b.Z), P(b.X, a.Y, b.Z) }));   // +X
                if (Owner != null)
                    for (int i = 0; i < fa.Count; i++) fa[i].Reference = new Reference(Owner) { Face = i, GlobalPoint = fa[i].Pts[0], ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_SURFACE };
                return fa;
            }
        }
        /// <summary>
        /// Each box edge is shared by two faces and so is listed twice, 24 in all. Revit lists each
        /// edge of a box once, 12 in all.
        /// </summary>
        public EdgeArray Edges { get { var ea = new EdgeArray(); foreach (Face f in Faces) ea.AddRange(f.EdgeLoops[0]); ea.AddRange(Arcs); return ea; } }
        /// <summary>Where a line runs inside the solid (the box in its own frame, the frame an affine map).</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve c, SolidCurveIntersectionOptions o)
        {
            var r = new SolidCurveIntersection();
            // Only straight lines are clipped; any other curve gives no segments, where Revit
            // intersects arcs and splines too.
            if (Box == null || !(c is Line)) return r;
            // The inverse of the frame, by the adjugate: the frame may shear (a sloped slab).
            XYZ x = T.BasisX, y = T.BasisY, z = T.BasisZ; double det = x.DotProduct(y.CrossProduct(z));
            XYZ rx = y.CrossProduct(z) / det, ry = z.CrossProduct(x) / det, rz = x.CrossProduct(y) / det;
            XYZ Local(XYZ p) { var q = p - T.Origin; return new XYZ(rx.DotProduct(q), ry.DotProduct(q), rz.DotProduct(q)); }
            XYZ a = Local(c.GetEndPoint(0)), b = Local(c.GetEndPoint(1)), d = b - a;
            double t0 = 0, t1 = 1;
            double[] pa = { a.X, a.Y, a.Z }, pd = { d.X, d.Y, d.Z }, lo = { Box.Min.X, Box.Min.Y, Box.Min.Z }, hi = { Box.Max.X, Box.Max.Y, Box.Max.Z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(pd[i]) < 1e-12) { if (pa[i] < lo[i] || pa[i] > hi[i]) return r; continue; }
                double u = (lo[i] - pa[i]) / pd[i], v = (hi[i] - pa[i]) / pd[i];
                t0 = Math.Max(t0, Math.Min(u, v)); t1 = Math.Min(t1, Math.Max(u, v));
            }
            var w0 = c.GetEndPoint(0); var w = c.GetEndPoint(1) - w0;
            if (o?.ResultType == SolidCurveIntersectionMode.CurveSegmentsOutside)
            {
                // In outside mode, a line that misses the box comes back as the caller's own curve
                // object rather than a new one.
                if (t1 - t0 < 1e-9) { r.Segments.Add(c); return r; }
                if (t0 > 1e-9) r.Segments.Add(Line.CreateBound(w0, w0 + w * t0));
                if (t1 < 1 - 1e-9) r.Segments.Add(Line.CreateBound(w0 + w * t1, w0 + w));
            }
            else if (t1 - t0 > 1e-9 && (t1 - t0) * c.Length > 1.0 / 256 / 12) r.Segments.Add(Line.CreateBound(w0 + w * t0, w0 + w * t1));
            return r;
        }

        /// <summary>The world-aligned box that the solid covers.</summary>
        internal BoundingBoxXYZ World()
        {
            var ps = Faces.SelectMany(f => f.Pts).ToList();
            if (ps.Count == 0) return null;
            return new BoundingBoxXYZ(new XYZ(ps.Min(p => p.X), ps.Min(p => p.Y), ps.Min(p => p.Z)), new XYZ(ps.Max(p => p.X), ps.Max(p => p.Y), ps.Max(p => p.Z)));
        }
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid s, Transform t) => new Solid(s.Box) { T = t.Multiply(s.T), Owner = s.Owner };
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        internal readonly List<GeometryObject> Items = new List<GeometryObject>();
        internal static GeometryElement BoxOf(BoundingBoxXYZ b) { var g = new GeometryElement(); g.Items.Add(new Solid(b)); return g; }
        internal GeometryElement Own(Element e) { foreach (var s in Items.OfType<Solid>()) s.Owner = e.Id; return this; }
        public GeometryElement GetTransformed(Transform t)
        {
            var g = new GeometryElement();
            foreach (var o in Items) g.Items.Add(o is Solid s ? SolidUtils.CreateTransformed(s, t) : o);
            return g;
        }
        public IEnumerator<GeometryObject> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        internal GeometryElement Symbol = new GeometryElement();
        public Transform Transform { get; internal set; } = Transform.Identity;
        public GeometryElement GetInstanceGeometry() => Symbol.GetTransformed(Transform);
        public GeometryElement GetInstanceGeometry(Transform t) => Symbol.GetTransformed(t);
    }

    // -------------------------------------------------------------- references
    public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE, REFERENCE_TYPE_FOREIGN, REFERENCE_TYPE_INSTANCE, REFERENCE_TYPE_CUT_EDGE, REFERENCE_TYPE_MESH }

    public class Reference
    {
        public Reference(Element e) { ElementId = e.Id; }
        internal Reference(ElementId id) { ElementId = id; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; internal set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; internal set; }
        public ElementReferenceType ElementReferenceType { get; internal set; } = ElementReferenceType.REFERENCE_TYPE_NONE;
        // Which face of the element's solid, for a face reference.
        internal int Face = -1;
    }

    public class ReferenceArray : IEnumerable
    {
        internal readonly List<Reference> Items = new List<Reference>();
        public void Append(Reference r) => Items.Add(r);
        public void Add(Reference r) => Items.Add(r);
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public Reference get_Item(int i) => Items[i];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class ReferenceArrayArray : IEnumerable
    {
        internal readonly List<ReferenceArray> Items = new List<ReferenceArray>();
        public void Append(ReferenceArray r) => Items.Add(r);
        public int Size => Items.Count;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
}
