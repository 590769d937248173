/*
 * Places annotations in Revit elevation and plan views and returns how many were created. Each
 * method builds a view frame with Frame, collects planar faces of walls, ceilings, levels or
 * scheme elements, and filters them by normal direction and by position inside the frame. It then
 * creates tags, notes or dimensions through Dim at offsets outside the drawn band, sized by Pap. A
 * failure on one annotation is caught, so the remaining annotations are still attempted. All
 * creation calls run against c.Doc, which must be open for changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    public static partial class Drawings
    {
        static int SchemeTagsElev(Ctx c, View v, JObject a)
        {   // tag or note each facing face of the scheme elements, beside the
            // view on its own side, stacked downward one label step apart
            var doc = c.Doc;
            var fr = Frame(v);
            // A missing mode gives "mat". Any value other than "text" or "tag" falls through to
            // material tagging, and so does "tag" when the type id is not a FamilySymbol.
            string mode = (string)a["mode"] ?? "mat";   // mat | tag | text
            var ty = Id(a["type"]);
            var hs = FacingFaces(c, v, fr, c.SCat == BuiltInCategory.OST_Walls);
            if (hs.Count == 0) return 0;
            // mid splits the faces into a left and a right column by their position along fr.R. n
            // is a double and is cast to int on return.
            double mid = (fr.xL + fr.xR) / 2, step = Pap(v, 7), n = 0;
            var info = hs.Select(h =>
            {
                var ct = FaceCenter(h.Item2.F);
                return new { E = h.Item1, H = h.Item2, P = ct, X = ct.DotProduct(fr.R), Y = ct.DotProduct(fr.U) };
            }).ToList();
            // Each column is sorted top-down so the prev tracking below can only push labels down.
            // For example, with step 2 and faces at Y 10, 9.5 and 3, the labels go to Y 10, 8 and
            // 3.
            var sides = new[] {
                info.Where(r => r.X < mid).OrderByDescending(r => r.Y).ToList(),
                info.Where(r => r.X >= mid).OrderByDescending(r => r.Y).ToList() };
            foreach (var sd in sides)
            {
                // prev resets for each column, so the two columns stack independently.
                double prev = double.MaxValue;
                foreach (var r in sd)
                {   // keep a label step below the label above; the leader
                    // still ends on the face's own centre
                    double yf = Math.Min(r.Y, prev - step);
                    prev = yf;
                    // The same mid test as the column split decides which side of the view the
                    // label sits on.
                    double go = r.X < mid ? fr.xL - Pap(v, 14) : fr.xR + Pap(v, 14);  // outside the drawn band
                    var pos = fr.At(go, yf);
                    try
                    {
                        string txt = null;
                        if (mode == "text")
                        {   // walls: the scheme parameter; otherwise the
                            // face's material name
                            txt = c.SCat == BuiltInCategory.OST_Walls
                                ? Get(r.E, c.SParam, c.SPid) : null;
                            // Non-wall elements, and walls whose scheme parameter returned null,
                            // take the name of the face's material instead.
                            if (txt == null && doc.GetElement(((Face)r.H.F)
                                    .MaterialElementId) is Material m) txt = m.Name;
                            // Faces with no usable text are skipped without being counted.
                            if (string.IsNullOrWhiteSpace(txt)) continue;
                            CodeNote(c, v, txt, pos, r.P);
                            n++;
                            continue;
                        }
                        IndependentTag t;
                        // A type-based tag is attached to the whole element. Otherwise a material
                        // tag is attached to the face's own reference.
                        if (mode == "tag" && doc.GetElement(ty) is FamilySymbol)
                            t = IndependentTag.Create(doc, ty, v.Id, new Reference(r.E),
                                true, TagOrientation.Horizontal, pos);
                        else
                            t = IndependentTag.Create(doc, v.Id, r.H.R,
                                true, TagMode.TM_ADDBY_MATERIAL,
                                TagOrientation.Horizontal, pos);
                        if (t == null) continue;
                        // Outside "tag" mode, the requested type is applied after creation. If the
                        // change fails, the tag keeps its default type.
                        if (mode != "tag" && doc.GetElement(ty) != null
                            && t.GetTypeId() != ty)
                            try { t.ChangeTypeId(ty); } catch { }
                        // A failure to place the leader does not remove the tag, and the tag is
                        // still counted.
                        try
                        {   // leader ends on the face's centre
                            t.LeaderEndCondition = LeaderEndCondition.Free;
                            t.SetLeaderEnd(t.GetTaggedReferences().First(), r.P);
                        }
                        catch { }
                        n++;
                    }
                    catch { }
                }
            }
            return (int)n;
        }

        /// <summary>
        /// Returns 0, 1 or 2: one height dimension and one overall-width dimension at most.
        /// </summary>
        static int ElevDims(Ctx c, View v)
        {   // elevation: height from the base level (the room's, else the last
            // level at the view bottom) to the lowest ceiling underside above
            // it, or else the next level; overall width between the outermost
            // wall faces
            var doc = c.Doc;
            var fr = Frame(v);
            int n = 0;
            var levs = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.Elevation).ToList();
            // The room is looked up by the numeric value of the view id.
            var ro = c.RoomOf.TryGetValue(v.Id.Value, out var rm) ? rm : null;
            // Fallback order: the room's level, then the highest level at or below fr.yB plus 300
            // mm, then the lowest level. For example, with levels at 0 and 3000 mm and fr.yB at
            // 2800 mm, the 3100 mm cutoff selects the 3000 mm level.
            Level lo = ro?.Level
                ?? levs.Where(l => l.Elevation <= fr.yB + 300 * MM).LastOrDefault()
                ?? levs.FirstOrDefault();
            if (lo != null)
            {
                Reference top = null;
                double topZ = double.MaxValue;
                foreach (HostObject ho in new FilteredElementCollector(doc, v.Id)
                    .OfCategory(BuiltInCategory.OST_Ceilings)
                    .WhereElementIsNotElementType().OfType<HostObject>())
                {   // lowest horizontal ceiling underside past 500 mm
                    IList<Reference> bots;
                    try { bots = HostObjectUtils.GetBottomFaces(ho); }
                    catch { continue; }
                    foreach (var br in bots)
                    {
                        var pf = ho.GetGeometryObjectFromReference(br) as PlanarFace;
                        // Only faces whose normal is within about 8° of vertical count, which
                        // means horizontal undersides.
                        if (pf == null || Math.Abs(pf.FaceNormal.Z) < .99) continue;
                        double z = pf.Origin.Z;
                        // The 500 mm margin skips faces at or just above the base level. Of the
                        // faces that pass, the lowest one is kept.
                        if (z > lo.Elevation + 500 * MM && z < topZ)
                        {
                            topZ = z;
                            top = br;
                        }
                    }
                }
                if (top == null)
                {   // no ceiling above: the next level
                    var s = levs.FirstOrDefault(l => l.Elevation > lo.Elevation + 500 * MM);
                    if (s != null)
                    {
                        // The level itself becomes the top reference, and its elevation replaces
                        // the ceiling height.
                        top = new Reference(s);
                        topZ = s.Elevation;
                    }
                }
                if (top != null)
                {
                    double xd = fr.xR + Pap(v, 6);
                    try
                    {
                        // Dimension-line ends extend 0.1 past both references so the line spans
                        // them fully.
                        if (Dim(c, v, fr.At(xd, lo.Elevation - .1),
                            fr.At(xd, topZ + .1),
                            new List<Reference> { new Reference(lo), top }) != null) n++;
                    }
                    catch { }
                }
            }
            // Wall faces are kept only when they lie within the view's width plus or minus 20 mm
            // and have a horizontal normal.
            var rs = new List<FaceHit>();
            foreach (Element rw in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Wall)))
                rs.AddRange(Faces(rw, v, fr.R).Where(h =>
                    h.Pos > fr.xL - 20 * MM && h.Pos < fr.xR + 20 * MM
                    && Math.Abs(h.F.FaceNormal.Z) < .01));
            // overall width: outermost wall faces, only past 300 mm
            if (rs.Count >= 2)
            {
                // The left end prefers the leftmost face whose normal points along fr.R. The right
                // end prefers the rightmost face whose normal points against fr.R. Either falls
                // back to the extreme face of any orientation.
                var lo2 = rs.Where(h => h.F.FaceNormal.DotProduct(fr.R) > 0)
                            .OrderBy(h => h.Pos).FirstOrDefault()
                    ?? rs.OrderBy(h => h.Pos).First();
                var hi2 = rs.Where(h => h.F.FaceNormal.DotProduct(fr.R) < 0)
                            .OrderBy(h => h.Pos).LastOrDefault()
                    ?? rs.OrderBy(h => h.Pos).Last();
                // If both ends resolve to the same face, or the faces are within 300 mm of each
                // other, no width dimension is made.
                if (hi2.Pos - lo2.Pos > 300 * MM)
                    try
                    {
                        double yd = fr.yB - Pap(v, 11);
                        if (Dim(c, v, fr.At(lo2.Pos - .1, yd), fr.At(hi2.Pos + .1, yd),
                            new List<Reference> { lo2.R, hi2.R }) != null) n++;
                    }
                    catch { }
            }
            return n;
        }

        /// <summary>
        /// Returns 1 if the chain dimension was created, otherwise 0.
        /// </summary>
        static int ElevChain(Ctx c, View v)
        {   // chain dim across every vertical face of the scheme elements,
            // below the view
            var fr = Frame(v);
            var refs = new List<KeyValuePair<double, Reference>>();
            foreach (var el in SchemeEls(c, v))
                foreach (var h in Faces(el, v, fr.R).Where(x => x.Pos > fr.xL - 20 * MM
                    && x.Pos < fr.xR + 20 * MM && Math.Abs(x.F.FaceNormal.Z) < .01))
                    refs.Add(new KeyValuePair<double, Reference>(h.Pos, h.R));
            var u = Distinct(refs);
            // At least three entries must remain after Distinct. The line ends come from the
            // unreduced refs list.
            if (u.Count < 3) return 0;
            double yf = fr.yB - Pap(v, 5);
            var lo = refs.Min(h => h.Key) - .1;
            var hi = refs.Max(h => h.Key) + .1;
            try
            {
                return Dim(c, v, fr.At(lo, yf), fr.At(hi, yf), u) != null ? 1 : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Geo supplies the geometry. Non-solids, empty solids, non-planar faces, faces without a
        /// Reference and faces with any vertical tilt are dropped, and so are faces whose edges
        /// yield no points.
        /// </summary>
        static List<FI> VertFaces(IEnumerable<Element> els, View v)
        {   // vertical planar faces with their tessellated edge points
            var res = new List<FI>();
            foreach (var el in els)
                foreach (var o in Geo(el, v, false))
                {
                    if (!(o is Solid so) || so.Faces.Size == 0) continue;
                    foreach (Face fc in so.Faces)
                    {
                        var pf = fc as PlanarFace;
                        if (pf == null || pf.Reference == null
                            || Math.Abs(pf.FaceNormal.Z) > .01) continue;
                        var pts = new List<XYZ>();
                        foreach (EdgeArray loop in pf.EdgeLoops)
                            foreach (Edge ed in loop)
                                pts.AddRange(ed.Tessellate());
                        if (pts.Count > 0)
                            res.Add(new FI { F = pf, R = pf.Reference, N = pf.FaceNormal,
                                O = pf.Origin, P = pts, E = el });
                    }
                }
            return res;
        }

        /// <summary>
        /// Serves both for a face's extent across a side (the tangent) and for its depth along the
        /// side's normal.
        /// </summary>
        static void Range(FI f, XYZ ax, out double lo, out double hi)
        {   // extent of the face's points along an axis
            lo = f.P.Min(p => p.DotProduct(ax));
            hi = f.P.Max(p => p.DotProduct(ax));
        }

        /// <summary>
        /// Walls rejected by Straight are ignored. With none left, the X axis is returned.
        /// </summary>
        static XYZ MainDir(IEnumerable<Wall> walls)
        {   // dominant wall direction: total length per half-degree bucket,
            // folded into 0..90°
            var len = new Dictionary<int, double>();
            foreach (var w in walls)
            {
                if (!Straight(w, out var ln)) continue;
                // C#'s % keeps the sign, so adding 90 and taking % again brings the angle into
                // 0..90. For example, 135° gives k 90 (45°), and -30° gives 60° and k 120.
                int k = (int)Math.Round((Math.Atan2(ln.Direction.Y, ln.Direction.X) * 180 / Math.PI
                    % 90 + 90) % 90 * 2);
                // An angle just under 90°, such as 89.8°, rounds up to 180. This line folds it
                // back to 0, since both describe the same axis pair.
                if (k == 180) k = 0;
                len.TryGetValue(k, out var sum);
                len[k] = sum + ln.Length;
            }
            if (len.Count == 0) return XYZ.BasisX;
            // Among buckets with equal total length, the one inserted first wins.
            double ang = len.OrderByDescending(x => x.Value).First().Key / 2.0 * Math.PI / 180;
            return new XYZ(Math.Cos(ang), Math.Sin(ang), 0);
        }

        static int ExtDims(Ctx c, View v)
        {   // plan: exterior dims on all four sides along the main wall
            // direction — a chain over the exposed faces (past design
            // development) and an overall dim outside it
            var doc = c.Doc;
            int n = 0;
            double z = ViewZ(v);
            double tol = 5 * MM;
            var walls = new FilteredElementCollector(doc, v.Id).OfClass(typeof(Wall))
                .Cast<Wall>().Where(w => w.WallType != null && w.WallType.Kind != WallKind.Curtain)
                .ToList();
            if (walls.Count == 0) return 0;
            var faces = VertFaces(walls, v);
            var ax = MainDir(walls);
            var perp = XYZ.BasisZ.CrossProduct(ax).Normalize();
            // Chain dimensions are drawn for every stage except "dd". The overall dimension is
            // always drawn.
            bool full = c.Stage != "dd";
            // Each entry is the outward normal of one side. t runs along that side.
            foreach (var o in new[] { -perp, ax, perp, -ax })
            {
                var t = o.CrossProduct(XYZ.BasisZ).Normalize();
                // outward holds faces pointing out of this side. par holds faces pointing either
                // way, with their depth along o and their extent along t.
                var outward = faces.Where(f => f.N.DotProduct(o) > .999).ToList();
                var par = faces.Where(f => Math.Abs(f.N.DotProduct(o)) > .999).Select(f =>
                {
                    Range(f, t, out var fa, out var fb);
                    return new { F = f, Pos = f.O.DotProduct(o), A = fa, B = fb };
                }).ToList();
                // outward faces not hidden everywhere by a face further out
                var spans = new List<Tuple<double, double, double>>();
                foreach (var f in outward)
                {
                    double p = f.O.DotProduct(o);
                    Range(f, t, out var lo, out var hi);
                    if (hi - lo < 50 * MM) continue;
                    bool exposed = false;
                    // Five samples at k/6 of the face's length are tested; a 6 m face is sampled
                    // at 1, 2, 3, 4 and 5 m. The face counts as exposed if any sample is not
                    // covered by another parallel face lying more than tol further out.
                    for (int k = 1; k <= 5 && !exposed; k++)
                    {
                        double s = lo + (hi - lo) * k / 6.0;
                        if (!par.Any(g => g.F != f && g.Pos > p + tol
                            && g.A < s - MM && g.B > s + MM))
                            exposed = true;
                    }
                    if (exposed) spans.Add(Tuple.Create(p, lo, hi));
                }
                if (spans.Count == 0) continue;
                // cross faces that meet an exposed span
                var refs = new List<KeyValuePair<double, Reference>>();
                // Cross faces, whose normals run along t, are kept when their depth range reaches
                // an exposed span and their position along t lies within that span's extent, both
                // within tol.
                foreach (var cf in faces.Where(f => Math.Abs(f.N.DotProduct(t)) > .999))
                {
                    double pt = cf.O.DotProduct(t);
                    Range(cf, o, out var ca, out var cb);
                    if (spans.Any(sp => sp.Item1 >= ca - tol && sp.Item1 <= cb + tol
                        && pt >= sp.Item2 - tol && pt <= sp.Item3 + tol))
                        refs.Add(new KeyValuePair<double, Reference>(pt, cf.R));
                }
                var u = Distinct(refs);
                if (u.Count < 2) continue;
                // Both dimensions sit beyond the outermost exposed face. at maps a depth along o
                // and a position along t to a point at the view's height.
                double outer = spans.Max(x => x.Item1);
                double from = refs.Min(h => h.Key) - .1;
                double to = refs.Max(h => h.Key) + .1;
                Func<double, double, XYZ> at = (so, st) => o * so + t * st + XYZ.BasisZ * z;
                // With only two references the chain would duplicate the overall dimension, so it
                // is skipped.
                if (full && u.Count > 2)
                    try
                    {
                        if (Dim(c, v, at(outer + Pap(v, 8), from), at(outer + Pap(v, 8), to), u) != null) n++;
                    }
                    catch { }
                try
                {
                    // The overall dimension joins only the first and last entries of u. It moves
                    // out to 15 when a chain may occupy the offset of 8.
                    double off = Pap(v, full ? 15 : 8);
                    if (Dim(c, v, at(outer + off, from), at(outer + off, to),
                        new List<Reference> { u.First(), u.Last() }) != null) n++;
                }
                catch { }
            }
            return n;
        }
    }
}
