/*
 * Handles the settings panel's shared-parameter requests. Run picks a handler by the op string and
 * passes back its message and optional JSON data. Info gathers bindable categories, spec types,
 * parameter groups, the selection's categories, the shared file's groups and the current bindings
 * into one object. Create and EnsureText go through OpenFile, which falls back to the default file
 * when no usable file is set. They then find an external definition by name or create one, and
 * bind it while keeping any categories already bound. PickFile changes the application's shared
 * file, and Remove deletes bindings by name in its own transaction.
 */
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalreTec;

// Shared parameters from the RALRETEC settings panel: lists bindable categories, specs and groups,
// creates shared parameters bound as type or instance parameters, chooses the shared parameter
// file and removes project-parameter bindings.
public static class Params
{
    /// <summary>
    /// Per-user path under the roaming AppData folder; OpenFile and the "default" mode of PickFile
    /// create the folder and an empty file here when they are missing.
    /// </summary>
    public static readonly string DefaultFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RALRETEC", "RALRETEC_SharedParameters.txt");

    /// <summary>
    /// Specs listed first under the "Common" discipline; because AddSpec skips ids it has already
    /// seen, these do not appear again under their own discipline.
    /// </summary>
    static readonly ForgeTypeId[] Common =
    {
        SpecTypeId.String.Text, SpecTypeId.String.MultilineText, SpecTypeId.Int.Integer, SpecTypeId.Number,
        SpecTypeId.Boolean.YesNo, SpecTypeId.Length, SpecTypeId.Area, SpecTypeId.Volume, SpecTypeId.Angle,
        SpecTypeId.Slope, SpecTypeId.Currency, SpecTypeId.String.Url, SpecTypeId.Reference.Material,
        SpecTypeId.Reference.Image,
    };

    /// <summary>
    /// Returns false only for an unknown op or a failed handler. A null j reaches the handlers:
    /// Create then reports "Add at least one parameter.", Remove reports "Nothing to remove." and
    /// PickFile takes its open-file branch.
    /// </summary>
    public static bool Run(UIApplication app, string op, JObject? j, out string msg, out JToken? data)
    {
        Document doc = app.ActiveUIDocument.Document;
        msg = "";
        data = null;
        switch (op)
        {
            case "spInfo": data = Info(app, doc); return true;
            case "spCreate": return Create(app, doc, j, out msg, out data);
            case "spFile": return PickFile(app, (string?)j?["mode"], out msg, out data);
            case "spRemove": return Remove(doc, j?["names"] as JArray, out msg);
            default: msg = "Unknown command."; return false;
        }
    }

