/*
 * Turns a JSON description of a detail's material layers into Revit floor, ceiling or basic wall
 * types, and optionally applies them to selected elements. Run parses and clamps the layers, then
 * gets targets from the current selection or an interactive pick, and makes every model change
 * inside one transaction that is rolled back on any exception. In single mode, Compound builds one
 * layered structure, MakeType duplicates or reuses a type for it, and each target is retyped. In
 * layers mode, one single-layer type is made per non-air layer, and FloorLayers, CeilingLayers or
 * WallLayers stack an element per layer. MatCache gives each layer a material once per run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RalreTec
{
    /// <summary>Model-from-detail transaction engine. Builds or changes walls, floors and ceilings
    /// from a composite layer list.</summary>
    public static partial class ModelBuilder
    {
        /// <summary>
        /// Hooks called around interactive picking in Targets; they run only when no matching
        /// element is preselected, and PostPick sits in a finally block so it also runs after a
        /// cancel.
        /// </summary>
        public static Action PrePick;
        public static Action PostPick;
        /// <summary>
        /// Millimetres to Revit internal feet: 1 ft = 304.8 mm, so a 12 mm layer becomes about
        /// 0.03937 ft.
        /// </summary>
        const double MM = 1.0 / 304.8;
        const double MinT = 1.0;               // Revit hard minimum = 1 mm
        // Type Mark stamped on types this tool creates; only such types are reused. Kept as a fixed string:
        // existing types were stamped with it, and renaming it would orphan them from reuse.
        const string Mark = "Finish Detailer";

        // Return focus to the Revit main window before picking.
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);

        // ---------------------------------------------------------------- entry
        public static bool Run(UIApplication app, JObject j, out string msg)
        {
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc.Document;
            // Only "apply" selects targets; any other value builds the types and leaves the target
            // list empty.
            string action = (string)j["action"] ?? "apply";   // "new" | "apply"
            string kind = (string)j["kind"];
            bool buildLayers = (string)j["buildMode"] == "layers";
            bool includeStruct = (bool?)j["includeStructure"] ?? true;
            // When the sanitised name is empty, the fallback name is built unsanitised here, but
            // MakeType sanitises it again before use.
            string name = San(((string)j["typeName"] ?? "").Trim());
            if (name == "") name = "FD - " + (string)j["detail"] + " - " + (string)j["material"];
            // The kind is checked before layers are parsed or a selection is made, so unsupported
            // kinds never open a transaction.
            if (kind != "floor" && kind != "wall" && kind != "ceiling") { msg = "Only floor, wall and ceiling details can be modelled."; return false; }

            var L = new List<Lay>();
            var warns = new List<string>();
            foreach (JObject o in (JArray)j["layers"])
            {
                // Missing fields default to name "Layer", kind "sld", thickness 0 and not
                // structural.
                var l = new Lay { Name = (string)o["name"] ?? "Layer", Kind = (string)o["kind"] ?? "sld",
                                  Key = (string)o["key"], T = (double?)o["t"] ?? 0, St = (bool?)o["st"] ?? false,
                                  Col = ParseColor((string)o["col"]) };
                l.Air = l.Kind == "air";
                // Structural layers are dropped before the thickness clamp, so a dropped layer
                // never adds a warning.
                if (!includeStruct && l.St) continue;
                // A layer of 0.4 mm, or one with no thickness at all, becomes 1 mm; Run removes
                // repeated warnings at the end.
                if (l.T < MinT) { l.T = MinT; warns.Add("“" + l.Name + "” was thinner than Revit allows; set to " + MinT + " mm."); }
                L.Add(l);
            }
            // This can also happen when every layer is structural and includeStructure is false.
            if (L.Count == 0) { msg = "The detail has no layers."; return false; }

            var targets = new List<Element>();
            if (action == "apply")
            {
                // Null means the pick was cancelled; it is not an empty selection.
                var picked = Targets(app, uidoc, kind);
                if (picked == null) { msg = "Selection cancelled — nothing was changed."; return false; }
                targets = picked;
            }

            int existing = 0, created = 0;
            string made;
            using (var tx = new Transaction(doc, "RALRETEC: model from detail"))
            {
                tx.Start();
                try
                {
                    // Created inside the transaction because Get may create new materials.
                    var mats = new MatCache(doc);
                    if (!buildLayers)
                    {
                        // --- SINGLE shared type with per-layer materials ---
                        var src = kind == "wall" ? L : L.Where(l => !l.Air).ToList();
                        if (src.Count == 0) throw new FdEx("Only air/void layers — nothing to model.");
                        string warn;
                        // With no targets, FirstOrDefault gives null and the end cap and base type
                        // fall back to the project's first suitable type.
                        var cs = Compound(doc, CapFor(doc, kind, targets.FirstOrDefault()), src, l => mats.Get(l), out warn);
                        if (warn != null) warns.Add(warn);
                        var tid = MakeType(doc, kind, name, targets.FirstOrDefault(), cs);
                        // The name is read back from the type because MakeT may have added a "
                        // (n)" suffix; layers of 12.5 and 100 mm report 112.5 mm.
                        made = "Type “" + doc.GetElement(tid).Name + "” (" + src.Count + " layers, " + Math.Round(src.Sum(l => l.T), 1) + " mm)";
                        foreach (var e in targets) { e.ChangeTypeId(tid); existing++; }   // existing elements are REASSIGNED, never replaced
                    }
                    else
                    {
                        // --- PER-LAYER OBJECTS ---
                        // One single-layer type per non-air layer; each selected element is then modelled layer by layer.
                        var tids = new List<ElementId>();
                        for (int i = 0; i < L.Count; i++)
                        {
                            // Air layers get InvalidElementId so tids stays index-aligned with L,
                            // and the layer routines can read types[i] for L[i].
                            if (L[i].Air) { tids.Add(ElementId.InvalidElementId); continue; }
                            var only = new List<Lay> { L[i] };
                            string warn;
                            // A one-layer list always gets the Structure function in Build.
                            var cs = Compound(doc, CapFor(doc, kind, targets.FirstOrDefault()), only, l => mats.Get(l), out warn);
                            // Numbers come from the position in L, air layers included, so a wall
                            // with an air gap at index 1 yields "… - 1 …" and "… - 3 …".
                            tids.Add(MakeType(doc, kind, name + " - " + (i + 1) + " " + San(L[i].Name), targets.FirstOrDefault(), cs));
                        }
                        int kinds = L.Count(l => !l.Air);
                        made = kinds + " single-layer types “" + name + " - n …”";
                        foreach (var el in targets)
                        {
                            // The casts hold because both preselection and picking filter elements
                            // through Match for this kind; each routine returns its new elements
                            // and adds the reused ones to existing.
                            if (kind == "floor")    created += FloorLayers(doc, (Floor)el, L, tids, ref existing);
                            else if (kind == "ceiling") created += CeilingLayers(doc, (Ceiling)el, L, tids, ref existing);
                            else                    created += WallLayers(doc, (Wall)el, L, tids, ref existing, warns);
                        }
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // RollBack applies only to a started transaction, and the check keeps a second
                    // exception from hiding the first.
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    msg = "Nothing was changed. " + ex.Message;
                    return false;
                }
            }
            msg = made + " created.";
            if (action == "apply") msg += buildLayers
                ? " Modelled " + existing + " existing + " + created + " new " + kind + "(s) — one per layer."
                : " Applied to " + existing + " " + kind + "(s).";
            // Distinct drops repeats, such as the same clamp warning for two layers that share a
            // name.
            if (warns.Count > 0) msg += " " + string.Join(" ", warns.Distinct());
            return true;
        }

        /// <summary>
        /// Walls count only when their type is Basic, the same kind BaseWall duplicates, so curtain
        /// and stacked walls cannot be picked.
        /// </summary>
        static bool Match(Element e, string kind)
        {
            if (kind == "floor") return e is Floor;
            if (kind == "ceiling") return e is Ceiling;
            var w = e as Wall;
            return w != null && w.WallType != null && w.WallType.Kind == WallKind.Basic;
        }

        static List<Element> Targets(UIApplication app, UIDocument uidoc, string kind)
        {
            var doc = uidoc.Document;
            // Matching preselected elements win and no prompt is shown; selected elements of other
            // kinds are ignored.
            var pre = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(e => e != null && Match(e, kind)).ToList();
            if (pre.Count > 0) return pre;
            try
            {
                if (PrePick != null) PrePick();
                // A failed focus call is ignored, and the pick still proceeds.
                try { SetForegroundWindow(app.MainWindowHandle); } catch { }
                var refs = uidoc.Selection.PickObjects(ObjectType.Element, new Filt(kind),
                                "Select the " + kind + "(s) to model, then click Finish (Esc to cancel)");
                return refs.Select(r => doc.GetElement(r)).ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
            finally { if (PostPick != null) PostPick(); }
        }

        /// <summary>Parses a #rrggbb layer colour; grey when missing or unreadable.</summary>
        internal static Color ParseColor(string s)
        {
            // The pattern is unanchored, so the first six hex digits after any '#' are used:
            // "#3366cc" gives 0x3366CC, which is red 51, green 102 and blue 204.
            var m = s == null ? null : Regex.Match(s, "#([0-9a-fA-F]{6})");
            if (m == null || !m.Success) return new Color(200, 200, 200);
            int v = Convert.ToInt32(m.Groups[1].Value, 16);
            return new Color((byte)(v >> 16), (byte)((v >> 8) & 255), (byte)(v & 255));
        }

        /// <summary>Revit element names reject : { } [ ] | ; &lt; &gt; ? ` ~ and backslash.</summary>
        internal static string San(string s)
        {
            // Each forbidden character becomes a space, and then runs of whitespace collapse: "A:B
            // | C" becomes "A B   C" and then "A B C".
            s = Regex.Replace(s ?? "", @"[\\:{}\[\]|;<>?`~]", " ");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>
        /// These layer kinds get Finish1 or Finish2 only at level 0 and only as the first or last
        /// layer outside the core.
        /// </summary>
        static bool FinishKind(string k) { return k == "til" || k == "stn" || k == "wd" || k == "pls" || k == "gls" || k == "mtl"; }

        internal static EndCapCondition CapFor(Document doc, string kind, Element sample)
        {
            // Floors and ceilings always get the same fixed end cap condition.
            if (kind != "wall") return (EndCapCondition)3;
            // A wall copies the end cap of its base type; if no basic wall type exists, the null
            // base throws inside the try and the fixed fallback is returned.
            try { var cs = BaseWall(doc, sample).GetCompoundStructure(); if (cs != null) return cs.EndCap; } catch { }
            return (EndCapCondition)1;
        }

        // ------------------------------------------------------------ layers → compound structure
        internal static CompoundStructure Compound(Document doc, EndCapCondition cap, List<Lay> L, Func<Lay, ElementId> mat, out string warn)
        {
            warn = null;
            string why = "";
            // Three tries, each simpler: level 0 uses full functions, level 1 turns every non-core
            // layer into Substrate, and level 2 makes every layer core with no shells. The first
            // structure Revit accepts is returned.
            for (int level = 0; level < 3; level++)
            {
                bool noSt;
                var cs = Build(L, mat, level, cap, out noSt);
                IDictionary<int, CompoundStructureError> err; IDictionary<int, int> pairs;
                bool ok;
                // If validation itself throws, the structure is returned unchecked.
                try { ok = cs.IsValid(doc, out err, out pairs); } catch { return cs; }
                if (ok)
                {
                    if (noSt && L.Count > 1) warn = "No structure layer in this detail — the thickest layer was used as the core.";
                    if (level > 0) warn = warn + " Simplified layer functions were used because Revit rejected the finish/insulation functions.";
                    return cs;
                }
                // The text is overwritten on each failed level, so the exception reports only the
                // last level's errors; error keys are zero-based, hence +1.
                why = "level " + level + ": " + string.Join(", ", err.Select(kv => "layer " + (kv.Key + 1) + " = " + kv.Value))
                      + (pairs != null && pairs.Count > 0 ? "; pairs: " + string.Join(", ", pairs.Select(kv => kv.Key + "/" + kv.Value)) : "");
            }
            // FdEx reaches the catch in Run, which rolls back the whole transaction.
            throw new FdEx("Revit rejected the layer structure (" + why + ").");
        }

        static CompoundStructure Build(List<Lay> L, Func<Lay, ElementId> mat, int level, EndCapCondition cap, out bool noSt)
        {
            int n = L.Count;
            // The core runs from the first to the last structural layer inclusive; for [tile,
            // screed St, slab St, insulation], first=1 and last=2, and any non-structural layer
            // between them becomes core Substrate.
            int first = L.FindIndex(l => l.St), last = L.FindLastIndex(l => l.St);
            noSt = first < 0;
            // With no structural layer, the thickest becomes the sole core, and ties keep the
            // earlier one: thicknesses [10, 200, 50] give best=1.
            if (noSt) { int best = 0; for (int x = 1; x < n; x++) if (L[x].T > L[best].T) best = x; first = last = best; }
            if (level == 2) { first = 0; last = n - 1; }

            var layers = new List<CompoundStructureLayer>();
            for (int i = 0; i < n; i++)
            {
                var l = L[i];
                MaterialFunctionAssignment func;
                if (n == 1) func = MaterialFunctionAssignment.Structure;
                else if (i >= first && i <= last)
                    func = level == 2 ? ((l.St || (noSt && L[i].T >= L.Max(x => x.T))) ? MaterialFunctionAssignment.Structure : MaterialFunctionAssignment.Substrate)
                                      : ((l.St || noSt) ? MaterialFunctionAssignment.Structure : MaterialFunctionAssignment.Substrate);
                else if ((level == 0 && (l.Air || l.Kind == "ins"))) func = MaterialFunctionAssignment.Insulation;
                else if (level == 0 && i == 0 && FinishKind(l.Kind)) func = MaterialFunctionAssignment.Finish1;
                else if (level == 0 && i == n - 1 && FinishKind(l.Kind)) func = MaterialFunctionAssignment.Finish2;
                else func = MaterialFunctionAssignment.Substrate;
                // Air layers get InvalidElementId from MatCache, so they carry no material.
                layers.Add(new CompoundStructureLayer(l.T * MM, func, mat(l)));
            }
            var cs = CompoundStructure.CreateSimpleCompoundStructure(layers);
            // The end cap is applied on a best-effort basis; a refusal keeps the structure's
            // default.
            try { cs.EndCap = cap; } catch { }
            // Shell counts are the layers before and after the core, counted from layer 0 (the
            // exterior, or a floor's top): with n=4, first=1 and last=2, that is one exterior and
            // one interior. Level 2 has no shells.
            if (n > 1 && level < 2) { cs.SetNumberOfShellLayers(ShellLayerType.Exterior, first); cs.SetNumberOfShellLayers(ShellLayerType.Interior, n - 1 - last); }
            return cs;
        }

        // ---------------------------------------------------------------- type management
        internal static ElementId MakeType(Document doc, string kind, string name, Element sample, CompoundStructure cs)
        {
            name = San(name);                 // never trust callers
            // All three kinds share MakeT; only the base type and the structure setter differ.
            if (kind == "floor") return MakeT(doc, name, BaseFloor(doc, sample), t => t.SetCompoundStructure(cs));
            if (kind == "ceiling") return MakeT(doc, name, BaseCeiling(doc, sample), t => t.SetCompoundStructure(cs));
            return MakeT(doc, name, BaseWall(doc, sample), t => t.SetCompoundStructure(cs));
        }

        static ElementId MakeT<T>(Document doc, string name, T baseType, Action<T> set) where T : ElementType
        {
            if (baseType == null) throw new FdEx("No suitable base type found in this project.");
            // Existing types are listed once, and the loop stops at the first name it can use, so
            // the list never needs refreshing after Duplicate.
            var exist = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
            T t = null;
            // The candidates are name, then "name (2)" up to "name (99)"; an unmarked type with a
            // candidate name is skipped. If "Slab" exists unmarked and "Slab (2)" does not, "Slab
            // (2)" is duplicated.
            for (int n = 1; n < 100 && t == null; n++)
            {
                string nm = n == 1 ? name : name + " (" + n + ")";
                var found = exist.FirstOrDefault(x => x.Name == nm);
                if (found == null) t = (T)baseType.Duplicate(nm);
                else
                {
                    // ONLY reuse types this tool made; never overwrite a same-named type.
                    var mk = found.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                    if (mk != null && mk.AsString() == Mark) t = found;
                }
            }
            if (t == null) throw new FdEx("Could not find a free type name.");
            // A reused type has its structure replaced, so every element already using it changes
            // too; a refusal is rethrown as FdEx for the rollback in Run.
            try { set(t); }
            catch (Exception ex) { throw new FdEx("Revit rejected the layer structure: " + ex.Message); }
            var markP = t.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
            // The mark is stamped only after the structure is accepted, which makes the type
            // reusable on later runs; a missing or read-only mark parameter is skipped.
            if (markP != null && !markP.IsReadOnly) markP.Set(Mark);
            return t.Id;
        }

        static FloorType BaseFloor(Document doc, Element sample)
        {
            var f = sample as Floor;
            // The sample floor's own type is preferred, then the first non-foundation floor type,
            // then any floor type; null makes MakeT throw.
            if (f != null) return f.FloorType;
            return new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault(x => !x.IsFoundationSlab)
                ?? new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault();
        }

        static CeilingType BaseCeiling(Document doc, Element sample)
        {
            var c = sample as Ceiling;
            if (c != null)
            {
                var ct = doc.GetElement(c.GetTypeId()) as CeilingType;
                // The sample's type is used only if it has a compound structure; otherwise the
                // first ceiling type that has one is used.
                if (ct != null && ct.GetCompoundStructure() != null) return ct;
            }
            return new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>()
                .FirstOrDefault(x => x.GetCompoundStructure() != null);
        }

        static WallType BaseWall(Document doc, Element sample)
        {
            var w = sample as Wall;
            // A sample wall's type is used only when it is Basic; otherwise the first Basic wall
            // type in the project is used.
            if (w != null && w.WallType.Kind == WallKind.Basic) return w.WallType;
            return new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault(x => x.Kind == WallKind.Basic);
        }

        // ---------------------------------------------------------------- profiles
        static List<CurveLoop> Profile(Document doc, Element e, double levelElev)
        {
            // The outline comes from the first Sketch among the element's dependents; each
            // non-empty curve array becomes one loop.
            var sk = e.GetDependentElements(new ElementClassFilter(typeof(Sketch))).Select(id => doc.GetElement(id)).OfType<Sketch>().FirstOrDefault();
            if (sk == null) throw new FdEx("Could not read the outline (sketch) of the selected element.");
            var loops = new List<CurveLoop>();
            foreach (CurveArray ca in sk.Profile)
            {
                if (ca.Size == 0) continue;
                var lo = new CurveLoop();
                foreach (Curve c in ca) lo.Append(c);
                double z0 = ca[0].GetEndPoint(0).Z;
                // Each loop is shifted so its first curve's start sits at the level elevation: a
                // sketch at z=10.5 with the level at 3.0 moves by -7.5. Align then sets the real
                // height.
                loops.Add(CurveLoop.CreateViaTransform(lo, Transform.CreateTranslation(new XYZ(0, 0, levelElev - z0))));
            }
            if (loops.Count == 0) throw new FdEx("The selected element has an empty outline.");
            return loops;
        }

        /// <summary>The existing floor takes the top layer; every further layer becomes a new floor
        /// on the same level, placed below it and aligned by its top face.</summary>
        internal static int FloorLayers(Document doc, Floor f, List<Lay> L, List<ElementId> types, ref int changed)
        {
            // Walks the layers from index 0 down; top is taken once, before any retype, and each
            // kept layer's top goes to top - below.
            var level = (Level)doc.GetElement(f.LevelId);
            var thkP = f.get_Parameter(BuiltInParameter.FLOOR_PARAM_STRUCTURE_THICKNESS);
            // z starts at the original thickness parameter and drops by each kept layer; it is
            // written only where the parameter is writable.
            double z = thkP.AsDouble();
            int created = 0;
            bool first = true;
            var bb = f.get_BoundingBox(null);
            // With top=10 ft and layers of 20 and 100 mm, the first floor's top stays at 10 and
            // the second's sits about 0.0656 ft lower.
            double top = bb != null ? bb.Max.Z : level.Elevation + z;
            double below = 0;
            List<CurveLoop> loops = null;
            for (int i = 0; i < L.Count; i++)
            {
                // Air layers are skipped before accumulating, so they leave no gap between floors.
                if (L[i].Air) continue;
                if (first)
                {
                    f.ChangeTypeId(types[i]); changed++; first = false;
                    if (!thkP.IsReadOnly) thkP.Set(z);
                    Align(doc, f, top - below, true);
                }
                else
                {
                    // The outline is read once, lazily, from the already retyped original floor,
                    // and only when a second layer exists.
                    if (loops == null) loops = Profile(doc, f, level.Elevation);
                    var nf = Floor.Create(doc, loops, types[i], f.LevelId);
                    var np = nf.get_Parameter(BuiltInParameter.FLOOR_PARAM_STRUCTURE_THICKNESS);
                    if (np != null && !np.IsReadOnly) np.Set(z);
                    Align(doc, nf, top - below, true);
                    created++;
                }
                z -= L[i].T * MM;
                below += L[i].T * MM;
            }
            return created;
        }

        /// <summary>The existing ceiling takes the bottom layer; every further layer becomes a new ceiling
        /// on the same level, placed above it and aligned by its bottom face.</summary>
        internal static int CeilingLayers(Document doc, Ceiling c, List<Lay> L, List<ElementId> types, ref int changed)
        {
            // The mirror of FloorLayers: it walks from the last layer back, keeps the bottom from
            // the original bounding box, and places each bottom at bottom + above.
            var level = (Level)doc.GetElement(c.LevelId);
            var hP = c.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
            // h starts at the height offset and grows by each kept layer; it is written only where
            // writable, and Align fixes the final position.
            double h = hP.AsDouble();
            int created = 0;
            bool first = true;
            var bb = c.get_BoundingBox(null);
            double bottom = bb != null ? bb.Min.Z : level.Elevation + h;
            double above = 0;
            List<CurveLoop> loops = null;
            for (int i = L.Count - 1; i >= 0; i--)
            {
                // Air layers are skipped before accumulating, so no gap is left for them.
                if (L[i].Air) continue;
                if (first)
                {
                    c.ChangeTypeId(types[i]); changed++; first = false;
                    if (!hP.IsReadOnly) hP.Set(h);
                    Align(doc, c, bottom + above, false);
                }
                else
                {
                    if (loops == null) loops = Profile(doc, c, level.Elevation);
                    var nc = Ceiling.Create(doc, loops, types[i], c.LevelId);
                    var np = nc.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
                    if (np != null && !np.IsReadOnly) np.Set(h);
                    Align(doc, nc, bottom + above, false);
                    created++;
                }
                h += L[i].T * MM;
                above += L[i].T * MM;
            }
            return created;
        }

        /// <summary>The existing wall takes the exterior layer; every further layer becomes a new wall
        /// on the same line, moved sideways to where that layer stood in the original wall.</summary>
        internal static int WallLayers(Document doc, Wall w, List<Lay> L, List<ElementId> types, ref int changed, List<string> notes)
        {
            var lc = (LocationCurve)w.Location;
            var n = w.Orientation;
            double width = L.Sum(l => l.T * MM);
            // The distance from the location line to the exterior face depends on the location line:
            // wall centerline (0), exterior finish face (2) or interior finish face (3).
            var keyP = w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
            int key = keyP?.AsInteger() ?? 0;
            double ext = key == 2 ? 0 : key == 3 ? width : width / 2;
            double height = w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 10;
            double baseOff = w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0;
            var curve = lc.Curve;
            int created = 0;
            bool first = true;
            double before = 0;
            for (int i = 0; i < L.Count; i++)
            {
                double t = L[i].T * MM;
                // Air layers are skipped but keep their place, so the gap stays between the walls.
                if (L[i].Air) { before += t; continue; }
                var c = curve.CreateTransformed(Transform.CreateTranslation(n * (ext - before - t / 2)));
                if (first)
                {
                    w.ChangeTypeId(types[i]); changed++; first = false;
                    if (keyP != null && !keyP.IsReadOnly) keyP.Set(0);
                    lc.Curve = c;
                }
                else
                {
                    Wall.Create(doc, c, types[i], w.LevelId, height, baseOff, w.Flipped, false);
                    created++;
                }
                before += t;
            }
            return created;
        }

        // ---------------------------------------------------------------- helpers
        static double Dbl(Element e, params BuiltInParameter[] bps)
        {
            // Returns the first listed parameter holding a double above 1e-6 ft; a zero or missing
            // value moves on to the next, and 0 is returned when none qualifies.
            foreach (var bp in bps)
            {
                var p = e.get_Parameter(bp);
                if (p != null && p.StorageType == StorageType.Double && p.HasValue && p.AsDouble() > 1e-6) return p.AsDouble();
            }
            return 0;
        }

        /// <summary>Extent of the element's solid edges projected on direction o, measured from origin.</summary>
        static bool Lateral(Element e, XYZ origin, XYZ o, out double mn, out double mx)
        {
            // Sentinels: if no solid edge yields a point, mx stays below mn and the result is
            // false.
            mn = double.MaxValue;
            mx = double.MinValue;
            // Coarse geometry is read; only solids with positive volume count.
            var geo = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Coarse });
            if (geo == null) return false;
            foreach (GeometryObject g in geo)
            {
                var sol = g as Solid;
                if (sol == null || sol.Volume <= 0) continue;
                foreach (Edge ed in sol.Edges)
                    foreach (XYZ pt in ed.Tessellate())
                    {
                        // A signed distance along o: with origin at 0 and o=(1,0,0), points at
                        // x=-0.5 and 0.5 give mn=-0.5 and mx=0.5.
                        double v = (pt - origin).DotProduct(o);
                        if (v < mn) mn = v;
                        if (v > mx) mx = v;
                    }
            }
            return mx > mn;
        }

        /// <summary>Moves the element vertically so its top (or bottom) face sits at targetZ.</summary>
        static void Align(Document doc, Element e, double targetZ, bool top)
        {
            // Regenerates first so the bounding box reflects a type or parameter change made just
            // before.
            doc.Regenerate();
            var bb = e.get_BoundingBox(null);
            if (bb == null) return;
            // With a target of 10 and bb.Max.Z of 10.3, the element moves by -0.3; shifts under
            // 1e-7 ft are skipped.
            double dz = targetZ - (top ? bb.Max.Z : bb.Min.Z);
            if (Math.Abs(dz) > 1e-7) ElementTransformUtils.MoveElement(doc, e.Id, new XYZ(0, 0, dz));
        }

        static void CopyParam(Element a, Element b, BuiltInParameter bp)
        {
            var src = a.get_Parameter(bp);
            var dst = b.get_Parameter(bp);
            // Nothing is copied when either parameter is missing or the target is read-only; a
            // failed Set is swallowed.
            if (src == null || dst == null || dst.IsReadOnly) return;
            try
            {
                switch (src.StorageType)
                {
                    // Double, integer and element-id values are copied; other storage types leave
                    // the target unchanged.
                    case StorageType.Double: dst.Set(src.AsDouble()); break;
                    case StorageType.Integer: dst.Set(src.AsInteger()); break;
                    case StorageType.ElementId: dst.Set(src.AsElementId()); break;
                }
            }
            catch { }
        }

        class Filt : ISelectionFilter
        {
            readonly string k;
            public Filt(string k) { this.k = k; }
            /// <summary>
            /// Whole elements only, filtered by the same Match used for preselection; sub-element
            /// references are refused.
            /// </summary>
            public bool AllowElement(Element e) { return Match(e, k); }
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }

        /// <summary>Material per layer: the layer's own material, an existing "FD - name" material,
        /// or a new one coloured and hatched after the layer.</summary>
        internal class MatCache
        {
            readonly Document doc;
            /// <summary>
            /// byName holds the project's materials, keeping the first of any duplicate name; made
            /// caches this run's results, so layers with the same name share one material.
            /// </summary>
            readonly Dictionary<string, ElementId> byName = new Dictionary<string, ElementId>();
            readonly Dictionary<string, ElementId> made = new Dictionary<string, ElementId>();

            public MatCache(Document d)
            {
                doc = d;
                foreach (Material m in new FilteredElementCollector(d).OfClass(typeof(Material)))
                    if (!byName.ContainsKey(m.Name)) byName[m.Name] = m.Id;
            }

            public ElementId Get(Lay l)
            {
                // Air layers never get a material.
                if (l.Air) return ElementId.InvalidElementId;
                // A layer's own material overrides the naming scheme.
                if (l.MatId != null) return l.MatId;
                string nm = "FD - " + San(l.Name);
                ElementId id;
                if (made.TryGetValue(nm, out id)) return id;
                // An existing "FD - name" material is reused as it is, without a new colour or
                // pattern.
                if (byName.TryGetValue(nm, out id)) return made[nm] = id;
                id = Material.Create(doc, nm);
                var mat = (Material)doc.GetElement(id);
                // Colour and cut pattern are best effort; the pattern comes from DraftBuilder by
                // layer kind and is drawn in black, and a failure still returns the material.
                try { mat.Color = l.Col; } catch { }
                try
                {
                    var fp = DraftBuilder.FindPattern(doc, l.Kind);
                    if (fp != null)
                    {
                        mat.CutForegroundPatternId = fp.Id;
                        mat.CutForegroundPatternColor = new Color(0, 0, 0);
                    }
                }
                catch { }
                return made[nm] = id;
            }
        }
    }
}
