/*
 * In-Place to Family: lists the model's in-place elements and turns the chosen ones into loadable
 * families. Each one's solids go into a new Generic Model family (as free forms, relative to the
 * element's base point) in the category the user picks; the family is saved under the user's name,
 * loaded, placed where the in-place element stood, and the in-place element is removed.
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
    public static class InPlace
    {
        /// <summary>Loads a family over one of the same name, parameter values included.</summary>
        internal class Overwrite : IFamilyLoadOptions
        {
            /// <summary>
            /// Returning true lets the load go on, and the overwrite flag makes the loaded file's
            /// parameter values replace those of a same-named family already in the project.
            /// </summary>
            public bool OnFamilyFound(bool inUse, out bool overwriteParameterValues) { overwriteParameterValues = true; return true; }
            /// <summary>
            /// For a shared nested family already in the project, the copy inside the family being
            /// loaded is the one kept.
            /// </summary>
            public bool OnSharedFamilyFound(Family f, bool inUse, out FamilySource source, out bool overwriteParameterValues)
            { source = FamilySource.Family; overwriteParameterValues = true; return true; }
        }

        /// <summary>A family template (the Generic Model one unless named), found as PanelLib finds its own.</summary>
        internal static string Template(Autodesk.Revit.ApplicationServices.Application app, string metric = "Metric Generic Model.rft", string plain = "Generic Model.rft")
        {
            // The application's family template path is searched first, then the default folder
            // for this Revit version; the first folder holding a match wins.
            var dirs = new List<string>();
            // If reading the setting throws, only the default folder is searched.
            try { if (!string.IsNullOrEmpty(app.FamilyTemplatePath)) dirs.Add(app.FamilyTemplatePath); } catch { }
            dirs.Add(@"C:\ProgramData\Autodesk\RVT " + app.VersionNumber + @"\Family Templates");
            foreach (var dir in dirs.Where(Directory.Exists))
            {
                // Every .rft in the folder and its subfolders is listed once, and both name checks
                // run over that one list.
                var all = Directory.EnumerateFiles(dir, "*.rft", SearchOption.AllDirectories).ToList();
                // Within a folder the metric name wins. A folder holding only "Generic Model.rft"
                // returns that file before any later folder is looked at.
                var hit = all.FirstOrDefault(x => Path.GetFileName(x).Equals(metric, StringComparison.OrdinalIgnoreCase))
                       ?? all.FirstOrDefault(x => Path.GetFileName(x).Equals(plain, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit;
            }
            // Null when no folder exists or none holds either name; Convert turns this into a
            // message for the user.
            return null;
        }

        /// <summary>
        /// An instance with no type or family is skipped rather than throwing.
        /// </summary>
        static IEnumerable<FamilyInstance> Elements(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(f => f.Symbol?.Family != null && f.Symbol.Family.IsInPlace);

        public static bool Run(UIApplication app, string op, JObject j, out string msg, out JToken data)
        {
            // Both ops need an open active document.
            Document doc = app.ActiveUIDocument.Document;
            msg = ""; data = null;
            switch (op)
            {
                case "ipList":
                    data = new JObject
                    {
                        ["items"] = new JArray(Elements(doc).Select(f => new JObject
                        {
                            ["id"] = f.Id.Value,
                            ["n"] = f.Symbol.Family.Name,
                            ["cat"] = f.Category?.Name ?? "",
                            ["bic"] = Tags.Bic(f.Category).ToString(),
                            ["level"] = doc.GetElement(f.LevelId)?.Name ?? ""
                        })),
                        // The model categories a family can be given.
                        ["cats"] = new JArray(doc.Settings.Categories.Cast<Category>()
                            .Where(c => c.CategoryType == CategoryType.Model && c.AllowsBoundParameters && !c.IsTagCategory)
                            .OrderBy(c => c.Name).Select(c => new JObject { ["bic"] = Tags.Bic(c).ToString(), ["n"] = c.Name }))
                    };
                    return true;
                // Convert opens its own transactions, one per converted element.
                case "ipConvert":
                    return Convert(app, doc, j, out msg, out data);
            }
            msg = "Unknown command.";
            return false;
        }

        /// <summary>
        /// items: [{"id": in-place element, "name": family name, "cat": BuiltInCategory name}];
        /// "folder" is where the .rfa files go (RALRETEC's Families\In-Place by default).
        /// </summary>
        static bool Convert(UIApplication app, Document doc, JObject j, out string msg, out JToken data)
        {
            data = null;
            // Entries in "items" that are not JSON objects are dropped without a message.
            var rows = (j["items"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            if (rows.Count == 0) { msg = "Choose the in-place elements to convert."; return false; }
            string tpl = Template(app.Application);
            if (tpl == null) { msg = "No “Metric Generic Model.rft” family template found (File Locations › Family Template Files)."; return false; }
            // CreateDirectory does nothing when the folder is already there.
            string folder = (string)j["folder"] ?? Path.Combine(Licensing.Paths.FamiliesDir, "In-Place");
            Directory.CreateDirectory(folder);
            var made = new JArray(); var errs = new List<string>();
            foreach (var r in rows)
            {
                // A missing id becomes -1, which finds no element, so the row is reported as not
                // an in-place element.
                var fi = doc.GetElement(new ElementId((long?)r["id"] ?? -1)) as FamilyInstance;
                string name = ModelBuilder.San(((string)r["name"] ?? "").Trim());
                if (fi == null || fi.Symbol?.Family == null || !fi.Symbol.Family.IsInPlace) { errs.Add("id " + r["id"] + ": not an in-place element"); continue; }
                if (name == "") { errs.Add(fi.Symbol.Family.Name + ": give the family a name"); continue; }
                // Only families loaded in the project are checked. A same-named file in the folder
                // is replaced when One saves.
                if (new FilteredElementCollector(doc).OfClass(typeof(Family)).Any(f => f.Name == name)) { errs.Add(name + ": a family of that name is loaded already"); continue; }
                // "cat" must be a BuiltInCategory name. A missing or unknown one falls back to the
                // element's own category.
                BuiltInCategory cat = Enum.TryParse((string)r["cat"], out BuiltInCategory c) ? c : Tags.Bic(fi.Category);
                // Each row has its own try, so one failing element does not stop the rest.
                try { made.Add(One(app, doc, fi, name, cat, tpl, folder)); }
                catch (Exception ex) { errs.Add(name + ": " + ex.Message); }
            }
            data = made;
            msg = made.Count + " in-place element(s) turned into families." + (errs.Count > 0 ? " Not converted: " + string.Join("; ", errs) : "");
            return made.Count > 0;
        }

        static JObject One(UIApplication app, Document doc, FamilyInstance fi, string name, BuiltInCategory cat, string tpl, string folder)
        {
            // The element's solids, and the point the new family sits on: its location, else the
            // middle of the bottom of its box.
            var solids = new List<Solid>();
            // Default options give the model geometry, not any view's. An element with no geometry
            // throws before any family document is made.
            foreach (var g in fi.get_Geometry(new Options()) ?? throw new Exception("it has no geometry"))
            {
                // Solids of zero volume are skipped. Instances are opened one level deep only.
                if (g is Solid s && s.Volume > 0) solids.Add(s);
                else if (g is GeometryInstance gi) solids.AddRange(gi.GetInstanceGeometry().OfType<Solid>().Where(x => x.Volume > 0));
            }
            if (solids.Count == 0) throw new Exception("it has no solid geometry");
            var bb = fi.get_BoundingBox(null);
            // With no location point, a box from (0,0,0) to (4,2,3) gives the base point (2,1,0).
            XYZ at = fi.Location is LocationPoint lp ? lp.Point : new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, bb.Min.Z);
            string file = Path.Combine(folder, name + ".rfa");

            // The family document is closed in the finally block whether saving or loading fails
            // or not.
            Document fd = app.Application.NewFamilyDocument(tpl);
            Family fam;
            try
            {
                using (var t = new Transaction(fd, "RALRETEC: in-place to family"))
                {
                    t.Start();
                    // A null category means the template's document does not have that category,
                    // and the whole family is abandoned.
                    fd.OwnerFamily.FamilyCategory = Category.GetCategory(fd, cat) ?? throw new Exception("no category " + cat);
                    // A type named after the family is made when the template has none, so the
                    // loaded family has a symbol for First() to find.
                    if (fd.FamilyManager.CurrentType == null) fd.FamilyManager.NewType(name);
                    // Moving by minus the base point puts it at the family's origin. With at =
                    // (10,5,0), a corner at (12,5,0) becomes (2,5,0), and placing at (10,5,0)
                    // restores it.
                    var move = Transform.CreateTranslation(XYZ.Zero - at);
                    foreach (var s in solids) FreeFormElement.Create(fd, SolidUtils.CreateTransformed(s, move));
                    t.Commit();
                }
                // The family is saved before it is loaded, so the .rfa exists on disk; an existing
                // file of that name is replaced.
                fd.SaveAs(file, new SaveAsOptions { OverwriteExistingFile = true });
                fam = fd.LoadFamily(doc, new Overwrite());
            }
            finally { fd.Close(false); }

            var sym = fam.GetFamilySymbolIds().Select(id => doc.GetElement(id)).OfType<FamilySymbol>().First();
            ElementId placed;
            using (var t = new Transaction(doc, "RALRETEC: place " + name))
            {
                t.Start();
                // A symbol must be active before instances of it are placed.
                if (!sym.IsActive) sym.Activate();
                var lvl = doc.GetElement(fi.LevelId) as Level;
                placed = doc.Create.NewFamilyInstance(at, sym, lvl, StructuralType.NonStructural).Id;
                var inPlace = fi.Symbol.Family;
                // The instance is deleted first so that the check below no longer counts it as a
                // user of the in-place family.
                doc.Delete(fi.Id);
                // The in-place family goes too once nothing uses it.
                if (!Elements(doc).Any(x => x.Symbol.Family.Id == inPlace.Id)) doc.Delete(inPlace.Id);
                // Placing and deleting commit together; if anything throws before this, both roll
                // back and the in-place element stays.
                t.Commit();
            }
            return new JObject { ["family"] = fam.Id.Value, ["instance"] = placed.Value, ["file"] = file };
        }
    }
}