    /// <summary>
    /// Result keys: cats, specs, groups, sel, file, fileOk, fgroups, def, existing and fam, each
    /// filled independently so one failed lookup does not empty the others.
    /// </summary>
    static JToken Info(UIApplication app, Document doc)
    {
        var cats = new JArray();
        foreach (Category c in doc.Settings.Categories)
        {
            // Same filter Create applies to requested categories, so the panel offers only
            // categories that can be bound.
            if (!c.AllowsBoundParameters) continue;
            cats.Add(new JObject
            {
                ["id"] = (long)c.Id.Value,
                ["n"] = c.Name,
                ["k"] = c.CategoryType == CategoryType.Model ? "Model" : c.CategoryType == CategoryType.Annotation ? "Annotation" : "Other",
            });
        }

        var specs = new JArray();
        var seen = new HashSet<string>();
        foreach (ForgeTypeId s in Common) AddSpec(specs, seen, s, "Common");
        // If GetAllSpecs throws, the list keeps the Common specs and any added before the failure.
        try
        {
            foreach (ForgeTypeId s in SpecUtils.GetAllSpecs())
            {
                // Specs that are not measurable, or whose discipline lookup throws, are grouped
                // under "Other".
                string disc = "Other";
                try
                {
                    if (UnitUtils.IsMeasurableSpec(s)) disc = LabelUtils.GetLabelForDiscipline(UnitUtils.GetDiscipline(s));
                }
                catch { }
                AddSpec(specs, seen, s, disc);
            }
        }
        catch { }

        // Built-in parameter groups; groups whose label cannot be read are skipped.
        var groups = new JArray();
        try
        {
            foreach (ForgeTypeId g in ParameterUtils.GetAllBuiltInGroups())
            {
                string lab;
                try { lab = LabelUtils.GetLabelForGroup(g); } catch { continue; }
                if (string.IsNullOrEmpty(lab)) continue;
                groups.Add(new JObject { ["id"] = g.TypeId, ["n"] = lab });
            }
        }
        catch { }

        // Distinct category ids of the current selection, in the order first seen; elements
        // without a category are skipped.
        var sel = new JArray();
        ICollection<ElementId> ids = app.ActiveUIDocument.Selection.GetElementIds();
        var seenCats = new HashSet<long>();
        foreach (ElementId id in ids)
        {
            var el = doc.GetElement(id);
            if (el?.Category != null && seenCats.Add((long)el.Category.Id.Value)) sel.Add((long)el.Category.Id.Value);
        }
        // Empty when no shared file is set in the application.
        string file = app.Application.SharedParametersFilename ?? "";
        var fgroups = new JArray();
        try
        {
            // The file is opened only if it exists on disk; any failure leaves fgroups empty
            // rather than failing the whole request.
            DefinitionFile? df = File.Exists(file) ? app.Application.OpenSharedParameterFile() : null;
            if (df != null) foreach (DefinitionGroup g in df.Groups) fgroups.Add(g.Name);
        }
        catch { }

        return new JObject
        {
            ["cats"] = cats,
            ["specs"] = specs,
            ["groups"] = groups,
            ["sel"] = sel,
            ["file"] = string.IsNullOrEmpty(file) ? "" : file,
            ["fileOk"] = !string.IsNullOrEmpty(file) && File.Exists(file),
            ["fgroups"] = fgroups,
            ["def"] = DefaultFile,
            ["existing"] = Existing(doc),
            ["fam"] = doc.IsFamilyDocument,
        };
    }

    /// <summary>
    /// Deduplicates on the TypeId part before the first '-', so "a.b:x-2.0.0" and "a.b:x-1.0.0"
    /// both map to "a.b:x" and only the first is kept. The id is recorded before the label is read,
    /// so a spec without a label still blocks later ids with the same key.
    /// </summary>
    static void AddSpec(JArray a, HashSet<string> seen, ForgeTypeId? s, string disc)
    {
        if (s == null || string.IsNullOrEmpty(s.TypeId)) return;
        string bare = s.TypeId.Split('-')[0];
        if (!seen.Add(bare)) return;
        string lbl;
        try { lbl = LabelUtils.GetLabelForSpec(s); } catch { return; }
        if (string.IsNullOrEmpty(lbl)) return;
        a.Add(new JObject { ["id"] = s.TypeId, ["n"] = lbl, ["d"] = disc });
    }

    // Project-parameter bindings in this document, sorted by name; none for a family document.
    static JArray Existing(Document doc)
    {
        // A family document has no project parameter bindings, so the list stays empty.
        var a = new JArray();
        if (doc.IsFamilyDocument) return a;
        DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
        while (it.MoveNext())
        {
            // Skips map entries whose key is not an internal definition or whose binding is not an
            // element binding.
            if (it.Key is not InternalDefinition def || it.Current is not ElementBinding b) continue;
            // Shared is true when the definition's element is a SharedParameterElement; other
            // bindings are plain project parameters.
            bool shared = doc.GetElement(def.Id) is SharedParameterElement;
            string spec = "", grp = "";
            // Spec or group labels that cannot be read are reported as empty strings.
            try { spec = LabelUtils.GetLabelForSpec(def.GetDataType()); } catch { }
            try { grp = LabelUtils.GetLabelForGroup(def.GetGroupTypeId()); } catch { }
            var cats = new JArray(b.Categories.Cast<Category>().Select(c => c.Name).OrderBy(x => x));
            a.Add(new JObject
            {
                ["n"] = def.Name,
                ["inst"] = b is InstanceBinding,
                ["shared"] = shared,
                ["spec"] = spec,
                ["g"] = grp,
                ["cats"] = cats,
            });
        }
        return new JArray(a.OrderBy(x => (string?)x["n"]));
    }

