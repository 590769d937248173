/*
 * Routes JSON commands from a web panel by their "op" string, either to handlers in this class or
 * by prefix to other command classes; Run hands back a success flag, a message and optional JSON
 * data. Split takes preselected or picked layered walls, floors and ceilings and builds one
 * single-layer type per real layer. Those types are cached per source type and layer index, and
 * ModelBuilder swaps in the new elements inside one transaction, with one subtransaction per
 * element. The type, layer, pattern and material handlers read compound structures, materials and
 * fill patterns, or write them inside named transactions that roll back on errors or, for Split
 * and Rename, when nothing changed. Join finds pairs from two category sets whose bounding boxes
 * come within 5 mm, then joins, unjoins or switches them with warnings dismissed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json.Linq;

namespace RalreTec;

/// <summary>Picking walls / floors / ceilings in Revit and splitting their layers out.</summary>
public static class Tools
{
    /// <summary>1 mm in Revit internal units (feet).</summary>
    private const double MM = 1.0 / 304.8;

    /// <summary>
    /// Win32 call from the Windows user library; Pick uses it to bring Revit's main window to the
    /// front before the pick prompt starts.
    /// </summary>
    [DllImport("user32.dl" + "l")]
    private static extern bool SetForegroundWindow(nint h);


    // ------------------------------------------------------------------ entry
    public static bool Run(UIApplication app, JObject j, out string msg, out JToken? data)
    {
        // Both out values are set up front so the listing cases, which return true straight away,
        // leave an empty message and only their data.
        data = null; msg = "";
        // A missing or null "op" becomes "", which matches no case and no prefix below, so it ends
        // in the unknown-command message.
        var op = (string?)j["op"] ?? "";
        switch (op)
        {
            case "split":     return Split(app, out msg);
            case "listMaterials": data = ListMaterials(app.ActiveUIDocument); return true;
            case "joinInfo":      data = JoinInfo(app.ActiveUIDocument, j); return true;
            case "join":          return Join(app.ActiveUIDocument, j, out msg, out data);
            case "listTypes": data = ListTypes(app.ActiveUIDocument); return true;
            case "selectTypes": return SelectTypes(app.ActiveUIDocument, j, out msg);
            case "rename":   return Rename(app.ActiveUIDocument.Document, j, out msg, out data);
            case "getLayers": return GetLayers(app.ActiveUIDocument, j, out msg, out data);
            case "setLayers": return SetLayers(app.ActiveUIDocument, j, out msg, out data);
            case "listPatterns": data = ListPatterns(app.ActiveUIDocument.Document); return true;
            case "applyPattern": return ApplyPattern(app.ActiveUIDocument.Document, j, out msg, out data);

            // Remaining ops are routed by prefix, tested top to bottom, so the first matching test
            // wins; for example "vsCopy" goes to Views and "fpMake" to Panels.
            default:
                if (op.StartsWith("sheets") || op == "browseFolder")
                    return Sheets.Run(app, op, j, out msg, out data);
                if (op == "texCreate")
                    return Library.Create(app, j, out msg, out data);
                if (op.StartsWith("fam"))
                    return FamLib.Run(app, op, j, out msg, out data);
                if (op.StartsWith("tag"))
                    return Tags.Run(app, op, j, out msg, out data);
                if (op.StartsWith("sp"))
                    return Params.Run(app, op, j, out msg, out data);
                if (op.StartsWith("vs"))
                    return Views.Run(app, op, j, out msg, out data);
                if (op.StartsWith("ip"))
                    return InPlace.Run(app, op, j, out msg, out data);
                if (op.StartsWith("ov"))
                    return Openings.Run(app, op, j, out msg, out data);
                if (op.StartsWith("fp"))
                    return Panels.Run(app, op, j, out msg, out data);
                if (op.StartsWith("dw"))
                    return Drawings.Run(app, op, j, out msg, out data);
                msg = "Unknown command “" + op + "”.";
                return false;
        }
    }

    // ------------------------------------------------------------- selection
    private static long Id(ElementId id)
    {
        // The 64-bit integer behind an id, used here for JSON values, dictionary keys and message
        // text.
        return id.Value;
    }

    /// <summary>
    /// Reads an id from JSON: a missing token or a JSON null gives InvalidElementId, which callers
    /// look up and then treat as "no element".
    /// </summary>
    private static ElementId EId(JToken? t)
    {
        return t != null && t.Type != JTokenType.Null
            ? new ElementId((long)t)
            : ElementId.InvalidElementId;
    }

    /// <summary>
    /// Classifies the elements Split can handle: every Floor, every Ceiling, and walls only when
    /// their type is a basic wall (curtain and stacked walls fall through). Anything else gives
    /// null, which the predicate in Split rejects.
    /// </summary>
    private static string KindOf(Element e)
    {
        if (e is Floor) return "floor";
        if (e is Ceiling) return "ceiling";
        if (e is Wall w && w.WallType != null && w.WallType.Kind == WallKind.Basic) return "wall";
        return null;
    }

    /// <summary>Pre-selected matching elements, else prompt the user to pick.</summary>
    private static List<Element> Pick(UIApplication app, Func<Element, bool> ok, string prompt)
    {
        // Pick prefers the current selection: elements that fail the predicate are dropped, and
        // the prompt appears only when nothing selected passes.
        var uidoc = app.ActiveUIDocument;
        var doc = uidoc.Document;
        var pre = uidoc.Selection.GetElementIds()
            .Select(id => doc.GetElement(id))
            .Where(e => e != null && ok(e)).ToList();
        // For example, selecting two basic walls and a door returns just the two walls, and no
        // prompt is shown.
        if (pre.Count > 0) return pre;
        try
        {
            // The optional hooks bracket the prompt; PostPick sits in finally, so it runs on
            // Finish, on Esc and on any exception.
            if (ModelBuilder.PrePick != null) ModelBuilder.PrePick();
            // If the window cannot be brought forward, picking still goes ahead.
            try { SetForegroundWindow(app.MainWindowHandle); }
            catch { }
            // Filt limits what can be picked to elements the predicate accepts. Esc raises
            // OperationCanceledException, which becomes null so Split can tell a cancel apart from
            // an empty pick.
            var refs = uidoc.Selection.PickObjects(ObjectType.Element, new Filt(ok), prompt);
            return refs.Select(r => doc.GetElement(r)).Where(e => e != null).ToList();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
        finally { if (ModelBuilder.PostPick != null) ModelBuilder.PostPick(); }
    }

    /// <summary>
    /// Adapts the predicate to Revit's selection filter; AllowReference returns false, so faces,
    /// edges and points are never accepted, only whole elements.
    /// </summary>
    private class Filt : ISelectionFilter
    {
        private readonly Func<Element, bool> ok;

        public Filt(Func<Element, bool> ok)
        {
            this.ok = ok;
        }

        public bool AllowElement(Element e)
        {
            return ok(e);
        }

        public bool AllowReference(Reference r, XYZ p)
        {
            return false;
        }
    }

    /// <summary>Unused name among the elements of class <typeparamref name="T"/>.</summary>
    private static string Unique<T>(Document doc, string name) where T : Element
    {
        // Collects every existing name of class T, then tries "name", "name (2)" and so on up to
        // "name (999)". For example, if "Brick" and "Brick (2)" exist, the result is "Brick (3)".
        // Names are compared case-sensitively by the default string comparer.
        var used = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(T)).Select(e => e.Name));
        for (var i = 1; i < 1000; i++)
        {
            var n = i == 1 ? name : name + " (" + i + ")";
            if (!used.Contains(n)) return n;
        }

        // After 998 taken names it falls back to the name plus the first six hex digits of a new
        // GUID.
        return name + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
    }

    /// <summary>Unused name among the types of the same class as <paramref name="like"/>.</summary>
    private static string UniqueTypeName(Document doc, ElementType like, string name)
    {
        // Same numbering scheme as Unique, but the class comes from the runtime type of the sample
        // type, so a wall type's name is checked only against other elements of that class.
        var used = new HashSet<string>(new FilteredElementCollector(doc).OfClass(like.GetType()).Cast<Element>().Select(e => e.Name));
        for (var i = 1; i < 1000; i++)
        {
            var n = i == 1 ? name : name + " (" + i + ")";
            if (!used.Contains(n)) return n;
        }

        return name + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
    }

    // ----------------------------------------------------------------- split

    /// <summary>Splits the selected (or picked) walls / floors / ceilings into one element per layer.</summary>
    public static bool SplitSelected(UIApplication app, out string msg)
    {
        // Public entry point for the same split that the "split" op runs.
        return Split(app, out msg);
    }

    private static bool Split(UIApplication app, out string msg)
    {
        var doc = app.ActiveUIDocument.Document;
        // One predicate serves both the preselection filter and the pick filter: the element must
        // be a wall, floor or ceiling that KindOf accepts, and its type must be a
        // HostObjAttributes.
        var items = Pick(app, e => KindOf(e) != null && doc.GetElement(e.GetTypeId()) is HostObjAttributes,
            "Select the walls / floors / ceilings to split into one element per layer, then click Finish (Esc to cancel)");
        // null from Pick means the user pressed Esc; an empty list means Finish was clicked with
        // nothing chosen.
        if (items == null) { msg = "Selection cancelled — nothing was changed."; return false; }
        if (items.Count == 0) { msg = "Select basic walls, floors or ceilings first."; return false; }

        var notes = new List<string>();
        var done = 0;
        var fail = 0;
        var made = 0;
        var changed = 0;
        // Maps "sourceTypeId|layerIndex" to the single-layer type created for it during this run.
        // For example, two walls of type 345 with three real layers share three new types instead
        // of making six.
        var cache = new Dictionary<string, ElementId>();

        // One outer transaction makes the whole run a single undo step. Each element gets its own
        // subtransaction so a failure reverts only that element.
        using (var tr = new Transaction(doc, "RALRETEC: split layers"))
        {
            tr.Start();
            var mats = new ModelBuilder.MatCache(doc);
            foreach (var el in items)
                using (var sub = new SubTransaction(doc))
                {
                    sub.Start();
                    try
                    {
                        made += SplitOne(doc, el, cache, mats, notes, ref changed);
                        sub.Commit();
                        done++;
                    }
                    catch (Exception ex)
                    {
                        // Types made inside the failed subtransaction are rolled back with it, so
                        // their cached ids would point at nothing. Clearing drops every entry, and
                        // later elements build their types again.
                        if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                        cache.Clear();
                        fail++;
                        // The exception message, such as an FdEx reason from SplitOne, becomes a
                        // per-element note naming the element and its id.
                        notes.Add("“" + el.Name + "” (id " + Id(el.Id) + "): " + ex.Message);
                    }
                }

            // The outer transaction is committed only when at least one element was split, so a
            // run where everything failed leaves no undo entry.
            if (done > 0) tr.Commit();
            else tr.RollBack();
        }

        msg = done > 0
            ? "Split " + done + " element(s) into layers — " + made + " new element(s) created (Ctrl+Z undoes it)."
            : "Nothing was split.";
        if (fail > 0) msg += " " + fail + " element(s) failed.";
        // Distinct removes repeats, because notes such as the membrane one are added once per
        // element.
        if (notes.Count > 0) msg += " " + string.Join(" ", notes.Distinct());
        return done > 0;
    }

    /// <summary>Splits one wall/floor/ceiling — creates a type per layer and swaps the elements.</summary>
    private static int SplitOne(Document doc, Element e, Dictionary<string, ElementId> cache, ModelBuilder.MatCache mats,
        List<string> notes, ref int changed)
    {
        var kind = KindOf(e);
        // Without a layered type or a compound structure the element cannot be split; FdEx is
        // caught in Split and reported as a failure.
        var att = doc.GetElement(e.GetTypeId()) as HostObjAttributes;
        var cs = att?.GetCompoundStructure();
        if (cs == null) throw new FdEx("its type has no layers.");

        // A structure that is not vertically compound counts as homogeneous. Otherwise Revit is
        // asked, and if that call throws, homog stays false and the regions note is added.
        var homog = !cs.IsVerticallyCompound;
        try
        {
            homog = homog || cs.IsVerticallyHomogeneous();
        }
        catch
        {
        }

        if (!homog) notes.Add("Walls with vertical regions / sweeps were split by their layer list (regions and sweeps are not copied).");

        // ---- the real (non-membrane) layers, in order --------------------
        var layers = cs.GetLayers();
        // lays holds the kept layers and src holds, for each of them, its index in the original
        // structure, so cache keys and type names refer to the source layer.
        var lays = new List<Lay>();
        var src = new List<int>();
        for (var i = 0; i < layers.Count; i++)
        {
            var l = layers[i];
            // Layers narrower than 1e-9 ft (membranes) are skipped. For example, [finish 12 mm,
            // membrane 0 mm, core 200 mm] gives two lays with src [0, 2].
            if (l.Width < 1e-9) continue;
            var mat = doc.GetElement(l.MaterialId) as Material;
            // T is the layer width in mm (width × 304.8), so 0.65617 ft gives 200 mm. The name
            // comes from the material, or from the layer function when the layer has no material.
            // St marks Structure layers.
            lays.Add(new Lay
            {
                Name = mat != null ? mat.Name : l.Function.ToString(),
                Kind = "sld",
                Key = "L" + i,
                T = l.Width / MM,
                St = l.Function == MaterialFunctionAssignment.Structure,
                Air = false,
                MatId = l.MaterialId,
                Col = new Color(200, 200, 200)
            });
            src.Add(i);
        }

        // With fewer than two real layers there is nothing to split; the throw rolls back this
        // element's subtransaction and counts it as failed.
        if (lays.Count < 2) throw new FdEx("it has only one layer — nothing to split.");
        // The counts differ only when zero-width layers were skipped above.
        if (layers.Count != lays.Count) notes.Add("Membrane layers (0 mm) were left out.");
        // A VariableLayerIndex of 0 or more means the structure has a variable layer; walls do not
        // get this note.
        if (kind != "wall" && cs.VariableLayerIndex >= 0) notes.Add("Variable-thickness layers were modelled at their nominal thickness.");
        if (kind == "floor" && e is Floor srcFloor && srcFloor.GetSlabShapeEditor() != null && srcFloor.GetSlabShapeEditor().IsEnabled)
            notes.Add("Shape edits of the floor were not copied to the new layer floors.");

        // ---- one type per layer ------------------------------------------
        var types = new List<ElementId>();
        for (var i = 0; i < lays.Count; i++)
        {
            // For example "345|2": the source type id and the original layer index, not the
            // position in lays.
            var key = Id(att.Id) + "|" + src[i];
            ElementId tid;
            if (!cache.TryGetValue(key, out tid))
            {
                string _;
                // The compound structure is built from a one-layer list; the out text is
                // discarded, and mats.Get resolves materials through the cache shared by the whole
                // run.
                var ccs = ModelBuilder.Compound(doc, ModelBuilder.CapFor(doc, kind, e), new List<Lay> { lays[i] },
                    l => mats.Get(l), out _);
                // The type name joins the source type name, the 1-based source layer number and
                // the layer name, for example "Ext Wall - 3 Brick".
                tid = ModelBuilder.MakeType(doc, kind, att.Name + " - " + (src[i] + 1) + " " + lays[i].Name, e, ccs);
                cache[key] = tid;
            }

            types.Add(tid);
        }

        // The replacement is handed to ModelBuilder by kind; the returned count of new elements is
        // added to made in Split, and changed is carried across all elements by reference.
        if (kind == "floor") return ModelBuilder.FloorLayers(doc, (Floor)e, lays, types, ref changed);
        if (kind == "ceiling") return ModelBuilder.CeilingLayers(doc, (Ceiling)e, lays, types, ref changed);
        return ModelBuilder.WallLayers(doc, (Wall)e, lays, types, ref changed, notes);
    }
    // ------------------------------------------------------------- types / families

    /// <summary>All types of the project, with how many elements use them.</summary>
    private static JToken ListTypes(UIDocument uidoc)
    {
        var doc = uidoc.Document;
        // Counts instances per type id. GetTypeId can throw for some elements, and those are
        // skipped.
        var usage = new Dictionary<long, int>();
        foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            ElementId tid;
            try
            {
                tid = e.GetTypeId();
            }
            catch
            {
                continue;
            }

            if (tid == null || tid == ElementId.InvalidElementId) continue;
            var v = tid.Value;
            int c;
            usage[v] = usage.TryGetValue(v, out c) ? c + 1 : 1;
        }

        // Ids of the types behind the selection: a selected type adds its own id, an instance adds
        // its type's id. Two selected walls of one type add that id twice.
        var sel = new JArray();
        foreach (var id in uidoc.Selection.GetElementIds())
        {
            var e = doc.GetElement(id);
            if (e == null) continue;
            var tid = e is ElementType ? e.Id : e.GetTypeId();
            if (tid != null && tid != ElementId.InvalidElementId) sel.Add(tid.Value);
        }

        var types = new JArray();
        // Any type that throws while being read is left out by the empty catch around it.
        foreach (Element et in new FilteredElementCollector(doc).WhereElementIsElementType())
            try
            {
                var t = et as ElementType;
                var cat = t?.Category;
                // Types without a category are not listed.
                if (cat == null) continue;
                string fam;
                long famId = -1;
                // Loadable family types report their Family name and id. Other types report
                // FamilyName and keep fid at -1.
                if (t is FamilySymbol sym && sym.Family != null)
                {
                    fam = sym.Family.Name;
                    famId = sym.Family.Id.Value;
                }
                else
                    fam = t.FamilyName ?? "";

                int c;
                // Short keys: c category, m model category, f family, fid family id, id type id, n
                // type name, k number of instances (0 when unused).
                types.Add(new JObject
                {
                    ["c"] = cat.Name,
                    ["m"] = cat.CategoryType == CategoryType.Model,
                    ["f"] = fam,
                    ["fid"] = famId,
                    ["id"] = t.Id.Value,
                    ["n"] = t.Name,
                    ["k"] = usage.TryGetValue(t.Id.Value, out c) ? c : 0
                });
            }
            catch
            {
            }

        return new JObject { ["types"] = types, ["sel"] = sel };
    }

    /// <summary>Selects the instances of the listed element types in Revit.</summary>
    private static bool SelectTypes(UIDocument uidoc, JObject j, out string msg)
    {
        var doc = uidoc.Document;
        var view = uidoc.ActiveView;
        // A missing "ids" array gives an empty set, so nothing matches and SetElementIds replaces
        // the selection with nothing.
        var want = new HashSet<long>(((JArray)j["ids"] ?? new JArray()).Select(x => (long)x));
        var hits = new List<ElementId>();
        foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            ElementId tid;
            try
            {
                tid = e.GetTypeId();
            }
            catch
            {
                continue;
            }

            if (tid == null || !want.Contains(tid.Value)) continue;
            // View-specific elements count only when they belong to the active view; model
            // elements are taken from the whole project.
            if (e.ViewSpecific && view != null && e.OwnerViewId != view.Id) continue;
            // Nested family instances, those with a SuperComponent, are skipped, so only top-level
            // instances get selected.
            if (e is FamilyInstance fi && fi.SuperComponent != null) continue;
            hits.Add(e.Id);
        }

        uidoc.Selection.SetElementIds(hits);
        msg = hits.Count + " element(s) selected in Revit.";
        return true;
    }

    // ------------------------------------------------------------------ rename

    /// <summary>Renames families and types.</summary>
    private static bool Rename(Document doc, JObject j, out string msg, out JToken? data)
    {
        var errs = new JArray();
        var n = 0;
        using (var tr = new Transaction(doc, "RALRETEC: rename families / types"))
        {
            tr.Start();
            // Families are renamed first, then types. Unknown ids, blank names and unchanged names
            // are skipped without counting.
            foreach (var item in (JArray)j["fams"] ?? new JArray())
            {
                var fam = doc.GetElement(EId(item["id"])) as Family;
                var name = ((string)item["n"] ?? "").Trim();
                if (fam == null || name == "" || fam.Name == name) continue;
                var old = fam.Name;
                try
                {
                    fam.Name = name;
                    n++;
                }
                catch (Exception ex)
                {
                    // A failed rename is recorded with its old and new names, and the loop carries
                    // on, so the other renames are still committed.
                    errs.Add("Family “" + old + "” → “" + name + "”: " + ex.Message);
                }
            }

            foreach (var item in (JArray)j["types"] ?? new JArray())
            {
                var t = doc.GetElement(EId(item["id"])) as ElementType;
                var name = ((string)item["n"] ?? "").Trim();
                if (t == null || name == "" || t.Name == name) continue;
                var old = t.Name;
                try
                {
                    t.Name = name;
                    n++;
                }
                catch (Exception ex)
                {
                    errs.Add("Type “" + old + "” → “" + name + "”: " + ex.Message);
                }
            }

            // The transaction is committed only if at least one name changed.
            if (n > 0) tr.Commit();
            else tr.RollBack();
        }

        data = new JObject { ["errs"] = errs };
        msg = n + " name(s) changed." + (errs.Count > 0 ? " " + errs.Count + " could not be changed." : "");
        // Returns false only when nothing changed and at least one rename failed. For example, 3
        // changes and 1 error give true with "3 name(s) changed. 1 could not be changed."
        return n > 0 || errs.Count == 0;
    }

    // -------------------------------------------------------- layer structures

    /// <summary>The layered type of the first selected type or element that has one.</summary>
    private static HostObjAttributes TypeFromSelection(UIDocument uidoc)
    {
        var doc = uidoc.Document;
        foreach (var id in uidoc.Selection.GetElementIds())
        {
            var e = doc.GetElement(id);
            // A selected element may itself be a layered type, or an instance whose type is one.
            // The first one with a compound structure, in selection order, wins.
            var t = e as HostObjAttributes ?? (e == null ? null : doc.GetElement(e.GetTypeId()) as HostObjAttributes);
            if (t != null && t.GetCompoundStructure() != null) return t;
        }

        return null;
    }

    /// <summary>Everything needed to edit layers: layered types, materials, layer functions.</summary>
    private static bool GetLayers(UIDocument uidoc, JObject j, out string msg, out JToken? data)
    {
        var doc = uidoc.Document;
        msg = "";
        // An explicit typeId takes priority over the selection; an id that is not a
        // HostObjAttributes gives null.
        var t = j["typeId"] != null && j["typeId"].Type != JTokenType.Null
            ? doc.GetElement(EId(j["typeId"])) as HostObjAttributes
            : TypeFromSelection(uidoc);

        var types = new JArray();
        // Lists every host type that has a compound structure, labelled "FamilyName : Name"; types
        // that throw are skipped.
        foreach (HostObjAttributes et in new FilteredElementCollector(doc).OfClass(typeof(HostObjAttributes)))
            try
            {
                if (et.Category == null || et.GetCompoundStructure() == null) continue;
                types.Add(new JObject { ["id"] = et.Id.Value, ["c"] = et.Category.Name, ["n"] = et.FamilyName + " : " + et.Name });
            }
            catch
            {
            }

        // Materials sorted by name, where p is the id value of the surface foreground pattern
        // (InvalidElementId's value when there is none).
        var mats = new JArray(new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
            .OrderBy(m => m.Name).Select(m => new JObject
            {
                ["id"] = m.Id.Value,
                ["n"] = m.Name,
                ["p"] = m.SurfaceForegroundPatternId.Value
            }));
        // Layer function names the panel can choose from, with "None" left out.
        var fns = new JArray(Enum.GetNames(typeof(MaterialFunctionAssignment)).Where(n => n != "None"));

        var res = new JObject { ["types"] = types, ["mats"] = mats, ["fns"] = fns };
        data = res;
        // With no type found, the lists are still returned with success so the panel can offer a
        // choice.
        if (t == null)
        {
            msg = "Select a wall, floor, ceiling or roof in Revit — or choose a type from the list.";
            return true;
        }

        var cs = t.GetCompoundStructure();
        var lays = new JArray();
        // Widths go out in mm rounded to 3 decimals, and wrap is the layer's LayerCapFlag;
        // SetLayers reads the same keys back.
        foreach (var l in cs.GetLayers())
            lays.Add(new JObject
            {
                ["w"] = Math.Round(l.Width / MM, 3),
                ["fn"] = l.Function.ToString(),
                ["mat"] = l.MaterialId.Value,
                ["wrap"] = l.LayerCapFlag
            });
        // Number of instances in the type's category that use this type.
        var cnt = new FilteredElementCollector(doc).WhereElementIsNotElementType()
            .OfCategoryId(t.Category.Id).Count(e => e.GetTypeId() == t.Id);
        res["type"] = new JObject
        {
            ["id"] = t.Id.Value,
            ["n"] = t.Name,
            ["fam"] = t.FamilyName,
            ["c"] = t.Category.Name,
            ["cnt"] = cnt,
            ["vc"] = cs.IsVerticallyCompound,
            ["homog"] = Homog(cs),
            ["core"] = new JArray(cs.GetFirstCoreLayerIndex(), cs.GetLastCoreLayerIndex()),
            ["var"] = cs.VariableLayerIndex,
            ["layers"] = lays
        };
        return true;
    }

    /// <summary>
    /// Same test as in SplitOne: not vertically compound means homogeneous, and a failing check
    /// counts as not homogeneous.
    /// </summary>
    private static bool Homog(CompoundStructure cs)
    {
        if (!cs.IsVerticallyCompound) return true;
        try
        {
            return cs.IsVerticallyHomogeneous();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Writes the new layer stack — onto the type itself, or a duplicate type if asked.</summary>
    private static bool SetLayers(UIDocument uidoc, JObject j, out string msg, out JToken? data)
    {
        var doc = uidoc.Document;
        data = null;
        var t = doc.GetElement(EId(j["typeId"])) as HostObjAttributes;
        var cs = t?.GetCompoundStructure();
        if (cs == null)
        {
            msg = "That type has no layers.";
            return false;
        }

        var idx = cs.GetLayers();
        var rows = (JArray?)j["layers"];
        if (rows == null || rows.Count == 0)
        {
            msg = "A type needs at least one layer.";
            return false;
        }

        var oldVar = cs.VariableLayerIndex;
        var oldStruct = cs.StructuralMaterialIndex;
        int newVar = -1;
        int newStruct = -1;
        var layers = new List<CompoundStructureLayer>();
        for (var p = 0; p < rows.Count; p++)
        {
            var r = (JObject)rows[p];
            // src is the row's index in the original stack, or -1 for a new layer. w comes in mm
            // and is converted to feet.
            var src = (int?)r["src"] ?? -1;
            var w = ((double?)r["w"] ?? 0) * MM;
            // An unknown or missing function name falls back to Substrate.
            if (!Enum.TryParse((string?)r["fn"], out MaterialFunctionAssignment fn))
                fn = MaterialFunctionAssignment.Substrate;
            var mat = EId(r["mat"]);
            // An id that does not point at a Material is replaced by InvalidElementId, which means
            // no material.
            if (mat != ElementId.InvalidElementId && !(doc.GetElement(mat) is Material)) mat = ElementId.InvalidElementId;
            // Rows that have a valid src start from that original layer object, and the fields are
            // then overwritten from the row.
            var lay = src >= 0 && src < idx.Count
                ? idx[src]
                : new CompoundStructureLayer(w, fn, mat);
            lay.Width = w;
            lay.Function = fn;
            lay.MaterialId = mat;
            if (r["wrap"] != null) lay.LayerCapFlag = (bool)r["wrap"];
            layers.Add(lay);
            // Keeping src lets the variable and structural layers follow a reorder. For example,
            // the old variable layer 2 sent to row 0 gives newVar 0; if it was deleted, newVar
            // stays -1.
            if (src >= 0 && src == oldVar) newVar = p;
            if (src >= 0 && src == oldStruct) newStruct = p;
        }

        var n = layers.Count;
        // Without "core", the core spans the whole stack.
        int core0 = (int?)j["core"]?[0] ?? 0;
        int core1 = (int?)j["core"]?[1] ?? n - 1;
        // The core range is clamped into 0..n-1 with core1 ≥ core0. For example, with n = 4, core
        // [1, 5] becomes [1, 3] and [3, 1] becomes [3, 3].
        core0 = Math.Max(0, Math.Min(core0, n - 1));
        core1 = Math.Max(core0, Math.Min(core1, n - 1));

        using (var tr = new Transaction(doc, "RALRETEC: edit layers"))
        {
            tr.Start();
            try
            {
                // Build first and check, so an invalid stack never touches the type
                var old = cs;
                // The new structure comes from the layer list. The old end cap and opening
                // wrapping are copied over, and if Revit refuses either one it is skipped.
                cs = CompoundStructure.CreateSimpleCompoundStructure(layers);
                try
                {
                    cs.EndCap = old.EndCap;
                }
                catch
                {
                }

                try
                {
                    cs.OpeningWrapping = old.OpeningWrapping;
                }
                catch
                {
                }

                // Shell counts come from the core range. For example, with n = 5 and core [1, 3],
                // there is 1 exterior and 1 interior shell layer.
                cs.SetNumberOfShellLayers(ShellLayerType.Exterior, core0);
                cs.SetNumberOfShellLayers(ShellLayerType.Interior, n - 1 - core1);
                // The structural index stays with its layer only while that layer is still
                // Structure; otherwise the first Structure layer is used, and with none the index
                // is not set.
                if (newStruct < 0 || layers[newStruct].Function != MaterialFunctionAssignment.Structure)
                    newStruct = layers.FindIndex(l => l.Function == MaterialFunctionAssignment.Structure);
                try
                {
                    if (newStruct >= 0) cs.StructuralMaterialIndex = newStruct;
                }
                catch
                {
                }

                try
                {
                    // newVar of -1 applies when the variable layer was dropped; a rejected value
                    // is ignored.
                    cs.VariableLayerIndex = newVar;
                }
                catch
                {
                }

                IDictionary<int, CompoundStructureError> err;
                IDictionary<int, int> pairs;
                // Validation runs before anything is written to a type. Revit's 0-based layer
                // indices are shown 1-based in the error text.
                if (!cs.IsValid(doc, out err, out pairs))
                    throw new FdEx("Revit rejected the layers: " +
                                   string.Join(", ", err.Select(kv => "layer " + (kv.Key + 1) + " = " + kv.Value)) +
                                   (pairs != null && pairs.Count > 0
                                       ? "; pairs " + string.Join(", ", pairs.Select(kv => (kv.Key + 1) + "/" + (kv.Value + 1)))
                                       : ""));

                var target = t;
                var assigned = 0;
                // In "dup" mode the original type is duplicated under a unique cleaned name,
                // "<name> - edited" by default, and the new stack goes only onto the copy.
                if ((string)j["mode"] == "dup")
                {
                    var nn = ((string)j["newName"] ?? "").Trim();
                    if (nn == "") nn = t.Name + " - edited";
                    target = (HostObjAttributes)t.Duplicate(UniqueTypeName(doc, t, ModelBuilder.San(nn)));
                    target.SetCompoundStructure(cs);
                    // With assignSel, only selected instances of the original type are switched to
                    // the copy.
                    if ((bool?)j["assignSel"] == true)
                        foreach (var id in uidoc.Selection.GetElementIds())
                        {
                            var e = doc.GetElement(id);
                            if (e != null && e.GetTypeId() == t.Id)
                            {
                                e.ChangeTypeId(target.Id);
                                assigned++;
                            }
                        }
                }
                else
                {
                    t.SetCompoundStructure(cs);
                }

                tr.Commit();
                data = new JObject { ["typeId"] = target.Id.Value };
                // The message names the updated type with its layer count and total thickness in
                // mm rounded to one decimal, or names the new type and how many elements were
                // assigned to it.
                msg = target.Id == t.Id
                    ? "Layers of “" + t.Name + "” updated (" + n + " layers, " +
                      Math.Round(layers.Sum(l => l.Width) / MM, 1) + " mm)."
                    : "New type “" + target.Name + "” created" +
                      (assigned > 0 ? " and assigned to " + assigned + " selected element(s)." : ".");
                return true;
            }
            catch (Exception ex)
            {
                // The rollback also removes a duplicate type made before the failure.
                if (tr.GetStatus() == TransactionStatus.Started) tr.RollBack();
                msg = "Nothing was changed. " + ex.Message;
                return false;
            }
        }
    }

    // -------------------------------------------------------- fill patterns
    private static JToken ListPatterns(Document doc)
    {
        var res = new JArray();
        foreach (var fp in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
            try
            {
                var p = fp.GetFillPattern();
                var grids = new JArray();
                // Solid fills are listed without grids. Grid angles are turned from radians into
                // degrees rounded to 6 places, and origins, shift, offset and segments are turned
                // from feet into mm.
                if (!p.IsSolidFill)
                    foreach (var g in p.GetFillGrids())
                        grids.Add(new JObject
                        {
                            ["a"] = Math.Round(g.Angle * 180 / Math.PI, 6),
                            ["ox"] = g.Origin.U / MM,
                            ["oy"] = g.Origin.V / MM,
                            ["sh"] = g.Shift / MM,
                            ["off"] = g.Offset / MM,
                            ["seg"] = new JArray(g.GetSegments().Select(x => x / MM))
                        });
                // A pattern that throws while being read is left out of the list.
                res.Add(new JObject
                {
                    ["id"] = fp.Id.Value,
                    ["n"] = fp.Name,
                    ["model"] = p.Target == FillPatternTarget.Model,
                    ["solid"] = p.IsSolidFill,
                    ["grids"] = grids
                });
            }
            catch
            {
            }

        return new JObject { ["patterns"] = res };
    }

    /// <summary>Fill pattern → surface pattern of a material, with optional layer assignment.</summary>
    private static bool ApplyPattern(Document doc, JObject j, out string msg, out JToken? data)
    {
        data = null;
        using (var tr = new Transaction(doc, "RALRETEC: model pattern"))
        {
            tr.Start();
            try
            {
                FillPatternElement pat = null;
                var grids = j["grids"] as JArray;
                // When grids are sent, a model pattern is built from them. A model pattern with
                // the same name is overwritten, otherwise a new one is created.
                if (grids != null && grids.Count > 0)
                {
                    var name = ModelBuilder.San((string)j["name"] ?? "");
                    if (name == "") name = "FD pattern";
                    var fp = new FillPattern(name, FillPatternTarget.Model, FillPatternHostOrientation.ToHost);
                    var gs = new List<FillGrid>();
                    foreach (var g in grids.Cast<JObject>())
                    {
                        // Degrees and mm from the panel are converted back to radians and feet; sh
                        // is optional and defaults to 0.
                        var grid = new FillGrid
                        {
                            Angle = (double)g["a"] * Math.PI / 180,
                            Origin = new UV((double)g["ox"] * MM, (double)g["oy"] * MM),
                            Shift = ((double?)g["sh"] ?? 0) * MM,
                            Offset = (double)g["off"] * MM
                        };
                        var seg = ((JArray)g["seg"] ?? new JArray()).Select(x => (double)x * MM).ToList();
                        // With no segment list, the grid's segments are left unset.
                        if (seg.Count > 0) grid.SetSegments(seg);
                        gs.Add(grid);
                    }

                    fp.SetFillGrids(gs);
                    pat = FillPatternElement.GetFillPatternElementByName(doc, FillPatternTarget.Model, name);
                    if (pat != null) pat.SetFillPattern(fp);
                    else pat = FillPatternElement.Create(doc, fp);
                }
                else
                {
                    // patId -1 means "no pattern"; anything else must be an existing model pattern
                    var pid = j["patId"];
                    // Only an explicit -1 means no pattern. A missing patId is looked up, finds
                    // nothing and throws "Choose a model pattern."
                    var none = pid != null && pid.Type != JTokenType.Null && (long)pid == -1L;
                    if (!none)
                    {
                        pat = doc.GetElement(EId(pid)) as FillPatternElement;
                        if (pat == null || pat.GetFillPattern().Target != FillPatternTarget.Model)
                            throw new FdEx("Choose a model pattern.");
                    }
                }

                JObject res;
                var hasTarget = j["typeId"] != null && j["typeId"].Type != JTokenType.Null;
                var hasMat = j["matId"] != null && j["matId"].Type != JTokenType.Null && (long)j["matId"] > 0;
                // With neither a type nor a positive material id, the call only stores the
                // pattern, which requires one to exist.
                if (!hasTarget && !hasMat)
                {
                    if (pat == null) throw new FdEx("Choose a material.");
                    tr.Commit();
                    data = new JObject { ["patId"] = pat.Id.Value };
                    msg = "Model pattern “" + pat.Name + "” saved in the project.";
                    return true;
                }

                HostObjAttributes type = null;
                CompoundStructure cs = null;
                var layer = -1;
                ElementId matId;
                if (j["typeId"] != null && j["typeId"].Type != JTokenType.Null)
                {
                    type = doc.GetElement(EId(j["typeId"])) as HostObjAttributes;
                    cs = type?.GetCompoundStructure();
                    layer = (int?)j["layer"] ?? -1;
                    // The layer index must lie in 0..LayerCount-1 of the type's current structure;
                    // that layer supplies the material id.
                    if (cs == null || layer < 0 || layer >= cs.LayerCount) throw new FdEx("Layer not found — reload the type.");
                    matId = cs.GetMaterialId(layer);
                }
                else
                {
                    matId = EId(j["matId"]);
                }

                var mat = doc.GetElement(matId) as Material;
                // dup defaults to true, so edits go onto a uniquely named copy such as "Concrete -
                // Hatch"; with dup false the material is changed in place for everything that uses
                // it.
                var dup = (bool?)j["dup"] ?? true;
                var newMaterial = false;
                var newName = ModelBuilder.San((string)j["matName"] ?? "");
                // A layer without a material gets a new one. A material id that finds no material,
                // given without a type, is an error.
                if (mat == null)
                {
                    if (cs == null) throw new FdEx("Choose a material.");
                    mat = (Material)doc.GetElement(Material.Create(doc,
                        Unique<Material>(doc, newName != "" ? newName : "RALRETEC - " + (pat != null ? pat.Name : "material"))));
                    newMaterial = true;
                }
                else if (dup)
                {
                    mat = mat.Duplicate(Unique<Material>(doc, newName != "" ? newName : mat.Name + " - " + (pat != null ? pat.Name : "no pattern")));
                    newMaterial = true;
                }

                mat.SurfaceForegroundPatternId = pat != null ? pat.Id : ElementId.InvalidElementId;
                // Pattern colour comes from a colour string, black "#000000" by default.
                mat.SurfaceForegroundPatternColor = ModelBuilder.ParseColor((string)j["color"] ?? "#000000");
                // Only a new material has to be written into the layer; an in-place edit already
                // reaches the layer through the shared material.
                if (newMaterial && cs != null)
                {
                    cs.SetMaterialId(layer, mat.Id);
                    type.SetCompoundStructure(cs);
                }

                tr.Commit();
                res = new JObject { ["matId"] = mat.Id.Value, ["patId"] = pat != null ? pat.Id.Value : -1L };
                msg = (pat != null ? "Model pattern “" + pat.Name + "” set on" : "Surface pattern removed from") +
                      " material “" + mat.Name + "”" +
                      (newMaterial && type != null ? " — assigned to layer " + (layer + 1) + " of “" + type.Name + "”." : ".");
                data = res;
                return true;
            }
            catch (Exception ex)
            {
                if (tr.GetStatus() == TransactionStatus.Started) tr.RollBack();
                msg = "Nothing was changed. " + ex.Message;
                return false;
            }
        }
    }

    // ------------------------------------------------------------ Materials
    private static JToken ListMaterials(UIDocument uidoc)
    {
        var doc = uidoc.Document;
        var mats = new JArray(new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
            .OrderBy(m => m.Name).Select(m => new JObject
            {
                ["id"] = m.Id.Value,
                ["n"] = m.Name,
                ["p"] = m.SurfaceForegroundPatternId.Value
            }));
        var inSel = new HashSet<long>();
        foreach (var id in uidoc.Selection.GetElementIds())
        {
            var e = doc.GetElement(id);
            if (e == null) continue;
            try
            {
                // Non-paint materials of each selected element; elements that throw are passed
                // over.
                foreach (var mid in e.GetMaterialIds(false))
                    inSel.Add(mid.Value);
            }
            catch
            {
            }

            // Walls / floors / ceilings: their compound-structure layers use materials too
            var cs = (doc.GetElement(e.GetTypeId()) as HostObjAttributes)?.GetCompoundStructure();
            // The set removes duplicate material ids across elements and layers.
            if (cs != null)
                foreach (var l in cs.GetLayers())
                    if (l.MaterialId != ElementId.InvalidElementId)
                        inSel.Add(l.MaterialId.Value);
        }

        return new JObject { ["mats"] = mats, ["sel"] = new JArray(inSel) };
    }

    // --------------------------------------------------------- Join/Unjoin

    /// <summary>Elements of the chosen scope that can take part in joins.</summary>
    private static IEnumerable<Element> Scope(UIDocument uidoc, string scope)
    {
        var doc = uidoc.Document;
        IEnumerable<Element> src;
        // "sel" uses the selection. "view" uses the active view when there is one. Any other
        // value, or "view" with no active view, uses the whole model.
        if (scope == "sel")
            src = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(e => e != null);
        else if (scope == "view" && uidoc.ActiveView != null)
            src = new FilteredElementCollector(doc, uidoc.ActiveView.Id).WhereElementIsNotElementType();
        else
            src = new FilteredElementCollector(doc).WhereElementIsNotElementType();
        // Only model-category, non-tag, non-view-specific, non-type elements outside NoJoin take
        // part.
        return src.Where(e =>
        {
            var c = e.Category;
            return c != null && c.CategoryType == CategoryType.Model && !c.IsTagCategory &&
                   !e.ViewSpecific && !NoJoin.Contains(c.Id.Value) && !(e is ElementType);
        });
    }

    /// <summary>
    /// Categories never offered for joining: rooms, areas, their separation and scheme lines, and
    /// the project base point.
    /// </summary>
    private static readonly HashSet<long> NoJoin = new HashSet<long>
    {
        (long)BuiltInCategory.OST_Rooms, (long)BuiltInCategory.OST_RoomSeparationLines,
        (long)BuiltInCategory.OST_Areas, (long)BuiltInCategory.OST_AreaSchemeLines,
        (long)BuiltInCategory.OST_ProjectBasePoint
    };

    /// <summary>Categories present in the scope, with their element counts.</summary>
    private static JToken JoinInfo(UIDocument uidoc, JObject j)
    {
        var cats = new Dictionary<long, JObject>();
        // The scope defaults to "view". Elements are counted per category, and the list is sorted
        // by category name.
        foreach (var e in Scope(uidoc, (string)j["scope"] ?? "view"))
        {
            var v = e.Category.Id.Value;
            JObject o;
            if (!cats.TryGetValue(v, out o)) cats[v] = o = new JObject { ["id"] = v, ["n"] = e.Category.Name, ["k"] = 0 };
            o["k"] = (int)o["k"] + 1;
        }

        // sel is the raw number of selected ids, before any filtering.
        return new JObject
        {
            ["cats"] = new JArray(cats.Values.OrderBy(o => (string)o["n"])),
            ["sel"] = uidoc.Selection.GetElementIds().Count
        };
    }

    private static bool Join(UIDocument uidoc, JObject j, out string msg, out JToken? data)
    {
        var doc = uidoc.Document;
        data = null;
        // A and Bc hold category id values for the two sides. One category may be on both sides.
        var A = new HashSet<long>(((JArray)j["a"] ?? new JArray()).Select(x => (long)x));
        var Bc = new HashSet<long>(((JArray)j["b"] ?? new JArray()).Select(x => (long)x));
        var action = (string)j["action"] ?? "join"; // join | unjoin | switch
        // order "a" makes side-A elements cut, "b" makes side-B elements cut, and "keep" leaves
        // the join order as it is.
        var order = (string)j["order"] ?? "keep";   // keep | a | b
        if (A.Count == 0 || Bc.Count == 0) { msg = "Choose at least one category on each side."; return false; }

        var all = Scope(uidoc, (string)j["scope"] ?? "view").ToList();
        var ga = all.Where(e => A.Contains(e.Category.Id.Value)).ToList();
        var gb = all.Where(e => Bc.Contains(e.Category.Id.Value)).Select(e => e.Id).ToList();
        if (ga.Count == 0 || gb.Count == 0) { msg = "No elements of those categories in the chosen scope."; return false; }

        var done = new HashSet<string>();
        var n = 0;
        var sw = 0;
        var skip = 0;
        var pairs = 0;
        // 5 mm is 5 / 304.8 ≈ 0.0164 ft.
        const double fuzz = 1.0 / 304.8 * 5; // 5 mm, internal feet — catches face-touching elements

        using (var tr = new Transaction(doc, "RALRETEC: " + action))
        {
            var fh = tr.GetFailureHandlingOptions();
            // Warnings raised while joining are deleted by Quiet, so they do not interrupt the
            // command.
            fh.SetFailuresPreprocessor(new Quiet()); // warnings raised by joins are dismissed
            tr.SetFailureHandlingOptions(fh);
            tr.Start();
            foreach (var a in ga)
            {
                // Elements without a bounding box have no geometry to test and are skipped.
                var bb = a.get_BoundingBox(null);
                if (bb == null) continue;
                var ol = new Outline(bb.Min - new XYZ(fuzz, fuzz, fuzz), bb.Max + new XYZ(fuzz, fuzz, fuzz));
                // Candidates are limited to side-B ids whose boxes meet A's box grown by 5 mm on
                // every side.
                var near = new FilteredElementCollector(doc, gb).WherePasses(new BoundingBoxIntersectsFilter(ol));
                foreach (var b in near)
                {
                    if (b.Id == a.Id) continue;
                    // An unordered key like "12|40" means a pair whose elements are on both sides
                    // is handled once, and pairs counts each candidate pair once.
                    var key = Math.Min(a.Id.Value, b.Id.Value) + "|" + Math.Max(a.Id.Value, b.Id.Value);
                    if (!done.Add(key)) continue;
                    pairs++;
                    try
                    {
                        var joined = JoinGeometryUtils.AreElementsJoined(doc, a, b);
                        // unjoin and switch act only on pairs that are already joined; other pairs
                        // just count as checked.
                        if (action == "unjoin")
                        {
                            if (joined)
                            {
                                JoinGeometryUtils.UnjoinGeometry(doc, a, b);
                                n++;
                            }
                            continue;
                        }

                        if (action == "switch")
                        {
                            if (joined)
                            {
                                JoinGeometryUtils.SwitchJoinOrder(doc, a, b);
                                n++;
                            }
                            continue;
                        }

                        if (!joined)
                        {
                            JoinGeometryUtils.JoinGeometry(doc, a, b);
                            n++;
                            joined = true;
                        }

                        if (joined && order != "keep")
                        {
                            // IsCuttingElementInJoin tells whether a cuts b. The order is switched
                            // only when it differs from the requested side.
                            var aCuts = JoinGeometryUtils.IsCuttingElementInJoin(doc, a, b);
                            var wantACut = order == "a";
                            if (wantACut != aCuts)
                            {
                                JoinGeometryUtils.SwitchJoinOrder(doc, a, b);
                                sw++;
                            }
                        }
                    }
                    catch
                    {
                        // Any pair Revit refuses, for example one that does not intersect, is
                        // counted in skip and the loop moves on.
                        skip++;
                    }
                }
            }

            // Committed whether or not anything changed, and the command reports success with
            // counts.
            tr.Commit();
        }

        var verb = action == "unjoin" ? "unjoined" : action == "switch" ? "switched" : "joined";
        msg = n + " pair(s) " + verb + (sw > 0 ? ", join order switched on " + sw : "") +
              " — " + pairs + " touching pair(s) checked" +
              (skip > 0 ? ", " + skip + " could not be changed (not intersecting / not joinable)." : ".");
        data = new JObject { ["n"] = n, ["sw"] = sw, ["skip"] = skip, ["pairs"] = pairs };
        return true;
    }

    /// <summary>Failure handling: warnings are dismissed silently so the transaction still commits.</summary>
    internal class Quiet : IFailuresPreprocessor
    {
        /// <summary>
        /// Deletes every warning-level failure and leaves errors as they are; Continue lets the
        /// transaction go on to its commit.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            foreach (var f in fa.GetFailureMessages())
                if (f.GetSeverity() == FailureSeverity.Warning)
                    fa.DeleteWarning(f);
            return FailureProcessingResult.Continue;
        }
    }
}
