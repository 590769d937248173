/*
 * Openings: wherever pipes, ducts, cable trays, doors, windows or a picked category pass through
 * walls, floors, roofs, ceilings or beams (of this model, the elements also from linked models),
 * a void family instance is placed at the middle of the element's path through the host, sized
 * from the element's own section plus the offset, and cuts the host (or is only placed). Each
 * void keeps the element it serves ("MatchKey", its UniqueId), its host ("HostKey"), the link the
 * element comes from ("LinkKey") and the rule it was sized by ("Rule"), which the status list
 * and OpeningUpdater (through OnChanged) use to check and follow it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    public static class Openings
    {
        const double MM = 1.0 / 304.8;
        const string Fam = "RALRETEC Void ";
        static readonly string[] Kinds = { "Floor Round", "Floor Rect", "Wall Round", "Wall Rect" };
        static readonly string[] HostCats = { "OST_Walls", "OST_Floors", "OST_Roofs", "OST_Ceilings", "OST_StructuralFraming" };

        public static bool Run(UIApplication app, string op, JObject j, out string msg, out JToken data)
        {
            msg = ""; data = null;
            UIDocument uidoc = app.ActiveUIDocument;
            switch (op)
            {
                case "ovInfo": data = Info(uidoc.Document); return true;
                case "ovRun": return RunAll(app.Application, uidoc.Document, uidoc, j, out msg, out data);
                case "ovList": data = List(uidoc.Document, true); return true;
            }
            msg = "Unknown command.";
            return false;
        }

        // ------------------------------------------------------------------ what can be chosen
        /// <summary>The categories with elements that run through something (this model and its
        /// loaded links), the host categories, the links and how many voids there are.</summary>
        static JObject Info(Document doc)
        {
            var links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
            var cats = new Dictionary<long, (Category C, int N)>();
            foreach (var d in new[] { doc }.Concat(links.Select(l => l.GetLinkDocument()).Where(d => d != null)))
                foreach (var e in new FilteredElementCollector(d).WhereElementIsNotElementType())
                {
                    if (e.Category == null || IsVoid(e) || HostCats.Contains(Tags.Bic(e.Category).ToString())) continue;
                    if (!(e.Location is LocationCurve || e.Location is LocationPoint && e is FamilyInstance)) continue;
                    cats[e.Category.Id.Value] = (e.Category, cats.TryGetValue(e.Category.Id.Value, out var x) ? x.N + 1 : 1);
                }
            return new JObject
            {
                ["cats"] = new JArray(cats.Values.OrderBy(c => c.C.Name).Select(c => new JObject { ["bic"] = Tags.Bic(c.C).ToString(), ["n"] = c.C.Name, ["count"] = c.N })),
                ["hosts"] = new JArray(HostCats),
                ["links"] = new JArray(links.Select(l => new JObject { ["uid"] = l.UniqueId, ["n"] = l.Name, ["loaded"] = l.GetLinkDocument() != null })),
                ["voids"] = Voids(doc).Count()
            };
        }

        static bool IsVoid(Element e) => e is FamilyInstance f && (f.Symbol?.FamilyName ?? "").StartsWith(Fam);
        static IEnumerable<FamilyInstance> Voids(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(f => IsVoid(f));
        static string S(Element e, string n) => e.LookupParameter(n)?.AsString() ?? "";

        // ------------------------------------------------------------------ running
        /// <summary>
        /// s: "cats" {BuiltInCategory: {"m": "p" (size from parameters) or "b" (from the box),
        /// "s": "auto", "round" or "rect", "off": mm on each side}}, "hosts" [BuiltInCategory],
        /// "links" [link instance UniqueIds], "self" (this model's elements too), "scope" ("model",
        /// "view", "sel"), "del" (remove voids whose element no longer passes), "opt" {"cut",
        /// "ins" (add the insulation), "extra": mm past each face of the host}.
        /// </summary>
        public static bool RunAll(Autodesk.Revit.ApplicationServices.Application app, Document doc, UIDocument uidoc, JObject s, out string rep, out JToken data)
        {
            data = null;
            var cats = s["cats"] as JObject ?? new JObject();
            var opt = s["opt"] as JObject ?? new JObject();
            bool cut = (bool?)opt["cut"] ?? true;
            if (cats.Count == 0) { rep = "Choose the categories that pass through."; return false; }
            var hostCats = (s["hosts"] as JArray ?? new JArray(HostCats)).Select(x => (string)x).ToList();
            var hosts = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements()
                .Where(h => h.Category != null && hostCats.Contains(Tags.Bic(h.Category).ToString()) && !IsVoid(h)).ToList();
            if (hosts.Count == 0) { rep = "No walls, floors or other hosts of the chosen categories in this model."; return false; }

            // The elements that pass: this model's (in the chosen scope), and every chosen link's.
            var src = new List<(Element E, RevitLinkInstance L)>();
            if ((bool?)s["self"] ?? true)
            {
                string scope = (string)s["scope"] ?? "model";
                IEnumerable<Element> mine = scope == "sel" && uidoc != null ? uidoc.Selection.GetElementIds().Select(doc.GetElement).Where(e => e != null)
                    : scope == "view" && uidoc != null ? new FilteredElementCollector(doc, uidoc.ActiveView.Id).WhereElementIsNotElementType().ToElements()
                    : new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();
                src.AddRange(mine.Where(e => e.Category != null && cats[Tags.Bic(e.Category).ToString()] != null && !IsVoid(e)).Select(e => (e, (RevitLinkInstance)null)));
            }
            foreach (var uid in (s["links"] as JArray ?? new JArray()).Select(x => (string)x))
            {
                var li = doc.GetElement(uid) as RevitLinkInstance;
                var ld = li?.GetLinkDocument();
                if (ld == null) continue;
                src.AddRange(new FilteredElementCollector(ld).WhereElementIsNotElementType().ToElements()
                    .Where(e => e.Category != null && cats[Tags.Bic(e.Category).ToString()] != null).Select(e => (e, li)));
            }

            // What each element needs, worked out before anything changes.
            var plans = new List<(Plan P, Element E, Element H, RevitLinkInstance L, JObject R)>();
            int noSize = 0;
            foreach (var (e, li) in src)
            {
                var rule = (JObject)cats[Tags.Bic(e.Category).ToString()].DeepClone();
                rule["ins"] = (bool?)opt["ins"] ?? false; rule["extra"] = (double?)opt["extra"] ?? 0; rule["cut"] = cut;
                var tr = li?.GetTotalTransform() ?? Transform.Identity;
                var box = Box(e, tr);
                if (box == null) continue;
                if (Section(e, rule) == null) { noSize++; continue; }
                foreach (var h in hosts)
                {
                    var hb = h.get_BoundingBox(null);
                    if (hb == null || !Overlap(hb, box)) continue;
                    var p = Compute(e, tr, h, rule);
                    if (p != null) plans.Add((p, e, h, li, rule));
                }
            }

            var kinds = plans.Select(p => p.P.Kind).Distinct().ToList();
            var syms = new Dictionary<string, FamilySymbol>();
            foreach (var k in kinds)
            {
                var sym = Symbol(app, doc, k, out string err);
                if (sym == null) { rep = err; return false; }
                syms[k] = sym;
            }

            int placed = 0, updated = 0, removed = 0, cuts = 0;
            var keep = new HashSet<long>();
            using (var t = new Transaction(doc, "RALRETEC: openings"))
            {
                t.Start();
                var voids = Voids(doc).ToList();
                foreach (var (p, e, h, li, rule) in plans)
                {
                    var fi = voids.FirstOrDefault(v => S(v, "MatchKey") == e.UniqueId && S(v, "HostKey") == h.UniqueId && S(v, "LinkKey") == (li?.UniqueId ?? ""));
                    if (fi != null && fi.Symbol.FamilyName != Fam + p.Kind) { doc.Delete(fi.Id); fi = null; }
                    if (fi == null) { fi = Place(doc, syms[p.Kind], h, p); placed++; }
                    else if (Apply(doc, fi, p)) updated++;
                    fi.LookupParameter("MatchKey").Set(e.UniqueId);
                    fi.LookupParameter("HostKey").Set(h.UniqueId);
                    fi.LookupParameter("LinkKey").Set(li?.UniqueId ?? "");
                    fi.LookupParameter("Rule").Set(rule.ToString(Newtonsoft.Json.Formatting.None));
                    bool has = InstanceVoidCutUtils.InstanceVoidCutExists(h, fi);
                    if (cut && !has && InstanceVoidCutUtils.CanBeCutWithVoid(h)) { InstanceVoidCutUtils.AddInstanceVoidCut(doc, h, fi); cuts++; }
                    else if (!cut && has) InstanceVoidCutUtils.RemoveInstanceVoidCut(doc, h, fi);
                    keep.Add(fi.Id.Value);
                }
                // A void whose element is gone, or was looked at and no longer passes, goes.
                if ((bool?)s["del"] ?? false)
                {
                    var seen = new HashSet<string>(src.Select(x => x.E.UniqueId));
                    foreach (var v in Voids(doc).Where(v => !keep.Contains(v.Id.Value)).ToList())
                        if (seen.Contains(S(v, "MatchKey")) || Ref(doc, v).E == null) { doc.Delete(v.Id); removed++; }
                }
                t.Commit();
            }
            data = new JObject { ["placed"] = placed, ["updated"] = updated, ["removed"] = removed, ["cut"] = cuts, ["ids"] = new JArray(keep) };
            rep = placed + " opening(s) placed, " + updated + " updated, " + removed + " removed" + (cut ? ", " + cuts + " host(s) cut." : " (placed only, nothing cut).")
                + (noSize > 0 ? " " + noSize + " element(s) without a size were skipped." : "");
            return true;
        }

        /// <summary>OpeningUpdater: the voids whose element, host or link changed follow it, inside
        /// the open transaction; a void whose element no longer passes its host goes.</summary>
        public static void OnChanged(Document doc, ICollection<ElementId> ids)
        {
            var changed = new HashSet<string>(ids.Select(doc.GetElement).Where(e => e != null && !IsVoid(e)).Select(e => e.UniqueId));
            if (changed.Count == 0) return;
            foreach (var v in Voids(doc).ToList())
            {
                if (!changed.Contains(S(v, "HostKey")) && !changed.Contains(S(v, "LinkKey")) && !(S(v, "LinkKey") == "" && changed.Contains(S(v, "MatchKey")))) continue;
                var (e, h, tr) = Ref(doc, v);
                if (e == null || h == null) continue;
                var p = Compute(e, tr, h, Rule(v));
                if (p == null) { doc.Delete(v.Id); continue; }
                if (v.Symbol.FamilyName == Fam + p.Kind) Apply(doc, v, p);
            }
        }

        /// <summary>
        /// One row a void: its id, the element ("ref") and host it serves, its family and size,
        /// whether it cuts, and with check, "now": "ok" while it still fits, else "moved",
        /// "resized", "clear" (the element no longer passes) or "missing".
        /// </summary>
        public static JToken List(Document doc, bool check)
        {
            var rows = new JArray();
            foreach (var v in Voids(doc))
            {
                var (e, h, tr) = Ref(doc, v);
                var row = new JObject
                {
                    ["id"] = v.Id.Value,
                    ["ref"] = e == null ? S(v, "MatchKey") : (e.Category?.Name + " " + e.Name + " [" + e.Id.Value + "]").Trim(),
                    ["host"] = h == null ? S(v, "HostKey") : (h.Category?.Name + " " + h.Name + " [" + h.Id.Value + "]").Trim(),
                    ["link"] = S(v, "LinkKey") == "" ? "" : doc.GetElement(S(v, "LinkKey"))?.Name ?? "",
                    ["kind"] = v.Symbol.FamilyName.Replace(Fam, ""),
                    ["cut"] = InstanceVoidCutUtils.GetElementsBeingCut(v).Count > 0
                };
                if (check)
                {
                    var p = e == null || h == null ? null : Compute(e, tr, h, Rule(v));
                    row["now"] = e == null || h == null ? "missing" : p == null ? "clear" : Status(v, p);
                }
                rows.Add(row);
            }
            return rows;
        }

        static JObject Rule(FamilyInstance v) { try { return JObject.Parse(S(v, "Rule")); } catch { return new JObject(); } }

        /// <summary>The element a void serves (through its link), its host and the link's transform.</summary>
        static (Element E, Element H, Transform T) Ref(Document doc, FamilyInstance v)
        {
            var h = doc.GetElement(S(v, "HostKey"));
            if (S(v, "LinkKey") == "") return (doc.GetElement(S(v, "MatchKey")), h, Transform.Identity);
            var li = doc.GetElement(S(v, "LinkKey")) as RevitLinkInstance;
            return (li?.GetLinkDocument()?.GetElement(S(v, "MatchKey")), h, li?.GetTotalTransform());
        }

        // ------------------------------------------------------------------ the rules
        /// <summary>What a void must be: its family kind, origin, facing (the axis a wall void runs
        /// along) and its size parameters.</summary>
        internal class Plan
        {
            public string Kind;
            public XYZ Origin, Facing, Centre;
            public Dictionary<string, double> Size = new Dictionary<string, double>();
        }

        /// <summary>
        /// The element's section in feet, the offset (and with "ins" the insulation) added on every
        /// side: round with D, or W × H. "m": "p" reads the element's parameters (a pipe's outside
        /// diameter, a duct's or tray's width and height, a door's or window's width and height);
        /// "b" measures its box across its run. "s" forces round (the circle around the rectangle)
        /// or rect (the square around the circle). Null when the element has no size.
        /// </summary>
        internal static (bool Round, double D, double W, double H)? Section(Element e, JObject rule)
        {
            double P(BuiltInParameter b) { var p = e.get_Parameter(b); return p != null && p.HasValue ? p.AsDouble() : 0; }
            double L(Element x, string n) => x?.LookupParameter(n)?.AsDouble() ?? 0;
            bool round; double d = 0, w = 0, h = 0;
            if ((string)rule["m"] == "b")
            {
                var (u, v, _) = Axes(e, Transform.Identity);
                var bb = e.get_BoundingBox(null);
                if (bb == null) return null;
                var pts = new[] { bb.Min.X, bb.Max.X }.SelectMany(x => new[] { bb.Min.Y, bb.Max.Y }.SelectMany(y => new[] { bb.Min.Z, bb.Max.Z }.Select(z => new XYZ(x, y, z)))).ToList();
                w = pts.Max(p => p.DotProduct(u)) - pts.Min(p => p.DotProduct(u));
                h = pts.Max(p => p.DotProduct(v)) - pts.Min(p => p.DotProduct(v));
                round = false;
            }
            else
            {
                d = P(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                if (d <= 0) d = P(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                w = P(BuiltInParameter.RBS_CURVE_WIDTH_PARAM); h = P(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                if (d <= 0 && w <= 0 && e is FamilyInstance fi)
                {
                    // A door or window: its width and height, on the instance or its type.
                    w = P(BuiltInParameter.DOOR_WIDTH); if (w <= 0) w = P(BuiltInParameter.WINDOW_WIDTH);
                    if (w <= 0) w = L(fi, "Width") > 0 ? L(fi, "Width") : L(fi.Symbol, "Width");
                    h = L(fi, "Height") > 0 ? L(fi, "Height") : L(fi.Symbol, "Height");
                }
                round = d > 0 && w <= 0;
            }
            if (round ? d <= 0 : w <= 0 || h <= 0) return null;
            double add = 2 * ((double?)rule["off"] ?? 0) * MM + ((bool?)rule["ins"] == true ? 2 * L(e, "Insulation Thickness") : 0);
            string shape = (string)rule["s"] ?? "auto";
            if (shape == "round" && !round) { d = Math.Sqrt(w * w + h * h); round = true; }
            else if (shape == "rect" && round) { w = h = d; round = false; }
            return round ? (true, d + add, 0, 0) : (false, 0, w + add, h + add);
        }

        /// <summary>The element's path in host coordinates (a curve, or a line through a door or
        /// window along its facing) and two axes across it.</summary>
        static (XYZ U, XYZ V, Curve Path) Axes(Element e, Transform tr)
        {
            Curve c = null;
            if (e.Location is LocationCurve lc) c = lc.Curve.CreateTransformed(tr);
            else if (e.Location is LocationPoint lp && e is FamilyInstance fi)
            {
                double sill = fi.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.AsDouble() ?? 0;
                double h = fi.LookupParameter("Height")?.AsDouble() ?? fi.Symbol?.LookupParameter("Height")?.AsDouble() ?? 0;
                var at = tr.OfPoint(lp.Point + XYZ.BasisZ * (sill + h / 2));
                var f = tr.OfVector(fi.FacingOrientation).Normalize();
                c = Line.CreateBound(at - f * 30, at + f * 30);
            }
            if (c == null) return (XYZ.BasisX, XYZ.BasisY, null);
            var d = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
            var u = Math.Abs(d.Z) > 0.99 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(d).Normalize();
            return (u, d.CrossProduct(u).Normalize(), c);
        }

        static BoundingBoxXYZ Box(Element e, Transform tr)
        {
            var c = Axes(e, tr).Path;
            if (c == null) return null;
            var ps = c.Tessellate();
            var bb = e.get_BoundingBox(null);
            double r = bb == null ? 0 : Math.Max(bb.Max.X - bb.Min.X, Math.Max(bb.Max.Y - bb.Min.Y, bb.Max.Z - bb.Min.Z)) / 2;
            if (e.Location is LocationCurve) r = Math.Min(r, 5);
            return new BoundingBoxXYZ(new XYZ(ps.Min(p => p.X) - r, ps.Min(p => p.Y) - r, ps.Min(p => p.Z) - r), new XYZ(ps.Max(p => p.X) + r, ps.Max(p => p.Y) + r, ps.Max(p => p.Z) + r));
        }

        static bool Overlap(BoundingBoxXYZ a, BoundingBoxXYZ b) =>
            a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;

        static List<Solid> Solids(Element h)
        {
            var list = new List<Solid>();
            foreach (var g in h.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }) ?? Enumerable.Empty<GeometryObject>())
            {
                if (g is Solid s && s.Volume > 1e-9) list.Add(s);
                else if (g is GeometryInstance gi) list.AddRange(gi.GetInstanceGeometry().OfType<Solid>().Where(x => x.Volume > 1e-9));
            }
            return list;
        }

        /// <summary>Where the line a–b runs inside the host: the ends of the first piece, or null.</summary>
        static Tuple<XYZ, XYZ> Chord(List<Solid> hs, XYZ a, XYZ b)
        {
            foreach (var s in hs)
            {
                var r = s.IntersectWithCurve(Line.CreateBound(a, b), new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside });
                if (r.SegmentCount > 0) return Tuple.Create(r.GetCurveSegment(0).GetEndPoint(0), r.GetCurveSegment(0).GetEndPoint(1));
            }
            return null;
        }

        /// <summary>
        /// The void for element e (its coordinates carried by tr) in host h, or null when it does
        /// not pass. A wall or beam is crossed along its normal, anything else vertically. The
        /// centre is the middle of the element's path through the host (a curved element: where it
        /// crosses the host's mid-plane), moved onto the mid-plane; the depth is the host's there.
        /// An element that is not square to the host gets a rectangle covering its whole path.
        /// </summary>
        internal static Plan Compute(Element e, Transform tr, Element h, JObject rule)
        {
            var sec = Section(e, rule);
            var path = Axes(e, tr ?? Transform.Identity).Path;
            if (sec == null || path == null) return null;
            var hs = Solids(h);
            if (hs.Count == 0) return null;
            bool wall = h is Wall || h.Location is LocationCurve;
            XYZ n = XYZ.BasisZ;
            if (h is Wall w) n = new XYZ(w.Orientation.X, w.Orientation.Y, 0).Normalize();
            else if (wall) { var hc = ((LocationCurve)h.Location).Curve; n = XYZ.BasisZ.CrossProduct(hc.GetEndPoint(1) - hc.GetEndPoint(0)).Normalize(); }
            Tuple<XYZ, XYZ> Probe(XYZ p) => Chord(hs, p + n * 30, p - n * 30);

            XYZ c, dir;
            if (path is Line)
            {
                var ch = Chord(hs, path.GetEndPoint(0), path.GetEndPoint(1));
                if (ch == null) return null;
                c = (ch.Item1 + ch.Item2) / 2;
                dir = (path.GetEndPoint(1) - path.GetEndPoint(0)).Normalize();
            }
            else
            {
                // Samples along the curve, then halving the step where it crosses the mid-plane.
                double G(double u) { var p = path.Evaluate(u, true); var m = Probe(p); return m == null ? double.NaN : (p - (m.Item1 + m.Item2) / 2).DotProduct(n); }
                double a = -1, b = -1;
                for (int i = 0; i < 64 && a < 0; i++)
                {
                    double g0 = G(i / 64.0), g1 = G((i + 1) / 64.0);
                    if (!double.IsNaN(g0) && !double.IsNaN(g1) && g0 * g1 <= 0) { a = i / 64.0; b = (i + 1) / 64.0; }
                }
                if (a < 0) return null;
                for (int i = 0; i < 80; i++) { double m = (a + b) / 2; if (G(a) * G(m) <= 0) b = m; else a = m; }
                c = path.Evaluate((a + b) / 2, true);
                dir = path.ComputeDerivatives((a + b) / 2, true).BasisX.Normalize();
            }
            var depth = Probe(c);
            if (depth == null) return null;
            c += n * ((depth.Item1 + depth.Item2) / 2 - c).DotProduct(n);
            double thick = depth.Item1.DistanceTo(depth.Item2) + 2 * ((double?)rule["extra"] ?? 0) * MM;
            double cos = Math.Abs(dir.DotProduct(n));
            if (cos < 0.05) return null;   // it runs along the host, not through it
            bool sloped = wall ? Math.Abs(cos - 1) > 0.0014 : cos < 0.9986;

            var (round, d, wd, ht) = sec.Value;
            var p = new Plan { Centre = c, Facing = wall ? n : XYZ.BasisY };
            if (sloped)
            {
                // The rectangle that the element's section sweeps through the host's depth.
                double s = round ? d : Math.Max(wd, ht);
                var run = dir * (thick / cos);
                var ax = wall ? XYZ.BasisZ.CrossProduct(n) : XYZ.BasisX;
                var ay = wall ? XYZ.BasisZ : XYZ.BasisY;
                round = false; wd = Math.Abs(run.DotProduct(ax)) + s; ht = Math.Abs(run.DotProduct(ay)) + s;
            }
            p.Kind = (wall ? "Wall " : "Floor ") + (round ? "Round" : "Rect");
            if (round) p.Size["Diameter"] = d;
            else { p.Size["Width"] = wd; p.Size[wall ? "Height" : "Length"] = ht; }
            p.Size["Total Depth"] = thick;
            if (wall && !round) p.Size["Total Height"] = ht;
            // The origin lies on one face: a floor void's underside, a round wall void's back face
            // (along the facing), a rectangular wall void's sill.
            p.Origin = !wall ? c - XYZ.BasisZ * (thick / 2) : round ? c - n * (thick / 2) : c - XYZ.BasisZ * (ht / 2);
            return p;
        }

        static string Status(FamilyInstance v, Plan p)
        {
            if (((LocationPoint)v.Location).Point.DistanceTo(p.Origin) > MM || !v.FacingOrientation.IsAlmostEqualTo(p.Facing)) return "moved";
            return p.Size.Any(kv => Math.Abs((v.LookupParameter(kv.Key)?.AsDouble() ?? 0) - kv.Value) > MM) ? "resized" : "ok";
        }

        // ------------------------------------------------------------------ the voids
        static FamilyInstance Place(Document doc, FamilySymbol sym, Element h, Plan p)
        {
            if (!sym.IsActive) sym.Activate();
            var lvl = doc.GetElement(h.LevelId) as Level
                ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => Math.Abs(l.Elevation - p.Origin.Z)).FirstOrDefault();
            var fi = doc.Create.NewFamilyInstance(p.Origin, sym, lvl, StructuralType.NonStructural);
            Apply(doc, fi, p);
            return fi;
        }

        /// <summary>Moves, turns and sizes a void to the plan; true when anything changed.</summary>
        static bool Apply(Document doc, FamilyInstance fi, Plan p)
        {
            bool changed = false;
            var at = ((LocationPoint)fi.Location).Point;
            if (!at.IsAlmostEqualTo(p.Origin)) { ElementTransformUtils.MoveElement(doc, fi.Id, p.Origin - at); changed = true; }
            var f = fi.FacingOrientation;
            double turn = Math.Atan2(p.Facing.Y, p.Facing.X) - Math.Atan2(f.Y, f.X);
            if (Math.Abs(Math.Sin(turn)) > 1e-9 || Math.Cos(turn) < 0)
            {
                ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(p.Origin, p.Origin + XYZ.BasisZ), turn);
                changed = true;
            }
            foreach (var kv in p.Size)
            {
                var prm = fi.LookupParameter(kv.Key);
                if (prm != null && Math.Abs(prm.AsDouble() - kv.Value) > 1e-9) { prm.Set(kv.Value); changed = true; }
            }
            return changed;
        }

        /// <summary>The void family of a kind, built from the Generic Model template and loaded
        /// when the model lacks it: a void extrusion cutting with voids when loaded, with the
        /// instance parameters the voids are sized and matched by.</summary>
        static FamilySymbol Symbol(Autodesk.Revit.ApplicationServices.Application app, Document doc, string kind, out string err)
        {
            err = null;
            var fam = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == Fam + kind);
            if (fam == null)
            {
                string tpl = InPlace.Template(app);
                if (tpl == null) { err = "No “Metric Generic Model.rft” family template found (File Locations › Family Template Files)."; return null; }
                string dir = Path.Combine(Licensing.Paths.FamiliesDir, "Openings");
                Directory.CreateDirectory(dir);
                Document fd = app.NewFamilyDocument(tpl);
                try
                {
                    using (var t = new Transaction(fd, "RALRETEC: void family"))
                    {
                        t.Start();
                        fd.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS)?.Set(1);
                        var fm = fd.FamilyManager;
                        if (fm.CurrentType == null) fm.NewType(Fam + kind);
                        bool wall = kind.StartsWith("Wall"), round = kind.EndsWith("Round");
                        var sizes = round ? new[] { "Diameter", "Total Depth" } : wall ? new[] { "Width", "Height", "Total Height", "Total Depth" } : new[] { "Width", "Length", "Total Depth" };
                        foreach (var n in sizes) fm.AddParameter(n, GroupTypeId.Geometry, SpecTypeId.Length, true);
                        foreach (var n in new[] { "MatchKey", "HostKey", "LinkKey", "Rule" }) fm.AddParameter(n, GroupTypeId.Data, SpecTypeId.String.Text, true);
                        // A 100 mm profile on its sketch plane (a round wall void's upright), extruded
                        // 100 mm along the void's axis.
                        var prof = new CurveArray();
                        double r = 50 * MM;
                        XYZ up = wall && round ? XYZ.BasisZ : XYZ.BasisY;
                        if (round) { prof.Append(Arc.Create(XYZ.Zero, r, 0, Math.PI, XYZ.BasisX, up)); prof.Append(Arc.Create(XYZ.Zero, r, Math.PI, 2 * Math.PI, XYZ.BasisX, up)); }
                        else
                        {
                            var c = new[] { new XYZ(-r, -r, 0), new XYZ(r, -r, 0), new XYZ(r, r, 0), new XYZ(-r, r, 0) };
                            for (int i = 0; i < 4; i++) prof.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
                        }
                        var arr = new CurveArrArray(); arr.Append(prof);
                        var plane = SketchPlane.Create(fd, Plane.CreateByNormalAndOrigin(wall && round ? XYZ.BasisY : XYZ.BasisZ, XYZ.Zero));
                        var ext = fd.FamilyCreate.NewExtrusion(false, arr, plane, 100 * MM);
                        // The void takes its size from its parameters: the extrusion's end is its depth
                        // (a rectangular wall void's height), labelled dimensions size the profile.
                        fm.AssociateElementParameterToFamilyParameter(ext.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), fm.get_Parameter(wall && !round ? "Total Height" : "Total Depth"));
                        fd.Regenerate();
                        var views = new FilteredElementCollector(fd).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
                        var plan = views.First(v => v.ViewType == ViewType.FloorPlan);
                        var solid = ext.get_Geometry(new Options { ComputeReferences = true }).OfType<Solid>().First();
                        if (round)
                            fd.FamilyCreate.NewDiameterDimension(wall ? views.First(v => v.ViewType == ViewType.Elevation) : plan,
                                solid.Edges.Cast<Edge>().First(e => e.AsCurve() is Arc).Reference, XYZ.Zero).FamilyLabel = fm.get_Parameter("Diameter");
                        else
                        {
                            Label(fd, plan, solid, XYZ.BasisX, fm.get_Parameter("Width"), "Center (Left/Right)");
                            Label(fd, plan, solid, XYZ.BasisY, fm.get_Parameter(wall ? "Total Depth" : "Length"), "Center (Front/Back)");
                        }
                        t.Commit();
                    }
                    fd.SaveAs(Path.Combine(dir, Fam + kind + ".rfa"), new SaveAsOptions { OverwriteExistingFile = true });
                    fam = fd.LoadFamily(doc, new Overwrite());
                }
                catch (Exception ex) { err = "The void family “" + Fam + kind + "” could not be made: " + ex.Message; return null; }
                finally { fd.Close(false); }
            }
            return fam.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
        }

        /// <summary>A dimension across the solid's two faces that face along the axis, labelled with
        /// the parameter, and one through the template's centre plane that keeps them equal, so the
        /// form flexes about it.</summary>
        static void Label(Document fd, View v, Solid s, XYZ axis, FamilyParameter p, string centre)
        {
            var faces = s.Faces.OfType<PlanarFace>().Where(f => Math.Abs(f.FaceNormal.DotProduct(axis)) > 0.99).OrderBy(f => f.Origin.DotProduct(axis)).ToList();
            var line = Line.CreateBound(faces[0].Origin, faces[0].Origin + axis);
            var size = new ReferenceArray(); size.Append(faces[0].Reference); size.Append(faces[1].Reference);
            fd.FamilyCreate.NewDimension(v, line, size).FamilyLabel = p;
            var mid = new FilteredElementCollector(fd).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().FirstOrDefault(x => x.Name == centre);
            if (mid == null) return;
            var eq = new ReferenceArray(); eq.Append(faces[0].Reference); eq.Append(mid.GetReference()); eq.Append(faces[1].Reference);
            fd.FamilyCreate.NewDimension(v, line, eq).AreSegmentsEqual = true;
        }

        class Overwrite : IFamilyLoadOptions
        {
            public bool OnFamilyFound(bool inUse, out bool overwriteParameterValues) { overwriteParameterValues = false; return true; }
            public bool OnSharedFamilyFound(Family f, bool inUse, out FamilySource source, out bool overwriteParameterValues)
            { source = FamilySource.Family; overwriteParameterValues = false; return true; }
        }
    }
}