    // Open the current shared parameter file, or create + activate the default RALRETEC one when none
    // is set or the set file is missing.
    static DefinitionFile? OpenFile(UIApplication app, out string note)
    {
        // Changing SharedParametersFilename here changes the application-wide setting, not just
        // this call.
        Autodesk.Revit.ApplicationServices.Application a = app.Application;
        note = "";
        string f = a.SharedParametersFilename ?? "";
        if (string.IsNullOrEmpty(f) || !File.Exists(f))
        {
            f = DefaultFile;
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            // Only an absent default file is written empty, so definitions already in it are kept.
            if (!File.Exists(f)) File.WriteAllText(f, "");
            a.SharedParametersFilename = f;
            // Starts with a space because callers append it to their own sentence.
            note = " Shared parameter file created: " + f + ".";
        }
        return a.OpenSharedParameterFile();
    }

    // "Browse…" opens the OS file dialog for the chosen mode; it returns the chosen file so the UI
    // updates.
    static bool PickFile(UIApplication app, string? mode, out string msg, out JToken? data)
    {
        // A cancelled dialog returns true with an empty message and null data, leaving the current
        // file unchanged.
        data = null; msg = "";
        var a = app.Application;
        string prev = a.SharedParametersFilename;
        if (mode == "new")
        {
            // The "new" mode writes an empty file at the chosen path, which replaces the contents
            // of an existing file with that name.
            var dlg = new SaveFileDialog { Title = "New shared parameter file", Filter = "Shared parameters (*.txt)|*.txt", FileName = "SharedParameters.txt" };
            using (var d = dlg)
            {
                if (d.ShowDialog() != DialogResult.OK) return true; // cancelled
                File.WriteAllText(d.FileName, "");
                a.SharedParametersFilename = d.FileName;
            }
        }
        else if (mode == "default")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DefaultFile)!);
            if (!File.Exists(DefaultFile)) File.WriteAllText(DefaultFile, "");
            a.SharedParametersFilename = DefaultFile;
        }
        else
        {
            // Any mode other than "new" or "default" lands here, including a null mode.
            var dlg = new OpenFileDialog { Title = "Shared parameter file", Filter = "Shared parameters (*.txt)|*.txt|All files|*.*" };
            using (var d = dlg)
            {
                if (d.ShowDialog() != DialogResult.OK) return true; // cancelled
                a.SharedParametersFilename = d.FileName;
            }
        }
        // The filename is already switched when this check runs, so a failure here puts the
        // application back on the file it had.
        try
        {
            if (a.OpenSharedParameterFile() == null) { a.SharedParametersFilename = prev; msg = "That file is not a valid shared parameter file."; return false; }
        }
        catch (Exception ex) { a.SharedParametersFilename = prev; msg = "That file is not a valid shared parameter file: " + ex.Message; return false; }
        msg = "Shared parameter file: " + a.SharedParametersFilename;
        data = a.SharedParametersFilename;
        return true;
    }

    // Promote the given draft rows to shared parameters: add to the shared file (group from the
    // UI's "into this file group", default RALRETEC), then create TYPE or INSTANCE bindings on the
    // chosen categories.
    static bool Create(UIApplication app, Document doc, JObject? j, out string msg, out JToken? data)
    {
        data = null;
        // Entries in "params" that are not JSON objects are ignored.
        var rows = (j?["params"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        if (rows.Count == 0) { msg = "Add at least one parameter."; return false; }

        string note;
        DefinitionFile? df = OpenFile(app, out note);
        if (df == null) { msg = "Could not open the shared parameter file (" + app.Application.SharedParametersFilename + ")."; return false; }
        // The target group name is trimmed; a missing or blank "fgroup" falls back to "RALRETEC".
        string groupName = string.IsNullOrWhiteSpace((string?)j?["fgroup"]) ? "RALRETEC" : ((string)j!["fgroup"]!).Trim();
        DefinitionGroup fg = df.Groups[groupName] ?? df.Groups.Create(groupName);

        var done = new List<string>();
        var issues = new List<string>();
        using (var t = new Transaction(doc, "RALRETEC: shared parameters"))
        {
            // One transaction covers all rows; each row's exceptions are caught and recorded as
            // issues, so one bad row does not stop the others.
            t.Start();
            foreach (JObject r in rows)
            {
                // A missing name becomes "", and the catch reports such rows as "?".
                string? name = ((string?)r["name"] ?? "").Trim();
                try
                {
                    // Blank names are skipped without an issue and are not counted as done.
                    if (name == "") continue;
                    if (name.IndexOfAny(new[] { '[', ']', ':', '{', '}', '|', ';', '<', '>', '?', '`', '~', '\\' }) >= 0)
                        throw new Exception("name has a character Revit does not allow");
                    // Row defaults: spec Text, instance binding, group Data.
                    var spec = new ForgeTypeId((string?)r["spec"] ?? SpecTypeId.String.Text.TypeId);
                    bool inst = (bool?)r["inst"] ?? true;
                    var pg = new ForgeTypeId((string?)r["pg"] ?? GroupTypeId.Data.TypeId);

                    // Definitions are matched by name across every group in the file, and the
                    // first match wins, whichever group fgroup names.
                    ExternalDefinition def = null!;
                    foreach (DefinitionGroup gg in df.Groups)
                        if (gg.Definitions[name] is ExternalDefinition ed) { def = ed; break; }
                    // Reusing a name with the same spec keeps the existing definition, so that
                    // row's desc, hidden and locked values are not applied.
                    if (def != null && def.GetDataType() != spec)
                        throw new Exception("already in the shared file as " + SafeSpec(def.GetDataType()) + " - use another name or the same type");
                    if (def == null)
                    {
                        var opts = new ExternalDefinitionCreationOptions(name, spec)
                        {
                            Description = (string?)r["desc"] ?? "",
                            Visible = !((bool?)r["hidden"] ?? false),
                            UserModifiable = !((bool?)r["locked"] ?? false),
                        };
                        // New definitions go into the group chosen by fgroup.
                        def = (fg.Definitions.Create(opts) as ExternalDefinition)!;
                    }
                    // In a family document the parameter is added to the family instead of being
                    // bound to categories.
                    if (doc.IsFamilyDocument)
                    {
                        FamilyManager fm = doc.FamilyManager;
                        // A name already in the family is reported as an issue and nothing is
                        // added for that row.
                        if (fm.get_Parameter(name) != null) throw new Exception("already in this family");
                        fm.AddParameter(def, pg, inst);
                        done.Add(name);
                        continue;
                    }
                    var cs = new CategorySet();
                    // Category ids that are not found, or whose category does not allow bound
                    // parameters, are dropped; a non-numeric id throws and becomes an issue.
                    foreach (long cid in (r["cats"] as JArray ?? new JArray()).Select(x => (long)x!))
                        if (Category.GetCategory(doc, new ElementId(cid)) is Category c && c.AllowsBoundParameters) cs.Insert(c);
                    if (cs.IsEmpty) throw new Exception("choose at least one category");
                    // Merge into the existing binding so repeat runs add rather than replace.
                    var existing = doc.ParameterBindings[def] as ElementBinding;
                    if (existing != null)
                        foreach (Category c in existing.Categories) cs.Insert(c);
                    // The binding kind comes from the row's inst flag, applied to the merged
                    // category set.
                    ElementBinding bind = inst
                        ? (ElementBinding)app.Application.Create.NewInstanceBinding(cs)
                        : app.Application.Create.NewTypeBinding(cs);
                    // ReInsert updates an existing binding's categories + group; Insert for a
                    // brand-new binding.
                    bool ok = existing == null
                        ? doc.ParameterBindings.Insert(def, bind, pg)
                        : doc.ParameterBindings.ReInsert(def, bind, pg);
                    if (!ok) throw new Exception("Revit refused the binding (a project parameter with this name may already exist)");
                    // Instance parameters may be allowed to vary between group instances.
                    if (inst && ((bool?)r["vary"] ?? false))
                    {
                        // The parameter element is found by the definition's GUID; if it is
                        // missing or the setting throws, the row still counts as done.
                        SharedParameterElement? spE = SharedParameterElement.Lookup(doc, def.GUID);
                        try { spE?.GetDefinition().SetAllowVaryBetweenGroups(doc, true); } catch { }
                    }
                    done.Add(name + (existing != null ? " (updated)" : ""));
                }
                catch (Exception ex) { issues.Add((name == "" ? "?" : name) + ": " + ex.Message); }
            }
            // Commits if at least one row succeeded, family rows included; otherwise nothing from
            // this run stays in the document.
            if (done.Count > 0) t.Commit(); else t.RollBack();
        }

        // Example: row A binds and row B has no categories, giving "1 parameter(s) ready: A.
        // Problems: B: choose at least one category." followed by any note from OpenFile.
        msg = (done.Count > 0 ? done.Count + " parameter(s) ready: " + string.Join(", ", done) + "." : "Nothing created.")
            + (issues.Count > 0 ? " Problems: " + string.Join("; ", issues) + "." : "") + note;
        // The refreshed bindings list and current file are returned even when nothing was created.
        data = new JObject
        {
            ["existing"] = Existing(doc),
            ["file"] = app.Application.SharedParametersFilename,
        };
        return done.Count > 0;
    }

    // Add (or extend) a Text project parameter bound as an instance parameter to the given
    // built-in categories. Returns a note for the user; throws a user-facing message on refusal.
    public static string EnsureText(UIApplication app, Document doc, string name, BuiltInCategory cat) => EnsureText(app, doc, name, new[] { cat });
    public static string EnsureText(UIApplication app, Document doc, string name, IEnumerable<BuiltInCategory> cats)
    {
        // Opens no transaction itself, so the caller must have one open on doc for the binding
        // change.
        DefinitionFile? df = OpenFile(app, out string note);
        if (df == null) throw new Exception("no shared parameter file");
        ExternalDefinition? def = null;
        // An existing definition with this name is reused from any group, whatever its spec.
        foreach (DefinitionGroup g in df.Groups)
            if (g.Definitions[name] is ExternalDefinition ed) { def = ed; break; }
        def ??= (df.Groups["RALRETEC"] ?? df.Groups.Create("RALRETEC"))
            .Definitions.Create(new ExternalDefinitionCreationOptions(name, SpecTypeId.String.Text)) as ExternalDefinition;
        var cs = new CategorySet();
        // Built-in categories not present in this document are skipped.
        foreach (BuiltInCategory bic in cats)
            if (Category.GetCategory(doc, bic) is Category c) cs.Insert(c);
        var existing = doc.ParameterBindings[def] as ElementBinding;
        if (existing != null)
            foreach (Category c in existing.Categories) cs.Insert(c);
        InstanceBinding bind = app.Application.Create.NewInstanceBinding(cs);
        // Bindings made here always use the Identity Data group, and existing categories are
        // merged in as in Create.
        bool ok = existing == null ? doc.ParameterBindings.Insert(def, bind, GroupTypeId.IdentityData)
                                   : doc.ParameterBindings.ReInsert(def, bind, GroupTypeId.IdentityData);
        if (!ok) throw new Exception("Revit refused the binding");
        return " Parameter “" + name + "” added to the project." + note;
    }

    /// <summary>
    /// Falls back to the raw TypeId when the spec has no readable label, for use in error text.
    /// </summary>
    static string SafeSpec(ForgeTypeId s)
    {
        try { return LabelUtils.GetLabelForSpec(s); } catch { return s.TypeId; }
    }

    // Delete project-parameter bindings by name; the shared parameter file stays unchanged.
    static bool Remove(Document doc, JArray? names, out string msg)
    {
        // Names are matched exactly, using the default case-sensitive string comparison.
        var want = new HashSet<string>((names ?? new JArray()).Select(x => (string)x!));
        var matched = new List<Definition>();
        // Matches are collected first and removed afterwards, so the binding map is not changed
        // while it is being iterated.
        DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
        while (it.MoveNext()) if (it.Key is { Name: var n } && want.Contains(n)) matched.Add(it.Key);
        // Returns false only when no name matches; it returns true even if no binding is actually
        // removed.
        if (matched.Count == 0) { msg = "Nothing to remove."; return false; }
        using (var t = new Transaction(doc, "RALRETEC: remove project parameters"))
        {
            t.Start();
            int removed = 0;
            // Only bindings that Revit actually removed are counted, so the count can be lower
            // than the number matched.
            foreach (Definition d in matched) if (doc.ParameterBindings.Remove(d)) removed++;
            t.Commit();
            msg = removed + " parameter(s) removed from the project (their values are deleted; the shared file is unchanged).";
        }
        return true;
    }
}
