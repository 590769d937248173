/*
 * Turns a JSON detail into a new drafting view inside one transaction. Each element's point list
 * becomes a closed loop. It is drawn as a filled region, with the type found or created per
 * material kind, or as outline lines only for "air". Points are screen millimetres with Y pointing
 * down, and P converts them to feet with Y flipped. Annotate then adds stacked leaders and labels
 * to the right, plus a title note, before the commit. Run returns true whenever it reaches the
 * end, and reports skipped and failed layers in msg.
 */
using System; using System.Collections.Generic; using System.Linq;
using Autodesk.Revit.DB; using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    public static class DraftBuilder
    {
        /// <summary>
        /// There are 304.8 mm in a foot, so 304.8 screen units become 1 ft.
        /// </summary>
        const double MM = 1.0 / 304.8;            // screen pixel = 1 mm
        // Revit rejects detail curves / region edges shorter than ~1/256 ft (0.8 mm) — anything thinner
        // kills THE WHOLE TRANSACTION, so such layers are skipped.
        const double MinEdge = 0.8 * MM;
        /// <summary>
        /// Screen Y grows downward, so it is negated; for example (100, 50) becomes about (0.328,
        /// -0.164, 0) ft.
        /// </summary>
        static XYZ P(double x, double y) => new XYZ(x * MM, -y * MM, 0); // screen→model (Y up), feet

        public static bool Run(UIApplication app, JObject j, out string msg)
        {
            var uidoc = app.ActiveUIDocument; var doc = uidoc.Document;
            // The value is a view scale denominator: 5 means 1:5. It is also the multiplier for
            // label spacing in Annotate.
            int sc = (int?)j["scale"] ?? 5;
            var els = ((JArray)j["els"]).Cast<JObject>().ToList();
            int skippedTiny = 0, failed = 0;

            using (var t = new Transaction(doc, "RALRETEC: create drafting view"))
            {
                t.Start();

                // Needs at least one drafting view type; otherwise First throws, and the
                // uncommitted transaction is rolled back when it is disposed.
                var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                          .First(x => x.ViewFamily == ViewFamily.Drafting);
                var view = ViewDrafting.Create(doc, vft.Id);
                string vname = "FD - " + (string)j["detail"] + " - " + (string)j["material"];
                // Revit rejects duplicate view names, so the code tries the plain name, then "
                // (2)" up to " (99)"; if all of them fail, the view keeps its default name.
                for (int i = 0; i < 99; i++)
                { try { view.Name = i == 0 ? vname : vname + " (" + (i + 1) + ")"; break; } catch { } }
                view.Scale = sc;

                // Per-run map from kind to filled region type id, so each kind is looked up or
                // created only once.
                var cache = new Dictionary<string, ElementId>();
                foreach (JObject el in els)
                {
                    var pts = ((JArray)el["pts"]).Select(p => P((double)p[0], (double)p[1])).ToList();

                    // safety net: a region/curve edge shorter than Revit's minimum aborts the whole
                    // transaction ("edges... should have length not less than 1/256 foot") and the WHOLE
                    // drafting view gets deleted — skip such layers instead of risking that
                    bool fits = pts.Count >= 3;
                    // The modulo also checks the closing edge from the last point back to the
                    // first; with 3 points it tests 0–1, 1–2 and 2–0.
                    for (int k = 0; fits && k < pts.Count; k++)
                        if (pts[k].DistanceTo(pts[(k + 1) % pts.Count]) < MinEdge) fits = false;
                    // Elements with fewer than 3 points are counted here too, together with those
                    // that have a too-short edge.
                    if (!fits) { skippedTiny++; continue; }
                    // Any exception while building one element only increments failed, and the
                    // loop moves on to the next element.
                    try
                    {
                        var loop = new CurveLoop();
                        for (int i = 0; i < pts.Count; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                        var kind = (string)el["kind"];

                        if (kind == "air")         // air gap: outline only, no fill
                        {
                            foreach (Curve c in loop) doc.Create.NewDetailCurve(view, c);
                            continue;
                        }

                        ElementId tid = TypeFor(doc, kind, cache);
                        FilledRegion.Create(doc, tid, view.Id, new List<CurveLoop> { loop });
                    }
                    catch { failed++; }
                }

                try { Annotate(doc, view, els, sc, (string)j["detail"], (string)j["material"]); } catch { }
                t.Commit();
                try { uidoc.ActiveView = view; } catch { }
            }

            msg = "";
            if (skippedTiny > 0) msg += skippedTiny + " layer(s) thinner than Revit’s minimum line length were skipped. ";
            if (failed > 0)      msg += failed + " layer(s) could not be drawn. ";
            if (msg == "")       msg  = "Drafting view created.";
            return true;
        }

        /// <summary>
        /// Returns the cached id, or else the type named "FD-"+kind, or else a copy of the first
        /// filled region type in the document. The pattern and black colour are reapplied even to a
        /// type that already exists.
        /// </summary>
        static ElementId TypeFor(Document doc, string kind, Dictionary<string, ElementId> cache)
        {
            ElementId id; if (cache.TryGetValue(kind, out id)) return id;
            string name = "FD-" + kind;
            var existing = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            // First throws when the document has no filled region type; Run's catch then counts
            // that element as failed.
            var t = existing.FirstOrDefault(x => x.Name == name)
                 ?? (FilledRegionType)existing.First().Duplicate(name);
            var pat = FindPattern(doc, kind);
            if (pat != null) t.ForegroundPatternId = pat.Id;
            t.ForegroundPatternColor = new Color(0, 0, 0);
            // A failure to clear the background pattern is ignored, and the type is still used.
            try { t.BackgroundPatternId = ElementId.InvalidElementId; } catch { }
            return cache[kind] = t.Id;
        }

        /// <summary>
        /// Each kind maps to an ordered list of name fragments, and the earliest fragment that
        /// matches a drafting pattern wins. "sld" and any kind not listed here fall back to a solid
        /// fill.
        /// </summary>
        internal static readonly Dictionary<string, string[]> Patterns = new Dictionary<string, string[]>
        {
            { "conc", new[] { "Concrete", "Sand - Dense" } },
            { "scr",  new[] { "Sand - Medium", "Sand" } },
            { "ins",  new[] { "Insulation", "Diagonal crosshatch" } },
            { "blk",  new[] { "Brick", "Crosshatch" } },
            { "brd",  new[] { "Horizontal" } },
            { "wd",   new[] { "Wood", "Diagonal up" } },
            { "stn",  new[] { "Diagonal crosshatch" } },
            { "til",  new[] { "Diagonal down" } },
            { "mtl",  new[] { "Steel", "Diagonal up" } },
            { "gls",  new[] { "Vertical" } },
            { "pls",  new[] { "Sand - Dense" } },
            { "sld",  new string[0] }
        };

        /// <summary>
        /// Matches case-insensitively on a substring of drafting-target patterns only. For "ins",
        /// "Insulation" is tried before "Diagonal crosshatch". Returns null if no solid drafting
        /// fill exists either, and TypeFor then leaves the foreground pattern as it is.
        /// </summary>
        internal static FillPatternElement FindPattern(Document doc, string kind)
        {
            var fpes = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                       .Where(f => f.GetFillPattern().Target == FillPatternTarget.Drafting).ToList();
            FillPatternElement found = null; string[] want;
            if (kind != null && Patterns.TryGetValue(kind, out want))
                foreach (var n in want)
                { found = fpes.FirstOrDefault(f => f.Name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0); if (found != null) break; }
            return found ?? fpes.FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
        }

        /// <summary>
        /// Labels are sorted by anchor Y and pushed down so that each one is at least 6·sc below
        /// the previous one. With sc=5 and anchors at 10, 20 and 100, the labels go to 10, 40 and
        /// 100. Each leader runs across from the anchor to maxx+4·sc, then slants to the label
        /// column.
        /// </summary>
        static void Annotate(Document doc, ViewDrafting v, List<JObject> els, int sc, string detail, string material)
        {
            var noteType = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            // model extents (screen coords), detail left-bottom at model origin
            double maxx = els.SelectMany(e => (JArray)e["pts"]).Max(p => (double)p[0]);
            double maxy = els.SelectMany(e => (JArray)e["pts"]).Max(p => (double)p[1]);
            double step = 6 * sc;                                  // label spacing in screen space
            double lx = maxx + 8 * sc;                             // labels to the right
            double nextY = double.MinValue;

            foreach (var el in els.OrderBy(e => (double)e["ay"]))
            {
                double anchorx = (double)el["ax"], anchory = (double)el["ay"];
                double ty = Math.Max(nextY + step, anchory);
                nextY = ty;
                var A = P(anchorx, anchory);
                var mid = P(maxx + 4 * sc, anchory);
                var B = P(lx - 1 * sc, ty);
                try
                {
                    // Leader segments no longer than MinEdge are skipped, such as when the anchor
                    // already sits at the bend point.
                    if (A.DistanceTo(mid) > MinEdge) doc.Create.NewDetailCurve(v, Line.CreateBound(A, mid));
                    if (mid.DistanceTo(B) > MinEdge) doc.Create.NewDetailCurve(v, Line.CreateBound(mid, B));
                }
                catch { }
                string txt = (string)el["n"] + "  " + (string)el["name"] + " — " + Math.Round((double)el["t"], 1) + " mm";
                // The text origin sits 1.5·sc screen units above the leader end, because P flips
                // Y.
                TextNote.Create(doc, v.Id, P(lx, ty - 1.5 * sc), txt, noteType);
            }
            // The title goes 12·sc screen units below the lowest point of the detail.
            TextNote.Create(doc, v.Id, P(0, maxy + 12 * sc),
                detail + " — " + material +
                "  |  CONCEPTUAL DETAIL – NOT FOR CONSTRUCTION. Requires professional review of code, structural and waterproofing design.", noteType);
        }
    }
}
