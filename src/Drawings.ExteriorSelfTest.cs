/*
 * Builds a sample building in a new project document created from a template, runs the exterior
 * elevation job on it through RunJob, and checks what it placed. It writes one PASS or FAIL line
 * per check into a shared report and counts the failures. The document is closed without saving in
 * every case, including after an exception. The file also holds small helpers: a point formatter,
 * a solid fill lookup, hex colour parsing, name cleaning and a create-or-reuse view filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalreTec
{
    // In-model test of the exterior elevation drawings. Runs entirely inside a disposable
    // document: build an 18 m x 12 m box with three levels, a grid, windows on the south wall
    // and a door on the north wall, run the production pipeline, then look at the placed
    // result — 4 elevations, level / grid / overall-width dimensions per direction, the
    // opening tags, the view template, levels and grids visible, and two elevations on each
    // sheet. Nothing touches the host project.
    public static partial class Drawings
    {
        /// <summary>
        /// Returns a header line ("ALL PASS", or for example "2 FAIL(S)") followed by the report.
        /// If the job itself fails, it returns "FAILED" and the report so far instead. The stage
        /// "sd" is the full run; any other value drops the tags and switches to coarser settings.
        /// </summary>
        public static string SelfTestExterior(Autodesk.Revit.ApplicationServices.Application app,
            string template, string stage = "sd")
        {
            var r = new StringBuilder();
            int fails = 0;
            // Every check appends to the report and adds to the failure counter that the header is
            // built from.
            Action<bool, string> check = (ok, what) =>
            {
                r.AppendLine((ok ? "PASS " : "FAIL ") + what);
                if (!ok) fails++;
            };
            // The template path must open as a project. This document is closed with Close(false)
            // in the finally block, so nothing built here is ever saved.
            Document doc = app.NewProjectDocument(template);
            try
            {
                Level main;
                double wallThk = 0;
                ElementId winFam = ElementId.InvalidElementId, doorFam = ElementId.InvalidElementId;
                using (var tx = new Transaction(doc, "test building"))
                {
                    tx.Start();
                    var lv = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                             .OrderBy(l => l.Elevation).ToList();
                    // Needs at least one level in the template. With none, the lookup throws and
                    // the catch block records it as a failure.
                    main = lv[0]; main.Elevation = 0;
                    // If the template has only one level, a second one is created; either way it
                    // is moved to 4000 mm.
                    var upper = lv.Count > 1 ? lv[1] : Level.Create(doc, 4000 * MM);
                    upper.Elevation = 4000 * MM;
                    // A roof at 7500 mm gives the level chain 4000 + 3500 that is checked on every
                    // elevation.
                    Level.Create(doc, 7500 * MM).Name = "Roof";
                    // Grids A–D sit at x = 0, 6000, 12000 and 18000 mm, so a north or south chain
                    // reads 6000+6000+6000 with an 18000 total.
                    for (int i = 0; i < 4; i++)
                    {
                        var g = Grid.Create(doc, Line.CreateBound(
                            new XYZ(i * 6000 * MM, -2000 * MM, 0),
                            new XYZ(i * 6000 * MM, 14000 * MM, 0)));
                        g.Name = ((char)('A' + i)).ToString();
                    }
                    // Grids 1–3 sit at y = 0, 6000 and 12000 mm, so an east or west chain reads
                    // 6000+6000 with a 12000 total.
                    for (int j = 0; j < 3; j++)
                    {
                        var g = Grid.Create(doc, Line.CreateBound(
                            new XYZ(-2000 * MM, j * 6000 * MM, 0),
                            new XYZ(20000 * MM, j * 6000 * MM, 0)));
                        g.Name = (j + 1).ToString();
                    }
                    var wallTypes = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().ToList();
                    var basic = wallTypes.FirstOrDefault(w => w.Kind == WallKind.Basic
                        && Math.Abs(w.Width - 200 * MM) < 1e-6) ?? wallTypes.First(w => w.Kind == WallKind.Basic);
                    wallThk = basic.Width; // read off the real type
                    // The corners run counter-clockwise from the origin. The first wall is
                    // therefore the south edge (y = 0) and the third is the north edge (y =
                    // 12000).
                    var pts = new[] {
                        new XYZ(0,0,0), new XYZ(18000 * MM, 0, 0),
                        new XYZ(18000 * MM, 12000 * MM, 0), new XYZ(0, 12000 * MM, 0) };
                    var walls = new List<Wall>();
                    // Walls are drawn on their centre lines, 7500 mm high to match the roof,
                    // unflipped and non-structural.
                    for (int i = 0; i < 4; i++)
                        walls.Add(Wall.Create(doc, Line.CreateBound(pts[i], pts[(i + 1) % 4]),
                            basic.Id, main.Id, 7500 * MM, 0, false, false));
                    // Regenerate gives the new walls geometry before openings are hosted in them.
                    doc.Regenerate();

                    // Three windows on the south wall and a door on the north wall.
                    var winType = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_Windows).Cast<FamilySymbol>().FirstOrDefault();
                    var doorType = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_Doors).Cast<FamilySymbol>().FirstOrDefault();
                    // When the template has no window or door type, nothing is placed and the
                    // family id stays invalid in the report line.
                    if (winType != null)
                    {
                        // A family symbol must be activated before instances of it can be placed.
                        winType.Activate();
                        winFam = winType.Id;
                        // The windows sit midway between the grids, 900 mm up the south wall.
                        foreach (var cx in new[] { 3000, 9000, 15000 })
                            doc.Create.NewFamilyInstance(new XYZ(cx * MM, 0, 900 * MM),
                                winType, walls[0], main, StructuralType.NonStructural);
                    }
                    if (doorType != null)
                    {
                        doorType.Activate();
                        doorFam = doorType.Id;
                        // The door is placed at x = 6000 mm on the north wall, in line with grid
                        // B.
                        doc.Create.NewFamilyInstance(new XYZ(6000 * MM, 12000 * MM, 0),
                            doorType, walls[2], main, StructuralType.NonStructural);
                    }
                    tx.Commit();
                }

                // First returns the "id" of the first entry under key k that passes the filter, or
                // 0 when none does. A missing key throws and ends up in the catch block.
                var info = (Newtonsoft.Json.Linq.JObject)Info(doc);
                Func<string, Func<Newtonsoft.Json.Linq.JToken, bool>, long> First =
                    (k, f) => ((Newtonsoft.Json.Linq.JArray)info[k]).Where(f).Select(x => (long)x["id"]).FirstOrDefault();
                long winTag = First("tags", x => (string)x["c"] == "OST_WindowTags");
                long doorTag = First("tags", x => (string)x["c"] == "OST_DoorTags");
                long tb = First("tb", x => true);
                long dim = First("dim", x => true);
                long vp = First("vp", x => true);
                r.AppendLine("types: window tag " + winTag + ", door tag " + doorTag + ", title block " + tb
                    + ", window " + winFam.Value + ", door " + doorFam.Value);

                // Only the exact, case-sensitive string "sd" counts as full. A full run adds the
                // tags, uses 1:100 and medium detail; other stages use 1:200 and coarse detail.
                bool full = stage == "sd";
                var ann = new Newtonsoft.Json.Linq.JArray {
                    new Newtonsoft.Json.Linq.JObject { ["k"] = "levelDims" },
                    new Newtonsoft.Json.Linq.JObject { ["k"] = "elevGrid" },
                    new Newtonsoft.Json.Linq.JObject { ["k"] = "overallW" }
                };
                if (full)
                {
                    ann.Add(new Newtonsoft.Json.Linq.JObject { ["k"] = "tag", ["type"] = winTag,
                        ["cats"] = new Newtonsoft.Json.Linq.JArray("OST_Windows") });
                    ann.Add(new Newtonsoft.Json.Linq.JObject { ["k"] = "tag", ["type"] = doorTag,
                        ["cats"] = new Newtonsoft.Json.Linq.JArray("OST_Doors") });
                }
                // The template name carries the upper-cased stage, so "sd" gives "AQ - EXTERIOR
                // ELEVATIONS - SD". Four directions with "per" set to 2 should give two sheets.
                var job = new Newtonsoft.Json.Linq.JObject {
                    ["type"] = "exterior", ["title"] = "EXTERIOR ELEVATIONS", ["stage"] = stage,
                    ["src"] = "ext", ["ext"] = new Newtonsoft.Json.Linq.JObject {
                        ["plan"] = 0, ["dirs"] = new Newtonsoft.Json.Linq.JArray { "N", "E", "S", "W" },
                        ["margin"] = 3000 },
                    ["scale"] = full ? 100 : 200, ["autoScale"] = true, ["elevVft"] = 0,
                    ["tpl"] = new Newtonsoft.Json.Linq.JObject { ["mode"] = "new", ["name"] = "AQ - EXTERIOR ELEVATIONS - " + stage.ToUpper(),
                        ["detail"] = full ? "medium" : "coarse",
                        ["hide"] = new Newtonsoft.Json.Linq.JArray { "OST_Rooms", "OST_RoomTags" },
                        ["halftone"] = new Newtonsoft.Json.Linq.JArray(), ["keep"] = new Newtonsoft.Json.Linq.JArray() },
                    ["ann"] = ann,
                    ["dimType"] = dim, ["textType"] = 0, ["vpType"] = vp, ["vpNoTitle"] = 0,
                    ["legend"] = new Newtonsoft.Json.Linq.JObject { ["on"] = false },
                    ["schedules"] = new Newtonsoft.Json.Linq.JArray(),
                    ["extra"] = new Newtonsoft.Json.Linq.JArray(),
                    // Two elevations per sheet, so the stacking is checked too.
                    ["sheet"] = new Newtonsoft.Json.Linq.JObject { ["mode"] = "new", ["tb"] = tb,
                        ["num"] = "A-301", ["name"] = "{title}", ["per"] = 2 },
                    ["layout"] = new Newtonsoft.Json.Linq.JObject { ["strip"] = -1, ["margin"] = 12 }
                };
                // The job's log lines are echoed even on failure. res can be null, which is why
                // the "log" lookup falls back to an empty array.
                bool ok = RunJob(null, doc, job, out string msg, out Newtonsoft.Json.Linq.JToken res);
                check(ok, "run (" + stage + "): " + msg);
                foreach (var lg in (Newtonsoft.Json.Linq.JArray)(res?["log"] ?? new Newtonsoft.Json.Linq.JArray()))
                    r.AppendLine("  log: " + lg);
                if (!ok) return "FAILED\n" + r;

                // The box is the reference extent for the crop and far clip checks below.
                var box = BuildingBox(doc);
                // Each view is matched to a direction by the word in its name. The view's
                // direction must then equal the mapped unit vector.
                var dirs = new Dictionary<string, XYZ> {
                    ["NORTH"] = XYZ.BasisY, ["SOUTH"] = -XYZ.BasisY,
                    ["EAST"] = XYZ.BasisX, ["WEST"] = -XYZ.BasisX };
                // An id that does not resolve to a View becomes null here. Reading its name then
                // throws, which counts as a failure.
                var views = ((Newtonsoft.Json.Linq.JArray)res["views"]).Select(x => doc.GetElement(new ElementId((long)x)) as View).ToList();
                check(views.Count == 4, "4 elevations made: " + string.Join(", ",
                    views.Select(v => v.Name + " 1:" + v.Scale)));
                foreach (var v in views)
                {
                    // When no direction word is found, key is null and the check fails without
                    // indexing the map, because the && stops first.
                    var key = dirs.Keys.FirstOrDefault(k => v.Name.Contains(k));
                    check(key != null && v.ViewDirection.IsAlmostEqualTo(dirs[key], 1e-6),
                        v.Name + ": looks at the " + key + " facade (view direction " + Fmt(v.ViewDirection) + ")");
                    // All eight corners of the box are moved into crop coordinates. Only X and Y,
                    // the width and height on the sheet, are compared; depth is left to the far
                    // clip check.
                    var cb = v.CropBox;
                    var toV = cb.Transform.Inverse;
                    bool inside = true;
                    foreach (double x in new[] { box.Min.X, box.Max.X })
                        foreach (double y in new[] { box.Min.Y, box.Max.Y })
                            foreach (double z in new[] { box.Min.Z, box.Max.Z })
                            {
                                var q = toV.OfPoint(new XYZ(x, y, z));
                                if (q.X < cb.Min.X - 1e-6 || q.X > cb.Max.X + 1e-6 || q.Y < cb.Min.Y - 1e-6
                                    || q.Y > cb.Max.Y + 1e-6) { inside = false; }
                            }
                    // far clip must clear the building depth along the view direction plus 3 m.
                    var far = v.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR)?.AsDouble() ?? 0;
                    // The span along the view direction is taken as an absolute value because the
                    // direction can be negative. For example, if the box spans 12200 mm along Y, a
                    // north or south view needs a far clip of at least 15200 mm.
                    double depth = Math.Abs((box.Max - box.Min).DotProduct(v.ViewDirection)) + 3000 * MM;
                    check(inside && v.CropBoxActive && far >= depth - 1e-6,
                        v.Name + ": crop holds the building (width " + Math.Round((cb.Max.X - cb.Min.X) / MM)
                        + " x height " + Math.Round((cb.Max.Y - cb.Min.Y) / MM) + " mm), far clip "
                        + Math.Round(far / MM) + " mm >= " + Math.Round(depth / MM));
                    // dimension chain: level segments (4000+3500, main level first) / grid segments (6000 x 3 or 2)
                    var dims = new FilteredElementCollector(doc, v.Id).OfClass(typeof(Dimension)).Cast<Dimension>()
                        .Where(d => d.OwnerViewId == v.Id).ToList();
                    // A multi-segment dimension becomes its rounded millimetre segments joined by
                    // "+", and a single dimension becomes its one value. Only dimensions owned by
                    // this view are counted.
                    var segs = dims.Select(d => d.NumberOfSegments > 0
                        ? string.Join("+", d.Segments.Cast<DimensionSegment>().Select(s => Math.Round(s.Value.GetValueOrDefault() / MM)))
                        : Math.Round(d.Value.GetValueOrDefault() / MM).ToString()).ToList();
                    // Order matters here: "3500+4000" would not match.
                    bool hasLevels = segs.Contains("4000+3500") && segs.Contains("7500"); // main level first
                    bool hasGrid = key == "NORTH" || key == "SOUTH"
                        ? segs.Contains("6000+6000+6000") && segs.Contains("18000")
                        : segs.Contains("6000+6000") && segs.Contains("12000");
                    // Walls are drawn on their centre lines, so the outer faces extend half a
                    // thickness past each end. With a 200 mm type, the south width is "18200".
                    bool hasOverall = segs.Contains(Math.Round((key == "NORTH" || key == "SOUTH" ? 18000 : 12000) + wallThk / MM).ToString());
                    check(hasLevels && hasGrid && hasOverall, v.Name + ": dimensions " + string.Join(" | ", segs)
                        + (hasLevels ? "" : "  <- level chain missing") + (hasGrid ? "" : "  <- grid chain missing")
                        + (hasOverall ? "" : "  <- overall width missing"));
                    // window tags on the south facade, the door tag on the north facade
                    var tagN = new FilteredElementCollector(doc, v.Id).OfClass(typeof(IndependentTag)).GetElementCount();
                    // In the full stage the south facade expects the three window tags and the
                    // north facade the one door tag. East, west and any other stage expect none.
                    int expTags = full ? (key == "SOUTH" ? 3 : key == "NORTH" ? 1 : 0) : 0;
                    check(tagN == expTags, v.Name + ": " + tagN + " tag(s) (expected " + expTags + ")");
                    check(v.ViewTemplateId != ElementId.InvalidElementId, v.Name + ": template " + doc.GetElement(v.ViewTemplateId)?.Name);
                    // Three is the smaller grid count: the 1–3 grids cross the east and west
                    // facades, while north and south show A–D.
                    check(new FilteredElementCollector(doc, v.Id).OfClass(typeof(Level)).GetElementCount() >= 3
                        && new FilteredElementCollector(doc, v.Id).OfClass(typeof(Grid)).GetElementCount() >= 3,
                        v.Name + ": levels + grids visible");
                }

                // Sheet stack: "per":2 splits the four elevations over two sheets.
                var shs = (Newtonsoft.Json.Linq.JArray)res["sheets"];
                // Four elevations at two per sheet make two sheets.
                check(shs.Count == 2, "sheets: " + string.Join(", ", shs.Select(s => (string)s["num"] + " " + (string)s["n"])));
                foreach (var s in shs)
                {
                    var xv = doc.GetElement(new ElementId((long)s["id"])) as ViewSheet;
                    // The null-conditional call keeps the message from throwing when the id is not
                    // a sheet.
                    check(xv != null && xv.GetAllPlacedViews().Count == 2, (string)s["num"] + ": " + xv?.GetAllPlacedViews().Count + " views placed");
                }
                // Report the elevation markers.
                var mks = new FilteredElementCollector(doc).OfClass(typeof(ElevationMarker)).Cast<ElevationMarker>().ToList();
                // The markers are only reported, not checked.
                r.AppendLine("markers: " + mks.Count + " (" + string.Join(", ", mks.Select(m => m.CurrentViewCount + " view")) + ")");
            }
            catch (Exception e) { r.AppendLine("EXCEPTION " + e); fails++; }
            finally { doc.Close(false); }
            return (fails == 0 ? "ALL PASS" : fails + " FAIL(S)") + "\n" + r;
        }

        /// <summary>
        /// Coordinates are rounded to three decimals, in internal units.
        /// </summary>
        static string Fmt(XYZ p) => "(" + Math.Round(p.X, 3) + ", " + Math.Round(p.Y, 3) + ", " + Math.Round(p.Z, 3) + ")";

        /// <summary>
        /// Returns the first solid fill pattern, or InvalidElementId when the document has none.
        /// </summary>
        static ElementId Solid(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill)?.Id ?? ElementId.InvalidElementId;

        // '#' + 6 hex to a Revit color; anything else is the default (neutral grey if none).
        internal static Color Hex(string h, Color def = null)
        {
            // Null becomes empty, and all leading '#' characters are removed. For example,
            // "#FF8000" gives (255, 128, 0), and "#GG0000" makes Convert throw, so the default is
            // returned.
            h = (h ?? "").Trim().TrimStart('#');
            if (h.Length != 6) return def ?? new Color(200, 200, 200);
            try
            {
                return new Color(Convert.ToByte(h.Substring(0, 2), 16), Convert.ToByte(h.Substring(2, 2), 16),
                    Convert.ToByte(h.Substring(4, 2), 16));
            }
            catch { return def ?? new Color(200, 200, 200); }
        }

        /// <summary>
        /// Null gives an empty string. Each listed character becomes '-', so "A:B{1}" gives
        /// "A-B-1-".
        /// </summary>
        static string SafeName(string s) => Regex.Replace(s ?? "", @"[\\:{}\[\]|;<>?`~]", "-").Trim();

        // Reuses a filter of the same name, resetting its categories and rules; otherwise creates it.
        static ParameterFilterElement UpsertFilter(Document doc, string name, IList<ElementId> cats, ElementFilter f)
        {
            // The name match is exact and case-sensitive, and only the first match is reused.
            // Either branch changes the document, so the caller must have a transaction open.
            var ex = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>().FirstOrDefault(x => x.Name == name);
            if (ex == null) return ParameterFilterElement.Create(doc, name, cats, f);
            ex.SetCategories(cats);
            ex.SetElementFilter(f);
            return ex;
        }
    }
}
