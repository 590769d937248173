/*
 * Places annotations in a plan view and returns how many were created. Rooms get width and depth
 * dimensions between wall faces, found from their finish-face boundaries; walls get end-to-end
 * dimensions; door and window openings get a chained dimension along their wall. Floors or
 * ceilings get spot elevations at room points. The dimension methods share a pattern: they project
 * points onto a direction (in feet), pair each position with a face or end reference, and build
 * the dimension line at the view's cut height from ViewZ. Each creation call sits in an empty
 * catch, so one failing element does not stop the rest.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalreTec
{
    // =====================================================================
    // P10 — measurement fidelity. Rooms need the correct DIMENSION (the
    // room ITSELF, width x depth, not a whole-building run) + spot levels
    // read off the real floor / ceiling face (DWG exact).
    //
    //  * RoomDims    — for EVERY floor room: width x length, dim-> both
    //    edges -> both opposite-edge wall faces (never another room).
    //  * Spots       — spot elevation on the top floor face / lowest
    //    ceiling face found at each room's point (centre, nudged if the
    //    nudged point is still inside the room).
    //  * SchemeDims  — each scheme wall dimensioned end to end.
    //  * OpenDims    — multi-door wall: every opening measured as an
    //    individual segment with its real width.
    // =====================================================================
    public static partial class Drawings
    {
        /// <summary>
        /// Makes up to two dimensions per room, one along the longest straight wall-bounded edge
        /// and one perpendicular to it. Each one measures between the best-scoring pair of parallel
        /// boundary edges.
        /// </summary>
        private static int RoomDims(Ctx c, View v)
        {
            Document d = c.Doc;
            int n = 0;
            double vz = ViewZ(v);
            // Finish boundaries put the segments on finished wall faces. Only the first loop
            // (loops[0]) is read later.
            var so = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            foreach (var rm in RoomsIn(d, v))
            {
                var loops = rm.GetBoundarySegments(so);
                if (loops == null || loops.Count == 0) continue;
                // the two long parallel walls of the room = its dimension
                var lens = new List<Tuple<Line, Wall>>();
                foreach (var seg in loops[0])
                {
                    var cv = seg.GetCurve() as Line;
                    var w = d.GetElement(seg.ElementId) as Wall;
                    // 300/304.8 converts 300 mm to feet. Short jogs and segments not backed by a
                    // Wall are dropped.
                    if (cv != null && w != null && cv.Length > 300.0 / 304.8) lens.Add(Tuple.Create(cv, w));
                }
                if (lens.Count < 2) continue;
                var anchor = lens.OrderByDescending(s => s.Item1.Length).First().Item1.Direction.Normalize();
                var centre = ((LocationPoint)rm.Location).Point;
                // width (along anchor) and depth (perpendicular)
                foreach (var axIn in new[] { anchor, anchor.CrossProduct(XYZ.BasisZ).Normalize() })
                {
                    // On the second pass ax is anchor×Z, so cross becomes -anchor and the depth is
                    // measured along the anchor edge.
                    XYZ ax = axIn, cross = axIn.CrossProduct(XYZ.BasisZ).Normalize();
                    var pair = lens.Where(s => Math.Abs(s.Item1.Direction.DotProduct(ax)) > 0.999).ToList();
                    Tuple<Line, Wall> A = null, B = null;
                    double best = 0, f1a = 0, f1b = 0;
                    for (int i = 0; i < pair.Count; i++) for (int j = i + 1; j < pair.Count; j++)
                    {
                        double pa = pair[i].Item1.Origin.DotProduct(cross), pb = pair[j].Item1.Origin.DotProduct(cross);
                        // Edges closer than 300 mm across are treated as the same line and
                        // skipped.
                        if (Math.Abs(pa - pb) < 300.0 / 304.8) continue;
                        double a1lo = Math.Min(pair[i].Item1.GetEndPoint(0).DotProduct(ax), pair[i].Item1.GetEndPoint(1).DotProduct(ax));
                        double a1hi = Math.Max(pair[i].Item1.GetEndPoint(0).DotProduct(ax), pair[i].Item1.GetEndPoint(1).DotProduct(ax));
                        double a2lo = Math.Min(pair[j].Item1.GetEndPoint(0).DotProduct(ax), pair[j].Item1.GetEndPoint(1).DotProduct(ax));
                        double a2hi = Math.Max(pair[j].Item1.GetEndPoint(0).DotProduct(ax), pair[j].Item1.GetEndPoint(1).DotProduct(ax));
                        double lo = Math.Max(a1lo, a2lo), hi = Math.Min(a1hi, a2hi);   // overlap along the edges
                        if (hi - lo < 200.0 / 304.8) continue;
                        // The centre lies between the two edges only when its offsets from them
                        // have opposite signs. For example, pa=0, pb=4 and centre at 2 gives
                        // 2×(-2)<0.
                        bool inside = (centre.DotProduct(cross) - pa) * (centre.DotProduct(cross) - pb) < 0;
                        // An inside pair with 2 m overlap scores 4 m, which beats an outside pair
                        // with 3 m overlap, so the room's own opposite edges win.
                        double q = (hi - lo) * (inside ? 2 : 1);                        // prefer the room's own edge-pair
                        if (q > best) { best = q; A = pair[i]; B = pair[j]; f1a = lo; f1b = hi; }
                    }
                    if (A == null) continue;
                    double p1 = A.Item1.Origin.DotProduct(cross), p2 = B.Item1.Origin.DotProduct(cross);
                    // Keeps a face reference only if its position is within 10 mm of the boundary
                    // edge. If either wall has none, this axis gets no dimension.
                    var r1 = Faces(A.Item2, v, cross, false).Where(f => Math.Abs(f.Pos - p1) < 10.0 / 304.8).Select(f => f.R).FirstOrDefault();
                    var r2 = Faces(B.Item2, v, cross, false).Where(f => Math.Abs(f.Pos - p2) < 10.0 / 304.8).Select(f => f.R).FirstOrDefault();
                    if (r1 == null || r2 == null) continue;
                    // The dimension line sits 30% of the way along the shared overlap and spans
                    // from the smaller to the larger cross position.
                    double along = f1a + (f1b - f1a) * 0.3;
                    XYZ dp = ax * along + cross * Math.Min(p1, p2) + XYZ.BasisZ * vz;
                    XYZ dq = ax * along + cross * Math.Max(p1, p2) + XYZ.BasisZ * vz;
                    try { if (Dim(c, v, dp, dq, new List<Reference> { r1, r2 }) != null) n++; } catch { }
                }
            }
            return n;
        }

        /// <summary>
        /// Dimensions each straight scheme wall of at least 250 mm between its two end references,
        /// on the room side.
        /// </summary>
        private static int SchemeDims(Ctx c, View v)
        {
            Document d = c.Doc;
            int n = 0;
            double vz = ViewZ(v);
            foreach (var w in SchemeEls(c, v).OfType<Wall>())
            {
                Line c0; if (!Straight(w, out c0) || c0.Length < 250.0 / 304.8) continue;
                KeyValuePair<double, Reference> a, b;
                if (!EndRefs(w, v, c0, out a, out b)) continue;
                XYZ t = c0.Direction.Normalize(), side = RoomSide(d, w, c0);
                // The wall origin is flattened to the view height, then pushed sideways by half
                // the wall width plus the Pap(v, 4) offset.
                XYZ onGrid = Flat(c0.Origin, vz) + side * (w.Width / 2.0 + Pap(v, 4));
                // This keeps the onGrid position across the wall but replaces its coordinate along
                // t with a.Key. If onGrid·t=5 and a.Key=2, the point moves 3 back along t.
                XYZ p1 = onGrid + t * (a.Key - onGrid.DotProduct(t));
                XYZ p2 = onGrid + t * (b.Key - onGrid.DotProduct(t));
                try { if (Dim(c, v, p1, p2, new List<Reference> { a.Value, b.Value }) != null) n++; } catch { }
            }
            return n;
        }

        /// <summary>
        /// Chains each straight wall's end references with the left and right references of its
        /// door and window inserts.
        /// </summary>
        private static int OpenDims(Ctx c, View v)
        {
            Document d = c.Doc;
            int n = 0;
            double vz = ViewZ(v);
            foreach (var w in new FilteredElementCollector(d, v.Id).OfClass(typeof(Wall)).Cast<Wall>())
            {
                Line c0; if (!Straight(w, out c0)) continue;
                // The FindInserts flags include rectangular openings and exclude shadows and
                // embedded walls. Only doors and windows pass the category filter.
                var ins = w.FindInserts(true, false, false, false).Select(id => d.GetElement(id) as FamilyInstance)
                           .Where(fi => fi != null && fi.Category != null && (Tags.Bic(fi.Category) == BuiltInCategory.OST_Doors || Tags.Bic(fi.Category) == BuiltInCategory.OST_Windows)).ToList();
                if (ins.Count == 0) continue;
                KeyValuePair<double, Reference> a, b;
                if (!EndRefs(w, v, c0, out a, out b)) continue;
                XYZ t = c0.Direction.Normalize();
                var cuts = new List<KeyValuePair<double, Reference>> { a, b };
                foreach (var fi in ins)
                {
                    Reference fl = fi.GetReferences(FamilyInstanceReferenceType.Left).FirstOrDefault();
                    Reference fr = fi.GetReferences(FamilyInstanceReferenceType.Right).FirstOrDefault();
                    var lp = fi.Location as LocationPoint;
                    if (fl == null || fr == null || lp == null) continue;
                    // Looks up the width on the type first, then on the instance, trying the door
                    // parameter before the window one. If none is found the width is 0, so both
                    // cuts fall on the centre.
                    Parameter wp = fi.Symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH) ?? fi.Symbol.get_Parameter(BuiltInParameter.WINDOW_WIDTH)
                                   ?? fi.get_Parameter(BuiltInParameter.DOOR_WIDTH) ?? fi.get_Parameter(BuiltInParameter.WINDOW_WIDTH);
                    double wd = wp == null ? 0 : wp.AsDouble(), cp = lp.Point.DotProduct(t);
                    // For a door centred at 10 ft along t with a 3 ft width, the cuts are 8.5 ft
                    // (left reference) and 11.5 ft (right reference).
                    cuts.Add(new KeyValuePair<double, Reference>(cp - wd / 2, fl));
                    cuts.Add(new KeyValuePair<double, Reference>(cp + wd / 2, fr));
                }
                var pr = Distinct(cuts);
                // With fewer than three references left, the chain would add nothing beyond an
                // end-to-end dimension.
                if (pr.Count < 3) continue;
                XYZ side = RoomSide(d, w, c0);
                XYZ onGrid = Flat(c0.Origin, vz) + side * (w.Width / 2.0 + Pap(v, 7));
                // The line ends reach one foot beyond the end keys, and the line sits further out
                // (Pap(v, 7)) than the scheme dimensions.
                XYZ p1 = onGrid + t * (a.Key - 1 - onGrid.DotProduct(t));
                XYZ p2 = onGrid + t * (b.Key + 1 - onGrid.DotProduct(t));
                try { if (Dim(c, v, p1, p2, pr) != null) n++; } catch { }
            }
            return n;
        }

        // floor/ceiling face at a plan point -> the DWG spot elevation.
        private static Autodesk.Revit.DB.HostObject HostAt(IEnumerable<Autodesk.Revit.DB.HostObject> hosts, XYZ pt, bool ceil, out XYZ on)
        {
            // Does the same lookup but drops the face reference.
            Reference b; return HostAt(hosts, pt, ceil, out on, out b);
        }

        /// <summary>
        /// Returns the host whose horizontal top face (for floors) or bottom face (for ceilings)
        /// lies under the plan point. Among several, it picks the highest floor face or the lowest
        /// ceiling face, and also returns the projected point and face reference.
        /// </summary>
        private static Autodesk.Revit.DB.HostObject HostAt(IEnumerable<Autodesk.Revit.DB.HostObject> hosts, XYZ pt, bool ceil, out XYZ on, out Reference best)
        {
            Autodesk.Revit.DB.HostObject bestHost = null; on = null; best = null;
            double bz = ceil ? double.MaxValue : double.MinValue;
            foreach (var h in hosts)
            {
                var box = h.get_BoundingBox(null);
                // A cheap plan test against the bounding box before the face geometry is read.
                // Hosts that do not cover the point are skipped.
                if (box == null || pt.X < box.Min.X || pt.X > box.Max.X || pt.Y < box.Min.Y || pt.Y > box.Max.Y) continue;
                IList<Reference> faces;
                // Hosts whose faces cannot be read are skipped instead of failing the whole
                // search.
                try { faces = ceil ? HostObjectUtils.GetBottomFaces(h) : HostObjectUtils.GetTopFaces(h); } catch { continue; }
                foreach (var fr in faces)
                {
                    var pf = h.GetGeometryObjectFromReference(fr) as PlanarFace;
                    if (pf == null || Math.Abs(pf.FaceNormal.Z) < 0.99) continue;          // horizontal faces only
                    // The point is placed at the face's own height, so a near-zero distance means
                    // it falls within the face's outline. A distance above 0.001 ft means it
                    // projected onto the edge instead.
                    var p = pf.Project(new XYZ(pt.X, pt.Y, pf.Origin.Z));
                    if (p == null || p.Distance > 0.001) continue;
                    double z = p.XYZPoint.Z;
                    if (ceil ? z < bz : z > bz) { bz = z; best = fr; on = p.XYZPoint; bestHost = h; }
                }
            }
            return bestHost;
        }

        /// <summary>
        /// Places one spot elevation per room, on floors unless the "what" argument is "ceiling".
        /// The type change uses the "type" argument.
        /// </summary>
        private static int Spots(Ctx c, View v, JObject a)
        {
            Document d = c.Doc;
            bool ceil = (string)a["what"] == "ceiling";
            ElementId sty = Id(a["type"]);
            int n = 0;
            var hosts = new FilteredElementCollector(d, v.Id)
                .OfCategory(ceil ? BuiltInCategory.OST_Ceilings : BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType().OfType<Autodesk.Revit.DB.HostObject>().ToList();
            if (hosts.Count == 0) return 0;
            XYZ right = v.RightDirection, up = v.UpDirection;
            // auto points: one per room
            {
                foreach (var rm in RoomsIn(d, v))
                {
                    var pt = ((LocationPoint)rm.Location).Point;
                    var p3 = pt + right * Pap(v, 14) - up * Pap(v, 15);
                    // The room point is nudged right and down by view offsets. The nudged point is
                    // kept only if it is still inside the room when tested 500 mm higher.
                    if (rm.IsPointInRoom(p3 + XYZ.BasisZ * (500.0 / 304.8))) pt = p3;
                    Reference best; XYZ on;
                    Autodesk.Revit.DB.HostObject hit = HostAt(hosts, pt, ceil, out on, out best);
                    // Rooms with no floor or ceiling face under the point get no spot.
                    if (hit == null) continue;
                    try
                    {
                        // The leader bends diagonally up-right from the face point, then runs
                        // Pap(v, 6) further right to its end.
                        XYZ br = on + (right + up) * Pap(v, 3), el = br + right * Pap(v, 6);
                        SpotDimension s = d.Create.NewSpotElevation(v, best, on, br, el, on, true);
                        // The type is changed only when the requested id resolves to an element.
                        // Otherwise the default spot type stays.
                        if (s != null && d.GetElement(sty) != null) s.ChangeTypeId(sty);
                        if (s != null) n++;
                    }
                    catch { }
                }
            }
            return n;
        }

        // ---- face-accurate dimensions (v11) ------------------------------
        // Every main dim reads a REAL wall FACE: the face whose outward normal
        // (or any plan-parallel normal, cavity walls) faces the camera.
        private struct EV
        {
            /// <summary>
            /// R, U, D and O hold the view's right, up and view directions and its origin. xL/xR
            /// and yB/yT hold the crop extents measured along R and U.
            /// </summary>
            public XYZ R, U, D, O;
            public double xL, xR, yB, yT;
            /// <summary>The point x along R and y along U, on the plane of the view's origin.</summary>
            public XYZ At(double x, double y) { return R * x + U * y + D * O.DotProduct(D); }
        }
        /// <summary>
        /// Converts the crop box to model space and measures its extents along the view's right and
        /// up axes.
        /// </summary>
        private static EV Frame(View v)
        {
            EV e = new EV { R = v.RightDirection, U = v.UpDirection, D = v.ViewDirection, O = v.Origin };
            BoundingBoxXYZ cb = v.CropBox;
            Transform tf = cb.Transform;
            // Four corners are transformed: Min, Max and the two mixed X/Y corners at Min.Z. These
            // are enough for the plan extents on R and U.
            XYZ[] cs = { tf.OfPoint(cb.Min), tf.OfPoint(cb.Max),
                         tf.OfPoint(new XYZ(cb.Min.X, cb.Max.Y, cb.Min.Z)), tf.OfPoint(new XYZ(cb.Max.X, cb.Min.Y, cb.Min.Z)) };
            e.xL = cs.Min(p => p.DotProduct(e.R)); e.xR = cs.Max(p => p.DotProduct(e.R));
            e.yB = cs.Min(p => p.DotProduct(e.U)); e.yT = cs.Max(p => p.DotProduct(e.U));
            return e;
        }

        /// <summary>
        /// For each scheme element, or each wall in the view, keeps the single face that sits
        /// furthest along the view direction. In Revit the view direction points toward the viewer.
        /// </summary>
        private static List<Tuple<Element, FaceHit>> FacingFaces(Ctx c, View v, EV f, bool schemeOnly)
        {
            var list = new List<Tuple<Element, FaceHit>>();
            var src = schemeOnly ? SchemeEls(c, v) : new FilteredElementCollector(c.Doc, v.Id).OfClass(typeof(Wall)).ToElements();
            foreach (var e in src)
            {
                var fh = Faces(e, v, f.D, true).OrderByDescending(h => h.Pos).FirstOrDefault();
                if (fh != null) list.Add(Tuple.Create(e, fh));
            }
            return list;
        }

        /// <summary>
        /// Evaluates the face at the middle of its UV bounding box. For a rectangular planar face
        /// this is its centre.
        /// </summary>
        private static XYZ FaceCenter(PlanarFace pf)
        {
            BoundingBoxUV uv = pf.GetBoundingBox();
            UV m = (uv.Min + uv.Max) / 2;
            return pf.Evaluate(m);
        }
    }
}
