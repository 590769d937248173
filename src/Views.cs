/*
 * Runs sheet-and-view commands against the active Revit document, picked by an op string in Run
 * and fed from a JSON request; each returns a status message and sometimes JSON data. Info builds
 * the listing the front end works from: sheets with their placed views and text parameters,
 * listable views with the sheet numbers they sit on, title block types and view family types.
 * Rename, Create, Place, Organize and Delete each make all their model changes in one named
 * transaction. They collect per-item error texts instead of stopping, so one undo reverses the
 * batch. Excel shows a file dialog and turns the first worksheet of an .xlsx/.xlsm workbook, or a
 * delimited text file, into a padded grid of strings without touching the document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;

namespace RalreTec
{
    /// <summary>
    /// Sheets & Views - organise sheets and views at scale.
    ///   vsInfo   : sheets with their parameters and placed views, all views with the sheets they are on,
    ///              title blocks and view types.
    ///   vsRename : one transaction renames sheet numbers / names from a table.
    ///   vsCreate : create many sheets at once on a chosen title block (or placeholders).
    ///   vsPlace  : place views on a sheet, picking / duplicating the right view type so
    ///              views already placed elsewhere can be shown twice.
    ///   vsExcel  : read an .xlsx / .csv sheet list to paste into the rows.
    /// Sheet numbers are renamed to a temporary unique value first so the rename can
    /// swap them between sheets without tripping Revit's unique-number rule.
    /// </summary>
    public static class Views
    {
        // types a redesigner never cares about
        static readonly HashSet<string> Skip = new HashSet<string>
        { "ProjectBrowser", "SystemBrowser", "Internal", "Undefined", "DrawingSheet",
          "Report", "CostReport", "LoadsReport", "PresureLossReport","PressureLossReport",
          "ColumnSchedule", "PanelSchedule", "SystemsAnalysisReport" };

        /// <summary>
        /// Dispatches one front-end command; data is filled only by vsInfo, vsCreate and vsExcel,
        /// and each command decides its own success rule for the returned bool.
        /// </summary>
        public static bool Run(UIApplication app, string op, JObject j, out string msg, out JToken data)
        {
            Document doc = app.ActiveUIDocument.Document;
            msg = ""; data = null;
            switch (op)
            {
                case "vsInfo":    data = Info(doc); return true;
                // A missing "items" or "ids" key casts to null, which Rename and Delete treat as
                // an empty list.
                case "vsRename":  return Rename(doc, (JArray)j["items"], out msg);
                case "vsCreate":  return Create(doc, j, out msg, out data);
                case "vsPlace":   return Place(doc, j, out msg);
                case "vsExcel":   return Excel(out msg, out data);
                case "vsOrg":     return Organize(app, doc, j, out msg);
                case "vsDelete":  return Delete(app.ActiveUIDocument, (JArray)j["ids"], out msg);
                case "vsOpen":
                    // A missing id falls back to -1 and any element that is not a View gives null,
                    // so both end in "View not found." instead of throwing.
                    View vo = doc.GetElement(new ElementId((long?)j["id"] ?? -1)) as View;
                    if (vo == null) { msg = "View not found."; return false; }
                    app.ActiveUIDocument.ActiveView = vo;
                    msg = "Opened " + vo.Name + ".";
                    return true;
                default: msg = "Unknown command."; return false;
            }
        }

        // ------------------------------------------------------------- helpers

        static string TypeLabel(View v)
        {
            // Maps view types to the labels the front end shows; Walkthrough shares the "3D" label
            // with ThreeD so both sort together in Info, and any unlisted type falls back to its
            // enum name.
            switch (v.ViewType)
            {
                case ViewType.FloorPlan: return "Floor Plan";
                case ViewType.CeilingPlan: return "Ceiling Plan";
                case ViewType.EngineeringPlan: return "Structural Plan";
                case ViewType.AreaPlan: return "Area Plan";
                case ViewType.Elevation: return "Elevation";
                case ViewType.Section: return "Section";
                case ViewType.Detail: return "Detail";
                case ViewType.ThreeD: return "3D";
                case ViewType.Walkthrough: return "3D";
                case ViewType.DraftingView: return "Drafting";
                case ViewType.Legend: return "Legend";
                case ViewType.Schedule: return "Schedule";
                case ViewType.Rendering: return "Rendering";
                default: return v.ViewType.ToString();
            }
        }
        /// <summary>
        /// Decides which views Info lists: templates, sheets, types named in Skip (compared by enum
        /// name as a string), and title-block revision or internal keynote schedules are left out.
        /// </summary>
        static bool Listable(View v)
        {
            if (v == null || v.IsTemplate || v is ViewSheet) return false;
            if (Skip.Contains(v.ViewType.ToString())) return false;
            if (v is ViewSchedule vs && (vs.IsTitleblockRevisionSchedule || vs.IsInternalKeynoteSchedule)) return false;
            return true;
        }
        /// <summary>
        /// Returns the discipline as its integer value, or -1 when the view has no discipline or
        /// reading it throws; -1 is also the value Organize reads as "leave discipline alone".
        /// </summary>
        static int Disc(View v) { try { return v.HasViewDiscipline() ? (int)v.Discipline : -1; } catch { return -1; } }

        /// <summary>Values of every text user parameter on the element; also harvests the
        /// set of parameter names used anywhere so the front end can offer them as columns.</summary>
        static JObject UserParams(Element e, HashSet<string> names)
        {
            var o = new JObject();
            foreach (Parameter p in e.Parameters)
            {
                if (p.Id.Value <= 0) continue;                 // built-in
                if (p.StorageType != StorageType.String) continue;
                Definition def = p.Definition;
                if (def == null) continue;
                string nm = def.Name;
                // The name is recorded before the value check, so a parameter that is empty on
                // every element still becomes an offered column.
                names.Add(nm);
                // Only non-empty text is stored, so a blank parameter has no key in the returned
                // object and the front end must read a missing key as empty.
                if (p.HasValue && !string.IsNullOrEmpty(p.AsString())) o[nm] = p.AsString();
            }
            return o;
        }

        // ------------------------------------------------------------- listing

        static JToken Info(Document doc)
        {
            // allPar gathers parameter names found on views and typePar those found on sheets;
            // they go out as "pv" and "ps".
            HashSet<string> allPar = new HashSet<string>(), typePar = new HashSet<string>();

            // Sheets are ordered by number ignoring case, so "a101" sits next to "A101".
            List<ViewSheet> sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsTemplate).OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase).ToList();
            // Maps a view id to the sheet numbers it appears on; it is filled while walking sheets
            // and read in the view loop, so it must be complete before that loop starts.
            Dictionary<long, List<string>> on = new Dictionary<long, List<string>>();
            var sheetRows = new JArray();

            foreach (ViewSheet s in sheets)
            {
                var vps = new JArray();
                foreach (ElementId vpid in s.GetAllPlacedViews())
                {
                    View v = doc.GetElement(vpid) as View; if (v == null) continue;
                    vps.Add(new JObject { ["id"] = v.Id.Value, ["n"] = v.Name, ["t"] = TypeLabel(v) });
                    if (!on.TryGetValue(v.Id.Value, out var lst)) on[v.Id.Value] = lst = new List<string>();
                    lst.Add(s.SheetNumber);
                }
                foreach (ScheduleSheetInstance ssi in new FilteredElementCollector(doc, s.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
                {
                    // Revision schedules built into title blocks are skipped, so only placed
                    // schedules are reported.
                    if (ssi.IsTitleblockRevisionSchedule) continue;
                    View v = doc.GetElement(ssi.ScheduleId) as View; if (v == null) continue;
                    vps.Add(new JObject { ["id"] = v.Id.Value, ["n"] = v.Name, ["t"] = "Schedule" });
                    if (!on.TryGetValue(v.Id.Value, out var lst)) on[v.Id.Value] = lst = new List<string>();
                    // A sheet number is added only once per schedule, even when the schedule has
                    // several instances on the same sheet.
                    if (!lst.Contains(s.SheetNumber)) lst.Add(s.SheetNumber);
                }
                // Only the first title block instance on the sheet is reported; a sheet with none
                // gets an empty "tb" string.
                FamilyInstance tb = new FilteredElementCollector(doc, s.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement() as FamilyInstance;
                sheetRows.Add(new JObject
                {
                    ["id"] = s.Id.Value, ["num"] = s.SheetNumber, ["name"] = s.Name,
                    ["tb"] = tb == null ? "" : tb.Symbol.FamilyName + " : " + tb.Symbol.Name,
                    ["vps"] = vps, ["ph"] = s.IsPlaceholder, ["p"] = UserParams(s, typePar),
                });
            }

            var views = new JArray();
            // Sorting by type label then name groups, for example, all "Floor Plan" views
            // together.
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(Listable).OrderBy(v => TypeLabel(v)).ThenBy(v => v.Name))
            {
                // TryGetValue leaves at null for a view on no sheet, which becomes an empty "on"
                // array below.
                on.TryGetValue(v.Id.Value, out var at);
                // A view counts as dependent when it has a primary view; if the call throws it is
                // reported as not dependent.
                bool dep = false; try { dep = v.GetPrimaryViewId() != ElementId.InvalidElementId; } catch { }
                // multi marks legends and schedules, the kinds that can sit on more than one
                // sheet; cd and cp tell whether a detailed or dependent copy is possible; scale is
                // blank for schedules and perspective 3D views, otherwise a Scale of 100 gives
                // "1:100".
                views.Add(new JObject
                {
                    ["id"] = v.Id.Value, ["n"] = v.Name, ["t"] = TypeLabel(v),
                    ["on"] = new JArray((at ?? new List<string>()).ToArray()),
                    ["multi"] = v.ViewType == ViewType.Legend || v is ViewSchedule,
                    ["dep"] = dep,
                    ["cd"] = v.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing),
                    ["cp"] = v.CanViewBeDuplicated(ViewDuplicateOption.AsDependent),
                    ["disc"] = Disc(v),
                    ["vft"] = v.GetTypeId().Value,
                    ["p"] = UserParams(v, allPar),
                    ["scale"] = v is ViewSchedule || (v.ViewType == ViewType.ThreeD && ((View3D)v).IsPerspective) ? "" : "1:" + v.Scale,
                });
            }

            // title blocks
            var tbs = new JArray(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType()
                .Cast<FamilySymbol>().OrderBy(t => t.FamilyName).ThenBy(t => t.Name)
                .Select(t => new JObject { ["id"] = t.Id.Value, ["n"] = t.FamilyName + " : " + t.Name }));

            // Each view family type carries its family name in "f"; Organize accepts a type change
            // only when that family matches the view's current type.
            var vfts = new JArray(new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .OrderBy(t => t.ViewFamily.ToString()).ThenBy(t => t.Name)
                .Select(t => new JObject { ["id"] = t.Id.Value, ["n"] = t.Name, ["f"] = t.ViewFamily.ToString() }));

            // A document without an active view reports -1.
            View active = doc.ActiveView;
            return new JObject
            {
                ["sheets"] = sheetRows, ["views"] = views, ["tbs"] = tbs, ["vfts"] = vfts,
                ["pv"] = new JArray(allPar.OrderBy(x => x)), ["ps"] = new JArray(typePar.OrderBy(x => x)),
                ["active"] = active == null ? -1 : active.Id.Value,
            };
        }

        // ------------------------------------------------------------- rename

        static bool Rename(Document doc, JArray items, out string msg)
        {
            // n counts single changes, so a row that changes both number and name adds 2.
            int n = 0; List<string> errs = new List<string>();
            using (Transaction tx = new Transaction(doc, "RALRETEC: rename views / sheets"))
            {
                tx.Start();
                // A null items array is treated as empty and non-object entries are ignored.
                var rows = (items ?? new JArray()).OfType<JObject>().ToList();
                // do sheet numbers first via a unique placeholder so swaps work
                var sheetRows = new List<KeyValuePair<ViewSheet, string>>();
                // First pass: each sheet whose number really changes is moved to "~aq" plus eight
                // hex digits of a new GUID, freeing its old number. Example: to swap A101 and A102
                // both get temporary numbers here, then the second pass gives A102 and A101
                // without a clash.
                foreach (JObject r in rows)
                {
                    ViewSheet vs = doc.GetElement(new ElementId((long)r["id"])) as ViewSheet;
                    string num = ((string)r["num"] ?? "").Trim();
                    // Rows with a blank or unchanged number, or an id that is not a sheet, skip
                    // the number passes; the name pass below still handles them.
                    if (vs == null || num == "" || num == vs.SheetNumber) continue;
                    // If the temporary assignment throws, the sheet keeps its old number, so the
                    // error carries that number and the row stays out of the second pass.
                    try { vs.SheetNumber = "~aq" + Guid.NewGuid().ToString("N").Substring(0, 8); sheetRows.Add(new KeyValuePair<ViewSheet, string>(vs, num)); }
                    catch (Exception ex) { errs.Add(vs.SheetNumber + ": " + ex.Message); }
                }
                // Second pass: sets the wanted numbers; a number held by a sheet outside this
                // batch, or requested twice, makes that assignment fail and leaves the temporary
                // number in place.
                foreach (var kv in sheetRows)
                {
                    try { kv.Key.SheetNumber = kv.Value; n++; }
                    catch (Exception ex) { errs.Add(kv.Value + ": " + ex.Message); }
                }
                // The name pass covers sheets and views alike, since both are View elements; blank
                // and unchanged names are skipped.
                foreach (JObject r in rows)
                {
                    View e = doc.GetElement(new ElementId((long)r["id"])) as View; if (e == null) continue;
                    string name = ((string)r["name"] ?? "").Trim();
                    if (name == "" || name == e.Name) continue;
                    // Revit's ArgumentException is reported as a clash or disallowed name; any
                    // other exception passes its own message through.
                    try { e.Name = name; n++; }
                    catch (Exception ex) { errs.Add(name + ": " + (ex is Autodesk.Revit.Exceptions.ArgumentException ? "name already used or not allowed" : ex.Message)); }
                }
                // any placeholder we had to give a temp number that still has one = it failed
                foreach (var kv in sheetRows)
                    if (kv.Key.SheetNumber.StartsWith("~aq")) try { kv.Key.SheetNumber = kv.Value + " (dup)"; } catch { }
                // Committed even when some rows failed, so the successful changes are kept.
                tx.Commit();
            }
            // At most 8 errors are listed, with an ellipsis when there are more.
            msg = n + " change(s) saved." + (errs.Count > 0 ? " Not changed: " + string.Join("; ", errs.Take(8)) + (errs.Count > 8 ? "…" : "") : "");
            // Fails only when nothing changed and at least one error occurred; a request with
            // nothing to change counts as success.
            return n > 0 || errs.Count == 0;
        }

        // ------------------------------------------------------------- create

        static bool Create(Document doc, JObject j, out string msg, out JToken data)
        {
            data = null;
            // A missing title block id gives -1, and an element that is not a FamilySymbol leaves
            // tb null, so sheets are then made without a title block.
            ElementId tbId = new ElementId((long?)j["tb"] ?? -1);
            FamilySymbol tb = doc.GetElement(tbId) as FamilySymbol;
            bool placeholders = (bool?)j["ph"] ?? false;
            // Numbers are compared case-insensitively and each new sheet's number is added as it
            // is made, so "A101" and "a101" in one batch create one sheet and report the other as
            // "(exists)".
            HashSet<string> existing = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
            int made = 0; List<string> errs = new List<string>(); JArray ids = new JArray();
            using (Transaction tx = new Transaction(doc, "RALRETEC: create sheets"))
            {
                tx.Start();
                // The title block type is activated before any sheet is created on it.
                if (tb != null && !tb.IsActive) tb.Activate();
                foreach (JObject r in (j["rows"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string num = ((string)r["num"] ?? "").Trim(), name = ((string)r["name"] ?? "").Trim();
                    // Rows with neither number nor name are ignored; a row with only a name keeps
                    // the number Revit assigns, which is then added to existing.
                    if (num == "" && name == "") continue;
                    if (num != "" && existing.Contains(num)) { errs.Add(num + " (exists)"); continue; }
                    try
                    {
                        // Placeholders ignore the chosen title block.
                        ViewSheet vs = placeholders ? ViewSheet.CreatePlaceholder(doc) : ViewSheet.Create(doc, tb != null ? tb.Id : ElementId.InvalidElementId);
                        if (num != "") vs.SheetNumber = num;
                        if (name != "") vs.Name = name;
                        existing.Add(vs.SheetNumber);
                        ids.Add(vs.Id.Value);
                        made++;
                    }
                    catch (Exception ex) { errs.Add((num == "" ? name : num) + ": " + ex.Message); }
                }
                tx.Commit();
            }
            // The ids of the new sheets go back as data for the front end.
            data = ids;
            // At most 10 skipped rows are listed, with an ellipsis when there are more.
            msg = made + " sheet(s) created" + (placeholders ? " as placeholders" : (tb == null ? " without a title block" : "")) + "." + (errs.Count > 0 ? " Skipped: " + string.Join("; ", errs.Take(10)) + (errs.Count > 10 ? "…" : "") : "");
            return made > 0;
        }

        // ------------------------------------------------------------- place views

        static bool Place(Document doc, JObject j, out string msg)
        {
            ViewSheet sheet = doc.GetElement(new ElementId((long?)j["sheet"] ?? -1)) as ViewSheet;
            if (sheet == null) { msg = "Choose a sheet."; return false; }
            // Placeholder sheets are rejected before any transaction starts.
            if (sheet.IsPlaceholder) { msg = "That sheet is a placeholder - it cannot hold views."; return false; }
            // Any "dup" value other than "detail" or "dependent", including none, means a plain
            // duplicate.
            ViewDuplicateOption dup = (string)j["dup"] == "detail" ? ViewDuplicateOption.WithDetailing
                                  : (string)j["dup"] == "dependent" ? ViewDuplicateOption.AsDependent : ViewDuplicateOption.Duplicate;
            // Copies are renamed unless the request sends rename:false.
            bool rename = (bool?)j["rename"] ?? true;

            // start at the centre of the title block; without one, at the centre of an A1 sheet
            const double ft = 1 / 304.8;
            // The fallback is the middle of an 841 × 594 mm sheet converted to feet at 304.8 mm
            // per foot, about (1.380, 0.974) ft.
            XYZ origin = new XYZ(841 / 2.0 / 304.8, 594 / 2.0 / 304.8, 0);
            // The first title block's bounding box is taken in the sheet's own coordinates, and
            // its centre replaces the fallback.
            BoundingBoxXYZ tbb = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement()?.get_BoundingBox(sheet);
            if (tbb != null) origin = new XYZ((tbb.Min.X + tbb.Max.X) / 2, (tbb.Min.Y + tbb.Max.Y) / 2, 0);

            int placed = 0, dups = 0; List<string> errs = new List<string>();
            double step = 0;
            using (Transaction tx = new Transaction(doc, "RALRETEC: place views on " + sheet.SheetNumber))
            {
                tx.Start();
                foreach (ElementId vid in (j["views"] as JArray ?? new JArray()).Select(x => new ElementId((long)x)))
                {
                    View v = doc.GetElement(vid) as View; if (v == null) continue;
                    // Offsets grow by 40 mm per view: the third view (step 2) lands 80 mm right of
                    // and 80 mm below the origin, about 0.262 ft each way; step advances before
                    // the try, so a view that fails still uses up its slot.
                    XYZ at = origin + new XYZ(step * 40 * ft, -step * 40 * ft, 0); step++;     // cascade so they don't stack
                    try
                    {
                        // Schedules go straight on as schedule instances without any duplicate
                        // handling.
                        if (v is ViewSchedule sch)
                        {
                            ScheduleSheetInstance.Create(doc, sheet.Id, sch.Id, at);
                            placed++;
                            continue;
                        }
                        // A view Revit allows on this sheet is placed as is; any other view is
                        // copied first.
                        if (Viewport.CanAddViewToSheet(doc, sheet.Id, v.Id))
                        {
                            Viewport.Create(doc, sheet.Id, v.Id, at);
                            placed++;
                            continue;
                        }
                        // A legend that cannot be added is not duplicated and is reported as
                        // already on this sheet.
                        if (v.ViewType == ViewType.Legend) throw new Exception("this legend is already on this sheet");
                        // The requested duplicate option is tried first, then WithDetailing, then
                        // a plain Duplicate; asking for a dependent of a view that cannot have one
                        // falls back to WithDetailing when that is allowed.
                        ViewDuplicateOption opt = dup;
                        if (!v.CanViewBeDuplicated(opt)) opt = v.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing)
                            ? ViewDuplicateOption.WithDetailing : ViewDuplicateOption.Duplicate;
                        if (!v.CanViewBeDuplicated(opt)) throw new Exception("this view cannot be duplicated");
                        // Duplicate returns the new view's id, and the viewport is made for the
                        // copy, not the original.
                        View copy = doc.GetElement(v.Duplicate(opt)) as View;
                        if (rename)
                        {
                            // Copies are named "<view> - <sheet number>"; if Revit rejects a name,
                            // "(2)", "(3)" and so on are tried up to "(50)", after which the copy
                            // keeps the name Revit gave it.
                            string nm = v.Name + " - " + sheet.SheetNumber, cand = nm;
                            for (int k = 2; ; k++)
                            {
                                try { copy.Name = cand; break; }
                                catch { if (k > 50) break; cand = nm + " (" + k + ")"; }
                            }
                        }
                        Viewport.Create(doc, sheet.Id, copy.Id, at);
                        placed++; dups++;
                    }
                    catch (Exception ex) { errs.Add(v.Name + ": " + ex.Message); }
                }
                tx.Commit();
            }
            // The message counts duplicates and lists every failure without a cap.
            msg = placed + " view(s) placed on " + sheet.SheetNumber + " - " + sheet.Name
                + (dups > 0 ? " (" + dups + " duplicated because they were already on a sheet)" : "")
                + "." + (errs.Count > 0 ? " Not placed: " + string.Join("; ", errs) : "")
                + (placed > 0 ? " Move them into place on the sheet." : "");
            // Success means at least one view or schedule was placed.
            return placed > 0;
        }

        // ------------------------------------------------------------- organise

        /// <summary>Discipline / a parameter / a view type for many views and sheets in one undo step.
        /// With create:true a missing parameter is added as a Project Parameter so it appears in
        /// the Project Browser's Browser Organization dialog, ready to group by. The Browser
        /// Organization itself is set up in Revit's own dialog.</summary>
        static bool Organize(UIApplication app, Document doc, JObject j, out string msg)
        {
            // Ids that are not views or sheets are dropped, so an empty result ends the call
            // before any transaction.
            List<View> views = (j["ids"] as JArray ?? new JArray()).Select(x => doc.GetElement(new ElementId((long)x)) as View)
                .Where(v => v != null).ToList();
            if (views.Count == 0) { msg = "Tick views or sheets first."; return false; }
            // Each setting is optional: disc -1, a blank param or null value, a missing or
            // non-positive vft and a blank newType each turn their part off; an empty-string value
            // still counts and writes empty text.
            int disc = (int?)j["disc"] ?? -1;
            string param = ((string)j["param"] ?? "").Trim();
            string value = (string)j["value"];
            long typeId = (long?)j["vft"] ?? -1;
            string newType = ((string)j["newType"] ?? "").Trim();
            int nDisc = 0, nPar = 0, nType = 0; List<string> errs = new List<string>();
            string made = "";

            using (Transaction tx = new Transaction(doc, "RALRETEC: organise views / sheets"))
            {
                tx.Start();
                // A project parameter is created only when a name and value are given, at least
                // one selected element lacks it, and create is not false.
                if (!string.IsNullOrEmpty(param) && value != null && views.Any(v => v.LookupParameter(param) == null)
                    && ((bool?)j["create"] ?? true))
                {
                    // sheets and views carry different builtin parameters, so bind to both
                    List<BuiltInCategory> cats = new List<BuiltInCategory>();
                    // Categories follow the selection: views only, sheets only, or both.
                    if (views.Any(v => !(v is ViewSheet))) cats.Add(BuiltInCategory.OST_Views);
                    if (views.Any(v => v is ViewSheet)) cats.Add(BuiltInCategory.OST_Sheets);
                    // The text EnsureText returns is appended to the final message; if it throws,
                    // the error is recorded and the loop still runs, where elements without the
                    // parameter get their own errors.
                    try { made = Params.EnsureText(app, doc, param, cats); }
                    catch (Exception ex) { errs.Add("could not create “" + param + "”: " + ex.Message); }
                    // The document is regenerated before the per-element lookups below.
                    doc.Regenerate();
                }

                // typeMap stores, per current type id, the target type chosen for it, so a new
                // type name is found or duplicated once per source type. Example: three floor
                // plans sharing one type with newType "Arch" duplicate that type once, and the
                // other two reuse the mapped id.
                Dictionary<long, ElementId> typeMap = new Dictionary<long, ElementId>();
                foreach (View v in views)
                {
                    try
                    {
                        // Sheets, views without a discipline and views already on the wanted value
                        // are left alone; the int is cast straight to ViewDiscipline.
                        if (disc >= 0 && !(v is ViewSheet) && v.HasViewDiscipline() && (int)v.Discipline != disc)
                        { v.Discipline = (ViewDiscipline)disc; nDisc++; }
                    }
                    catch (Exception ex) { errs.Add(v.Name + ": " + ex.Message); }

                    if (!string.IsNullOrEmpty(param) && value != null)
                    {
                        // Only a writable text parameter is set; a missing or unsuitable one is
                        // reported per element and the other settings still apply.
                        Parameter p = v.LookupParameter(param);
                        if (p == null) errs.Add(v.Name + ": no “" + param + "” parameter");
                        else if (p.IsReadOnly || p.StorageType != StorageType.String) errs.Add(v.Name + ": “" + param + "” cannot be set");
                        else { p.Set(value); nPar++; }
                    }

                    if (v is ViewSheet) continue;                       // sheets have no type to change
                    try
                    {
                        ElementId target = ElementId.InvalidElementId;
                        // A new type name takes precedence over a vft id.
                        if (!string.IsNullOrEmpty(newType))
                        {
                            ViewFamilyType cur = doc.GetElement(v.GetTypeId()) as ViewFamilyType;
                            if (cur != null && !typeMap.TryGetValue(cur.Id.Value, out target))
                            {
                                // An existing type of the same view family with that exact name is
                                // reused; otherwise the current type is duplicated under the new
                                // name.
                                ViewFamilyType existing = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                                    .FirstOrDefault(x => x.ViewFamily == cur.ViewFamily && x.Name == newType);
                                target = existing != null ? existing.Id : cur.Duplicate(newType).Id;
                                typeMap[cur.Id.Value] = target;
                            }
                        }
                        else if (typeId > 0) target = new ElementId(typeId);
                        // Nothing is done when the view already has the target type.
                        if (target != ElementId.InvalidElementId && v.GetTypeId() != target)
                        {
                            ViewFamilyType nt = doc.GetElement(target) as ViewFamilyType;
                            ViewFamilyType ct = doc.GetElement(v.GetTypeId()) as ViewFamilyType;
                            // A type from another view family is never applied; the mismatch is
                            // reported only when the request named a type id.
                            if (nt == null || ct == null || nt.ViewFamily != ct.ViewFamily) { if (typeId > 0) errs.Add(v.Name + ": that view type is for another kind of view"); }
                            else { v.ChangeTypeId(target); nType++; }
                        }
                    }
                    catch (Exception ex) { errs.Add(v.Name + ": " + ex.Message); }
                }
                tx.Commit();
            }

            List<string> parts = new List<string>();
            if (nDisc > 0) parts.Add(nDisc + " discipline(s)");
            // The parameter part reads, for example, 5 × “Status” = “Issued”.
            if (nPar > 0) parts.Add(nPar + " × “" + param + "” = “" + value + "”");
            if (nType > 0) parts.Add(nType + " view type(s)");
            // Repeated errors are collapsed before the first 8 are shown.
            msg = (parts.Count > 0 ? "Updated: " + string.Join(", ", parts) + "." : "Nothing changed.")
                + made
                + (errs.Count > 0 ? " Problems: " + string.Join("; ", errs.Distinct().Take(8)) + (errs.Distinct().Count() > 8 ? "…" : "") : "")
                + (nPar > 0 ? " Tip: in the Project Browser use Browser Organization (right-click › Browser Organization) to group by this parameter." : "");
            // Success means at least one discipline, parameter value or view type changed.
            return parts.Count > 0;
        }

        /// <summary>Delete views / sheets by Id. A sheet delete removes everything on it.</summary>
        static bool Delete(UIDocument uidoc, JArray ids, out string msg)
        {
            Document doc = uidoc.Document;
            // Ids that do not resolve to a View are dropped, so this command deletes nothing else.
            List<ElementId> want = (ids ?? new JArray()).Select(x => new ElementId((long)x))
                .Where(id => doc.GetElement(id) is View).ToList();
            // The active view is kept out of the batch and mentioned in the message; if it was the
            // only id, the call fails and asks for another view to be opened.
            List<ElementId> skipped = want.Where(id => id == doc.ActiveView.Id).ToList();
            want = want.Except(skipped).ToList();
            if (want.Count == 0) { msg = skipped.Count > 0 ? "The active view cannot be deleted - open another view first." : "Tick views or sheets first."; return false; }

            int n = 0; var errs = new List<string>();
            using (Transaction tx = new Transaction(doc, "RALRETEC: delete views / sheets"))
            {
                tx.Start();
                foreach (ElementId id in want)
                {
                // Each element is fetched again because an earlier delete in the same batch can
                // already have removed it, such as a dependent view removed with its primary; such
                // ids are skipped.
                if (!(doc.GetElement(id) is View v)) continue;
                // The label is captured before Delete, since the element is gone afterwards.
                string label = v is ViewSheet vs ? vs.SheetNumber : v.Name;
                try { doc.Delete(id); n++; }
                catch (Exception ex) { errs.Add(label + ": " + ex.Message); }
                }
                tx.Commit();
            }
            msg = n + " deleted (Ctrl+Z brings them back)."
                + (skipped.Count > 0 ? " The active view was kept." : "")
                + (errs.Count > 0 ? " Not deleted: " + string.Join("; ", errs) : "");
            return n > 0;
        }

        // ------------------------------------------------------------- excel / csv

        static bool Excel(out string msg, out JToken data)
        {
            data = null; msg = "";
            string file;
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Sheet list (Excel or CSV)",
                Filter = "Excel / CSV (*.xlsx;*.xlsm;*.csv;*.txt)|*.xlsx;*.xlsm;*.csv;*.txt|All files|*.*",
            })
            {
                // Cancelling the dialog is not an error: the call returns true with an empty
                // message and no data.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return true;
                file = dlg.FileName;
            }
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // .xls is refused by its extension; the file filter only lets it be chosen through
            // "All files".
            if (ext == ".xls") { msg = "Old .xls files are not supported: in Excel use Save As › .xlsx (or .csv)."; return false; }
            List<List<string>> rows;
            try
            {
                // FileShare.ReadWrite lets the file be read while another program has it open for
                // writing.
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    rows = ext == ".xlsx" || ext == ".xlsm" ? ReadXlsx(fs) : ReadCsv(fs);
            }
            catch (Exception ex) { msg = "Could not read " + Path.GetFileName(file) + ": " + ex.Message; return false; }
            // The widest row, blank rows included, sets the column count, and every kept row is
            // padded with empty strings to it; rows of 2 and 4 cells both go out with 4.
            int maxCols = rows.Count == 0 ? 0 : rows.Max(r => r.Count);
            data = new JObject
            {
                ["file"] = Path.GetFileName(file),
                ["rows"] = new JArray(rows.Where(r => r.Any(x => x.Trim() != "")).Take(2000)
                    .Select(r => new JArray(Enumerable.Range(0, maxCols).Select(i => i < r.Count ? r[i] : "")))),
            };
            msg = "Read " + Path.GetFileName(file) + ".";
            return true;
        }

        static List<List<string>> ReadCsv(Stream s)
        {
            // StreamReader honours a byte order mark and otherwise reads UTF-8.
            string text; using (StreamReader sr = new StreamReader(s, true)) text = sr.ReadToEnd();
            // CRLF becomes LF before splitting; a final line break leaves an empty last line,
            // which Excel drops as blank.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            // The separator comes from the first five lines: tab if any contains one, otherwise
            // semicolon when more lines contain ';' than ',', else comma. So 3 lines with ';' and
            // 1 with ',' give ';', and a tie gives ','.
            char sep = lines.Take(5).Any(l => l.Contains('\t')) ? '\t'
                : lines.Take(5).Count(l => l.Contains(';')) > lines.Take(5).Count(l => l.Contains(',')) ? ';' : ',';
            var res = new List<List<string>>();
            foreach (string line in lines)
            {
                // q is true inside a quoted section; the quote marks themselves are not kept.
                var cells = new List<string>(); var sb = new StringBuilder(); bool q = false;
                for (int i = 0; i < line.Length; i++)
                {
                    char ch = line[i];
                    // Inside quotes a doubled quote yields one literal quote and separators stay
                    // as text; a single quote closes the section.
                    if (q) { if (ch == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else q = false; } else sb.Append(ch); }
                    else if (ch == '"') q = true;
                    else if (ch == sep) { cells.Add(sb.ToString()); sb.Clear(); }
                    else sb.Append(ch);
                }
                // The last cell is added after the loop, so an empty line gives one empty cell and
                // a trailing separator gives a final empty cell.
                cells.Add(sb.ToString());
                res.Add(cells);
            }
            return res;
        }

        static List<List<string>> ReadXlsx(Stream s)
        {
            using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read))
            {
                // part loads a zip entry as XML or returns null when it is absent; elements are
                // matched by LocalName throughout, so namespace prefixes do not matter.
                Func<string, XDocument> part = name =>
                {
                    ZipArchiveEntry e = z.GetEntry(name); if (e == null) return null;
                    using (Stream st = e.Open()) return XDocument.Load(st);
                };
                var strings = new List<string>();
                XDocument ss = part("xl/sharedStrings.xml");
                // Each shared string joins all its t elements, so rich-text runs come back as one
                // plain string; the list position is the index that cells of type "s" hold.
                if (ss != null) foreach (XElement si in ss.Root.Elements().Where(x => x.Name.LocalName == "si"))
                        strings.Add(string.Concat(si.Descendants().Where(x => x.Name.LocalName == "t").Select(x => x.Value)));
                // first worksheet by workbook order
                string sheetPath = null;
                XDocument wb = part("xl/workbook.xml"), rels = part("xl/_rels/workbook.xml.rels");
                // The first sheet element in workbook.xml is the first worksheet in tab order; its
                // relationship id, the attribute whose local name is "id", is looked up in the
                // workbook relationships to find the part path.
                XElement first = wb?.Descendants().FirstOrDefault(x => x.Name.LocalName == "sheet");
                if (first != null && rels != null)
                {
                    string rid = first.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
                    string target = (string)rels.Root.Elements().FirstOrDefault(x => (string)x.Attribute("Id") == rid)?.Attribute("Target");
                    // A target starting with "/" is taken from the package root; otherwise it is
                    // relative to the xl folder, so "worksheets/sheet1.xml" becomes
                    // "xl/worksheets/sheet1.xml".
                    if (target != null) sheetPath = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
                }
                XDocument sheet = sheetPath != null ? part(sheetPath) : null;
                // When no path can be resolved, the conventional first worksheet part is tried
                // before giving up.
                if (sheet == null) sheet = part("xl/worksheets/sheet1.xml");
                if (sheet == null) throw new Exception("no worksheet found");
                var rows = new List<List<string>>();
                // Rows are taken in XML order and their row numbers are not used, so rows absent
                // from the XML do not become blank rows.
                foreach (XElement row in sheet.Descendants().Where(x => x.Name.LocalName == "row"))
                {
                    var cells = new List<string>();
                    foreach (XElement c in row.Elements().Where(x => x.Name.LocalName == "c"))
                    {
                        string r = (string)c.Attribute("r") ?? "", t = (string)c.Attribute("t") ?? "";
                        int idx = 0;
                        // The column letters of the reference form a 1-based base-26 index: "C5"
                        // gives 3 and "AB12" gives 1×26+2 = 28, which become 0-based 2 and 27.
                        foreach (char ch in r) { if (!char.IsLetter(ch)) break; idx = idx * 26 + (char.ToUpperInvariant(ch) - 'A' + 1); }
                        // A cell without a reference goes into the next free position.
                        idx = idx > 0 ? idx - 1 : cells.Count;
                        string val = c.Elements().FirstOrDefault(x => x.Name.LocalName == "v")?.Value ?? "";
                        while (cells.Count < idx) cells.Add("");
                        // Type "s" looks up the shared string table, with an unparsable or
                        // out-of-range index giving an empty cell; inlineStr joins the cell's own
                        // t elements, b becomes TRUE/FALSE, and any other value that parses as a
                        // number is rewritten in invariant form, so "1E2" becomes "100".
                        if (t == "s") val = int.TryParse(val, out int si) && si < strings.Count ? strings[si] : "";
                        else if (t == "inlineStr") val = string.Concat(c.Descendants().Where(x => x.Name.LocalName == "t").Select(x => x.Value));
                        else if (t == "b") val = val == "1" ? "TRUE" : "FALSE";
                        else if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                            val = d.ToString(CultureInfo.InvariantCulture);
                        // A reference to a column that is already filled overwrites it instead of
                        // appending.
                        if (cells.Count == idx) cells.Add(val); else cells[idx] = val;
                    }
                    rows.Add(cells);
                }
                return rows;
            }
        }
    }
}
