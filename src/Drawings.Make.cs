/*
 * The Sheet Maker's remaining steps: an element's geometry as a view shows it, the building's box,
 * exterior elevations stood off each side of it, the job's view template with the scheme's colour
 * filters, the elevation dimensions (level chain, grid chain, overall width), the plan's room
 * chains, a schedule per sheet and the search for a tag family file. Like the other steps they run
 * inside RunJob's transactions and write through c.Doc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    public static partial class Drawings
    {
        /// <summary>
        /// The element's geometry in the view, with references, instances opened up; hidden asks
        /// for the objects the view does not show as well.
        /// </summary>
        static List<GeometryObject> Geo(Element e, View v, bool hidden = false)
        {
            var o = new Options { ComputeReferences = true, IncludeNonVisibleObjects = hidden, View = v };
            var res = new List<GeometryObject>();
            Action<GeometryElement> walk = null;
            walk = ge =>
            {
                if (ge == null) return;
                foreach (GeometryObject g in ge)
                    if (g is GeometryInstance gi) walk(gi.GetInstanceGeometry()); else res.Add(g);
            };
            walk(e.get_Geometry(o));
            return res;
        }

        /// <summary>
        /// The box round every room, wall, door, window, floor, stair, column and furniture system;
        /// null for a model with none of them.
        /// </summary>
        static BoundingBoxXYZ BuildingBox(Document doc)
        {
            XYZ lo = null, hi = null;
            foreach (var cat in BuildingCats)
                foreach (var e in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements())
                {
                    var b = e.get_BoundingBox(null);
                    if (b == null) continue;
                    lo = lo == null ? b.Min : new XYZ(Math.Min(lo.X, b.Min.X), Math.Min(lo.Y, b.Min.Y), Math.Min(lo.Z, b.Min.Z));
                    hi = hi == null ? b.Max : new XYZ(Math.Max(hi.X, b.Max.X), Math.Max(hi.Y, b.Max.Y), Math.Max(hi.Z, b.Max.Z));
                }
            return lo == null ? null : new BoundingBoxXYZ { Min = lo, Max = hi };
        }

        // Exterior elevations: per side the job names (N, E, S, W), a marker standing the margin off
        // the building and looking at it, the view cropped to the building plus the margin and
        // clipped a margin past its far side.
        static List<View> MakeExterior(Ctx c)
        {
            var doc = c.Doc; var made = new List<View>();
            var ext = c.Job["ext"] as JObject ?? new JObject();
            var box = BuildingBox(doc);
            if (box == null) { c.Note("No walls or rooms to draw an exterior elevation of."); return made; }
            double margin = ((double?)ext["margin"] ?? 3000) * MM;
            // The job's plan, else the floor plan of the lowest level: the markers stand in it.
            var plan = doc.GetElement(Id(ext["plan"])) as ViewPlan;
            if (plan == null || plan.IsTemplate)
                plan = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                    .Where(x => !x.IsTemplate && x.ViewType == ViewType.FloorPlan && x.GenLevel != null)
                    .OrderBy(x => x.GenLevel.Elevation).FirstOrDefault();
            if (plan == null) { c.Note("No floor plan to place the elevation markers in."); return made; }
            var vft = doc.GetElement(Id(c.Job["elevVft"])) as ViewFamilyType
                   ?? new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Elevation);
            if (vft == null) throw new Exception("the project has no elevation view type");
            int scale = (int?)c.Job["scale"] ?? 0;
            if (scale <= 0) scale = 100;

            XYZ mid = (box.Min + box.Max) * 0.5;
            var corners = new List<XYZ>();
            foreach (double x in new[] { box.Min.X, box.Max.X })
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                    foreach (double z in new[] { box.Min.Z, box.Max.Z }) corners.Add(new XYZ(x, y, z));
            foreach (var tk in ext["dirs"] as JArray ?? new JArray("N", "E", "S", "W"))
            {
                string k = ((string)tk ?? "").Trim().ToLowerInvariant();
                var side = Sides.FirstOrDefault(s => k != "" && s.Key.StartsWith(k));
                if (side.Key == null) { c.Note("Unknown side “" + tk + "” - skipped."); continue; }
                XYZ vd = side.Value.Item1;
                // Half the building's depth on this side, plus the margin.
                double reach = Math.Abs((box.Max - box.Min).DotProduct(vd)) / 2 + margin;
                var marker = ElevationMarker.CreateElevationMarker(doc, vft.Id, new XYZ(mid.X, mid.Y, 0) + vd * reach, scale);
                // The marker's index that looks this way; the views of the other indexes go again.
                View ev = null;
                for (int i = 0; i < 4 && ev == null; i++)
                {
                    if (!marker.IsAvailableIndex(i)) continue;
                    var v = marker.CreateElevation(doc, plan.Id, i);
                    doc.Regenerate();
                    if (v.ViewDirection.IsAlmostEqualTo(vd)) ev = v; else doc.Delete(v.Id);
                }
                if (ev == null) { doc.Delete(marker.Id); c.Note(side.Value.Item2 + ": the marker gives no view that way."); continue; }
                var cb = ev.CropBox; var inv = cb.Transform.Inverse;
                var local = corners.Select(p => inv.OfPoint(p)).ToList();
                cb.Min = new XYZ(local.Min(p => p.X) - margin, local.Min(p => p.Y) - margin, cb.Min.Z);
                cb.Max = new XYZ(local.Max(p => p.X) + margin, local.Max(p => p.Y) + margin, cb.Max.Z);
                ev.CropBox = cb; ev.CropBoxActive = true; ev.CropBoxVisible = false;
                // From the marker to the far side is the building's depth plus the margin; one
                // margin more keeps the far side in.
                try { ev.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR)?.Set(2 * reach + margin); } catch { }
                Unique(n => ev.Name = n, c.Title + " - " + side.Value.Item2.ToUpper());
                made.Add(ev);
            }
            return made;
        }

        // The job's view template: "new" makes one (or finds it by name) from the first view of
        // each kind and sets its detail level and hidden, kept and halftone categories;
        // "existing" takes the one the job names. The scheme's colour filters go on the templates,
        // or on the views themselves when there is none.
        static void ApplyTemplate(Ctx c, List<View> views)
        {
            var doc = c.Doc;
            var t = c.Job["tpl"] as JObject ?? new JObject();
            string mode = (string)t["mode"] ?? "none";
            var tplOf = new Dictionary<View, View>();
            if (mode == "existing")
            {
                var tpl = doc.GetElement(Id(t["id"])) as View;
                if (tpl == null || !tpl.IsTemplate) c.Note("The view template the job names is not in the project - none applied.");
                else foreach (var v in views) tplOf[v] = tpl;
            }
            else if (mode == "new")
            {
                string name = ((string)t["name"] ?? "").Trim();
                if (name == "") name = c.Title;
                bool mixed = views.Select(ViewKind).Distinct().Count() > 1;
                foreach (var g in views.GroupBy(ViewKind))
                {
                    // One template per kind of view: a plan's settings don't suit an elevation.
                    string nm = mixed ? name + " - " + g.Key.ToUpper() : name;
                    var tpl = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(x => x.IsTemplate && x.Name == nm)
                              ?? g.First().CreateViewTemplate();
                    if (tpl.Name != nm) Unique(n => tpl.Name = n, nm);
                    ViewDetailLevel dl;
                    if (Enum.TryParse((string)t["detail"] ?? "", true, out dl)) tpl.DetailLevel = dl;
                    Action<string, Action<ElementId>> each = (key, act) =>
                    {
                        foreach (var b in (t[key] as JArray ?? new JArray()).Select(x => Cat((string)x)).Where(b => b != BuiltInCategory.INVALID))
                            try { act(new ElementId(b)); } catch (Exception e) { c.Note(nm + ": " + b.ToString().Replace("OST_", "") + " - " + e.Message); }
                    };
                    each("hide", id => tpl.SetCategoryHidden(id, true));
                    each("keep", id => tpl.SetCategoryHidden(id, false));
                    each("halftone", id => tpl.SetCategoryOverrides(id, new OverrideGraphicSettings().SetHalftone(true)));
                    foreach (var v in g) tplOf[v] = tpl;
                }
            }

            if (c.SCat != BuiltInCategory.INVALID && c.SPid != ElementId.InvalidElementId && c.Items.Count > 0)
            {
                ElementId solid = Solid(doc);
                var cats = new List<ElementId> { new ElementId(c.SCat) };
                var targets = tplOf.Count > 0 ? tplOf.Values.Distinct().ToList() : views;
                foreach (var it in c.Items.Values)
                {
                    string val = (string)it["v"];
                    var f = UpsertFilter(doc, SafeName("AQ " + c.SParam + " = " + val), cats,
                        new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(c.SPid, val)));
                    Color col = Hex((string)it["c"]);
                    var ogs = new OverrideGraphicSettings().SetSurfaceForegroundPatternColor(col).SetCutForegroundPatternColor(col);
                    if (solid != ElementId.InvalidElementId) ogs.SetSurfaceForegroundPatternId(solid).SetCutForegroundPatternId(solid);
                    foreach (var v in targets)
                    {
                        if (!v.IsFilterApplied(f.Id)) v.AddFilter(f.Id);
                        v.SetFilterOverrides(f.Id, ogs);
                    }
                }
            }
            foreach (var kv in tplOf)
                try { kv.Key.ViewTemplateId = kv.Value.Id; }
                catch (Exception e) { c.Note(kv.Key.Name + ": template - " + e.Message); }
        }

        /// <summary>
        /// Elevation: a chain up the levels inside the view, at its left, and the overall height
        /// further out when there are more than two.
        /// </summary>
        static int LevelDims(Ctx c, View v)
        {
            var fr = Frame(v);
            var levs = new FilteredElementCollector(c.Doc, v.Id).OfClass(typeof(Level)).Cast<Level>()
                .Where(l => l.Elevation >= fr.yB - 1e-6 && l.Elevation <= fr.yT + 1e-6).OrderBy(l => l.Elevation).ToList();
            var refs = Distinct(levs.Select(l => new KeyValuePair<double, Reference>(l.Elevation, new Reference(l))));
            if (refs.Count < 2) return 0;
            return Chain(c, v, refs, (x, off) => fr.At(fr.xL - Pap(v, off), x), levs.First().Elevation, levs.Last().Elevation);
        }

        /// <summary>
        /// Elevation: a chain across the straight grids the view looks along, above it, and their
        /// overall span further out when there are more than two.
        /// </summary>
        static int ElevGridDims(Ctx c, View v)
        {
            var fr = Frame(v);
            var hits = new List<KeyValuePair<double, Reference>>();
            foreach (Grid g in new FilteredElementCollector(c.Doc, v.Id).OfClass(typeof(Grid)).Cast<Grid>())
            {
                // Only grids that run straight into the view cross its width.
                if (!(g.Curve is Line l) || Math.Abs(l.Direction.DotProduct(fr.R)) > 0.001) continue;
                double x = l.Origin.DotProduct(fr.R);
                if (x >= fr.xL - 1e-6 && x <= fr.xR + 1e-6) hits.Add(new KeyValuePair<double, Reference>(x, new Reference(g)));
            }
            var refs = Distinct(hits);
            if (refs.Count < 2) return 0;
            return Chain(c, v, refs, (x, off) => fr.At(x, fr.yT + Pap(v, off)), hits.Min(h => h.Key), hits.Max(h => h.Key));
        }

        // The chain at 8 paper mm out and, past two references, the first-to-last dimension at 16;
        // at(station, offset) gives the point, lo and hi the outermost stations.
        static int Chain(Ctx c, View v, List<Reference> refs, Func<double, double, XYZ> at, double lo, double hi)
        {
            int n = 0;
            try { if (Dim(c, v, at(lo - .1, 8), at(hi + .1, 8), refs) != null) n++; } catch { }
            if (refs.Count > 2)
                try { if (Dim(c, v, at(lo - .1, 16), at(hi + .1, 16), new List<Reference> { refs.First(), refs.Last() }) != null) n++; } catch { }
            return n;
        }

        /// <summary>
        /// Elevation: the overall width between the outermost wall faces across the view, below it.
        /// </summary>
        static int OverallWidth(Ctx c, View v)
        {
            var fr = Frame(v);
            var hs = new List<FaceHit>();
            foreach (Element w in new FilteredElementCollector(c.Doc, v.Id).OfClass(typeof(Wall)))
                hs.AddRange(Faces(w, v, fr.R).Where(h => h.Pos > fr.xL - 20 * MM && h.Pos < fr.xR + 20 * MM));
            if (hs.Count < 2) return 0;
            hs.Sort((a, b) => a.Pos.CompareTo(b.Pos));
            FaceHit lo = hs[0], hi = hs[hs.Count - 1];
            if (hi.Pos - lo.Pos < 300 * MM) return 0;
            double y = fr.yB - Pap(v, 8);
            try { return Dim(c, v, fr.At(lo.Pos - .1, y), fr.At(hi.Pos + .1, y), new List<Reference> { lo.R, hi.R }) != null ? 1 : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Plan: through each room, along and across the main wall direction, one chain over every
        /// wall face the line crosses; rooms in one row share their chain.
        /// </summary>
        static int RoomChains(Ctx c, View v)
        {
            var doc = c.Doc;
            int n = 0;
            double z = ViewZ(v);
            var walls = new FilteredElementCollector(doc, v.Id).OfClass(typeof(Wall)).Cast<Wall>().ToList();
            if (walls.Count == 0) return 0;
            var faces = VertFaces(walls, v);
            var ax = MainDir(walls);
            var seen = new HashSet<string>();
            foreach (var rm in RoomsIn(doc, v))
            {
                XYZ p = ((LocationPoint)rm.Location).Point;
                foreach (var d in new[] { ax, XYZ.BasisZ.CrossProduct(ax).Normalize() })
                {
                    var t = XYZ.BasisZ.CrossProduct(d).Normalize();
                    double s = p.DotProduct(t);
                    var hits = new List<KeyValuePair<double, Reference>>();
                    foreach (var f in faces.Where(f => Math.Abs(f.N.DotProduct(d)) > .999))
                    {
                        Range(f, t, out var lo, out var hi);
                        if (s > lo && s < hi) hits.Add(new KeyValuePair<double, Reference>(f.O.DotProduct(d), f.R));
                    }
                    var refs = Distinct(hits);
                    if (refs.Count < 3) continue;
                    if (!seen.Add(Math.Round(d.X, 3) + ";" + string.Join(",", hits.Select(h => Math.Round(h.Key, 2)).Distinct().OrderBy(x => x)))) continue;
                    double a = hits.Min(h => h.Key) - .1, b = hits.Max(h => h.Key) + .1;
                    try { if (Dim(c, v, d * a + t * s + XYZ.BasisZ * z, d * b + t * s + XYZ.BasisZ * z, refs) != null) n++; } catch { }
                }
            }
            return n;
        }

        /// <summary>
        /// A schedule of the spec's category (the scheme's when it names none), one per sheet, with
        /// the fields it names that the category has: by default the scheme parameter, its
        /// description and material, and the count.
        /// </summary>
        static ViewSchedule Schedule(Ctx c, JObject spec, SheetPlan p)
        {
            var doc = c.Doc;
            BuiltInCategory cat = spec["cat"] != null ? Cat((string)spec["cat"]) : c.SCat;
            if (cat == BuiltInCategory.INVALID || (long)cat == -1) { c.Note("Schedule “" + (string)spec["title"] + "”: no category."); return null; }
            string title = ((string)spec["title"] ?? "").Trim();
            if (title == "") title = (Category.GetCategory(doc, cat)?.Name ?? cat.ToString().Replace("OST_", "")).ToUpper() + " SCHEDULE";
            var vs = ViewSchedule.CreateSchedule(doc, new ElementId(cat));
            Unique(n => vs.Name = n, title + " - " + p.Label);
            var names = (spec["fields"] as JArray)?.Select(x => (string)x).ToList()
                ?? (string.IsNullOrEmpty(c.SParam) ? new List<string> { "Type Mark", "Count" }
                    : new List<string> { c.SParam, c.SParam + " Description", c.SParam + " Material", "Count" });
            var avail = vs.Definition.GetSchedulableFields();
            foreach (var nm in names.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                var f = avail.FirstOrDefault(x => string.Equals(x.GetName(doc), nm.Trim(), StringComparison.OrdinalIgnoreCase));
                if (f == null) c.Note(vs.Name + ": no field “" + nm + "”."); else vs.Definition.AddField(f);
            }
            return vs;
        }

        /// <summary>
        /// A tag family file for the category in Revit's libraries or the add-in's tag folder: the
        /// first whose name holds the tag's words, "door tag" for door tags; null for none.
        /// </summary>
        static string FindTagFile(Ctx c, BuiltInCategory tagCat)
        {
            var dirs = new JArray();
            try { foreach (var d in c.App.Application.GetLibraryPaths().Values) dirs.Add(d); } catch { }
            dirs.Add(TagEdit.TagDir);
            string w = Words(tagCat);
            return ((JArray)Tags.Scan(dirs)["items"]).Select(x => (string)x["p"])
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Replace("_", " ").IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
