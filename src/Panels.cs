/*
 * Facade Patterns: lists PanelLib's catalogue, and from the selected model lines makes a mass
 * family whose loft surface is divided (Divide Surface) and carries the chosen curtain panel
 * pattern, which PanelLib builds as its own family. The mass is loaded and placed where the lines
 * are; the lines stay.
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
    /// <summary>
    /// Answers two commands and reports back through msg and data. "fpList" returns PanelLib's
    /// catalogue as JSON, with each pattern's preview. "fpMake" works in a fixed order: it first
    /// writes the chosen pattern's panel family to a file, then builds a new family document from
    /// the mass template, and finally places that family in the active document. In the family
    /// document, each selected line becomes a pair of reference points, a loft runs through them,
    /// and the first face of the loft is divided into u by v cells that take the panel's type. The
    /// family document is closed whether or not this succeeds.
    /// </summary>
    public static class Panels
    {
        /// <summary>
        /// Holds both the panel and the mass .rfa files; Make creates it before writing either one.
        /// </summary>
        static string Dir => Path.Combine(Licensing.Paths.FamiliesDir, "Facade");

        public static bool Run(UIApplication app, string op, JObject j, out string msg, out JToken data)
        {
            msg = ""; data = null;
            // Any other op falls through to false with "Unknown command."
            switch (op)
            {
                case "fpList":
                    // The "prev" entry holds whatever PanelLib.Preview returns, serialized as a
                    // JSON array.
                    data = new JArray(PanelLib.All.Select(p => new JObject
                    {
                        ["id"] = p.Id, ["n"] = p.Name, ["group"] = p.Group, ["tile"] = p.Tile, ["desc"] = p.Desc,
                        ["prev"] = JArray.FromObject(PanelLib.Preview(p))
                    }));
                    return true;
                case "fpMake":
                    return Make(app, j, out msg, out data);
            }
            msg = "Unknown command.";
            return false;
        }

        /// <summary>
        /// "pat": the pattern id; "u", "v": panels across and up (10 by default); "name": the mass
        /// family's name.
        /// </summary>
        static bool Make(UIApplication app, JObject j, out string msg, out JToken data)
        {
            data = null;
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;
            // Detail curves and curves without geometry are dropped, so only model curves count
            // toward the two needed.
            var lines = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<CurveElement>()
                .Where(c => !(c is DetailCurve) && c.GeometryCurve != null).ToList();
            if (lines.Count < 2) { msg = "Select two or more model lines first: the surface is lofted through them."; return false; }
            Pat pat = PanelLib.Get((string)j["pat"] ?? "");
            if (pat == null) { msg = "Choose a pattern."; return false; }
            // Falls back to "Mass.rft" when the metric template is not found; null means neither
            // was found.
            string tpl = InPlace.Template(app.Application, "Metric Mass.rft", "Mass.rft");
            if (tpl == null) { msg = "No “Metric Mass.rft” family template found (File Locations › Family Template Files)."; return false; }
            string name = ModelBuilder.San(((string)j["name"] ?? "").Trim());
            if (name == "") name = "RALRETEC Facade - " + pat.Name;
            // A missing value gives 10, and zero or a negative value is raised to 1, e.g. "u": -3
            // gives 1.
            int u = Math.Max(1, (int?)j["u"] ?? 10), v = Math.Max(1, (int?)j["v"] ?? 10);

            // The panel first: its own family, which the mass then carries.
            Directory.CreateDirectory(Dir);
            // Named by pattern id, so every run with the same pattern writes to the same path.
            string panelFile = Path.Combine(Dir, pat.Id + ".rfa");
            string err = PanelLib.Build(app.Application, pat, panelFile);
            if (err != null) { msg = "The panel could not be built: " + err; return false; }

            string massFile = Path.Combine(Dir, name + ".rfa");
            Family mass;
            Document md = app.Application.NewFamilyDocument(tpl);
            try
            {
                using (var t = new Transaction(md, "RALRETEC: facade surface"))
                {
                    t.Start();
                    // Each model line is redrawn as a line through two reference points, and the
                    // surface is lofted through them in the order they were selected.
                    var profiles = new ReferenceArrayArray();
                    foreach (var l in lines)
                    {
                        var pts = new ReferencePointArray();
                        // Only the two end points are kept, so an arc or spline is redrawn as a
                        // straight line between its ends.
                        pts.Append(md.FamilyCreate.NewReferencePoint(l.GeometryCurve.GetEndPoint(0)));
                        pts.Append(md.FamilyCreate.NewReferencePoint(l.GeometryCurve.GetEndPoint(1)));
                        var c = md.FamilyCreate.NewCurveByPoints(pts);
                        // Each profile holds the single reference of its redrawn line.
                        var ra = new ReferenceArray(); ra.Append(c.GeometryCurve.Reference);
                        profiles.Append(ra);
                    }
                    // The false argument asks for a surface loft rather than a solid.
                    Form form = md.FamilyCreate.NewLoftForm(false, profiles);
                    // A missing face throws; the catch below reports it after "Nothing was made."
                    var face = FaceOf(form) ?? throw new Exception("the loft has no surface");
                    DividedSurface ds = DividedSurface.Create(md, face);
                    ds.USpacingRule.Number = u;
                    ds.VSpacingRule.Number = v;
                    if (!md.LoadFamily(panelFile, new InPlace.Overwrite(), out Family panel) || panel == null) throw new Exception("the panel family could not be loaded");
                    // The panel family's first type is the one applied to every cell.
                    var sym = panel.GetFamilySymbolIds().Select(id => md.GetElement(id)).OfType<FamilySymbol>().First();
                    ds.ChangeTypeId(sym.Id);
                    t.Commit();
                }
                // Backups are capped at one, and CleanBackups then runs on that path.
                md.SaveAs(massFile, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
                PanelLib.CleanBackups(massFile);
                // Loads the saved family into the project; the returned Family supplies the type
                // placed below.
                mass = md.LoadFamily(doc, new InPlace.Overwrite());
            }
            catch (Exception ex) { msg = "Nothing was made. " + ex.Message; return false; }
            finally { md.Close(false); }

            ElementId placed;
            using (var t = new Transaction(doc, "RALRETEC: place " + name))
            {
                t.Start();
                var sym = mass.GetFamilySymbolIds().Select(id => doc.GetElement(id)).OfType<FamilySymbol>().First();
                if (!sym.IsActive) sym.Activate();
                // The reference points were made at the lines' own coordinates, so placing at the
                // origin puts the surface over the lines. The level is taken from the first
                // selected line.
                placed = doc.Create.NewFamilyInstance(XYZ.Zero, sym, doc.GetElement(lines[0].LevelId) as Level, StructuralType.NonStructural).Id;
                t.Commit();
            }
            // Element ids are returned as their numeric values, together with both file paths.
            data = new JObject { ["mass"] = mass.Id.Value, ["instance"] = placed.Value, ["panel"] = panelFile, ["file"] = massFile };
            msg = "“" + name + "” placed: " + u + " × " + v + " " + pat.Name + " panels on the surface through " + lines.Count + " lines.";
            return true;
        }

        /// <summary>The first face of the form, with its reference.</summary>
        static Reference FaceOf(Form form)
        {
            // ComputeReferences is set so that faces carry the References needed by
            // DividedSurface.Create.
            foreach (GeometryObject g in form.get_Geometry(new Options { ComputeReferences = true }) ?? Enumerable.Empty<GeometryObject>())
            {
                if (g is Face f && f.Reference != null) return f.Reference;
                // Faces inside solids are searched too; the first face that has a reference is
                // returned.
                if (g is Solid s) foreach (Face x in s.Faces) if (x.Reference != null) return x.Reference;
            }
            return null;
        }
    }
}
