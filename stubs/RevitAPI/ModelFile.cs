// Stand-in for the Revit API (Revit is a CAD host that can't be had here): reads and writes the
// model file that plays the part of a project (.rvt). Written with the host program.
// The file is JSON: levels, fill patterns, materials, wall/floor/ceiling types with their layers,
// walls, floors, ceilings, grids, rooms, doors and windows, pipes and ducts, model lines, in-place families, drafting and plan views, filled region types, detail lines, filled
// regions and text notes, sheets, geometry joins and the active view; lengths in feet. Saving also
// writes what drawing jobs made ("drawings": other views and templates, filters, dimensions, spot
// elevations, tags, viewports and schedules), to be read, not loaded back.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public static partial class ModelFile
    {
        public static Document Load(ApplicationServices.Application app, string path)
        {
            var j = JObject.Parse(File.ReadAllText(path));
            var d = new Document(app) { PathName = path, Title = (string)j["title"] ?? Path.GetFileNameWithoutExtension(path) };
            ElementId Id(JToken t) => t == null ? ElementId.InvalidElementId : new ElementId((long)t);
            XYZ P(JToken t) => new XYZ((double)t[0], (double)t[1], t.Count() > 2 ? (double)t[2] : 0);
            List<CurveLoop> Loop(JToken pts)
            {
                var ps = pts.Select(P).ToList();
                return new List<CurveLoop> { CurveLoop.Create(ps.Select((p, i) => (Curve)Line.CreateBound(p, ps[(i + 1) % ps.Count])).ToList()) };
            }
            Standard(d);
            foreach (var t in Items(j, "patterns"))
            {
                var fp = new FillPattern((string)t["name"], (string)t["target"] == "Model" ? FillPatternTarget.Model : FillPatternTarget.Drafting, FillPatternHostOrientation.ToHost) { solid = (bool?)t["solid"] ?? false };
                fp.SetFillGrids(Items(t, "grids").Select(g => { var x = new FillGrid { Angle = (double)g["angle"], Origin = new UV((double)g["ox"], (double)g["oy"]), Shift = (double)g["shift"], Offset = (double)g["offset"] }; x.SetSegments(g["segments"].Select(v => (double)v).ToList()); return x; }).ToList());
                d.Add(new FillPatternElement { pattern = fp, Name = fp.Name }, (long)t["id"]);
            }
            // Every project holds the solid fill.
            if (!d.Elements.OfType<FillPatternElement>().Any(f => f.GetFillPattern().IsSolidFill))
                d.Add(new FillPatternElement { pattern = FillPattern.CreateSolidFill(FillPatternTarget.Drafting), Name = "<Solid fill>" });
            if (!Items(j, "regionTypes").Any()) d.Add(new FilledRegionType { Name = "Solid Black" });
            foreach (var t in Items(j, "regionTypes")) d.Add(new FilledRegionType { Name = (string)t["name"], ForegroundPatternId = Id(t["pattern"]) }, (long)t["id"]);
            foreach (var t in Items(j, "levels")) d.Add(new Level { Elevation = (double?)t["elevation"] ?? 0, Name = (string)t["name"] }, (long)t["id"]);
            foreach (var t in Items(j, "materials"))
            {
                var m = d.Add(new Material { Name = (string)t["name"], MaterialClass = (string)t["class"] ?? "" }, (long)t["id"]);
                if (t["color"] is JArray c) m.Color = new Color((byte)c[0], (byte)c[1], (byte)c[2]);
                m.SurfaceForegroundPatternId = Id(t["pattern"]);
            }
            void Types<T>(string key) where T : HostObjAttributes, new()
            {
                foreach (var t in Items(j, key))
                {
                    var h = d.Add(new T { Name = (string)t["name"] }, (long)t["id"]);
                    h.Structure = CompoundStructure.CreateSimpleCompoundStructure(Items(t, "layers").Select(l => new CompoundStructureLayer((double)l["width"],
                        (MaterialFunctionAssignment)System.Enum.Parse(typeof(MaterialFunctionAssignment), (string)l["function"] ?? "Structure"), Id(l["material"]))).ToList());
                }
            }
            Types<WallType>("wallTypes"); Types<FloorType>("floorTypes"); Types<CeilingType>("ceilingTypes");
            foreach (var t in Items(j, "walls"))
            {
                var w = Wall.Create(d, Line.CreateBound(P(t["from"]), P(t["to"])), Id(t["type"]), Id(t["level"]), (double?)t["height"] ?? 10, 0, false, false);
                Reid(d, w, t);
            }
            void Slab(SlabBase s, JToken t) { s.get_Parameter(s.OffsetParam).Set((double?)t["offset"] ?? 0); Reid(d, s, t); }
            foreach (var t in Items(j, "floors")) Slab(Floor.Create(d, Loop(t["points"]), Id(t["type"]), Id(t["level"])), t);
            foreach (var t in Items(j, "ceilings")) Slab(Ceiling.Create(d, Loop(t["points"]), Id(t["type"]), Id(t["level"])), t);
            foreach (var t in Items(j, "grids")) { var g = Grid.Create(d, Line.CreateBound(P(t["from"]), P(t["to"]))); g.Name = (string)t["name"]; Reid(d, g, t); }
            // A room is its boundary on its level, placed at the boundary's middle.
            foreach (var t in Items(j, "rooms"))
            {
                var ps = t["points"].Select(P).ToList();
                var r = d.Add(new Architecture.Room { Boundary = Loop(t["points"])[0], LevelId = Id(t["level"]), Name = (string)t["name"],
                    Location = new LocationPoint(new XYZ(ps.Average(p => p.X), ps.Average(p => p.Y), Shape.Elev(d, Id(t["level"])))) });
                r.Number = (string)t["number"] ?? "";
                Reid(d, r, t);
            }
            // Doors and windows: the project's first type of the kind, in their wall.
            foreach (var t in Items(j, "inserts"))
            {
                var w = (Wall)d.GetElement(Id(t["wall"]));
                var cat = (string)t["kind"] == "door" ? BuiltInCategory.OST_Doors : BuiltInCategory.OST_Windows;
                var s = d.Elements.OfType<FamilySymbol>().First(x => x.Category?.Id.Value == (long)cat);
                s.Activate();
                Reid(d, d.Create.NewFamilyInstance(P(t["at"]), s, w, d.GetElement(w.LevelId) as Level, Structure.StructuralType.NonStructural), t);
            }
            foreach (var t in Items(j, "views"))
            {
                var plan = (string)t["kind"] == "plan" ? ViewFamily.FloorPlan : (string)t["kind"] == "rcp" ? ViewFamily.CeilingPlan : ViewFamily.Drafting;
                View v = plan != ViewFamily.Drafting ? ViewPlan.Create(d, d.Elements.OfType<ViewFamilyType>().First(x => x.ViewFamily == plan).Id, Id(t["level"])) : ViewDrafting.Create(d, d.Elements.OfType<ViewFamilyType>().First(x => x.ViewFamily == ViewFamily.Drafting).Id);
                if (t["name"] != null) v.Name = (string)t["name"];
                Reid(d, v, t);
            }
            // Model in-place families: one instance each, filling the box the file gives.
            foreach (var t in Items(j, "inplace"))
            {
                var cat = Category.Of((BuiltInCategory)System.Enum.Parse(typeof(BuiltInCategory), (string)t["category"] ?? "OST_GenericModel"));
                var f = d.Add(new Family { Name = (string)t["name"], FamilyCategory = cat, IsInPlace = true });
                var s = d.Add(new FamilySymbol { Family = f, Name = (string)t["name"], Category = cat });
                XYZ a = P(t["min"]), b = P(t["max"]);
                var fi = d.Add(new FamilyInstance { TypeId = s.Id, Category = cat, LevelId = Id(t["level"]), Location = new LocationPoint(new XYZ((a.X + b.X) / 2, (a.Y + b.Y) / 2, a.Z)), Box = new BoundingBoxXYZ(a, b) });
                Reid(d, fi, t);
            }
            // Pipes, ducts and flex ducts keep their unique ids, which links and openings refer to.
            foreach (var t in Items(j, "mep"))
            {
                var kind = (string)t["kind"]; var pts = t["points"].Select(P).ToList();
                var shape = (string)t["shape"] == "Rectangular" ? ConnectorProfileType.Rectangular : ConnectorProfileType.Round;
                ElementId T<X>() where X : Element => d.Elements.OfType<X>().First(x => !(x is MEPCurveType m) || m.Shape == shape).Id;
                MEPCurve c = kind == "pipe" ? Plumbing.Pipe.Create(d, T<Plumbing.PipingSystemType>(), T<Plumbing.PipeType>(), Id(t["level"]), pts[0], pts[1])
                    : kind == "flex" ? Mechanical.FlexDuct.Create(d, T<Mechanical.MechanicalSystemType>(), T<Mechanical.FlexDuctType>(), Id(t["level"]), pts)
                    : (MEPCurve)Mechanical.Duct.Create(d, T<Mechanical.MechanicalSystemType>(), T<Mechanical.DuctType>(), Id(t["level"]), pts[0], pts[1]);
                foreach (var b in new[] { BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM })
                    if (t[b.ToString()] != null) c.get_Parameter(b)?.Set((double)t[b.ToString()]);
                // Revit's Element.UniqueId can only be read; this stub lets Load assign the stored
                // one so that links and openings that refer to it still resolve.
                if (t["uid"] != null) c.UniqueId = (string)t["uid"];
                Reid(d, c, t);
            }
            foreach (var t in Items(j, "lines")) Reid(d, d.Add(new ModelLine { GeometryCurve = Line.CreateBound(P(t["from"]), P(t["to"])), LevelId = Id(t["level"]) }), t);
            foreach (var t in Items(j, "details"))
            {
                Element e = (string)t["kind"] == "line" ? new DetailLine { GeometryCurve = Line.CreateBound(P(t["points"][0]), P(t["points"][1])) }
                    : (string)t["kind"] == "region" ? new FilledRegion { Boundaries = Loop(t["points"]) }
                    : new TextNote { Text = (string)t["text"], Coord = P(t["points"][0]) };
                e.OwnerViewId = Id(t["view"]); e.TypeId = Id(t["type"]);
                d.Add(e, (long)t["id"]);
            }
            foreach (var t in Items(j, "joins")) JoinGeometryUtils.JoinGeometry(d, d.GetElement(Id(t[0])), d.GetElement(Id(t[1])));
            foreach (var t in Items(j, "sheets"))
            {
                var s = ViewSheet.Create(d, ElementId.InvalidElementId);
                if (t["number"] != null) s.SheetNumber = (string)t["number"];
                if (t["name"] != null) s.Name = (string)t["name"];
                Reid(d, s, t);
            }
            d.ActiveView = d.GetElement(Id(j["activeView"])) as View ?? d.Elements.OfType<View>().FirstOrDefault();
            d.IsModified = false;
            return d;
        }

        public static void Save(Document d, string path)
        {
            JArray Xy(XYZ p) => new JArray(p.X, p.Y, p.Z);
            JArray Pts(SlabBase s) => new JArray(s.Loops.SelectMany(l => l.Items).Select(c => Xy(c.GetEndPoint(0))));
            JObject Slab(SlabBase f) => new JObject
            { ["id"] = f.Id.Value, ["type"] = f.TypeId.Value, ["level"] = f.LevelId.Value, ["offset"] = f.get_Parameter(f.OffsetParam)?.AsDouble() ?? 0, ["points"] = Pts(f) };
            JArray Types<T>() where T : HostObjAttributes => new JArray(d.Elements.OfType<T>().Select(h => new JObject
            {
                ["id"] = h.Id.Value, ["name"] = h.Name,
                ["layers"] = new JArray((h.Structure?.GetLayers() ?? new List<CompoundStructureLayer>()).Select(l => new JObject
                { ["width"] = l.Width, ["function"] = l.Function.ToString(), ["material"] = l.MaterialId.Value }))
            }));
            JObject Detail(Element e, string kind, IEnumerable<XYZ> pts) => new JObject
            { ["id"] = e.Id.Value, ["view"] = e.OwnerViewId.Value, ["kind"] = kind, ["type"] = e.TypeId.Value, ["points"] = new JArray(pts.Select(Xy)) };
            var j = new JObject
            {
                ["title"] = d.Title,
                ["levels"] = new JArray(d.Elements.OfType<Level>().Select(l => new JObject { ["id"] = l.Id.Value, ["name"] = l.Name, ["elevation"] = l.Elevation })),
                ["patterns"] = new JArray(d.Elements.OfType<FillPatternElement>().Select(f => new JObject
                {
                    ["id"] = f.Id.Value, ["name"] = f.Name, ["target"] = f.GetFillPattern().Target.ToString(), ["solid"] = f.GetFillPattern().IsSolidFill,
                    ["grids"] = new JArray(f.GetFillPattern().GetFillGrids().Select(g => new JObject
                    { ["angle"] = g.Angle, ["ox"] = g.Origin.U, ["oy"] = g.Origin.V, ["shift"] = g.Shift, ["offset"] = g.Offset, ["segments"] = new JArray(g.GetSegments()) }))
                })),
                ["materials"] = new JArray(d.Elements.OfType<Material>().Select(m => new JObject
                {
                    ["id"] = m.Id.Value, ["name"] = m.Name, ["class"] = m.MaterialClass, ["color"] = new JArray(m.Color.Red, m.Color.Green, m.Color.Blue),
                    ["pattern"] = m.SurfaceForegroundPatternId.Value
                })),
                ["wallTypes"] = Types<WallType>(), ["floorTypes"] = Types<FloorType>(), ["ceilingTypes"] = Types<CeilingType>(),
                ["walls"] = new JArray(d.Elements.OfType<Wall>().Where(w => w.Location is LocationCurve).Select(w => new JObject
                {
                    ["id"] = w.Id.Value, ["type"] = w.TypeId.Value, ["level"] = w.LevelId.Value, ["height"] = w.Height,
                    ["from"] = Xy(((LocationCurve)w.Location).Curve.GetEndPoint(0)), ["to"] = Xy(((LocationCurve)w.Location).Curve.GetEndPoint(1))
                })),
                ["floors"] = new JArray(d.Elements.OfType<Floor>().Select(f => Slab(f))),
                ["ceilings"] = new JArray(d.Elements.OfType<Ceiling>().Select(f => Slab(f))),
                ["grids"] = new JArray(d.Elements.OfType<Grid>().Where(g => g.Curve is Line).Select(g => new JObject { ["id"] = g.Id.Value, ["name"] = g.Name, ["from"] = Xy(g.Curve.GetEndPoint(0)), ["to"] = Xy(g.Curve.GetEndPoint(1)) })),
                ["rooms"] = new JArray(d.Elements.OfType<Architecture.Room>().Where(r => r.Boundary != null).Select(r => new JObject
                { ["id"] = r.Id.Value, ["name"] = r.Name, ["number"] = r.Number, ["level"] = r.LevelId.Value, ["points"] = new JArray(r.Boundary.Select(c => Xy(c.GetEndPoint(0)))) })),
                ["inserts"] = new JArray(d.Elements.OfType<FamilyInstance>().Where(f => f.Host is Wall && f.Location is LocationPoint && (f.Category?.Id.Value == (long)BuiltInCategory.OST_Doors || f.Category?.Id.Value == (long)BuiltInCategory.OST_Windows)).Select(f => new JObject
                { ["id"] = f.Id.Value, ["kind"] = f.Category.Id.Value == (long)BuiltInCategory.OST_Doors ? "door" : "window", ["wall"] = f.Host.Id.Value, ["at"] = Xy(((LocationPoint)f.Location).Point) })),
                ["views"] = new JArray(d.Elements.OfType<View>().Where(v => !v.IsTemplate && (v is ViewPlan || v is ViewDrafting)).Select(v => new JObject
                { ["id"] = v.Id.Value, ["name"] = v.Name, ["kind"] = v is ViewPlan ? (v.ViewType == ViewType.CeilingPlan ? "rcp" : "plan") : "drafting", ["level"] = v.GenLevelId?.Value ?? -1 })),
                ["drawings"] = Drawings(d),
                ["regionTypes"] = new JArray(d.Elements.OfType<FilledRegionType>().Select(t => new JObject { ["id"] = t.Id.Value, ["name"] = t.Name, ["pattern"] = t.ForegroundPatternId.Value })),
                ["details"] = new JArray(d.Elements.OfType<DetailCurve>().Select(c => Detail(c, "line", new[] { c.GeometryCurve.GetEndPoint(0), c.GeometryCurve.GetEndPoint(1) }))
                    .Concat(d.Elements.OfType<FilledRegion>().Select(r => Detail(r, "region", r.Boundaries[0].Items.Select(c => c.GetEndPoint(0)))))
                    .Concat(d.Elements.OfType<TextNote>().Select(n => { var o = Detail(n, "text", new[] { n.Coord }); o["text"] = n.Text; return o; }))),
                ["joins"] = new JArray(JoinGeometryUtils.Of(d).Select(p => new JArray(p.A, p.B))),
                ["mep"] = new JArray(d.Elements.OfType<MEPCurve>().Select(c =>
                {
                    var cv = ((LocationCurve)c.Location).Curve;
                    var o = new JObject
                    {
                        ["id"] = c.Id.Value, ["uid"] = c.UniqueId, ["level"] = c.LevelId.Value,
                        ["kind"] = c is Plumbing.Pipe ? "pipe" : c is Mechanical.FlexDuct ? "flex" : "duct", ["shape"] = (d.GetElement(c.TypeId) as MEPCurveType)?.Shape.ToString(),
                        ["points"] = new JArray((cv is HermiteSpline h ? h.ControlPoints : new List<XYZ> { cv.GetEndPoint(0), cv.GetEndPoint(1) }).Select(Xy))
                    };
                    foreach (var b in new[] { BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM })
                        if (c.get_Parameter(b) is Parameter p) o[b.ToString()] = p.AsDouble();
                    return o;
                })),
                ["sheets"] = new JArray(d.Elements.OfType<ViewSheet>().Select(s => new JObject { ["id"] = s.Id.Value, ["number"] = s.SheetNumber, ["name"] = s.Name })),
                ["activeView"] = d.ActiveView?.Id.Value ?? -1
            };
            File.WriteAllText(path, j.ToString());
        }

        /// <summary>What drawing jobs made: the views beside plans and drafting views (templates too) with
        /// their template, scale, filters and hidden categories; the filters' rules; dimensions with
        /// their references and segment lengths, spot elevations, tags and room tags; viewports and
        /// schedule placements; schedules' fields.</summary>
        static JObject Drawings(Document d)
        {
            JArray Ids(IEnumerable<long> x) => new JArray(x);
            return new JObject
            {
                ["views"] = new JArray(d.Elements.OfType<View>().Where(v => v.IsTemplate || !(v is ViewPlan || v is ViewDrafting || v is ViewSheet)).Select(v => new JObject
                {
                    ["id"] = v.Id.Value, ["name"] = v.Name, ["type"] = v.ViewType.ToString(), ["template"] = v.IsTemplate, ["viewTemplate"] = v.ViewTemplateId.Value,
                    ["scale"] = v.Scale, ["detail"] = v.DetailLevel.ToString(), ["filters"] = Ids(v.FilterOverrides.Keys), ["hidden"] = Ids(v.HiddenCategories),
                    ["fields"] = v is ViewSchedule s ? new JArray(s.Definition.Fields.Select(f => f.GetName())) : null
                }).Concat(d.Elements.OfType<View>().Where(v => !v.IsTemplate && v is ViewPlan && (v.ViewTemplateId != ElementId.InvalidElementId || v.FilterOverrides.Count > 0))
                    .Select(v => new JObject { ["id"] = v.Id.Value, ["name"] = v.Name, ["type"] = v.ViewType.ToString(), ["viewTemplate"] = v.ViewTemplateId.Value, ["filters"] = Ids(v.FilterOverrides.Keys) }))),
                ["filters"] = new JArray(d.Elements.OfType<ParameterFilterElement>().Select(f => new JObject
                {
                    ["id"] = f.Id.Value, ["name"] = f.Name, ["cats"] = Ids(f.Categories.Select(c => c.Value)),
                    ["rules"] = new JArray(((f.Filter as ElementParameterFilter)?.Rules ?? new List<FilterRule>()).OfType<FilterStringRule>().Select(r => new JObject { ["param"] = r.Param.Value, ["equals"] = r.Value }))
                })),
                ["annotation"] = new JArray(d.Elements.Where(e => e is Dimension || e is IndependentTag || e is Architecture.RoomTag).Select(e => new JObject
                {
                    ["id"] = e.Id.Value, ["view"] = e.OwnerViewId.Value, ["type"] = e.TypeId.Value,
                    ["kind"] = e is SpotDimension ? "spot" : e is Dimension ? "dimension" : e is IndependentTag ? "tag" : "roomTag",
                    ["refs"] = e is Dimension dm ? Ids(dm.References.Items.Select(r => r.ElementId.Value)) : Ids(new[] { e is IndependentTag t ? t.Ref.ElementId.Value : ((Architecture.RoomTag)e).Room.Id.Value }),
                    ["mm"] = e is Dimension dd && !(e is SpotDimension) ? new JArray(dd.Segments.Select(s => System.Math.Round((s.Value ?? 0) * 304.8))) : null
                })),
                ["placed"] = new JArray(d.Elements.OfType<Viewport>().Select(v => new JObject { ["sheet"] = v.SheetId.Value, ["view"] = v.ViewId.Value })
                    .Concat(d.Elements.OfType<ScheduleSheetInstance>().Select(s => new JObject { ["sheet"] = s.OwnerViewId.Value, ["view"] = s.ScheduleId.Value })))
            };
        }

        /// <summary>What every project holds: a view type per family the jobs create views of, and a
        /// piping and an air system type with a pipe type, round and rectangular duct types and a round flex duct type.</summary>
        static void Standard(Document d)
        {
            d.Add(new Plumbing.PipingSystemType { Name = "Domestic Cold Water" }); d.Add(new Plumbing.PipeType { Name = "Default" });
            d.Add(new Mechanical.MechanicalSystemType { Name = "Supply Air" });
            d.Add(new Mechanical.DuctType { Name = "Round Duct" }); d.Add(new Mechanical.DuctType { Name = "Rectangular Duct", Shape = ConnectorProfileType.Rectangular });
            d.Add(new Mechanical.FlexDuctType { Name = "Flex - Round" });
            foreach (var f in new[] { ViewFamily.FloorPlan, ViewFamily.CeilingPlan, ViewFamily.Drafting, ViewFamily.ThreeDimensional, ViewFamily.Sheet, ViewFamily.Elevation, ViewFamily.Section })
                d.Add(new ViewFamilyType { ViewFamily = f, Name = f.ToString() });
            // The annotation styles, a viewport type, a title block and a window and a door type.
            Families.TextType(d, "2.5mm Arial", 2.5 / 304.8, "Arial", false, false);
            d.Add(new DimensionType { Name = "Linear - 2.5mm Arial" }); d.Add(new SpotDimensionType { Name = "Spot Elevation" });
            d.Add(new ElementType { Name = "Title w Line", FamilyName = "Viewport", Category = Category.Of(BuiltInCategory.OST_Viewports) });
            Symbol(d, "A1 metric", BuiltInCategory.OST_TitleBlocks, "A1", BuiltInParameter.INVALID, 0, 0);
            Symbol(d, "M_Fixed", BuiltInCategory.OST_Windows, "0915 x 1220mm", BuiltInParameter.WINDOW_WIDTH, 915, 1220);
            Symbol(d, "M_Single-Flush", BuiltInCategory.OST_Doors, "0915 x 2134mm", BuiltInParameter.DOOR_WIDTH, 915, 2134);
        }

        /// <summary>A family of one type loaded into the project; width and height in mm.</summary>
        static FamilySymbol Symbol(Document d, string fam, BuiltInCategory cat, string type, BuiltInParameter width, double w, double h)
        {
            var f = Families.Load(d, "", Families.FromJson(d.Application, new JObject { ["name"] = fam, ["category"] = cat.ToString(), ["types"] = new JArray(new JObject { ["name"] = type }) }, ""));
            var s = d.Elements.OfType<FamilySymbol>().First(x => x.Family == f);
            if (width != BuiltInParameter.INVALID) { s.SetParam("Width", StorageType.Double, w / 304.8, width, SpecTypeId.Length); s.SetParam("Height", StorageType.Double, h / 304.8, BuiltInParameter.INVALID, SpecTypeId.Length); }
            return s;
        }

        /// <summary>A new project as a template gives it (whatever the template's name): two levels, a
        /// plan, a wall, floor and ceiling type, the solid fill and the usual tag families.</summary>
        internal static void Template(Document d)
        {
            Standard(d);
            d.Add(new FillPatternElement { pattern = FillPattern.CreateSolidFill(FillPatternTarget.Drafting), Name = "<Solid fill>" });
            d.Add(new FilledRegionType { Name = "Solid Black" });
            var l1 = Level.Create(d, 0); l1.Name = "Level 1";
            Level.Create(d, 4000 / 304.8).Name = "Level 2";
            var mat = Material.Create(d, "Default");
            HostObjAttributes Type<T>(string name, double mm) where T : HostObjAttributes, new()
            {
                var t = d.Add(new T { Name = name });
                t.Structure = CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer> { new CompoundStructureLayer(mm / 304.8, MaterialFunctionAssignment.Structure, mat) });
                return t;
            }
            Type<WallType>("Generic - 200mm", 200); Type<FloorType>("Generic 300mm", 300); Type<CeilingType>("Compound Ceiling", 20);
            d.ActiveView = ViewPlan.Create(d, d.Elements.OfType<ViewFamilyType>().First(x => x.ViewFamily == ViewFamily.FloorPlan).Id, l1.Id);
            Families.Tag(d, "M_Door Tag", BuiltInCategory.OST_DoorTags, "{Mark}");
            Families.Tag(d, "M_Window Tag", BuiltInCategory.OST_WindowTags, "{Type Mark}");
            Families.Tag(d, "M_Wall Tag", BuiltInCategory.OST_WallTags, "{Type Mark}");
            Families.Tag(d, "M_Ceiling Tag", BuiltInCategory.OST_CeilingTags, "{Type Mark}");
            Families.Tag(d, "M_Room Tag", BuiltInCategory.OST_RoomTags, "{Name} {Number}");
        }

        static IEnumerable<JToken> Items(JToken j, string key) => j[key] as JArray ?? new JArray();

        /// <summary>Gives an element created with a fresh id the id the file names.</summary>
        static void Reid(Document d, Element e, JToken t)
        {
            if (t["id"] == null) return;
            d.Elements.Remove(e); d.Forget(e);
            d.Add(e, (long)t["id"]);
        }
    }
}
