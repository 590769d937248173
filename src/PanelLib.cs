/*
 * Builds a catalogue of panel patterns on first use and turns a chosen pattern into a
 * curtain-panel family file. Each pattern is a list of parameter definitions plus pieces: lofted
 * solids between two layers, or thin sheets, laid out in a tile frame of radius 1. Make composes
 * the catalogue per tile shape from Reg, Star, Ring and Grid, and Preview flattens the pieces to
 * rounded 2D outlines. Build finds a pattern-based template, runs BuildIn inside one transaction,
 * saves the file and then removes numbered backups. BuildIn creates materials and parameters
 * before any geometry, because Builder ties point offsets and form materials to those parameters
 * by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;

namespace RalreTec
{
    //================================================================================
    // The Panel library. A pattern is ANY number of coloured pieces: loft solids
    // (any closed outline) or thin sheets (panels, glass).
    //================================================================================
    public static class PanelLib
    {
        /// <summary>
        /// Millimetres to internal feet: 1 ft = 304.8 mm, so 100 * MM ≈ 0.328.
        /// </summary>
        private const double MM = 1.0 / 304.8;

        /// <summary>
        /// Parameter and material names written into the family. The formulas in Glass spell out
        /// the glass names verbatim, so renaming one of them means editing those formula strings
        /// too.
        /// </summary>
        public const int LibVersion = 1;
        public const string pVer     = "RALRETEC Panel Version";
        public const string pId      = "RALRETEC Pattern";
        public const string pDepth   = "Frame Depth";
        public const string pGOff    = "Glass Offset";
        public const string pGTh     = "Glass Thickness";
        public const string pGB      = "Glass Bottom";
        public const string pGT      = "Glass Top";
        public const string pOpen    = "Opening Ratio";
        public const string pBand    = "Band Ratio";
        public const string pBorder  = "Border Ratio";
        public const string pPeak    = "Peak Height";
        public const string pPanelTh = "Panel Thickness";
        public const string mFrame   = "Frame Material";
        public const string mGlass   = "Glass Material";
        public const string mPanel   = "Panel Material";

        // The five tile patterns, in pattern coordinates of radius 1 (exact for unit vectors)
        private static readonly TileDef[] Tiles = new TileDef[] {
            new TileDef{ Name="Square",   Tp=TilePatternsBuiltIn.Rectangle,   N=4, Th0=-3*Math.PI/4 },
            new TileDef{ Name="Diamond",  Tp=TilePatternsBuiltIn.Rhomboid,    N=4, Th0=+Math.PI   },
            new TileDef{ Name="Triangle", Tp=TilePatternsBuiltIn.TriangleFlat, N=3, Th0=-Math.PI/2 },
            new TileDef{ Name="Hexagon",  Tp=TilePatternsBuiltIn.Hexagon,     N=6, Th0=-2*Math.PI/3 },
            new TileDef{ Name="Octagon",  Tp=TilePatternsBuiltIn.Octagon,     N=8, Th0=-5*Math.PI/8 },
        };
        /// <summary>
        /// N is the corner count and Th0 the angle of corner 0. Corners follow counterclockwise at
        /// steps of 2π/N on the unit circle, so Square's -3π/4 puts corner 0 at (-0.707, -0.707).
        /// </summary>
        private class TileDef
        {
            public string Name; public TilePatternsBuiltIn Tp; public int N; public double Th0;
        }

        /// <summary>
        /// Returns n points evenly spaced counterclockwise on a circle of radius r, the first at
        /// angle th0 + phase. With a tile's N, Th0 and r = 1 these are the tile corners, in the
        /// order Polar's sector index assumes.
        /// </summary>
        private static List<PV> Reg(int n, double th0, double r = 1, double phase = 0)
        {
            var l = new List<PV>();
            for (int i = 0; i < n; i++)
            {
                double a = th0 + phase + i * 2 * Math.PI / n;
                l.Add(new PV(r * Math.Cos(a), r * Math.Sin(a)));
            }
            return l;
        }

        /// <summary>
        /// Apothem of a regular n-gon with circumradius 1, the distance from the centre to an edge
        /// midpoint: Apo(4) ≈ 0.707, Apo(6) ≈ 0.866.
        /// </summary>
        private static double Apo(int n) { return Math.Cos(Math.PI / n); }

        /// <summary>The outline of an n-point star: outer and inner points alternating.</summary>
        private static List<PV> Star(int n, double ro, double ri, double a0)
        {
            // Returns 2n points: outer point i sits at a0 + i·2π/n and radius ro, followed by an
            // inner point half a step further on at radius ri. The list therefore runs
            // counterclockwise around the star.
            var l = new List<PV>();
            for (int i = 0; i < n; i++)
            {
                double o = a0 + i * 2 * Math.PI / n, n2 = o + Math.PI / n;
                l.Add(new PV(ro * Math.Cos(o), ro * Math.Sin(o)));
                l.Add(new PV(ri * Math.Cos(n2), ri * Math.Sin(n2)));
            }
            return l;
        }

        // A point scaled by a parameter of the pattern
        private static List<PV> Sc(List<PV> l, string s) { return l.Select(v => v.S(s)).ToList(); }
        /// <summary>
        /// Scales the coordinates by a fixed factor but keeps Scale and Layer, so parameter-driven
        /// scaling still applies on top. Double Frame uses this for an inner outline at 0.82 of the
        /// band outline.
        /// </summary>
        private static List<PV> Mul(List<PV> l, double f) { return l.Select(v => new PV(v.X * f, v.Y * f, v.Scale, v.Layer)).ToList(); }

        private static double Ang(PV v) { return Math.Atan2(v.Y, v.X); }

        /// <summary>Annular frame: outer[i] -> outer[i+1] -> inner[i+1] -> inner[i].</summary>
        private static List<List<PV>> Ring(List<PV> outer, List<PV> inner)
        {
            // Fills the band between an outer and an inner closed outline. It makes quads when
            // both outlines have matching vertices at matching angles, and otherwise zips
            // triangles together by angle. The sweep relies on both outlines running
            // counterclockwise around the origin, as Reg and Star produce them.
            var r = new List<List<PV>>();
            // same orientation and the same star order (like Rub el Hizb): no travel
            if (outer.Count == inner.Count)
            {
                // Every inner vertex must lie in the same direction as the outer vertex with the
                // same index, within 1e-6 radians after wrapping.
                bool same = true;
                for (int i = 0; i < outer.Count && same; i++)
                    same = Math.Abs(Norm(Ang(outer[i]) - Ang(inner[i]))) < 1e-6;
                if (same) { for (int i = 0; i < outer.Count; i++) { int j = (i + 1) % outer.Count; r.Add(new List<PV> { outer[i], outer[j], inner[j], inner[i] }); } return r; }
            }
            // different orientation: a travelling seam between the two outlines
            double start = Ang(outer[0]);
            // Measures each angle from outer[0], wrapped into [0, 2π). Tiny negatives from
            // rounding become 0, so a vertex at the start angle is not pushed to the far end.
            Func<PV, double> rel = v => { double a = Norm(Ang(v) - start); return a < -1e-9 ? a + 2 * Math.PI : (a < 0 ? 0 : a); };
            var ao = outer.Select(v => new { v, a = rel(v) }).ToList();
            // A copy of outer[0] at 2π closes the outer loop, so the sweep ends where it began.
            ao.Add(new { v = outer[0], a = 2 * Math.PI });
            int seam = 0; double dmin = double.MaxValue;
            // Rotates the inner outline to start at its vertex with the smallest angle after
            // outer[0]; it is then closed the same way, with its first vertex repeated at +2π.
            for (int i = 0; i < inner.Count; i++) { double a = rel(inner[i]); if (a < dmin) { dmin = a; seam = i; } }
            var ai = new List<PV>();
            for (int i = 0; i < inner.Count; i++) ai.Add(inner[(seam + i) % inner.Count]);
            var air = ai.Select(v => rel(v)).ToList();
            ai.Add(ai[0]); air.Add(air[0] + 2 * Math.PI);
            int p = 0, q = 0;
            // Zipper merge: each step advances whichever outline has the next vertex at the
            // smaller angle, with ties going to the outer one. It emits a triangle from two
            // consecutive points on that outline plus the current point on the other. A square
            // with an 8-point star inside takes 4 + 16 = 20 steps.
            while (p < ao.Count - 1 || q < ai.Count - 1)
            {
                bool fo = p < ao.Count - 1 && (q >= ai.Count - 1 || ao[p + 1].a <= air[q + 1] + 1e-9);
                List<PV> tri;
                if (fo) { tri = new List<PV> { ao[p].v, ao[p + 1].v, ai[q] }; p++; }
                else { tri = new List<PV> { ao[p].v, ai[q + 1], ai[q] }; q++; }
                // Drops degenerate triangles whose points coincide or are collinear.
                if (Math.Abs(Area(tri)) > 1e-5) r.Add(tri);
            }
            return r;
        }

        /// <summary>
        /// Signed shoelace area; it is positive when the points run counterclockwise.
        /// </summary>
        private static double Area(List<PV> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++) { var a = p[i]; var b = p[(i + 1) % p.Count]; s += a.X * b.Y - b.X * a.Y; }
            return s / 2;
        }

        /// <summary>
        /// Wraps an angle into (-π, π].
        /// </summary>
        private static double Norm(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a <= -Math.PI) a += 2 * Math.PI;
            return a;
        }

        //============================================================================
        // The library
        //============================================================================
        private static List<Pat> lib;
        /// <summary>
        /// Built on first access and reused afterwards. Get returns null for an unknown id.
        /// </summary>
        public static List<Pat> All { get { if (lib == null) lib = Make(); return lib; } }
        public static Pat Get(string id) { return All.FirstOrDefault(p => p.Id == id); }

        /// <summary>
        /// Starts a pattern with the tile's shape data and the parameters every pattern has: Frame
        /// Depth at 100 mm and three material references. The id joins the lower-cased tile name
        /// and the local id, e.g. "square-frame", so local ids repeat across tiles but full ids
        /// stay distinct.
        /// </summary>
        private static Pat New(TileDef t, string id, string name, string group, string desc)
        {
            var p = new Pat
            {
                Id = t.Name.ToLower() + "-" + id, Name = name, Group = group, Tile = t.Name,
                Tp = t.Tp, N = t.N, Th0 = t.Th0, Desc = desc
            };
            p.Params.Add(new PDef { Name = pDepth, Spec = SpecTypeId.Length,  Group = GroupTypeId.Geometry, Value = 100 * MM });
            p.Params.Add(new PDef { Name = mFrame, Spec = SpecTypeId.Reference.Material, Group = GroupTypeId.Materials });
            p.Params.Add(new PDef { Name = mPanel, Spec = SpecTypeId.Reference.Material, Group = GroupTypeId.Materials });
            p.Params.Add(new PDef { Name = mGlass, Spec = SpecTypeId.Reference.Material, Group = GroupTypeId.Materials });
            return p;
        }

        private static void Glass(Pat p)
        {
            var sp = SpecTypeId.Length;
            // Adds the glass parameters only once, so several glass pieces in one pattern share
            // them.
            if (p.Params.Any(x => x.Name == pGOff)) return;
            p.Params.Add(new PDef { Name = pGOff, Spec = sp, Group = GroupTypeId.Geometry, Value = 50 * MM });
            p.Params.Add(new PDef { Name = pGTh,  Spec = sp, Group = GroupTypeId.Geometry, Value = 12 * MM });
            // Glass Bottom and Glass Top are formulas centred on the offset. Their stored defaults
            // agree with them: 50 − 12/2 = 44 mm and 50 + 12/2 = 56 mm.
            p.Params.Add(new PDef { Name = pGB,   Spec = sp, Group = GroupTypeId.Geometry, Formula = "Glass Offset - Glass Thickness / 2", Value = 44 * MM });
            p.Params.Add(new PDef { Name = pGT,   Spec = sp, Group = GroupTypeId.Geometry, Formula = "Glass Offset + Glass Thickness / 2", Value = 56 * MM });
        }

        private static void Ratio(Pat p, string n, double v)
        {
            // The first call for a name wins; later calls with another value are ignored. Ratios
            // are stored as plain numbers.
            if (!p.Params.Any(x => x.Name == n)) p.Params.Add(new PDef { Name = n, Spec = SpecTypeId.Number, Group = GroupTypeId.Geometry, Value = v });
        }

        private static void Len(Pat p, string n, double mm)
        {
            // Same first-wins rule as Ratio, with the value converted from millimetres to feet.
            if (!p.Params.Any(x => x.Name == n)) p.Params.Add(new PDef { Name = n, Spec = SpecTypeId.Length, Group = GroupTypeId.Geometry, Value = mm * MM });
        }

        /// <summary>A solid between two layers (bottom/top).</summary>
        private static void Solid(Pat p, List<PV> poly, string la, string lb, string mat, string role)
        { p.Pieces.Add(new Piece { Kind = PK.Solid, V = poly, LA = la, LB = lb, Mat = mat, Role = role }); }

        /// <summary>A thin sheet through its points.</summary>
        private static void Sheet(Pat p, List<PV> poly, string mat, string role)
        { p.Pieces.Add(new Piece { Kind = PK.Sheet, V = poly, Mat = mat, Role = role }); }

        /// <summary>Solids from a list of outlines.</summary>
        private static void Solids(Pat p, IEnumerable<List<PV>> polys, string la, string lb, string mat, string role)
        { foreach (var q in polys) Solid(p, q, la, lb, mat, role); }

        private static void GlassIn(Pat p, List<PV> poly)
        {
            Glass(p);
            // Glass is a solid between the Glass Bottom and Glass Top layers, so Glass Thickness
            // sets its thickness and Glass Offset sets its height.
            Solid(p, poly, pGB, pGT, mGlass, "glass");
        }

        private static List<Pat> Make()
        {
            // Generates each tile's patterns in a fixed order: basic, 3D, geometric, then an
            // Islamic set that exists only for tiles with 3, 4, 6 or 8 corners. Pieces refer to
            // layers and scale parameters by name, and Builder resolves those names later.
            var L = new List<Pat>();
            foreach (var t in Tiles)
            {
                var O = Reg(t.N, t.Th0, 1, 0);

                //--------- basic: frame + glass ------------------------------------
                var p = New(t, "frame", "Frame + Glass", "Basic", "A frame around a glass pane. Opening Ratio sets the size of the glass.");
                Ratio(p, pOpen, 0.75);
                // The frame is the band between the tile edge and the Opening Ratio outline, and
                // the glass fills that same inner outline.
                Solids(p, Ring(O, Sc(O, pOpen)), null, pDepth, mFrame, "frame");
                GlassIn(p, Sc(O, pOpen));
                L.Add(p);

                p = New(t, "solid", "Solid Panel", "Basic", "A plain cladding panel, Frame Depth thick.");
                // A null first layer means the tile corners themselves, so the panel runs from the
                // tile up to the Frame Depth layer.
                Solid(p, O, null, pDepth, mPanel, "panel");
                L.Add(p);

                p = New(t, "glass", "Glass Pane", "Basic", "Glass only, edge to edge.");
                GlassIn(p, O);
                L.Add(p);

                //--------- 3D: folds and pyramids ----------------------------------
                p = New(t, "pyramid", "Pyramid", "3D", "Every tile rises to a point at its centre (Peak Height).");
                Len(p, pPeak, 300);
                // Each face is a triangle from one tile edge to the point (0, 0) on the Peak
                // Height layer. Roles cycle from face0 to face3.
                for (int i = 0; i < t.N; i++) Sheet(p, new List<PV> { O[i], O[(i + 1) % t.N], new PV(0, 0, null, pPeak) }, mPanel, "face" + (i % 4));
                L.Add(p);

                p = New(t, "recess", "Recessed Pyramid", "3D", "Every tile sinks to a point (Peak Height, negative = inwards).");
                // Here Peak Height defaults to -300 mm, so the point lies on the other side of the
                // tile. Role numbering starts two places later than in Pyramid.
                p.Params.Add(new PDef { Name = pPeak, Spec = SpecTypeId.Length, Group = GroupTypeId.Geometry, Value = -300 * MM });
                for (int i = 0; i < t.N; i++) Sheet(p, new List<PV> { O[i], O[(i + 1) % t.N], new PV(0, 0, null, pPeak) }, mPanel, "face" + ((i + 2) % 4));
                L.Add(p);

                p = New(t, "openpyr", "Open Pyramid + Glass", "3D", "Truncated pyramid with a glass opening on top. Opening Ratio = size of the opening, Peak Height = how far it sticks out.");
                Ratio(p, pOpen, 0.45); Len(p, pPeak, 300);
                // Each side has four points, which Piece builds as a loft between its first and
                // last pair of points.
                for (int i = 0; i < t.N; i++) { int j = (i + 1) % t.N; Sheet(p, new List<PV> { O[i], O[j], O[j].S(pOpen).L(pPeak), O[i].S(pOpen).L(pPeak) }, mPanel, "face" + (i % 4)); }
                Sheet(p, O.Select(v => v.S(pOpen).L(pPeak)).ToList(), mGlass, "glass");
                L.Add(p);

                //--------- geometric: corner triangles -----------------------------
                p = New(t, "mid", "Midpoint Glass", "Geometric", "Glass through the middle of every edge, solid corner triangles.");
                var mp = new List<PV>();
                // Edge midpoints. For the square they form the diamond (0, -0.707), (0.707, 0),
                // (0, 0.707), (-0.707, 0).
                for (int i = 0; i < t.N; i++) { var a = O[i]; var b = O[(i + 1) % t.N]; mp.Add(new PV((a.X + b.X) / 2, (a.Y + b.Y) / 2)); }
                // Corner triangle i runs from the previous edge's midpoint through corner i to the
                // next midpoint, covering what the midpoint glass leaves open.
                for (int i = 0; i < t.N; i++) Solid(p, new List<PV> { mp[(i + t.N - 1) % t.N], O[i], mp[i] }, null, pDepth, mPanel, "panel");
                GlassIn(p, mp);
                L.Add(p);

                p = New(t, "double", "Double Frame", "Geometric", "Outer frame, a second inner frame and glass. Opening Ratio = outer frame, Band Ratio = inner frame.");
                Ratio(p, pOpen, 0.85); Ratio(p, pBand, 0.6);
                Solids(p, Ring(O, Sc(O, pOpen)), null, pDepth, mFrame, "frame");
                // A second frame between the Band Ratio outline and a copy of it at 0.82 of its
                // size.
                var I1 = Sc(O, pBand); var I2 = Mul(Sc(O, pBand), 0.82);
                Solids(p, Ring(I1, I2), null, pDepth, mFrame, "frame");
                GlassIn(p, Sc(O, pOpen));
                L.Add(p);

                //--------- Islamic: stars --------------------------------------------
                double A = Apo(t.N), r2 = t.Th0 + Math.PI / t.N;
                if (t.N == 4)
                {
                    // The inner radius A·cos(π/4)/cos(π/8) ≈ 0.541 is where two crossed squares of
                    // circumradius A intersect, which gives the khatam outline.
                    var kh = Star(8, A, A * Math.Cos(Math.PI / 4) / Math.Cos(Math.PI / 8), r2);
                    p = New(t, "khatam", "Islamic 8-Point Star", "Islamic",
                        "Khatam star (two crossed squares) in glass, the rest solid. The stars meet tip to tip from tile to tile (star and cross pattern).");
                    // The square has 4 points and the star 16, so Ring builds this solid border
                    // from triangles.
                    Solids(p, Ring(O, kh), null, pDepth, mPanel, "panel"); GlassIn(p, kh); L.Add(p);
                    p = New(t, "khatam-inv", "Islamic Star and Cross", "Islamic",
                        "The opposite: solid 8-point stars, glass crosses between them.");
                    Solid(p, kh, null, pDepth, mPanel, "panel"); GlassIn(p, O); L.Add(p);
                    p = New(t, "khatam-lat", "Islamic Star Lattice", "Islamic",
                        "8-point star band + border band over glass. Band Ratio = thickness of the star band, Border Ratio = border.");
                    Ratio(p, pBand, 0.82); Ratio(p, pBorder, 0.93);
                    // The star band lies between the star and its Band Ratio copy. A separate
                    // border band follows the tile edge, and glass covers the whole tile beneath
                    // both.
                    var B = Sc(kh, pBand); Solids(p, Ring(kh, B), null, pDepth, mFrame, "frame");
                    Solids(p, Ring(O, Sc(O, pBorder)), null, pDepth, mFrame, "frame"); GlassIn(p, O); L.Add(p);
                    p = New(t, "hizb", "Islamic Interlaced Squares", "Islamic",
                        "Rub el Hizb: two interlaced square bands with a centre octagon, over glass.");
                    Ratio(p, pBand, 0.84); Ratio(p, pBorder, 0.93);
                    // SQ1 points toward the corners; SQ2 is turned by π/4 toward the edge
                    // midpoints. Both sit at 0.92 of the apothem.
                    var SQ1 = Reg(4, t.Th0, A * 0.92, 0); var SQ2 = Reg(4, r2, A * 0.92, 0);
                    Solids(p, Ring(SQ1, Sc(SQ1, pBand)), null, pDepth, mFrame, "frame");
                    Solids(p, Ring(SQ2, Sc(SQ2, pBand)), null, pDepth, mFrame, "frame");
                    // The centre octagon is offset by π/8 from the edge-midpoint direction, at
                    // 0.42 of the apothem.
                    var OCO = Reg(8, r2 + Math.PI / 8, A * 0.42, 0);
                    Solids(p, Ring(OCO, Sc(OCO, pBand)), null, pDepth, mFrame, "frame");
                    Solids(p, Ring(O, Sc(O, pBorder)), null, pDepth, mFrame, "frame"); GlassIn(p, O); L.Add(p);
                    p = New(t, "rosette", "Islamic 8-Fold Rosette", "Islamic",
                        "8-point star with an inner octagon and petals, solid around, glass in the petals.");
                    Ratio(p, pBand, 0.5);
                    Solids(p, Ring(O, kh), null, pDepth, mPanel, "panel");
                    // The radius is the distance of kh[1], the star's first inner point, and the
                    // π/8 offset matches the angles of the inner points. The octagon's corners
                    // therefore point at the star's notches before Band Ratio shrinks it.
                    var petal = Reg(8, r2 + Math.PI / 8, Math.Sqrt(kh[1].X * kh[1].X + kh[1].Y * kh[1].Y), 0);
                    Solid(p, Sc(petal, pBand), null, pDepth, mPanel, "panel");
                    GlassIn(p, kh); L.Add(p);
                    // mashrabiya: only for the rectangular (4-grid) variant
                    if (t.Tp == TilePatternsBuiltIn.Rectangle)
                        foreach (int k in new int[] { 2, 3, 4 })
                        {
                            p = New(t, "mash" + k, "Mashrabiya " + k + "x" + k, "Islamic",
                                "Mashrabiya lattice of " + k + " x " + k + " openings over glass.");
                            // Bars are 0.27/(k+1) of the tile width: 0.09 for 2x2, 0.0675 for 3x3
                            // and 0.054 for 4x4. The Rectangle check keeps the grid off the
                            // Rhomboid tile, which also has four corners.
                            Grid(p, O, k, 0.27 / (k + 1)); GlassIn(p, O); L.Add(p);
                        }
                }
                else if (t.N == 6)
                {
                    // For the hexagon, A ≈ 0.866 and the inner radius is 0.866·0.5/0.866 = 0.5,
                    // where two crossed triangles meet.
                    var h6 = Star(6, A, A * Math.Cos(Math.PI / 3) / Math.Cos(Math.PI / 6), r2);
                    p = New(t, "hexagram", "Islamic 6-Point Star", "Islamic",
                        "Six-point star (hexagram) in glass, the rest solid. Stars meet at the edge midpoints.");
                    Solids(p, Ring(O, h6), null, pDepth, mPanel, "panel"); GlassIn(p, h6); L.Add(p);
                    p = New(t, "hexagram-lat", "Islamic 6-Point Star Lattice", "Islamic",
                        "Hexagram band + border band over glass.");
                    Ratio(p, pBand, 0.8); Ratio(p, pBorder, 0.93);
                    Solids(p, Ring(h6, Sc(h6, pBand)), null, pDepth, mFrame, "frame");
                    Solids(p, Ring(O, Sc(O, pBorder)), null, pDepth, mFrame, "frame"); GlassIn(p, O); L.Add(p);
                    // Twelve tips at 30° steps from r2: they alternate between edge midpoints and
                    // corner directions, all at radius A.
                    var s12 = Star(12, A, A * 0.72, r2);
                    p = New(t, "star12", "Islamic 12-Point Star", "Islamic",
                        "Twelve-point star in glass with a solid centre rosette.");
                    Ratio(p, pBand, 0.35);
                    Solids(p, Ring(O, s12), null, pDepth, mPanel, "panel");
                    // The centre rosette is a 12-gon at the star's inner radius and inner-point
                    // angles, shrunk by Band Ratio.
                    Solid(p, Sc(Reg(12, r2 + Math.PI / 12, A * 0.72, 0), pBand), null, pDepth, mPanel, "panel");
                    GlassIn(p, s12); L.Add(p);
                }
                else if (t.N == 8)
                {
                    // For the octagon, A ≈ 0.924 and the inner radius is 0.924·0.707/0.924 ≈
                    // 0.707.
                    var s8 = Star(8, A, A * Math.Cos(Math.PI / 4) / Math.Cos(Math.PI / 8), r2);
                    p = New(t, "star8", "Islamic 8-Point Star", "Islamic", "Eight-point star in glass, the rest solid.");
                    Solids(p, Ring(O, s8), null, pDepth, mPanel, "panel"); GlassIn(p, s8); L.Add(p);
                    p = New(t, "star8-lat", "Islamic 8-Point Star Lattice", "Islamic", "Eight-point star band + border band over glass.");
                    Ratio(p, pBand, 0.82); Ratio(p, pBorder, 0.93);
                    Solids(p, Ring(s8, Sc(s8, pBand)), null, pDepth, mFrame, "frame");
                    Solids(p, Ring(O, Sc(O, pBorder)), null, pDepth, mFrame, "frame"); GlassIn(p, O); L.Add(p);
                }
                else if (t.N == 3)
                {
                    // For the triangle, A = 0.5, so the tips touch the edge midpoints and the
                    // notches sit at 0.21.
                    var t3 = Star(3, A, A * 0.42, r2);
                    p = New(t, "tristar", "Islamic Tri-Star", "Islamic",
                        "Three-point star in glass (tips at the edge midpoints): together the triangles form six-point stars.");
                    Solids(p, Ring(O, t3), null, pDepth, mPanel, "panel"); GlassIn(p, t3); L.Add(p);
                    p = New(t, "tristar-lat", "Islamic Tri-Star Lattice", "Islamic", "Three-point star band + border band over glass.");
                    Ratio(p, pBand, 0.72); Ratio(p, pBorder, 0.88);
                    Solids(p, Ring(t3, Sc(t3, pBand)), null, pDepth, mFrame, "frame");
                    Solids(p, Ring(O, Sc(O, pBorder)), null, pDepth, mFrame, "frame"); GlassIn(p, O); L.Add(p);
                }
            }
            return L;
        }

        /// <summary>A mashrabiya lattice: k x k windows on the square tile.</summary>
        private static void Grid(Pat p, List<PV> tile, int k, double b)
        {
            double s = Math.Abs(tile[0].X);   // tile half-width of the square variant
            Func<double, double, PV> pt = (x, y) => new PV(x, y);
            // k windows and k+1 bars fill the full width. For k = 2 and b = 0.09: full ≈ 1.414,
            // bar ≈ 0.127 and w = (1.414 − 3·0.127)/2 ≈ 0.516.
            double full = 2 * s, w = (full - (k + 1) * b * full) / k, bar = b * full;
            var lines = new List<double>();
            // Bottom edge of each horizontal bar. For k = 2 these are -0.707, -0.064 and 0.580,
            // and the last bar ends at about +0.707.
            for (int i = 0; i <= k; i++) lines.Add(-s + i * (w + bar));
            foreach (var y in lines) Solid(p, new List<PV> { pt(-s, y), pt(s, y), pt(s, y + bar), pt(-s, y + bar) }, null, pDepth, mFrame, "frame");
            // Vertical bars run only between the horizontal bars, so the two sets never overlap.
            // There are k+1 vertical bars per row.
            for (int r = 0; r < k; r++)
            {
                var y0 = lines[r] + bar; var y1 = lines[r + 1];
                for (int c = 0; c <= k; c++)
                {
                    var x = -s + c * (w + bar);
                    Solid(p, new List<PV> { pt(x, y0), pt(x + bar, y0), pt(x + bar, y1), pt(x, y1) }, null, pDepth, mFrame, "frame");
                }
            }
        }

        //============================================================================
        // Preview vertices (relative to the tile)
        //============================================================================
        public static List<object[]> Preview(Pat p)
        {
            // Each piece becomes its role plus [x, y] pairs rounded to 4 places. A point with a
            // scale parameter has its coordinates multiplied by the factor Def returns for that
            // name; other points use a factor of 1. Layers are ignored, so the result is a flat
            // plan.
            var o = new List<object[]>();
            foreach (var pc in p.Pieces)
            {
                var v = pc.V.Select(q => { double s = q.Scale == null ? 1 : p.Def(q.Scale); return new[] { Math.Round(q.X * s, 4), Math.Round(q.Y * s, 4) }; }).ToArray();
                o.Add(new object[] { pc.Role, v });
            }
            return o;
        }

        //============================================================================
        // Build a real Revit family and load it into the project
        //============================================================================
        /// <summary>The pattern-based curtain panel family template.</summary>
        public static string Template(Application app)
        {
            // Searches the application's template path when it can be read, then the standard
            // install folder for this Revit version, subfolders included. Within a folder the
            // Metric template beats the plain one, which beats any name containing the phrase. The
            // first folder with a hit ends the search, and null means no template was found.
            var dirs = new List<string>();
            try { if (!string.IsNullOrEmpty(app.FamilyTemplatePath)) dirs.Add(app.FamilyTemplatePath); } catch { }
            // the standard location (even if File > Options still points elsewhere)
            dirs.Add(@"C:\ProgramData\Autodesk\RVT " + app.VersionNumber + @"\Family Templates");
            foreach (var dir in dirs)
            {
                if (!Directory.Exists(dir)) continue;
                List<string> all;
                // A folder that cannot be listed is skipped instead of ending the search.
                try { all = Directory.EnumerateFiles(dir, "*.rft", SearchOption.AllDirectories).ToList(); } catch { continue; }
                // the Metric panel-pattern template first, then the plain one, then any name match
                var hit = all.FirstOrDefault(x => Path.GetFileName(x).Equals("Metric Curtain Panel Pattern Based.rft", StringComparison.OrdinalIgnoreCase))
                       ?? all.FirstOrDefault(x => Path.GetFileName(x).Equals("Curtain Panel Pattern Based.rft", StringComparison.OrdinalIgnoreCase))
                       ?? all.FirstOrDefault(x => Path.GetFileName(x).IndexOf("Curtain Panel Pattern Based", StringComparison.OrdinalIgnoreCase) >= 0);
                if (hit != null) return hit;
            }
            return null;
        }

        private static ElementId Material(Document f, string name, Color c, int transp, string cls)
        {
            // Reuses a material with the same name, leaving its appearance as it is. Otherwise it
            // creates one with the given colour, transparency and class.
            var m = new FilteredElementCollector(f).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(x => x.Name == name);
            if (m != null) return m.Id;
            var id = Autodesk.Revit.DB.Material.Create(f, name);
            m = f.GetElement(id) as Material;
            m.Color = c; m.Transparency = transp; m.MaterialClass = cls;
            // A failure in these two setters does not stop creation. Transparent materials get
            // shininess 100 and smoothness 90; opaque ones get 40 and 50.
            try { m.Shininess = transp > 0 ? 100 : 40; m.Smoothness = transp > 0 ? 90 : 50; } catch { }
            return id;
        }

        /// <summary>Builds one pattern as a family and writes a .rfa file.</summary>
        public static string Build(Application app, Pat pat, string file)
        {
            // Returns null on success or a message. Once the family document exists, it is closed
            // without saving in finally, whether building succeeded or not.
            string tpl = Template(app);
            if (tpl == null) return "No “Metric Curtain Panel Pattern Based.rft” family template found (File Locations › Family Template Files).";
            // Creates the target folder first so SaveAs can write into it.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var f = app.NewFamilyDocument(tpl);
            if (f == null) return "Could not start a family from " + tpl;
            try
            {
                using (var t = new Transaction(f, "RALRETEC panel family"))
                {
                    t.Start();
                    var fho = t.GetFailureHandlingOptions();
                    // Quiet deletes warnings raised during commit; other failures are left as they
                    // are.
                    fho.SetFailuresPreprocessor(new Quiet()); t.SetFailureHandlingOptions(fho);
                    string err = BuildIn(f, pat);
                    // A failing piece rolls back the whole transaction, so nothing from this run
                    // reaches the saved file.
                    if (err != null) { t.RollBack(); return err; }
                    t.Commit();
                }
                // Overwrite, keep at most one numbered backup and delete it afterwards
                var sa = new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 };
                f.SaveAs(file, sa);
                CleanBackups(file);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
            finally { try { f.Close(false); } catch { } }
        }

        /// <summary>Deletes the numbered backups (name.NNNN.rfa) Revit writes next to
        /// a saved family, so the library never offers an older variant.</summary>
        public static void CleanBackups(string file)
        {
            try
            {
                // The wildcard also matches names like "name.old.rfa", so the regex narrows the
                // match to exactly four digits. For "square-frame.rfa", "square-frame.0001.rfa" is
                // deleted and "square-frame.old.rfa" is kept. Any I/O error ends the cleanup
                // silently.
                string dir = Path.GetDirectoryName(file), name = Path.GetFileNameWithoutExtension(file);
                foreach (var f in Directory.GetFiles(dir, name + ".*.rfa"))
                {
                    // accept only the .NNNN.rfa pattern
                    if (System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(f), "^" + System.Text.RegularExpressions.Regex.Escape(name) + @"\.\d{4}\.rfa$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        File.Delete(f);
                }
            }
            catch { }
        }

        private static string BuildIn(Document f, Pat pat)
        {
            // Order matters: tile pattern, materials and parameters come first, then geometry,
            // because Builder looks up family parameters by name. Returns null on success or the
            // first error.
            var fm = f.FamilyManager;
            // Parameter values can only be set once the family has a current type.
            if (fm.CurrentType == null) fm.NewType(pat.Name);

            // The pattern-based variant has a pattern grid on a plane LEVEL with the tile:
            // its reference points then all sit on that plane and loft cleanly.
            var grid = new FilteredElementCollector(f).WhereElementIsNotElementType()
                .FirstOrDefault(e => e.Category != null && e.Category.Id.Value == (long)BuiltInCategory.OST_PatternGrid);
            if (grid == null) return "The template has no tile pattern grid.";

            // Switch the grid to the tile pattern of the pattern
            if (pat.Tp != TilePatternsBuiltIn.Rectangle)
            {
                // For Rectangle the grid keeps the template's type. Other shapes change the grid's
                // type, and Regenerate updates the placement points before they are counted below.
                var tp = f.Settings.TilePatterns.GetTilePattern(pat.Tp);
                if (tp == null) return "Revit has no " + pat.Tp + " tile pattern.";
                grid.ChangeTypeId(tp.Id);
                f.Regenerate();
            }
            // Any failure here, including a null parameter, is ignored.
            try { f.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_ALWAYS_VERTICAL).Set(1); } catch { }

            // Materials are created before the parameters, so material parameters can be set to
            // their ids.
            ElementId glassMat = Material(f, "AQ Glass", new Color(150, 190, 210), 70, "Glass");
            ElementId frameMat = Material(f, "AQ Aluminium Frame", new Color(60, 62, 66), 0, "Metal");
            ElementId panelMat = Material(f, "AQ Metal Panel", new Color(176, 141, 87), 0, "Metal");

            // Parameters: values first, formulas (they reference) last
            foreach (var a in pat.Params)
            {
                // Reuses an existing parameter of the same name. A material reference gets the
                // material that matches its parameter name, and plain values are set now while
                // formulas wait.
                var par = fm.get_Parameter(a.Name) ?? fm.AddParameter(a.Name, a.Group, a.Spec, a.Instance);
                if (a.Spec == SpecTypeId.Reference.Material)
                    fm.Set(par, a.Name == mGlass ? glassMat : (a.Name == mFrame ? frameMat : panelMat));
                else if (a.Formula == null)
                {
                    // Integer specs take an int; every other non-formula value goes in as a double
                    // (feet for lengths, a plain number for ratios).
                    if (a.Spec == SpecTypeId.Int.Integer) fm.Set(par, (int)a.Value); else fm.Set(par, a.Value);
                }
            }
            // Formulas are set only after every value exists, since Glass Bottom and Glass Top
            // refer to Glass Offset and Glass Thickness.
            foreach (var a in pat.Params.Where(x => x.Formula != null)) fm.SetFormula(fm.get_Parameter(a.Name), a.Formula);

            // Identity parameters store the number 1 and the full pattern id, e.g. "square-frame".
            var vp = fm.get_Parameter(pVer) ?? fm.AddParameter(pVer, GroupTypeId.IdentityData, SpecTypeId.Int.Integer, false);
            fm.Set(vp, 1);
            var ip = fm.get_Parameter(pId) ?? fm.AddParameter(pId, GroupTypeId.IdentityData, SpecTypeId.String.Text, false);
            fm.Set(ip, pat.Id);
            f.Regenerate();

            // The tile reference points, in placement order
            var P = new FilteredElementCollector(f).OfClass(typeof(ReferencePoint)).Cast<ReferencePoint>()
                .Where(p => AdaptiveComponentFamilyUtils.IsAdaptivePlacementPoint(f, p.Id))
                .OrderBy(p => AdaptiveComponentFamilyUtils.GetPlacementNumber(f, p.Id)).ToList();
            // Points are sorted by placement number, so index k matches corner k of Reg's outline.
            // The count must equal N, e.g. 6 for the hexagon tile.
            if (P.Count != pat.N) return "The tile has " + P.Count + " points, the pattern expects " + pat.N + ".";

            var b = new Builder(f, pat, P);
            int built = 0;
            foreach (var pc in pat.Pieces)
            {
                string err = null;
                // Exceptions become messages; the piece number and role say which piece failed.
                try { err = b.Piece(pc); } catch (Exception ex) { err = ex.Message; }
                if (err != null) return "Piece " + (built + 1) + " (" + pc.Role + "): " + err;
                built++;
                if (built % 8 == 0) f.Regenerate();
            }
            f.Regenerate();
            return null;
        }

        //============================================================================
        // Layered reference geometry: NewCurveByPoints reference lines and
        // NewPointOnEdge / PointOnPlane points
        //============================================================================

        // One layer of the tile. A named layer is an offset copy of the tile corners
        // (PointOnPlane.NewPointOnPlane), associated with its family parameter.
        private class Layer
        {
            /// <summary>
            /// Null for the base layer, whose corners are the placement points themselves.
            /// </summary>
            public string Off;
            public List<ReferencePoint> C;   // the tile corners at this level
            public ReferencePoint Ctr;       // the tile centre
        }

        /// <summary>
        /// Builds every piece of a pattern into a family document. Every derived
        /// point is a construction point on a reference line; a named layer is an
        /// offset copy of the tile corners whose offset is tied to a family parameter.
        /// </summary>
        private class Builder
        {
            private readonly Document f;
            private readonly FamilyManager fm;
            private readonly Pat pat;
            private readonly List<ReferencePoint> P;
            /// <summary>
            /// Caches keyed by layer name, by point key (see Pt and PtEdge) and by ordered point-id
            /// pair. A vertex shared by several pieces becomes one reference point, so their edges
            /// meet on the same lines.
            /// </summary>
            private readonly Dictionary<string, Layer> layers = new Dictionary<string, Layer>();
            private readonly Dictionary<string, ReferencePoint> pts = new Dictionary<string, ReferencePoint>();
            private readonly Dictionary<string, CurveByPoints> lines = new Dictionary<string, CurveByPoints>();
            /// <summary>
            /// The same unit outline as Make's O; Polar measures pattern points against it.
            /// </summary>
            private readonly List<PV> reg;
            public int Forms;

            public Builder(Document f, Pat pat, List<ReferencePoint> corners)
            {
                this.f = f; fm = f.FamilyManager; this.pat = pat; P = corners;
                // the regular n-gon the tile corners correspond to
                reg = PanelLib.Reg(pat.N, pat.Th0, 1, 0);
            }

            private FamilyParameter Par(string n) { return fm.get_Parameter(n); }

            /// <summary>A reference line through two points (cached).</summary>
            private CurveByPoints Ln(ReferencePoint a, ReferencePoint b)
            {
                // The key is the ordered id pair; LnRef also checks the reversed pair.
                string k = a.Id.Value + "-" + b.Id.Value;
                CurveByPoints c;
                if (lines.TryGetValue(k, out c)) return c;
                var arr = new ReferencePointArray(); arr.Append(a); arr.Append(b);
                c = f.FamilyCreate.NewCurveByPoints(arr); c.IsReferenceLine = true;
                lines[k] = c; return c;
            }

            private Reference LnRef(ReferencePoint a, ReferencePoint b)
            {
                CurveByPoints c;
                // Reuses a line already made from b to a, so two pieces sharing an edge in
                // opposite directions refer to the same line.
                if (lines.TryGetValue(b.Id.Value + "-" + a.Id.Value, out c)) return c.GeometryCurve.Reference;
                return Ln(a, b).GeometryCurve.Reference;
            }

            /// <summary>A construction point at a fractional position along a reference
            /// line, associated with a family parameter when given.</summary>
            private ReferencePoint On(CurveByPoints c, double t, string param)
            {
                // t is a normalised position from the line's start, so 0.5 is the midpoint. With a
                // parameter name, the point's position along the line is associated with that
                // family parameter; if either parameter is absent, the point stays at t.
                var pl = new PointLocationOnCurve(PointOnCurveMeasurementType.NormalizedCurveParameter, t,
                    PointOnCurveMeasureFrom.Beginning);
                var rp = f.FamilyCreate.NewReferencePoint(
                    f.Application.Create.NewPointOnEdge(c.GeometryCurve.Reference, pl));
                if (param != null)
                {
                    var fp = Par(param);
                    var dp = rp.get_Parameter(BuiltInParameter.POINT_ELEMENT_NORMALIZED_CURVE_PARAMATER);
                    if (fp != null && dp != null) fm.AssociateElementParameterToFamilyParameter(dp, fp);
                }
                f.Regenerate(); return rp;
            }

            /// <summary>A layer: an offset copy of the corners on their planes (NewPointOnPlane),
            /// with a named layer's offset tied to its family parameter.</summary>
            private Layer Lay(string off)
            {
                // null and "" share the key "" and mean the base layer. A named layer adds one
                // point per corner on that corner's own XY plane, sets its offset to the value Def
                // gives for the name and ties it to the family parameter. Changing e.g. Frame
                // Depth then moves the whole layer.
                string key = off ?? "";
                Layer l;
                if (layers.TryGetValue(key, out l)) return l;
                l = new Layer { Off = off, C = new List<ReferencePoint>() };
                if (off == null) l.C.AddRange(P);
                else
                {
                    var fp = Par(off);
                    foreach (var c in P)
                    {
                        // a point on the corner's own XY plane
                        var pl = Autodesk.Revit.DB.PointOnPlane.NewPointOnPlane(
                            f, c.GetCoordinatePlaneReferenceXY(), c.Position, c.GetCoordinateSystem().BasisX);
                        var s = f.FamilyCreate.NewReferencePoint(pl);
                        var dp = s.get_Parameter(BuiltInParameter.REF_PLANE_PARAM_OFFSET);
                        if (dp != null)
                        {
                            // the default value first, then tied to the family parameter
                            double fv = pat.Def(off);
                            // A read-only offset keeps its placed value but is still associated
                            // below.
                            if (!dp.IsReadOnly) dp.Set(fv);
                            if (fp != null) fm.AssociateElementParameterToFamilyParameter(dp, fp);
                        }
                        l.C.Add(s);
                    }
                    f.Regenerate();
                }
                return layers[key] = l;
            }

            /// <summary>The tile centre, built as a chain of points on reference lines.</summary>
            private ReferencePoint Ctr(Layer l)
            {
                // Averages the corners step by step. The midpoint of C0 and C1 is the mean of two;
                // moving 1/3 of the way to C2 gives the mean of three, and 1/4 toward C3 the mean
                // of four. The result is cached per layer.
                if (l.Ctr != null) return l.Ctr;
                // start at the midpoint of the first edge
                var a = PtEdge(l, 0, 0.5, l.Off);
                for (int i = 2; i < l.C.Count; i++) a = On(Ln(a, l.C[i]), 1.0 / (i + 1), null);
                return l.Ctr = a;
            }

            /// <summary>Express a pattern point in the tile's own frame: edge k, a fraction
            /// a along the edge from corner k to corner k+1 (a = 0 is corner k), and the
            /// ratio r of its distance from the centre to that edge point's.</summary>
            private void Polar(PV v, out int k, out double a, out double r)
            {
                // Square example: the point (0, -0.707) has angle -π/2, so u = π/4 and k = 0. The
                // ray meets edge 0 at a = 0.5, the hit point is (0, -0.707) and r = 1.
                int n = pat.N;
                double R = Math.Sqrt(v.X * v.X + v.Y * v.Y);
                if (R < 1e-9) { k = 0; a = 0; r = 0; return; }
                double u = Math.Atan2(v.Y, v.X) - pat.Th0;
                while (u < 0) u += 2 * Math.PI;
                while (u >= 2 * Math.PI) u -= 2 * Math.PI;
                // Sector k is the wedge between corners k and k+1. The 1e-9 keeps a point lying
                // exactly in corner k+1's direction from falling back into sector k through
                // rounding.
                k = (int)Math.Floor(u / (2 * Math.PI / n) + 1e-9) % n;
                var A = reg[k]; var B = reg[(k + 1) % n];
                double ex = B.X - A.X, ey = B.Y - A.Y;
                // a solves cross(v, A + a·(B − A)) = 0: the place where the ray from the centre
                // through v crosses edge k.
                double t1 = v.X * A.Y - v.Y * A.X, t2 = v.X * ey - v.Y * ex;
                a = Math.Abs(t2) < 1e-12 ? 0 : -t1 / t2;
                // Values within 1e-4 of 0 or 0.5 are snapped, and a near 1 becomes corner k+1.
                // Points that differ only by rounding then produce the same cache key in Pt.
                if (a < 1e-4) a = 0; if (a > 0.9999) { a = 0; k = (k + 1) % n; }
                if (Math.Abs(a - 0.5) < 1e-4) a = 0.5;
                double hx = A.X + a * ex, hy = A.Y + a * ey;
                if (a == 0) { var c = reg[k]; hx = c.X; hy = c.Y; }
                // r is the point's distance divided by the hit point's distance. A value near 1 is
                // snapped to 1, so the edge point itself is reused.
                r = R / Math.Sqrt(hx * hx + hy * hy);
                if (Math.Abs(r - 1) < 1e-4) r = 1;
            }

            /// <summary>A construction point at a pattern point: a corner, a point on a
            /// tile edge, or a point on the line from the centre to such a point.</summary>
            public ReferencePoint Pt(PV v, string layer)
            {
                // Resolves to the centre when r = 0, to a corner when t = 0, and otherwise to an
                // edge point. When r is not 1, it then takes a point at fraction r from the centre
                // toward that point. The key ignores Scale, so scaled and unscaled points share
                // one base point.
                Layer l = Lay(layer);
                int k; double t, r;
                Polar(v, out k, out t, out r);
                string key = layer + "|" + k + "|" + t.ToString("0.######") + "|" + r.ToString("0.######");
                ReferencePoint p;
                if (!pts.TryGetValue(key, out p))
                {
                    if (r == 0) { p = Ctr(l); }
                    else
                    {
                        var e = t == 0 ? l.C[k] : PtEdge(l, k, t, layer);
                        p = r == 1 ? e : On(Ln(Ctr(l), e), r, null);
                    }
                    pts[key] = p;
                }
                // a scaled point lies on the line from the centre, tied to its scale parameter
                if (v.Scale == null || r == 0) return p;
                string ks = key + "|" + v.Scale;
                ReferencePoint q;
                if (!pts.TryGetValue(ks, out q))
                {
                    // The scaled point starts at the default ratio along the line from the centre,
                    // and its position along it is tied to the scale parameter. A centre point
                    // (r = 0) has no direction to scale along and is returned unscaled.
                    q = On(Ln(Ctr(l), p), pat.Def(v.Scale), v.Scale); pts[ks] = q;
                }
                return q;
            }

            /// <summary>A point on the edge from corner k to corner k+1.</summary>
            private ReferencePoint PtEdge(Layer l, int k, double a, string layer)
            {
                // Keyed by layer, edge and fraction, so an edge midpoint wanted by both Ctr and a
                // pattern point is created once.
                string key = layer + "|e" + k + "|" + a.ToString("0.######");
                ReferencePoint p;
                if (!pts.TryGetValue(key, out p))
                {
                    p = On(Ln(l.C[k], l.C[(k + 1) % l.C.Count]), a, null);
                    pts[key] = p;
                }
                return p;
            }

            /// <summary>Reference lines around a closed polygon.</summary>
            private ReferenceArray Loop(List<ReferencePoint> ps)
            {
                // drop repeated points and the closing duplicate at the end
                var list = new List<ReferencePoint>();
                foreach (var p in ps) if (list.Count == 0 || list[list.Count - 1].Id != p.Id) list.Add(p);
                if (list.Count > 1 && list[0].Id == list[list.Count - 1].Id) list.RemoveAt(list.Count - 1);
                var a = new ReferenceArray();
                // Each edge joins a point to the next one, and the last edge closes back to the
                // first.
                for (int i = 0; i < list.Count; i++) a.Append(LnRef(list[i], list[(i + 1) % list.Count]));
                return a;
            }

            /// <summary>Ties a form's material to a family parameter.</summary>
            private void Mat(Autodesk.Revit.DB.GenericForm g, string mat)
            {
                // If the form, the material name, the family parameter or the form's material
                // parameter is absent, the form keeps its own material. Association failures are
                // ignored.
                if (g == null || mat == null) return;
                var fp = Par(mat);
                var mp = g.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                if (fp != null && mp != null) { try { fm.AssociateElementParameterToFamilyParameter(mp, fp); } catch { } }
            }

            /// <summary>One piece: a loft between two layers, or a sheet through its points.</summary>
            public string Piece(Piece pc)
            {
                // A solid takes every outline point twice, on layer LA and on LB, and lofts the
                // two loops; a null LA is the tile itself. A sheet places each point on its own
                // layer. Returns null on success or a short message.
                Autodesk.Revit.DB.GenericForm g;
                if (pc.Kind == PK.Solid)
                {
                    var A = pc.V.Select(v => Pt(v, pc.LA)).ToList();
                    var B = pc.V.Select(v => Pt(v, pc.LB)).ToList();
                    var ln = new ReferenceArrayArray(); ln.Append(Loop(A)); ln.Append(Loop(B));
                    g = f.FamilyCreate.NewLoftForm(true, ln);
                }
                else
                {
                    var V = pc.V.Select(v => Pt(v, v.Layer)).ToList();
                    if (V.Count == 4)
                    {
                        // quadrilateral: a loft between two opposite edges
                        // (a cap form would triangulate this polygon)
                        var lp = new ReferenceArrayArray();
                        var e1 = new ReferenceArray(); e1.Append(LnRef(V[0], V[1]));
                        // The second edge runs from V3 to V2, so both edges point in the same
                        // direction across the quad.
                        var e2 = new ReferenceArray(); e2.Append(LnRef(V[3], V[2]));
                        lp.Append(e1); lp.Append(e2);
                        g = f.FamilyCreate.NewLoftForm(true, lp);
                    }
                    else
                        g = f.FamilyCreate.NewFormByCap(true, Loop(V));
                }
                if (g == null) return "a form could not be made";
                Mat(g, pc.Mat); Forms++;
                return null;
            }
        }

        private class Quiet : IFailuresPreprocessor
        {
            /// <summary>
            /// Deletes each warning and continues; failures of higher severity are left untouched.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (FailureMessageAccessor m in a.GetFailureMessages())
                    if (m.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(m);
                return FailureProcessingResult.Continue;
            }
        }
    }
}
