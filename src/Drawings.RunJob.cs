/*
 * Turns a job object into Revit content. RunJob copies the job's settings into a shared Ctx, which
 * then carries the scheme items, the parameter id, the room for each view and the running log
 * through every later call. PrepareScheme first writes Type Marks and parameter values so that
 * filters have something to match. PrepareViews then duplicates, renames and crops the views and
 * splits them into sheet-sized groups, and CropToContent fits each plan's crop box. All steps run
 * inside one TransactionGroup: it is merged into a single undo entry on success and rolled back
 * whole on a thrown failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    public static partial class Drawings
    {
        /// <summary>
        /// Returns false with a reason in msg when it stops. On success, data holds the sheet ids,
        /// numbers and names, the view ids and the log.
        /// </summary>
        private static bool RunJob(UIApplication app, Document doc, JObject job,
                                    out string msg, out JToken data)
        {
            data = null;
            if (job == null) { msg = "Nothing to make."; return false; }
            var c = new Ctx { Doc = doc, App = app, Job = job,
                              Title = ((string)job["title"] ?? "DRAWING").Trim(),
                              Stage = (string)job["stage"] ?? "sd" };
            c.DimType = Id(job["dimType"]);
            c.TextType = Id(job["textType"]);

            var sch = job["scheme"] as JObject;
            if (sch != null && !string.IsNullOrWhiteSpace((string)sch["param"]))
            {
                c.SCat = Cat((string)sch["cat"]);
                c.SParam = ((string)sch["param"]).Trim();
                // Items are keyed by the trimmed "v" text, so a later item with the same value
                // replaces an earlier one, and items with a blank value are dropped.
                foreach (var it in (sch["items"] as JArray ?? new JArray()).OfType<JObject>())
                    if (!string.IsNullOrWhiteSpace((string)it["v"])) c.Items[((string)it["v"]).Trim()] = it;
            }

            var sheets = new JArray(); var views = new JArray();
            using (var tg = new TransactionGroup(doc, "RALRETEC: " + c.Title))
            {
                tg.Start();
                try
                {
                    // The parameter step runs only when the scheme's category resolved to
                    // something other than INVALID.
                    if (c.SCat != BuiltInCategory.INVALID)
                        Step(doc, "parameters", () => PrepareScheme(c, sch));

                    List<List<View>> groups = null;
                    Step(doc, "views", () => groups = PrepareViews(c));
                    // Rolling back the group here also undoes the parameter step that has already
                    // committed, so a job with no views leaves the model untouched.
                    if (groups == null || groups.Count == 0 || groups.All(g => g.Count == 0))
                    { tg.RollBack(); msg = "No views to work on. " + string.Join(" ", c.Log); return false; }

                    List<SheetPlan> plans = null;
                    Step(doc, "sheets", () => plans = PlanSheets(c, groups));

                    Step(doc, "template", () => ApplyTemplate(c, groups.SelectMany(g => g).ToList()));

                    // An annotation failure, including a step that does not commit, is caught for
                    // that view alone and logged. The remaining views are still annotated.
                    foreach (var v in groups.SelectMany(g => g))
                        try { Step(doc, "annotate " + v.Name, () => Annotate(c, v)); }
                        catch (Exception e) { c.Note(v.Name + ": annotations skipped - " + e.Message); }

                    // Unlike annotation, a failed placement is not caught here, so it reaches the
                    // outer catch and undoes the whole job.
                    foreach (var p in plans) Step(doc, "place " + p.Label, () => Place(c, p));

                    // Assimilate merges every committed step into one undo entry under the group's
                    // name. The ids below are read only after that succeeds.
                    tg.Assimilate();
                    foreach (var p in plans)
                        if (p.Sheet != null)
                            sheets.Add(new JObject { ["id"] = (long)p.Sheet.Id.Value,
                                ["num"] = p.Sheet.SheetNumber, ["n"] = p.Sheet.Name });
                    foreach (var v in groups.SelectMany(g => g)) views.Add((long)v.Id.Value);
                }
                catch (Exception e)
                {
                    // Every step committed so far is discarded, but the log is still returned so
                    // the operator can see how far the job got.
                    if (tg.HasStarted()) tg.RollBack();
                    msg = "Stopped: " + e.Message;
                    data = new JObject { ["log"] = new JArray(c.Log) };
                    return false;
                }
            }

            data = new JObject { ["sheets"] = sheets, ["views"] = views, ["log"] = new JArray(c.Log) };
            // With title "A", three views, sheets A101 and A102 and five annotations, this reads
            // "A: 3 view(s) on 2 sheet(s) (A101, A102), 5 annotation(s)."
            msg = c.Title + ": " + views.Count + " view(s) on " + sheets.Count + " sheet(s)"
                + (sheets.Count > 0 ? " (" + string.Join(", ", sheets.Select(s => (string)s["num"])) + ")" : "")
                + ", " + c.Made + " annotation(s).";
            return true;
        }

        // One step = one transaction. Warnings are handed to a failures preprocessor so the
        // operator is not asked about something nobody decided; a step that does not commit stops the job.
        private static void Step(Document doc, string name, System.Action a)
        {
            using (var t = new Transaction(doc, "RALRETEC: " + name))
            {
                t.Start();
                var fh = t.GetFailureHandlingOptions();
                fh.SetFailuresPreprocessor(new Tools.Quiet());
                t.SetFailureHandlingOptions(fh);
                // An exception from the action leaves the transaction uncommitted and propagates
                // to the caller, which is why RunJob can catch failures per step.
                a();
                if (t.Commit() != TransactionStatus.Committed)
                    throw new Exception("Revit could not finish “" + name + "”.");
            }
        }
        // A Filter picks things out by a PARAMETER VALUE - so before anything is drawn, the value
        // has to exist on the things, or the picture is built on nothing and every filter comes
        // back empty, without comment. This puts it there: a parameter added, a mark where there
        // isn't one, and anything already known written in - all in one, and said.
        private static void PrepareScheme(Ctx c, JObject sch)
        {
            var doc = c.Doc;
            // Each of the three switches defaults to true when the job leaves it out.
            bool create = (bool?)sch["create"] ?? true;
            bool marks = (bool?)sch["markTypes"] ?? true;
            bool autoFill = (bool?)sch["autoFill"] ?? true;

            // One set of elements, found once - the mark, the finish, and the colour are all set
            // from it, so the model is read once, not over and over.
            var all = OfCat(doc, c.SCat, null).Where(e => e.GetTypeId() != ElementId.InvalidElementId)
                                        .ToList();
            List<Element> elems = all;
            // Marks are written before any value is filled, so the Type Mark fallback below picks
            // up the freshly generated codes rather than falling through to type names.
            if (marks) MarkTypes(c, elems);

            // When "Type Name" is not filterable, the scheme switches to Type Mark, which
            // MarkTypes has just filled.
            c.SPid = FindParam(doc, c.SCat, c.SParam);
            if (c.SPid == ElementId.InvalidElementId && c.SParam.Equals("Type Name", StringComparison.OrdinalIgnoreCase))
            { c.SParam = "Type Mark"; c.SPid = FindParam(doc, c.SCat, c.SParam);
              c.Note("“Type Name” cannot drive a filter here - colours by Type Mark."); }

            bool typeParam = c.SParam.Equals("Type Mark", StringComparison.OrdinalIgnoreCase)
                          || c.SParam.Equals("Type Name", StringComparison.OrdinalIgnoreCase);
            // A new text parameter is created only for a parameter that is not type-level. The
            // regenerate is needed so that the second FindParam can see the new binding.
            if (c.SPid == ElementId.InvalidElementId && create && !typeParam)
            { c.Note(Params.EnsureText(c.App, doc, c.SParam, c.SCat).Trim());
              doc.Regenerate(); c.SPid = FindParam(doc, c.SCat, c.SParam); }
            if (c.SPid == ElementId.InvalidElementId)
            { c.Note("Parameter “" + c.SParam + "” is not available for filters - colours skipped."); return; }

            // Only fills a value the operator has left empty, from the type's Type Mark or, failing
            // that, its name - a filter needs a value to pick things out on.
            if (autoFill && c.SPid.Value > 0)
            {
                // This code runs only for a parameter with a positive id, that is, not a built-in
                // one.
                var src = elems;
                if (c.SCat == BuiltInCategory.OST_Walls)
                {
                    // 60 mm is converted to Revit's internal feet (about 0.197 ft), with a small
                    // tolerance for rounding. If no basic wall is that thin, every wall stays in
                    // the list.
                    var thin = src.OfType<Wall>().Where(w => w.WallType != null
                        && w.WallType.Kind == WallKind.Basic && w.Width <= 60.0 / 304.8 + 1e-6).Cast<Element>().ToList();
                    if (thin.Count > 0) { src = thin; c.Note(thin.Count + " finish wall(s) (60 mm or thinner) get their " + c.SParam + " from the Type Mark; thicker walls stay grey."); }
                }
                int filled = 0;
                foreach (var e in src)
                {
                    var p = e.LookupParameter(c.SParam);
                    // Read-only and non-text parameters are skipped, and a value already typed in
                    // is never overwritten.
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) continue;
                    if (!string.IsNullOrWhiteSpace(p.AsString())) continue;
                    var t = doc.GetElement(e.GetTypeId());
                    // A type with mark "FL-03" gives "FL-03". A type with a blank mark gives its
                    // type name instead, and a missing type gives nothing.
                    string mk = t?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString();
                    if (string.IsNullOrWhiteSpace(mk)) mk = t != null ? t.Name : null;
                    if (!string.IsNullOrWhiteSpace(mk)) { p.Set(mk.Trim()); filled++; }
                }
                if (filled > 0) { c.Note(c.SParam + " filled on " + filled + " element(s)."); doc.Regenerate(); }
            }

            // Anything for the scheme to pick out that isn't already listed gets a colour on the
            // end of the list - a value on a thing is never left uncoloured.
            int ci = c.Items.Count;
            // New colours continue from the listed items: with three items already listed, the
            // first unlisted value takes Pal[3], wrapping round the palette. Values are compared
            // without regard to case.
            foreach (var v in elems.Select(e => Get(e, c.SParam, c.SPid)).Where(v => v != null).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v))
                if (!c.Items.ContainsKey(v)) c.Items[v] = new JObject { ["v"] = v, ["c"] = Pal[ci++ % Pal.Length] };

            // The TEXT the column can fill - a description and a material, beside the filter
            // value. Only where the operator asked for it.
            bool anyDesc = c.Items.Values.Any(i => !string.IsNullOrWhiteSpace((string)i["d"]));
            bool anyMat  = c.Items.Values.Any(i => !string.IsNullOrWhiteSpace((string)i["m"]));
            // Description and material columns are skipped for built-in parameters. The first
            // element is taken as the probe for whether the columns exist on the category.
            if (c.SPid.Value < 0 || elems.Count == 0) return;
            if (anyDesc && elems[0].LookupParameter(c.SParam + " Description") == null)
                Params.EnsureText(c.App, doc, c.SParam + " Description", c.SCat);
            if (anyMat && elems[0].LookupParameter(c.SParam + " Material") == null)
                Params.EnsureText(c.App, doc, c.SParam + " Material", c.SCat);
            if (anyDesc || anyMat)
            {
                // The regenerate makes any just-created Description or Material parameters visible
                // to SetText on every element.
                doc.Regenerate();
                foreach (var e in elems)
                {
                    string v = Get(e, c.SParam, c.SPid);
                    if (v == null || !c.Items.TryGetValue(v, out var it)) continue;
                    if (!string.IsNullOrWhiteSpace((string)it["d"])) SetText(e, c.SParam + " Description", ((string)it["d"]).Trim());
                    if (!string.IsNullOrWhiteSpace((string)it["m"])) SetText(e, c.SParam + " Material", ((string)it["m"]).Trim());
                }
            }
        }

        // Every type needs something to READ it by. Only EMPTY Type Marks are touched, and each
        // type gets its own code.
        private static void MarkTypes(Ctx c, IEnumerable<Element> els)
        {
            var doc = c.Doc;
            // The prefix follows the category: FL for floors, WL for walls, CL for ceilings and T
            // for anything else.
            string pfx = (long)c.SCat == (long)BuiltInCategory.OST_Floors ? "FL"
                       : (long)c.SCat == (long)BuiltInCategory.OST_Walls ? "WL"
                       : (long)c.SCat == (long)BuiltInCategory.OST_Ceilings ? "CL" : "T";
            // Types are numbered in order of their names, each distinct type once, however many
            // elements use it.
            var tids = els.Select(e => e.GetTypeId()).Distinct()
                .Select(id => doc.GetElement(id) as ElementType).Where(e => e != null).OrderBy(e => e.Name).ToList();

            // A code must be unique - the column matches by COUNT, and two types on one mark
            // are counted as one. Any code a person has already given is respected, and the new
            // one is taken past it: "FW-01" twice is silent, wrong quantities.
            var taken = new HashSet<string>(new FilteredElementCollector(doc).WhereElementIsElementType().ToElements()
                .Select(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString()).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
            int i = 1, made = 0;
            foreach (var t in tids)
            {
                var p = t.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                if (p == null || p.IsReadOnly || !string.IsNullOrWhiteSpace(p.AsString())) continue;
                // The counter carries over between types. With WL-01 and WL-03 already taken, the
                // first empty type gets WL-02 and the next gets WL-04. Past 99 the code becomes
                // three digits.
                string code; do { code = pfx + "-" + (i++).ToString("00"); } while (taken.Contains(code));
                p.Set(code); taken.Add(code); made++;
            }
            if (made > 0) c.Note(made + " type(s) had no Type Mark and got one (" + pfx + "-01...).");
        }
    
        private static List<List<View>> PrepareViews(Ctx c)
        {
            var doc = c.Doc; JObject job = c.Job;
            var groups = new List<List<View>>();
            string src = (string)job["src"] ?? "views";
            // A "per" below 1, or a missing one, becomes 1, so each group holds at least one view.
            int per = Math.Max(1, (int?)job["sheet"]?["per"] ?? 1);
            bool dup = (bool?)job["dup"] ?? true;
            bool crop = (bool?)job["crop"] ?? true;
            string fmt = (string)job["viewFmt"] ?? "{title} - {view}";

            if (src == "ext")
            {
                var all = MakeExterior(c);
                // Five exterior views at two per sheet become groups of 2, 2 and 1.
                for (int i = 0; i < all.Count; i += per) groups.Add(all.Skip(i).Take(per).ToList());
                return groups;
            }

            if (src == "rooms")
            {
                string make = (string)job["make"] ?? "elev";
                foreach (var rt in job["rooms"] as JArray ?? new JArray())
                {
                    // Ids that are not rooms, and rooms without a location, are passed over
                    // without a note.
                    var room = doc.GetElement(Id(rt)) as Room; if (room == null || room.Location == null) continue;
                    var made = new List<View>();
                    try
                    {
                        // A make value such as "callout+elev" matches both tests, producing a
                        // callout followed by the elevations. RoomOf records the room that each
                        // view was made for.
                        if (make.StartsWith("callout")) { var v = MakeCallout(c, room); if (v != null) { made.Add(v); c.RoomOf[v.Id.Value] = room; } }
                        if (make.EndsWith("elev")) foreach (var v in MakeElevations(c, room)) { made.Add(v); c.RoomOf[v.Id.Value] = room; }
                    }
                    catch (Exception e) { c.Note(room.Number + " " + room.Name + ": " + e.Message); }
                    if (made.Count == 0) continue;
                    // Only a plain "elev" job splits a room's views across groups. Any callout
                    // combination keeps all of a room's views in one group.
                    if (make == "elev" && per < made.Count)
                        for (int i = 0; i < made.Count; i += per) groups.Add(made.Skip(i).Take(per).ToList());
                    else groups.Add(made);
                }
                return groups;
            }

            // Duplicate-then-rename is what keeps the original view's state intact - anything
            // else would quietly become an overwrite of someone's work.
            var made2 = new List<View>();
            foreach (var a in job["views"] as JArray ?? new JArray())
            {
                var original = doc.GetElement(Id(a)) as View;
                // Templates and ids that are not views are left out.
                if (original == null || original.IsTemplate) continue;
                View v = original;
                if (dup)
                {
                    // When duplication is not allowed, the original view itself goes forward to
                    // cropping and placement.
                    if (!original.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                    { c.Note(original.Name + ": cannot be duplicated, used as is."); }
                    else
                    {
                        v = (View)doc.GetElement(original.Duplicate(ViewDuplicateOption.Duplicate));
                        // GenLevel can throw for some view kinds, and the empty fallback keeps the
                        // name format usable.
                        string lvl = ""; try { lvl = original.GenLevel?.Name ?? ""; } catch { }
                        // With title "A", view "Level 1" and the default format, the new name is
                        // "A - Level 1".
                        Unique(n => v.Name = n, fmt.Replace("{title}", c.Title).Replace("{view}", original.Name).Replace("{level}", lvl).Trim());
                    }
                }
                if (crop && v is ViewPlan)
                    try { CropToContent(c, v); } catch (Exception e) { c.Note(v.Name + ": crop - " + e.Message); }
                made2.Add(v);
            }
            for (int i = 0; i < made2.Count; i += per) groups.Add(made2.Skip(i).Take(per).ToList());
            return groups;
        }
        // Views cut down to the building - every room's area on this level AND every grid in the view.
        // A view cropped to the rooms alone can come out tiny if the rooms are few or small, or
        // clean the grids off the page.
        private static void CropToContent(Ctx c, View v)
        {
            var doc = c.Doc;
            var box = v.CropBox;
            // The inverse transform brings model points into the crop box's own axes, so the min
            // and max below are measured along the view's x and y.
            var inv = box.Transform.Inverse;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            Action<XYZ> acc = p => { var l = inv.OfPoint(p); x0 = Math.Min(x0, l.X); y0 = Math.Min(y0, l.Y); x1 = Math.Max(x1, l.X); y1 = Math.Max(y1, l.Y); };
            // n counts every room, grid line and wall that widens the box, and it decides the
            // fallbacks below.
            int n = 0;
            var lvl = v.GenLevel;
            foreach (var r in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                         .WhereElementIsNotElementType().OfType<Room>())
            {
                // Rooms with no area, which are unplaced or unenclosed, add nothing to the box.
                if (r.Area <= 0) continue;
                // A view without a level takes rooms from every level.
                if (lvl != null && r.LevelId != lvl.Id) continue; // this view's floor only, not the whole building
                var bb = r.get_BoundingBox(null); if (bb == null) continue;
                acc(bb.Min); acc(bb.Max); n++;
            }
            // Grids, where they are drawn in this view, so the crop carries out past the rooms'
            // own area edges to the grid lines.
            foreach (var g in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Grid)).Cast<Grid>())
            {
                // A grid whose view-specific curves cannot be read is skipped on its own, so it
                // does not stop the crop.
                try { foreach (var k in g.GetCurvesInView(DatumExtentType.ViewSpecific, v)) { acc(k.GetEndPoint(0)); acc(k.GetEndPoint(1)); n++; } }
                catch { }
            }
            // Where there are neither rooms nor grids, the walls are the geometry that outlines it.
            if (n == 0)
                foreach (var el in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Wall)))
                {
                    var bb = el.get_BoundingBox(null); if (bb == null) continue;
                    acc(bb.Min); acc(bb.Max); n++;
                }
            // With nothing found, the existing crop box is left as it was.
            if (n == 0) return;
            const double pad = 1500.0 / 304.8; // ~1.5 m of air around the content
            // Rooms spanning local x from 0 to 40 ft give a crop from −4.92 to 44.92 ft. The box
            // keeps its transform and its old Z range.
            var nb = new BoundingBoxXYZ { Transform = box.Transform,
                Min = new XYZ(x0 - pad, y0 - pad, box.Min.Z), Max = new XYZ(x1 + pad, y1 + pad, box.Max.Z) };
            // The new box is turned on but its boundary is hidden, so the crop takes effect
            // without a visible frame.
            v.CropBox = nb; v.CropBoxActive = true; v.CropBoxVisible = false;
            try { v.get_Parameter(BuiltInParameter.VIEW_SCALE)?.Set(0); } catch { }
        }   
    }
}
