/*
 * Plans and fills drawing sheets. PlanSheets makes one SheetPlan per non-empty view group: it
 * picks or creates a sheet, lays a grid of cells over the title block's usable area, and sets each
 * view's scale. Place then puts each view in its cell. If there is a side column, Place stacks the
 * column contents from the top down: first the legend, then the schedules, then the extra views.
 * Legend draws a coloured code table in a new drafting view. TagType, LoadTag and Words find, load
 * or name a tag type for a category.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalreTec;

public static partial class Drawings
{
    /// <summary>Next free sheet number after <paramref name="start"/>, bumping its trailing number.  null ⇒ let Revit pick.</summary>
    static string NextNumber(string start, int i, HashSet<string> used)
    {
        // A blank start means no number is set, so Revit keeps its own. For example, start "A-101"
        // with i = 2 splits into "A-", "101" and "". That gives "A-103", with the digits padded to
        // the original width. If "A-103" is used, the loop tries "A-104". A start with no digits,
        // such as "S" with i = 2, gives "S-3".
        if (string.IsNullOrWhiteSpace(start)) return null;
        Match m = Regex.Match(start, @"^(.*?)(\d+)(\D*)$");
        // At most 500 candidates are tried from index i. If all are taken, the result is null.
        for (int k = i; k < i + 500; k++)
        {
            // Index 0 returns the start unchanged, so the first new sheet gets exactly the
            // requested number.
            string s = k == 0 ? start : (m.Success
                ? m.Groups[1].Value + (long.Parse(m.Groups[2].Value) + k).ToString(new string('0', m.Groups[2].Value.Length)) + m.Groups[3].Value
                : start + "-" + (k + 1));
            if (!used.Contains(s)) return s;
        }
        return null;
    }

    // ── 2.  plan the sheets  ───────────────────────────────────────────────
    static List<SheetPlan> PlanSheets(Ctx c, List<List<View>> groups)
    {
        Document doc = c.Doc;
        var sh = c.Job["sheet"] as JObject ?? new JObject();
        var lo = c.Job["layout"] as JObject ?? new JObject();
        string mode = (string)sh["mode"] ?? "new";

        // If the job's title-block id does not resolve to a family symbol, the first title-block
        // type in the project is used.
        ElementId tb = Id(sh["tb"]);
        if (!(doc.GetElement(tb) is FamilySymbol)) tb = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol)).FirstElementId();
        var ft = doc.GetElement(tb) as FamilySymbol;
        // An inactive symbol is activated before ViewSheet.Create uses it.
        if (ft != null && !ft.IsActive) ft.Activate();

        // The sheet numbers already in the project are compared ignoring case, so "a-101" counts
        // as taken when "A-101" exists.
        var usedNums = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
        // The name pattern may use {title}, {view}, {level} and {room}. These are filled from the
        // first view of each group. An empty pattern falls back to {title}.
        string namePat = ((string)sh["name"] ?? "{title}").Trim();
        if (namePat == "") namePat = "{title}";
        bool withCol = HasColumn(c);

        var plans = new List<SheetPlan>();
        int made = 0;
        for (int g = 0; g < groups.Count; g++)
        {
            var views = groups[g];
            if (views.Count == 0) continue;
            var p = new SheetPlan { Views = views };
            // The room and level come from the group's first view. If the view has no generating
            // level, the room's level is used.
            Room room; c.RoomOf.TryGetValue(views[0].Id.Value, out room);
            string level = "";
            try { level = views[0].GenLevel?.Name ?? ""; } catch { }
            if (level == "" && room != null) level = (room.Level as Level)?.Name ?? "";
            // Leading and trailing spaces and dashes are trimmed, so an empty placeholder leaves
            // no dangling separator.
            string sheetName = namePat.Replace("{title}", c.Title).Replace("{view}", views[0].Name).Replace("{level}", level)
                .Replace("{room}", room == null ? "" : (room.Number + " " + room.Name).Trim()).Trim(' ', '-', '–');

            // In "existing" mode, only the first group reuses the sheet given by the job. If that
            // id is not a sheet, a new one is made instead.
            if (mode == "existing" && g == 0) p.Sheet = doc.GetElement(Id(sh["id"])) as ViewSheet;
            if (p.Sheet == null)
            {
                p.Sheet = ViewSheet.Create(doc, tb);
                // made counts only new sheets, so the second new sheet starts looking at the start
                // number plus one.
                string num = NextNumber((string)sh["num"], made++, usedNums);
                if (num != null) try { p.Sheet.SheetNumber = num; } catch { }
                // The number the sheet actually got is recorded. This covers the case where
                // setting it failed and Revit's default stayed.
                usedNums.Add(p.Sheet.SheetNumber);
                Unique(n => p.Sheet.Name = n, sheetName == "" ? c.Title : sheetName);
            }
            p.Label = p.Sheet.SheetNumber;
            // Regenerating lets the new title block report its bounding box on the sheet.
            doc.Regenerate();

            // ── usable area ────────────────────────────────────────────
            BoundingBoxXYZ tbb = new FilteredElementCollector(doc, p.Sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement()?.get_BoundingBox(p.Sheet);
            // Without a title block, an 841 × 594 mm sheet with its origin at zero is assumed.
            double W = tbb != null ? tbb.Max.X - tbb.Min.X : 841 * MM;
            double H = tbb != null ? tbb.Max.Y - tbb.Min.Y : 594 * MM;
            double sx = tbb?.Min.X ?? 0, sy = tbb?.Min.Y ?? 0;
            double margin = ((double?)lo["margin"] ?? 12) * MM;
            // A missing or negative strip reserves 13.5% of the sheet width on the right. Any
            // other value is read in millimetres.
            double strip = (double?)lo["strip"] ?? -1; strip = strip < 0 ? W * 0.135 : strip * MM;
            double gap = ((double?)lo["gap"] ?? 10) * MM;
            // The default column width is 15% of the sheet width, rounded to whole millimetres.
            // For an 841 mm sheet, that is round(126.15) = 126 mm.
            double col = withCol ? ((double?)lo["col"] ?? System.Math.Round(W / MM * 0.15)) * MM : 0;
            double X0 = sx + margin, X1 = sx + W - strip - margin, Y0 = sy + margin, Y1 = sy + H - margin;
            p.ColW = col;
            // ColTop is the column's top-left corner, which is where Place starts stacking.
            p.ColTop = new XYZ(X1 - col, Y1, 0);
            // gx is the right edge of the view grid. It sits one gap left of the column.
            double gx = withCol ? X1 - col - gap : X1;

            // ── cells ──────────────────────────────────────────────────
            int N = views.Count;
            // With two views, a single column stacks them vertically. For five views, cols =
            // ceil(√5) = 3 and rows = 2.
            int cols = N <= 1 ? 1 : N == 2 ? 1 : (int)Math.Ceiling(Math.Sqrt(N));
            int rows = (int)Math.Ceiling(N / (double)cols);
            double cw = (gx - X0) / cols, ch = (Y1 - Y0) / rows;
            for (int k = 0; k < N; k++)
            {
                // Cells fill left to right and then downward from the top edge. For example, k = 4
                // with 3 columns is row 1, column 1.
                int r = k / cols, cc = k % cols;
                p.Cells.Add(new BoundingBoxXYZ { Min = new XYZ(X0 + cc * cw, Y1 - (r + 1) * ch, 0), Max = new XYZ(X0 + (cc + 1) * cw, Y1 - r * ch, 0) });
            }

            // ── scale: honour what the user set, or fit ────────────────
            int sc = (int?)c.Job["scale"] ?? 0;
            // The job's scale replaces each view's own scale as the starting point. With autoScale
            // on, the code may move to a coarser scale from there.
            bool auto = (bool?)c.Job["autoScale"] ?? true;
            for (int k = 0; k < N; k++)
            {
                View v = views[k];
                int s = sc > 0 ? sc : v.Scale;
                // Only cropped views are fitted, because the crop box gives the extent on paper at
                // each scale.
                if (auto && v.CropBoxActive)
                {
                    BoundingBoxXYZ cb = v.CropBox;
                    double fw = cb.Max.X - cb.Min.X, fh = cb.Max.Y - cb.Min.Y;
                    double cw2 = p.Cells[k].Max.X - p.Cells[k].Min.X, ch2 = p.Cells[k].Max.Y - p.Cells[k].Min.Y;
                    // Candidates are tried in the order the Scales list holds them, limited to
                    // values at or above the start. The first one where crop ÷ scale fits within
                    // 90% of the cell width and 82% of the cell height is kept. If none fits, s
                    // ends on the last candidate.
                    foreach (int t in Scales.Where(x => x >= s))
                    {
                        if (fw / t <= cw2 * 0.90 && fh / t <= ch2 * 0.82) { s = t; break; }
                        s = t;
                    }
                }
                // A view template can lock the scale. In that case the failure is reported, the
                // view keeps its scale, and the run goes on.
                if (s > 0 && s != v.Scale) try { v.Scale = s; } catch (Exception e) { c.Note(v.Name + ": scale is set by its template (" + e.Message + ")."); }
            }
            plans.Add(p);
        }
        return plans;
    }

    // ── column: legend + schedules and extra drawings, stacked ────────────
    static bool HasColumn(Ctx c)
    {
        var lg = c.Job["legend"] as JObject;
        // This test must match the one in Place: PlanSheets reserves the column width only when
        // Place will fill the column.
        if (lg != null && (bool?)lg["on"] == true && (long)c.SCat != -1) return true;
        return ((c.Job["schedules"] as JArray)?.Count ?? 0) > 0
            || ((c.Job["extra"] as JArray)?.Count ?? 0) > 0;
    }

    /// <summary>
    /// Runs after PlanSheets, reading its cells, ColW and ColTop for the same sheet. Views that are
    /// already on another sheet are skipped with a note.
    /// </summary>
    static void Place(Ctx c, SheetPlan p)
    {
        Document doc = c.Doc;
        ViewSheet sheet = p.Sheet;
        ElementId vpType = Id(c.Job["vpType"]);
        ElementId vpNo = Id(c.Job["vpNoTitle"]);

        // ── views ──────────────────────────────────────────────────────
        for (int k = 0; k < p.Views.Count; k++)
        {
            View v = p.Views[k];
            BoundingBoxXYZ cell = p.Cells[k];
            XYZ mid = (cell.Min + cell.Max) / 2;
            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, v.Id)) { c.Note(v.Name + " is already on a sheet - not placed."); continue; }
            Viewport vp = Viewport.Create(doc, sheet.Id, v.Id, mid);
            // An invalid or missing viewport type leaves Revit's default type in place.
            if (doc.GetElement(vpType) is ElementType) try { vp.ChangeTypeId(vpType); } catch { }
            // The viewport's outline is only reliable after regenerating.
            doc.Regenerate();
            // center inside the cell
            Outline o = vp.GetBoxOutline();
            XYZ bc = (o.MinimumPoint + o.MaximumPoint) / 2;
            // The viewport is shifted by the gap between its outline centre and the cell middle,
            // so the whole outline ends up centred in the cell.
            vp.SetBoxCenter(vp.GetBoxCenter() + new XYZ(mid.X - bc.X, mid.Y - bc.Y, 0));
        }

        // ── column ─────────────────────────────────────────────────────
        if (p.ColW <= 0) return;
        // x and y are captured by stack and changed by it, so each placed item sits below the
        // previous one.
        double x = p.ColTop.X, y = p.ColTop.Y, gap = 8 * MM;   // top-down

        // place `e` so its top edge sits at y, then continue below it
        Action<Element, Func<BoundingBoxXYZ>> stack = (e, bb) =>
        {
            doc.Regenerate();
            BoundingBoxXYZ b = bb();
            if (b == null) return;
            // The move aligns the element's left edge with x and its top edge with y. Then y drops
            // by the element's height plus the 8 mm gap.
            XYZ d = new XYZ(x - b.Min.X, y - b.Max.Y, 0);
            if (d.X != 0 || d.Y != 0) ElementTransformUtils.MoveElement(doc, e.Id, d);
            y -= (b.Max.Y - b.Min.Y) + gap;
        };

        Action<View> put = v =>
        {
            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, v.Id)) { c.Note(v.Name + " is already on a sheet - not placed."); return; }
            Viewport vp = Viewport.Create(doc, sheet.Id, v.Id, new XYZ(x, y, 0));
            // Column views prefer the untitled viewport type and fall back to the job's viewport
            // type.
            ElementId tid = doc.GetElement(vpNo) is ElementType ? vpNo : vpType;
            if (doc.GetElement(tid) is ElementType) try { vp.ChangeTypeId(tid); } catch { }
            stack(vp, () => { Outline o = vp.GetBoxOutline(); return new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint }; });
        };

        // Schedules are placed as schedule instances, without the sheet check that views get.
        Action<ViewSchedule> putSchedule = v =>
        {
            ScheduleSheetInstance si = ScheduleSheetInstance.Create(doc, sheet.Id, v.Id, new XYZ(x, y, 0));
            stack(si, () => si.get_BoundingBox(sheet));
        };

        // ── legend ─────────────────────────────────────────────────────
        var lg = c.Job["legend"] as JObject;
        if (lg != null && (bool?)lg["on"] == true && (long)c.SCat != -1)
        {
            // Codes are the distinct values of the code parameter on elements of the code category
            // that are visible in this sheet's views, compared ignoring case.
            var codes = new HashSet<string>(
                p.Views.SelectMany(v => new FilteredElementCollector(doc, v.Id).OfCategory((BuiltInCategory)c.SCat).WhereElementIsNotElementType())
                       .Select(e => Get(e, c.SParam, c.SPid)).Where(s => s != null), StringComparer.OrdinalIgnoreCase);
            if (codes.Count > 0)
            {
                // The default title is the parameter name in upper case followed by " LEGEND".
                View lv = Legend(c, codes, (string)lg["title"] ?? (c.SParam.ToUpper() + " LEGEND"), p, Id(lg["region"]));
                if (lv != null) put(lv);
            }
            else c.Note(sheet.SheetNumber + ": no element in these views has a " + c.SParam + " value - legend skipped.");
        }

        // ── schedules ──────────────────────────────────────────────────
        foreach (var spec in (c.Job["schedules"] as JArray ?? new JArray()).OfType<JObject>())
        {
            // A failing schedule is reported, and the remaining schedules and extra views are
            // still placed.
            try { ViewSchedule v = Schedule(c, spec, p); if (v != null) putSchedule(v); }
            catch (Exception e) { c.Note("Schedule “" + (string)spec["title"] + "”: " + e.Message); }
        }

        // ── extra views ────────────────────────────────────────────────
        foreach (JToken tk in c.Job["extra"] as JArray ?? new JArray())
        {
            // Ids that do not resolve to a view are skipped silently.
            View v = doc.GetElement(Id(tk)) as View;
            if (v == null) continue;
            try { if (v is ViewSchedule) putSchedule((ViewSchedule)v); else put(v); }
            catch (Exception e) { c.Note(v.Name + ": " + e.Message); }
        }
    }

    // ── the legend:  swatch | CODE | DESCRIPTION | MATERIAL TYPE ──────────
    static View Legend(Ctx c, HashSet<string> codes, string title, SheetPlan p, ElementId regionBase)
    {
        Document doc = c.Doc;
        // The first drafting view type in the project is used. Without one, no legend is drawn.
        ViewFamilyType dft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
        if (dft == null) { c.Note("No drafting view type in the project - legend skipped."); return null; }
        var draft = ViewDrafting.Create(doc, dft.Id);
        // At scale 1, the millimetre lengths below appear at the same size on the sheet.
        draft.Scale = 1;
        // The sheet label in the name makes each sheet's legend its own view.
        Unique(n => draft.Name = n, title + " - " + p.Label);

        TextNoteType tt = doc.GetElement(c.TextType) as TextNoteType ?? new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().First();
        // The text height comes from the chosen text type. The fallback is the first text type,
        // and 2.5 mm if the type has no size.
        double th = tt.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? (2.5 * MM);
        // The table is at least 90 mm wide; otherwise it is the column width less 4 mm. rowH is at
        // least 8 mm or 3.2 × the text height.
        double W = Math.Max(90 * MM, p.ColW - 4 * MM);
        double rowH = Math.Max(8 * MM, th * 3.2);

        // The fractions sum to 1. For W = 122 mm, the column edges are 0, 15.86, 39.04, 95.16 and
        // 122 mm.
        double[] fr = { 0.13, 0.19, 0.46, 0.22 };
        double[] cx = new double[5];
        for (int k = 0; k < 4; k++) cx[k + 1] = cx[k] + fr[k] * W;

        var opt = new TextNoteOptions(tt.Id) { HorizontalAlignment = HorizontalTextAlignment.Left, VerticalAlignment = VerticalTextAlignment.Middle };
        Action<string, double, double, double> txt = (s, x, yMid, w) =>
        {
            // Blank text is skipped, so the header's swatch cell stays empty. Text is inset 1.5 mm
            // and wraps to the cell width less 3 mm, with a minimum of 5 mm. If creating a wrapped
            // note throws, an unwrapped note is made instead.
            if (string.IsNullOrWhiteSpace(s)) return;
            try { TextNote.Create(doc, draft.Id, new XYZ(x + 1.5 * MM, yMid, 0), Math.Max(w - 3 * MM, 5 * MM), s, opt); }
            catch { TextNote.Create(doc, draft.Id, new XYZ(x + 1.5 * MM, yMid, 0), s, opt); }
        };
        Action<double, double, double, double> ln = (x0, y0, x1, y1) =>
            doc.Create.NewDetailCurve(draft, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)));

        // The title sits above the table's top edge at y = 0.
        txt(title.ToUpper(), 0, rowH * 0.6, W);

        var sorted = codes.OrderBy(s => s).ToList();
        // ty is the bottom of the table: the header plus one row per code. With 3 codes and 8 mm
        // rows, ty = -32 mm.
        double y = 0, ty = -(sorted.Count + 1) * rowH;

        // header row
        txt("", cx[0], y - rowH / 2, cx[1]);
        txt("CODE", cx[1], y - rowH / 2, cx[2] - cx[1]);
        txt("DESCRIPTION", cx[2], y - rowH / 2, cx[3] - cx[2]);
        txt("MATERIAL TYPE", cx[3], y - rowH / 2, cx[4] - cx[3]);

        // one solid fill per code (each owns its colour)
        ElementId solid = Solid(doc);
        // The base region type is the one given by the job, or the first filled-region type in the
        // project.
        var ft = doc.GetElement(regionBase) as FilledRegionType ?? new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault();
        for (int k = 0; k < sorted.Count; k++)
        {
            string code = sorted[k];
            c.Items.TryGetValue(code, out JObject it);
            double yTop = y - (k + 1) * rowH, yMid = yTop - rowH / 2;

            if (ft != null && solid != ElementId.InvalidElementId)
            {
                // Each code's type is found by name or duplicated from the base. A later run
                // therefore reuses the type and recolours it.
                string key = SafeName("AQ Legend - " + c.SParam + " - " + code);
                FilledRegionType f = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault(x => x.Name == key)
                    ?? (FilledRegionType)ft.Duplicate(key);
                f.ForegroundPatternId = solid;
                // The colour comes from the item's "c" entry. Without it, the swatch is light grey
                // (230, 230, 230).
                f.ForegroundPatternColor = Hex((string)it?["c"], new Color(230, 230, 230));
                // foreground only, no background pattern
                try { f.BackgroundPatternId = ElementId.InvalidElementId; } catch { }
                // The swatch rectangle is inset 1.6 mm inside the first column's cell, so it does
                // not cover the grid lines.
                double into = 1.6 * MM;
                CurveLoop loop = new CurveLoop();
                loop.Append(Line.CreateBound(new XYZ(cx[0] + into, yTop - into, 0), new XYZ(cx[1] - into, yTop - into, 0)));
                loop.Append(Line.CreateBound(new XYZ(cx[1] - into, yTop - into, 0), new XYZ(cx[1] - into, yTop - rowH + into, 0)));
                loop.Append(Line.CreateBound(new XYZ(cx[1] - into, yTop - rowH + into, 0), new XYZ(cx[0] + into, yTop - rowH + into, 0)));
                loop.Append(Line.CreateBound(new XYZ(cx[0] + into, yTop - rowH + into, 0), new XYZ(cx[0] + into, yTop - into, 0)));
                try { FilledRegion.Create(doc, f.Id, draft.Id, new List<CurveLoop> { loop }); } catch { }
            }

            string desc = (string)it?["d"], mat = (string)it?["m"];
            if (string.IsNullOrWhiteSpace(desc) || string.IsNullOrWhiteSpace(mat))
            {
                Element e = OfCat(doc, c.SCat).FirstOrDefault(x => string.Equals(Get(x, c.SParam, c.SPid), code, StringComparison.OrdinalIgnoreCase));
                if (e != null) { if (string.IsNullOrWhiteSpace(desc)) desc = Get(e, c.SParam + " Description"); if (string.IsNullOrWhiteSpace(mat)) mat = Get(e, c.SParam + " Material"); }
            }
            txt(code, cx[1], yMid, cx[2] - cx[1]);
            txt(desc ?? "", cx[2], yMid, cx[3] - cx[2]);
            txt((mat ?? "").ToUpper(), cx[3], yMid, cx[4] - cx[3]);
        }

        // the grid
        for (int k = 0; k <= sorted.Count + 1; k++) ln(0, y - k * rowH, W, y - k * rowH);
        foreach (var xx in cx) ln(xx, y, xx, ty);
        return draft;
    }

    /// <summary>Map a host category to its tag category.</summary>
    internal static BuiltInCategory TagCatOf(BuiltInCategory cat)
    {
        // The trailing "s" is dropped before "Tags" is appended. For example, OST_Doors becomes
        // OST_DoorTags.
        string n = cat.ToString();
        if (n.EndsWith("s")) n = n.Substring(0, n.Length - 1);
        return Cat(n + "Tags");
    }

    /// <summary>The tag TYPE: keep what the user picked, else the preferred
    /// family, else any available, else load one from the Revit library,
    /// else a multi-category tag.</summary>
    static ElementId TagType(Ctx c, BuiltInCategory tagCat, ElementId want, string prefer = null)
    {
        Document doc = c.Doc;
        var pick = doc.GetElement(want) as FamilySymbol;
        // The caller's pick is kept only if its category is the tag category or the category with
        // id -2005022.
        if (pick != null && pick.Category != null && (Tags.Bic(pick.Category) == tagCat || (long)Tags.Bic(pick.Category) == -2005022)) return pick.Id;

        var ok = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(s => s.Category != null && Tags.Bic(s.Category) == tagCat).ToList();
        if (ok.Count > 0)
        {
            // prefer is treated as a regular expression, matched without case against "family
            // type".
            FamilySymbol f = prefer == null ? null
                : ok.FirstOrDefault(s => Regex.IsMatch(s.FamilyName + " " + s.Name, prefer, RegexOptions.IgnoreCase));
            return (f ?? ok[0]).Id;
        }

        ElementId loaded = LoadTag(c, tagCat);
        if (loaded != ElementId.InvalidElementId) return loaded;

        // If nothing else was found, the first symbol in the -2005022 category is used. Otherwise
        // the id is invalid.
        return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(s => s.Category != null && (long)Tags.Bic(s.Category) == -2005022)?.Id
            ?? ElementId.InvalidElementId;
    }

    static ElementId LoadTag(Ctx c, BuiltInCategory tagCat)
    {
        Document doc = c.Doc;
        string key = tagCat.ToString();
        // Lookups are cached by category name, including empty results, so a missing family is
        // searched for only once.
        if (!TagFileCache.TryGetValue(key, out string file)) { file = FindTagFile(c, tagCat); TagFileCache[key] = file; }
        if (string.IsNullOrEmpty(file))
        {
            c.Note("No " + Words(tagCat) + " family in the project or the Revit library - codes are written as text.");
            return ElementId.InvalidElementId;
        }
        Family fam;
        // If LoadFamily returns false or no family, the result is an invalid id without a note. An
        // exception is reported before returning.
        try { if (!doc.LoadFamily(file, new InPlace.Overwrite(), out fam) || fam == null) return ElementId.InvalidElementId; }
        catch (Exception e) { c.Note("Loading " + Path.GetFileName(file) + ": " + e.Message); return ElementId.InvalidElementId; }
        // The family's first type is used as the tag type.
        ElementId t = fam.GetFamilySymbolIds().FirstOrDefault();
        if (t != null) c.Note("Loaded " + Path.GetFileName(file) + " for the tags.");
        return t ?? ElementId.InvalidElementId;
    }

    static string Words(BuiltInCategory tagCat)
    {
        // The name is split at lower-to-upper case changes. For example, OST_StructuralColumnTags
        // becomes "structural column tag".
        string n = tagCat.ToString().Replace("OST_", "");
        if (n.EndsWith("Tags")) n = n.Substring(0, n.Length - 4);
        return Regex.Replace(n, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant() + " tag";
    }
}
