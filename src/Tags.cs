/*
 * The Tag Library: finds tag families (.rfa files whose name says "Tag") in folders, loads them,
 * tags every element of the view or the selection whose category has a tag loaded, and hands
 * what a tag shows, its text edits, its reload and the Smart Tag to TagEdit. Bic, Target and Where
 * are the category and placement rules the Sheet Maker shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    public static class Tags
    {
        /// <summary>The built-in category behind a category; INVALID for none.</summary>
        public static BuiltInCategory Bic(Category c) => c == null ? BuiltInCategory.INVALID : (BuiltInCategory)c.Id.Value;

        /// <summary>
        /// The category a tag category tags: OST_DoorTags gives OST_Doors, OST_FurnitureTags gives
        /// OST_Furniture. A category that is no tag category, or names none, gives INVALID.
        /// </summary>
        public static BuiltInCategory Target(BuiltInCategory tag)
        {
            string n = tag.ToString();
            if (!n.EndsWith("Tags")) return BuiltInCategory.INVALID;
            string b = n.Substring(0, n.Length - 4);
            foreach (var c in new[] { b + "s", b, b + "es" })
                if (Enum.TryParse(c, out BuiltInCategory r) && r != tag) return r;
            return BuiltInCategory.INVALID;
        }

        /// <summary>
        /// Where a tag of the element goes: its location point, the middle of its location line,
        /// else the centre of its box in the view; null for an element with none of these.
        /// </summary>
        public static XYZ Where(Element e, View v)
        {
            if (e.Location is LocationPoint lp) return lp.Point;
            if (e.Location is LocationCurve lc && lc.Curve != null) return lc.Curve.Evaluate(0.5, true);
            BoundingBoxXYZ bb = e.get_BoundingBox(v) ?? e.get_BoundingBox(null);
            return bb == null ? null : (bb.Min + bb.Max) * 0.5;
        }

        /// <summary>
        /// Tag families in the folders: every .rfa whose name holds "tag", with the folder it sits
        /// in. Folders that don't exist are named back.
        /// </summary>
        public static JToken Scan(JArray dirs)
        {
            var items = new JArray(); var missing = new JArray();
            foreach (var d in (dirs ?? new JArray()).Select(x => (string)x).Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                if (!Directory.Exists(d)) { missing.Add(d); continue; }
                foreach (var f in Directory.EnumerateFiles(d, "*.rfa", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    string n = Path.GetFileNameWithoutExtension(f);
                    if (n.IndexOf("tag", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    items.Add(new JObject { ["p"] = f, ["n"] = n, ["dir"] = Path.GetFileName(Path.GetDirectoryName(f)), ["kb"] = new FileInfo(f).Length / 1024 });
                }
            }
            return new JObject { ["items"] = items, ["missing"] = missing };
        }

        /// <summary>The previews the .rfa files hold, as data URLs; null where a file has none.</summary>
        public static JToken Thumbs(JArray paths)
        {
            var o = new JObject();
            foreach (var p in (paths ?? new JArray()).Select(x => (string)x).Take(60))
            {
                var b = FamLib.Preview(p);
                o[p] = b == null ? null : "data:image/png;base64," + Convert.ToBase64String(b);
            }
            return o;
        }

        /// <summary>The tag types loaded in the project, with the category each tags.</summary>
        static JArray Loaded(Document doc)
        {
            return new JArray(new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Category != null && Target(Bic(s.Category)) != BuiltInCategory.INVALID)
                .OrderBy(s => s.FamilyName).ThenBy(s => s.Name)
                .Select(s => new JObject
                {
                    ["id"] = s.Id.Value, ["fam"] = s.FamilyName, ["n"] = s.Name, ["cat"] = s.Category.Name,
                    ["target"] = Target(Bic(s.Category)).ToString()
                }));
        }

        static FamilySymbol Sym(Document doc, JObject j) => doc.GetElement(new ElementId((long?)j["sym"] ?? -1)) as FamilySymbol;

        public static bool Run(UIApplication app, string op, JObject j, out string msg, out JToken data)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;
            msg = ""; data = null;
            switch (op)
            {
                case "tagInfo":
                {
                    // What a selected tag shows: its family's labels and text types, and its text.
                    JObject sel = null;
                    var tag = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<IndependentTag>().FirstOrDefault();
                    if (tag != null && doc.GetElement(tag.GetTypeId()) is FamilySymbol ts)
                    {
                        sel = TagEdit.Detail(doc, ts);
                        sel["shows"] = tag.TagText;
                        sel["tagged"] = new JArray(tag.GetTaggedLocalElementIds().Select(x => x.Value));
                    }
                    data = new JObject { ["tags"] = Loaded(doc), ["sel"] = sel };
                    return true;
                }
                case "tagLoad":
                {
                    var loaded = new List<string>(); var errs = new List<string>();
                    using (var t = new Transaction(doc, "RALRETEC: load tag families"))
                    {
                        t.Start();
                        foreach (var f in (j["paths"] as JArray ?? new JArray()).Select(x => (string)x))
                        {
                            if (!File.Exists(f)) { errs.Add(Path.GetFileName(f) + ": file not found"); continue; }
                            if (doc.LoadFamily(f, out Family fam) && fam != null) loaded.Add(fam.Name);
                            else errs.Add(Path.GetFileNameWithoutExtension(f) + ": already loaded or not a family");
                        }
                        if (loaded.Count > 0) t.Commit(); else t.RollBack();
                    }
                    msg = loaded.Count + " tag famil" + (loaded.Count == 1 ? "y" : "ies") + " loaded." + (errs.Count > 0 ? " Not loaded: " + string.Join("; ", errs) : "");
                    data = Loaded(doc);
                    return loaded.Count > 0;
                }
                case "tagAll":
                    return TagAll(uidoc, j, out msg, out data);
                case "tagDetail":
                {
                    var s = Sym(doc, j);
                    if (s == null) { msg = "Choose a tag type."; return false; }
                    data = TagEdit.Detail(doc, s);
                    return true;
                }
                case "tagEdit":
                {
                    var s = Sym(doc, j);
                    if (s == null) { msg = "Choose a tag type."; return false; }
                    return TagEdit.Edit(doc, s, j, out msg, out data);
                }
                case "tagReload":
                {
                    var s = Sym(doc, j);
                    if (s == null) { msg = "Choose a tag type."; return false; }
                    return TagEdit.Reload(doc, s, (string)j["path"] ?? "", out msg, out data);
                }
                case "tagSmart":
                    return TagEdit.Smart(app.Application, doc, j, out msg, out data);
            }
            msg = "Unknown command.";
            return false;
        }

        /// <summary>
        /// Tags every element of the active view (scope "view") or the selection ("sel") whose
        /// category has a tag type loaded and that has no tag in the view yet; "cats" narrows the
        /// categories, "sym" picks the tag type for its category.
        /// </summary>
        static bool TagAll(UIDocument uidoc, JObject j, out string msg, out JToken data)
        {
            Document doc = uidoc.Document;
            View v = uidoc.ActiveView;
            data = null;
            if (v == null || v is ViewSheet || v.ViewType == ViewType.Schedule) { msg = "Open a plan, section or elevation first."; return false; }
            // One tag type a category: the chosen one, else the first loaded.
            var byCat = new Dictionary<BuiltInCategory, FamilySymbol>();
            foreach (var s in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().OrderBy(s => s.FamilyName).ThenBy(s => s.Name))
            {
                var c = s.Category == null ? BuiltInCategory.INVALID : Target(Bic(s.Category));
                if (c != BuiltInCategory.INVALID && !byCat.ContainsKey(c)) byCat[c] = s;
            }
            if (Sym(doc, j) is FamilySymbol pick && pick.Category != null) byCat[Target(Bic(pick.Category))] = pick;
            var only = (j["cats"] as JArray)?.Select(x => (string)x).ToList();
            IEnumerable<Element> els = (string)j["scope"] == "sel"
                ? uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(e => e != null)
                : new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType().ToElements();
            var tagged = new HashSet<long>(new FilteredElementCollector(doc, v.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .SelectMany(t => t.GetTaggedLocalElementIds()).Select(x => x.Value));
            int n = 0, none = 0;
            using (var t = new Transaction(doc, "RALRETEC: tag all"))
            {
                t.Start();
                foreach (var e in els.ToList())
                {
                    if (e.Category == null || e is IndependentTag || e.ViewSpecific || tagged.Contains(e.Id.Value)) continue;
                    var c = Bic(e.Category);
                    if (only != null && !only.Contains(c.ToString())) continue;
                    if (!byCat.TryGetValue(c, out var s)) { if (e.Category.CategoryType == CategoryType.Model) none++; continue; }
                    XYZ at = Where(e, v);
                    if (at == null) continue;
                    try
                    {
                        if (!s.IsActive) s.Activate();
                        IndependentTag.Create(doc, s.Id, v.Id, new Reference(e), false, TagOrientation.Horizontal, at);
                        n++;
                    }
                    catch { }
                }
                if (n > 0) t.Commit(); else t.RollBack();
            }
            msg = n + " tag(s) placed in " + v.Name + "." + (none > 0 ? " " + none + " element(s) have no tag family loaded for their category." : "");
            data = new JObject { ["n"] = n };
            return n > 0;
        }
    }
}
