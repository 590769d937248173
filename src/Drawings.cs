/*
 * Routes workspace commands to Revit document queries and edits, and returns a success flag with a
 * message and an optional JSON payload. The listing commands build JSON from element collectors:
 * views grouped by kind, sheets, title blocks, annotation styles, the text parameters a category
 * can be filtered on, and per-value counts of one parameter. The assign command writes a value,
 * plus optional Description and Material companions, onto the selected elements of one category
 * inside a single transaction, creating any parameter the first of those elements lacks. Parameter
 * lookups share Filterable, FindParam and Get, so listing, counting and matching a name follow the
 * same rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    /// <summary>
    /// The Documentation workspace command dispatcher:
    ///   · dwInfo / dwParams / dwValues — list views, sheets and styles, the
    ///     text parameters of a category and the values they carry.
    ///   · dwAssign — stamp a text parameter (+ Description / Material) on the
    ///     selected elements of one category, creating missing parameters.
    ///   · dwFill, dwRooms, dwRun — room filling and batch documentation jobs.
    /// </summary>
    public static partial class Drawings
    {
        /// <summary>
        /// Converts millimetres to Revit's internal feet (304.8 mm per foot); dividing by it
        /// converts feet back to millimetres.
        /// </summary>
        private const double MM = 1.0 / 304.8;

        private static readonly BuiltInCategory[] BuildingCats =
        {
            BuiltInCategory.OST_Rooms, BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Floors, BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_Columns, BuiltInCategory.OST_FurnitureSystems
        };

        /// <summary>
        /// Maps a lowercase compass key to a horizontal unit vector and a display label.
        /// </summary>
        private static readonly Dictionary<string, Tuple<XYZ, string>> Sides =
            new Dictionary<string, Tuple<XYZ, string>>
            {
                {"north", Tuple.Create(new XYZ(0,1,0),"North")},
                {"south", Tuple.Create(new XYZ(0,-1,0),"South")},
                {"east",  Tuple.Create(new XYZ(1,0,0),"East")},
                {"west",  Tuple.Create(new XYZ(-1,0,0),"West")}
            };

        /// <summary>
        /// Fifteen hex colour strings.
        /// </summary>
        private static readonly string[] Pal =
        {"#A06BB6","#0B6E6E","#8E5220","#4A7A2A","#C58A12",
         "#2E5394","#9A3829","#0E8068","#BD5420","#525CB8",
         "#B02A52","#5C8D20","#8A7518","#2E2E78","#735258"};

        private static readonly int[] Scales = {20, 25, 50, 100, 200, 500, 1000};

        /// <summary>
        /// Keys compare without regard to case.
        /// </summary>
        private static readonly Dictionary<string, string> TagFileCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // ------------------------------------------------------------- dispatch

        public static bool Run(UIApplication app, string op, JObject j,
            out string msg, out JToken data)
        {
            // The message and payload start empty, so commands that only report success leave the
            // payload null.
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;
            msg = "";
            data = null;

            switch (op)
            {
                case "dwInfo":   data = Info(doc); return true;
                case "dwParams": data = ParamList(doc, Cat((string)j["cat"])); return true;
                case "dwValues": data = Values(doc, Cat((string)j["cat"]),
                                       (string)j["param"], Id(j["view"])); return true;
                case "dwAssign": return Assign(app, uidoc, j, out msg);
                case "dwFill":   return Fill(doc, j, out msg);
                case "dwRooms":  data = RoomList(doc); return true;
                // The job must be a JSON object; any other token type fails the cast.
                case "dwRun":    return RunJob(app, doc, (JObject)j["job"], out msg, out data);

                default: msg = "Unknown command."; return false;
            }
        }

        /// <summary>
        /// A missing token, a JSON null or an empty string all give InvalidElementId, which later
        /// checks treat as "no view". Any other token is read as a number.
        /// </summary>
        internal static ElementId Id(JToken t)
        {
            return (t == null || t.Type == JTokenType.Null || (t.Type == JTokenType.String && (string)t == ""))
                ? ElementId.InvalidElementId : new ElementId((long)t);
        }

        /// <summary>
        /// An unknown or null category name yields INVALID (-1), and Filterable returns an empty
        /// list for it.
        /// </summary>
        internal static BuiltInCategory Cat(string s)
        {
            BuiltInCategory c;
            return Enum.TryParse(s ?? "", out c) ? c : BuiltInCategory.INVALID;
        }

        /// <summary>
        /// Turns a paper size in mm into model feet at the view's scale, for example 5 mm at 1:100
        /// gives 5 / 304.8 × 100 ≈ 1.64 ft. A scale below 1 is treated as 1.
        /// </summary>
        private static double Pap(View v, double mm) { return mm * MM * Math.Max(1, v.Scale); }
        /// <summary>
        /// Returns "" for a null element or when reading the name throws.
        /// </summary>
        private static string Nm(Element e) { try { return e == null ? "" : (e.Name ?? ""); } catch { return ""; } }

        private static string TypeName(Document doc, Element t)
        {
            ElementType et = t as ElementType;
            // Element types read as "Family: Type", or as the bare type name when the family name
            // is empty.
            return et != null ? ((string.IsNullOrEmpty(et.FamilyName) ? "" : et.FamilyName + ": ") + et.Name) : Nm(t);
        }

        private static string ViewKind(View v)
        {
            switch (v.ViewType)
            {
                case ViewType.FloorPlan: case ViewType.AreaPlan: case ViewType.EngineeringPlan: return "plan";
                case ViewType.CeilingPlan: return "rcp";
                case ViewType.Section: return "section";
                case ViewType.Elevation: return "elevation";
                case ViewType.Detail: return "detail";
                case ViewType.DraftingView: return "drafting";
                case ViewType.Legend: return "legend";
                case ViewType.Schedule: return "schedule";
                case ViewType.ThreeD: return "3d";
                // Any other view type gets "", and Info skips it.
                default: return "";
            }
        }

        // Revit rejects duplicate names — auto-suffix instead of failing.
        private static void Unique(Action<string> set, string name)
        {
            // Tries the plain name first, then "name (2)", "name (3)" and so on up to "name (60)".
            // After that it returns without setting any name.
            string n = name;
            for (int i = 2; ; i++)
            {
                try { set(n); return; }
                catch
                {
                    if (i > 60) return;
                    n = name + " (" + i + ")";
                }
            }
        }

        // ---------------------------------------------------------------- info

        private static JToken Info(Document doc)
        {
            JObject o = new JObject();
            // Ids of views placed on any sheet, gathered from viewports so each view can be
            // flagged "s".
            HashSet<long> onSheets = new HashSet<long>();
            foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
                onSheets.Add(vp.ViewId.Value);

            JArray views = new JArray(), templates = new JArray(), legends = new JArray(), scheds = new JArray();
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                string k = ViewKind(v);
                if (k == "") continue;
                // Templates are checked first, so a legend or schedule template lands in the
                // template list rather than with legends or schedules.
                if (v.IsTemplate)
                    templates.Add(new JObject { {"id", v.Id.Value}, {"n", v.Name}, {"k", k} });
                else if (k == "legend")
                    legends.Add(new JObject { {"id", v.Id.Value}, {"n", v.Name} });
                else if (k == "schedule")
                {
                    ViewSchedule vs = (ViewSchedule)v;
                    // Title-block revision schedules and keynote legends are not schedules a user
                    // places, so they are left out.
                    if (vs.IsTitleblockRevisionSchedule || vs.IsInternalKeynoteSchedule) continue;
                    scheds.Add(new JObject { {"id", v.Id.Value}, {"n", v.Name} });
                }
                else if (k != "3d")
                {
                    // Reading the level can throw for some view types, and the level is then left
                    // as "".
                    string lvl = ""; try { if (v.GenLevel != null) lvl = v.GenLevel.Name; } catch { }
                    views.Add(new JObject { {"id", v.Id.Value}, {"n", v.Name}, {"k", k}, {"lvl", lvl},
                        {"sc", v.Scale}, {"s", onSheets.Contains(v.Id.Value)},
                        {"tp", v.ViewTemplateId != ElementId.InvalidElementId ? Nm(doc.GetElement(v.ViewTemplateId)) : ""} });
                }
            }
            o["views"] = views; o["templates"] = templates; o["legends"] = legends; o["schedules"] = scheds;

            // Placeholder sheets are dropped. Sorting compares sheet numbers as strings, so "A10"
            // comes before "A2".
            o["sheets"] = new JArray(
                new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Where(s => !s.IsPlaceholder).OrderBy(s => s.SheetNumber)
                    .Select(s => new JObject { {"id", s.Id.Value}, {"num", s.SheetNumber}, {"n", s.Name} }));

            o["tb"] = new JArray(
                new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .OfClass(typeof(FamilySymbol)).Select(t => new JObject { {"id", t.Id.Value}, {"n", TypeName(doc, t)} }));
            // Shared projection for every style list: id plus display name, sorted by name.
            Func<IEnumerable<Element>, JArray> asList = es => new JArray(
                es.Select(t => new JObject { {"id", t.Id.Value}, {"n", TypeName(doc, t)} }).OrderBy(x => (string)x["n"]));
            o["dim"] = asList(new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(t => t.StyleType == DimensionStyleType.Linear));
            o["spot"] = asList(new FilteredElementCollector(doc).OfClass(typeof(SpotDimensionType)).Cast<SpotDimensionType>()
                .Where(t => t.StyleType == DimensionStyleType.SpotElevation));
            o["text"] = asList(new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)));
            // Viewport types are matched either by family name or by the viewport category.
            o["vp"] = asList(new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                .Where(t => t.FamilyName == "Viewport" || (t.Category != null && t.Category.Id.Value == (long)BuiltInCategory.OST_Viewports)));
            o["region"] = asList(new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)));
            o["elevVft"] = asList(new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().Where(t => t.ViewFamily == ViewFamily.Elevation));
            o["planVft"] = asList(new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().Where(t => t.ViewFamily == ViewFamily.FloorPlan));
            o["rcpVft"] = asList(new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().Where(t => t.ViewFamily == ViewFamily.CeilingPlan));

            // Annotation tag families, keyed by tag category so the workspace
            // can filter per element.
            JArray tags = new JArray();
            foreach (FamilySymbol fs in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
            {
                // Only annotation family types whose mapped category name ends in "Tags" are kept.
                if (fs.Category == null || fs.Category.CategoryType != CategoryType.Annotation) continue;
                string c = Tags.Bic(fs.Category).ToString();
                if (!c.EndsWith("Tags")) continue;
                tags.Add(new JObject { {"id", fs.Id.Value}, {"n", TypeName(doc, fs)}, {"c", c} });
            }
            o["tags"] = tags;
            o["proj"] = doc.Title;
            return o;
        }

        // ------------------------------------------------ parameters as a list

        // Every filterable text parameter of a category — built-in and
        // project parameters, by name.
        private static List<PInfo> Filterable(Document doc, BuiltInCategory cat)
        {
            var list = new List<PInfo>();
            // The -1 sentinel from Cat means the category is unknown, so nothing is filterable.
            if ((long)cat == -1) return list;
            ICollection<ElementId> raw;
            // The filter API rejects some categories, and a failure yields an empty list instead
            // of an error.
            try { raw = ParameterFilterUtilities.GetFilterableParametersInCommon(doc, new List<ElementId> { new ElementId(cat) }); }
            catch { return list; }
            foreach (ElementId pid in raw)
            {
                string name = null; bool txt = false;
                // Negative ids are built-in parameters. Their label and storage type come from the
                // enum value, and a parameter whose lookup throws is skipped.
                if (pid.Value < 0)
                {
                    BuiltInParameter bip = (BuiltInParameter)(int)pid.Value;
                    try { name = LabelUtils.GetLabelFor(bip); txt = doc.get_TypeOfStorage(bip) == StorageType.String; } catch { continue; }
                }
                else
                {
                    // Positive ids must resolve to a project or shared ParameterElement. Only a
                    // Text data type counts as text.
                    ParameterElement pe = doc.GetElement(pid) as ParameterElement;
                    if (pe == null) continue;
                    name = pe.Name;
                    try { txt = pe.GetDefinition().GetDataType() == SpecTypeId.String.Text; } catch { }
                }
                if (name == null || !txt) continue;
                list.Add(new PInfo { Id = pid, Name = name });
            }
            // Sorted by name. Duplicate names can survive, and FindParam takes the first one.
            return list.OrderBy(p => p.Name).ToList();
        }

        internal static ElementId FindParam(Document doc, BuiltInCategory cat, string name)
        {
            // The name match ignores case. No match gives InvalidElementId, which Values reports
            // as "exists": false.
            PInfo p = Filterable(doc, cat).FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            return p == null ? ElementId.InvalidElementId : p.Id;
        }

        private static JToken ParamList(Document doc, BuiltInCategory cat)
        {
            // "b" marks built-in parameters, detected by their negative id.
            return new JArray(Filterable(doc, cat)
                .Select(p => new JObject { {"id", p.Id.Value}, {"n", p.Name}, {"b", p.Id.Value < 0} }));
        }

        // Value of an instance parameter — falls back to the type.
        internal static string Get(Element e, string name, ElementId pid = null)
        {
            if (e == null) return null;
            // The element's type is fetched up front so that each lookup path can fall back to it.
            Element type = e.Document.GetElement(e.GetTypeId());
            Parameter p = null;
            // A valid built-in id is looked up by enum. Anything else, including InvalidElementId,
            // is looked up by display name.
            if (pid != null && pid != ElementId.InvalidElementId && pid.Value < 0)
            {
                BuiltInParameter bip = (BuiltInParameter)(int)pid.Value;
                p = e.get_Parameter(bip);
                // If the instance lacks the parameter or holds no value, the type's parameter is
                // used instead.
                if (p == null || !p.HasValue) { if (type != null) p = type.get_Parameter(bip); }
                // For built-in id -1002001, when neither instance nor type has the parameter, the
                // type's name is returned.
                if (p == null && (long)bip == -1002001 && type != null) return type.Name;
            }
            else
            {
                p = e.LookupParameter(name);
                // The "?? p" keeps the instance's empty parameter when the type has none, so the
                // result is null rather than a crash.
                if (p == null || !p.HasValue) { if (type != null) p = type.LookupParameter(name) ?? p; }
            }
            if (p == null || !p.HasValue) return null;
            // Non-string parameters return their formatted display text. Blank results become
            // null, so Values counts them as empty.
            string s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        private static IEnumerable<Element> OfCat(Document doc, BuiltInCategory cat, ElementId viewId = null)
        {
            // Collection is limited to a view only when the id resolves to a View. Otherwise the
            // whole document is searched.
            var col = (viewId != null && viewId != ElementId.InvalidElementId && doc.GetElement(viewId) is View)
                ? new FilteredElementCollector(doc, viewId) : new FilteredElementCollector(doc);
            return col.OfCategory(cat).WhereElementIsNotElementType().ToElements();
        }

        private static JToken Values(Document doc, BuiltInCategory cat, string param, ElementId viewId)
        {
            // When the parameter is not found, pid is InvalidElementId and Get falls back to
            // looking up the parameter by name.
            ElementId pid = FindParam(doc, cat, param ?? "");
            Dictionary<string, JObject> vals = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            int empty = 0;
            foreach (Element e in OfCat(doc, cat, viewId))
            {
                string v = Get(e, param, pid);
                if (v == null) { empty++; continue; }
                JObject row;
                // Values are grouped ignoring case, so "A1" and "a1" share one row, which keeps
                // the first spelling seen.
                if (!vals.TryGetValue(v, out row))
                {
                    // Description and material come from the first element found with that value,
                    // read from "<param> Description" and "<param> Material".
                    vals[v] = row = new JObject { {"v", v}, {"n", 0},
                        {"d", Get(e, param + " Description", null) ?? ""},
                        {"m", Get(e, param + " Material", null) ?? ""} };
                    // For walls keyed on built-in -1002001 with no description, the wall type
                    // width fills in. For example, 0.5 ft / MM = 152.4, which rounds to "152 mm".
                    if ((string)row["d"] == "" && (long)cat == (long)BuiltInCategory.OST_Walls && pid.Value == -1002001)
                    {
                        WallType wt = doc.GetElement(e.GetTypeId()) as WallType;
                        if (wt != null) row["d"] = Math.Round(wt.Width / MM) + " mm";
                    }
                }
                // Every element with a value adds one to its row's count, and elements without one
                // add to "empty".
                row["n"] = (int)row["n"] + 1;
            }
            // Rows are sorted by their value string.
            return new JObject {
                {"exists", pid != ElementId.InvalidElementId}, {"empty", empty},
                {"values", new JArray(vals.Values.OrderBy(x => (string)x["v"]))} };
        }

        // ---------------------------------------------------------------- assign

        private static bool SetText(Element e, string name, string val)
        {
            // Returns false, writing nothing, when the parameter is missing, read-only or not
            // text. A null value is stored as "".
            Parameter p = e.LookupParameter(name);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return false;
            p.Set(val ?? "");
            return true;
        }

        private static bool Assign(UIApplication app, UIDocument uidoc, JObject j, out string msg)
        {
            Document doc = uidoc.Document;
            BuiltInCategory cat = Cat((string)j["cat"]);
            // Name and value are trimmed. An empty value is allowed and clears the parameter, but
            // an empty name stops the command.
            string name = ((string)j["param"] ?? "").Trim();
            string value = ((string)j["value"] ?? "").Trim();
            string desc = (string)j["desc"];
            string mat = (string)j["mat"];
            if (name == "") { msg = "Type the parameter name."; return false; }

            // Only selected elements whose category maps to the requested category are kept.
            // Others in the selection are ignored.
            List<Element> elems = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id))
                .Where(e => e != null && e.Category != null && Tags.Bic(e.Category) == cat).ToList();
            if (elems.Count == 0)
            { msg = "Select some " + (Category.GetCategory(doc, cat)?.Name ?? "elements") + " in Revit first."; return false; }

            string note = ""; int n = 0;
            using (Transaction tx = new Transaction(doc, "RALRETEC: set " + name))
            {
                // Creating parameters and setting values share one transaction, so newly created
                // parameters can be written before the commit.
                tx.Start();
                // Create any missing parameter ON THE TARGET CATEGORY — a
                // rooms-only shared parameter can never carry a wall value.
                if (elems[0].LookupParameter(name) == null)
                    note += Params.EnsureText(app, doc, name, new[] { cat });
                if (!string.IsNullOrEmpty(desc) && elems[0].LookupParameter(name + " Description") == null)
                    note += Params.EnsureText(app, doc, name + " Description", new[] { cat });
                if (!string.IsNullOrEmpty(mat) && elems[0].LookupParameter(name + " Material") == null)
                    note += Params.EnsureText(app, doc, name + " Material", new[] { cat });
                foreach (Element e in elems)
                {
                    // Only the main value counts toward n. Description and material are written
                    // only when non-empty, and their results are not counted.
                    if (SetText(e, name, value)) n++;
                    if (!string.IsNullOrEmpty(desc)) SetText(e, name + " Description", desc);
                    if (!string.IsNullOrEmpty(mat)) SetText(e, name + " Material", mat);
                }
                // The transaction commits even when no element took the value.
                tx.Commit();
            }
            // The command reports failure when no element accepted the main value, although any
            // parameters created stay in the model.
            msg = name + " = “" + value + "” on " + n + " element(s)." + note;
            return n > 0;
        }
    }
}
