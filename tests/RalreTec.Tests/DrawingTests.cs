/*
 * Drives the Sheet Maker ops through Router.Reply on the building model and checks each result
 * either in the reply JSON or in the model as ModelFile.Save writes it out. Open also points the
 * Metric Library path at the tags folder beside the test assembly, so tag families can be loaded
 * during a job. Ask stamps the app name and version on every request, Run wraps a job in dwRun and
 * fails the test with the reply's text and data when ok is false, and Mm turns a dimension's
 * segments into text such as 6000+6000 for comparing.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RalreTec;
using Xunit;

// The Sheet Maker through Router.Reply on stubs/Host/building.json: rooms 40 (101 OFFICE) and 41
// (102 MEETING) between four 200 mm walls (20-23) and a 100 mm partition (24) on grids A-C / 1-2,
// doors 50-51, windows 52-54, floor 30, ceilings 31-32 at 2700 mm; plans 70 (Level 1), 72 (Level 2).
public class DrawingTests
{
    /// <summary>
    /// The building model replaces the default sample, and the library path is set before any
    /// request so that tag loading can find the families.
    /// </summary>
    static UIApplication Open(out Document doc)
    {
        var app = RouterTests.Open(out doc, "building.json");
        app.Application.LibraryPaths["Metric Library"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tags");
        return app;
    }
    /// <summary>
    /// Newtonsoft accepts single-quoted JSON, so the tests write requests with single quotes;
    /// ToString writes them back out as standard JSON.
    /// </summary>
    static JObject Ask(UIApplication app, string q) { var j = JObject.Parse(q); j["app"] = "finish-detailer"; j["v"] = 3; return Router.Reply(app, j.ToString()); }
    /// <summary>
    /// The job text is pasted into the request as is, so it must itself parse as a JSON object; the
    /// reply's data is added to the failure text to show the job log.
    /// </summary>
    static JObject Run(UIApplication app, string job) { var r = Ask(app, "{'op':'dwRun','job':" + job + "}"); Assert.True((bool)r["ok"], (string)r["text"] + " " + r["data"]); return r; }
    /// <summary>
    /// Each call saves to a new temporary file and parses it back, so assertions see only what
    /// saving writes out.
    /// </summary>
    static JToken Saved(Document doc) { var f = Path.GetTempFileName(); ModelFile.Save(doc, f); return JObject.Parse(File.ReadAllText(f)); }
    /// <summary>
    /// A missing or null mm array gives an empty string; otherwise the segment lengths are cast to
    /// whole numbers and joined with plus signs.
    /// </summary>
    static string Mm(JToken a) => a["mm"] == null || a["mm"].Type == JTokenType.Null ? "" : string.Join("+", a["mm"].Select(x => (long)x));

    [Fact]
    public void AFinishPlanJobLeavesItsTemplateFiltersAnnotationLegendScheduleAndSheetInTheSavedModel()
    {
        var app = Open(out var doc);
        // One job asks for a colour scheme on the walls' Finish, a new coarse template hiding
        // ceilings, six kinds of annotation, a legend, a schedule and a sheet numbered A-101.
        var r = Run(app, @"{'title':'FINISH PLAN','views':[70],'scheme':{'cat':'OST_Walls','param':'Finish'},
            'tpl':{'mode':'new','name':'FINISH','detail':'coarse','hide':['OST_Ceilings']},
            'ann':[{'k':'roomTag'},{'k':'gridDims'},{'k':'roomDims'},{'k':'openDims'},{'k':'spot'},{'k':'schemeTag','mode':'tag'}],
            'legend':{'on':true},'schedules':[{'title':'FINISHES'}],'sheet':{'num':'A-101'}}");
        // Only the start of the summary is checked, since the text goes on past the sheet list.
        Assert.StartsWith("FINISH PLAN: 1 view(s) on 1 sheet(s) (A-101)", (string)r["text"]);
        // The wall types got marks, the new Finish parameter took them, and the wall tag came from the library.
        Assert.Contains("Loaded Wall Tag.rfa for the tags.", r["data"]["log"].Select(x => (string)x));
        var d = Saved(doc)["drawings"];
        var tpl = d["views"].Single(v => (string)v["name"] == "FINISH");
        Assert.Equal("Coarse", (string)tpl["detail"]);
        // Hidden categories are saved as the BuiltInCategory's numeric value.
        Assert.Equal((long)BuiltInCategory.OST_Ceilings, (long)tpl["hidden"].Single());
        // One filter is made for each distinct Finish value, taken from the wall type marks.
        Assert.Equal(new[] { "AQ Finish = WL-01", "AQ Finish = WL-02" }, d["filters"].Select(f => (string)f["name"]));
        // The template holds every filter, in the same order as the saved filter list.
        Assert.Equal(d["filters"].Select(f => (long)f["id"]), tpl["filters"].Select(x => (long)x));
        var plan = d["views"].Single(v => (string)v["name"] == "FINISH PLAN - Level 1");
        Assert.Equal((long)tpl["id"], (long)plan["viewTemplate"]);
        var ann = d["annotation"].Where(a => (long)a["view"] == (long)plan["id"]).ToList();
        // There is one room tag for each of the two rooms.
        Assert.Equal(2, ann.Count(a => (string)a["kind"] == "roomTag"));
        Assert.Equal(5, ann.Count(a => (string)a["kind"] == "tag"));          // one per wall
        Assert.Equal(2, ann.Count(a => (string)a["kind"] == "spot"));         // on the floor in each room
        var dims = ann.Where(a => (string)a["kind"] == "dimension").Select(Mm).ToList();
        Assert.Contains("6000+6000", dims);                                   // grids A-C
        // If the grids lie on the wall centres, 6000 less half of a 200 mm wall and half of the
        // 100 mm partition gives 5850.
        Assert.Contains("5850", dims);                                        // room 101's width, face to face
        Assert.Contains("7800", dims);                                        // its depth
        // The segments run along wall 20 and break at the edges of door 50 and window 52.
        Assert.Contains("2543+915+5085+915+2543", dims);                      // door 50 and window 52 in wall 20
        // On the sheet: the plan, the legend and the schedule of the finishes.
        var sched = d["views"].Single(v => (string)v["type"] == "Schedule");
        Assert.Equal(new[] { "Finish", "Count" }, sched["fields"].Select(x => (string)x));
        // The second placed view is the legend, which is looked up by its id so that its name and
        // viewport can be checked.
        var legend = doc.GetElement(new ElementId((long)d["placed"][1]["view"])) as View;
        Assert.Equal("FINISH LEGEND - A-101", legend.Name);
        // Views are placed in the order plan, legend, schedule.
        Assert.Equal(new[] { (long)plan["id"], legend.Id.Value, (long)sched["id"] }, d["placed"].Select(p => (long)p["view"]));
        // The legend and below it the schedule stand on the A1 sheet (841 × 594 mm).
        var lo = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Single(v => v.ViewId == legend.Id).GetBoxOutline();
        var sb = new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Single().get_BoundingBox(null);
        // The sheet size in millimetres is divided by 304.8 to get feet, so both boxes must lie
        // inside the A1 sheet.
        foreach (var (min, max) in new[] { (lo.MinimumPoint, lo.MaximumPoint), (sb.Min, sb.Max) })
            Assert.True(min.X >= 0 && min.Y >= 0 && max.X <= 841 / 304.8 && max.Y <= 594 / 304.8, min + " " + max);
        // The schedule's top is below the legend's bottom, so the two do not overlap.
        Assert.True(sb.Max.Y < lo.MinimumPoint.Y);
    }

    [Fact]
    public void ARoomJobMakesTheEnlargementAndItsInteriorElevationsOnOneSheet()
    {
        var app = Open(out var doc);
        // A room job for room 40 at 1:50 makes a callout and elevations, with up to five views on
        // each sheet.
        var r = Run(app, "{'title':'ENLARGED','src':'rooms','rooms':[40],'make':'callout+elev','scale':50,'ann':[{'k':'elevDims'}],'sheet':{'num':'A-401','per':5}}");
        Assert.StartsWith("ENLARGED: 5 view(s) on 1 sheet(s) (A-401)", (string)r["text"]);
        // The reply lists the new view ids, the enlargement first.
        var views = r["data"]["views"].Select(x => (View)doc.GetElement(new ElementId((long)x))).ToList();
        Assert.Equal(new[] { "101 OFFICE - ENLARGED", "101 OFFICE - ELEVATION 01", "101 OFFICE - ELEVATION 02", "101 OFFICE - ELEVATION 03", "101 OFFICE - ELEVATION 04" },
            views.Select(v => v.Name));
        // Each elevation: floor to the underside of the 20 mm ceiling (its top at 2700), and the
        // room's width between its walls.
        var d = Saved(doc)["drawings"]["annotation"];
        // The enlargement is skipped, leaving the four elevations.
        foreach (var v in views.Skip(1))
        {
            var dims = d.Where(a => (long)a["view"] == v.Id.Value).Select(Mm).ToList();
            // 2700 less the 20 mm ceiling thickness gives 2680.
            Assert.Contains("2680", dims);
            // An elevation that looks mostly along X faces a wall running along Y, so its width
            // dimension is the room's 7800 depth; the others show the 5850 width.
            Assert.Contains(Math.Abs(v.ViewDirection.X) > 0.5 ? "7800" : "5850", dims);
        }
        // All five views land on the one sheet, since per allows five.
        Assert.Equal(5, ((ViewSheet)doc.GetElement(new ElementId((long)r["data"]["sheets"][0]["id"]))).GetAllPlacedViews().Count);
    }

    [Fact]
    public void TheExteriorSelfTestPasses()
    {
        // The self-test gets a new Application and a template file name, and its report is shown
        // as the failure message if it does not start with ALL PASS.
        var report = Drawings.SelfTestExterior(new Application(), "DefaultMetric.rte");
        Assert.True(report.StartsWith("ALL PASS"), report);
    }

    [Fact]
    public void TheListsReadViewsStylesParametersValuesAndRooms()
    {
        var app = Open(out var doc);
        var info = Ask(app, "{'op':'dwInfo'}")["data"];
        // dwInfo lists the plan views, dimension styles, spot styles and title blocks by name.
        Assert.Equal(new[] { "Level 1", "Level 1 Ceiling", "Level 2" }, info["views"].Select(v => (string)v["n"]));
        Assert.Equal("Linear - 2.5mm Arial", (string)info["dim"].Single()["n"]);
        Assert.Equal("Spot Elevation", (string)info["spot"].Single()["n"]);
        Assert.Equal("A1 metric: A1", (string)info["tb"].Single()["n"]);
        Assert.Contains("Type Mark", Ask(app, "{'op':'dwParams','cat':'OST_Walls'}")["data"].Select(p => (string)p["n"]));
        // Walls by type name: the wall type's width stands in for a missing description.
        var vals = Ask(app, "{'op':'dwValues','cat':'OST_Walls','param':'Type Name'}")["data"];
        // Each entry reads value:count:description, so there are four Ext 200 walls and one
        // Partition 100, with the width standing in as the description.
        Assert.Equal(new[] { "Ext 200:4:200 mm", "Partition 100:1:100 mm" }, vals["values"].Select(v => v["v"] + ":" + v["n"] + ":" + v["d"]));
        Assert.Equal(new[] { "101 OFFICE", "102 MEETING" }, Ask(app, "{'op':'dwRooms'}")["data"].Select(x => x["num"] + " " + x["n"]));
    }

    [Fact]
    public void AssignStampsTheSelectedWallsAndFillGivesTheRestTheirTypeName()
    {
        var app = Open(out var doc);
        // Floor 30 is selected too, but the op is for walls, so only the two walls are stamped.
        app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { new ElementId(20), new ElementId(21), new ElementId(30) });
        // The value is sent with spaces around it, and the reply shows it trimmed.
        var r = Ask(app, "{'op':'dwAssign','cat':'OST_Walls','param':'Finish','value':' WF-01 ','desc':'Paint'}");
        Assert.True((bool)r["ok"], (string)r["text"]);
        Assert.StartsWith("Finish = “WF-01” on 2 element(s).", (string)r["text"]);
        Assert.Equal("Paint", doc.GetElement(new ElementId(21)).LookupParameter("Finish Description").AsString());
        // Filling from type touches only the three walls still without a Finish, 22 to 24, and
        // writes their type names.
        Assert.Equal("3 element(s) filled from type.", (string)Ask(app, "{'op':'dwFill','cat':'OST_Walls','param':'Finish','src':'type'}")["text"]);
        Assert.Equal(new[] { "WF-01", "WF-01", "Ext 200", "Ext 200", "Partition 100" },
            new long[] { 20, 21, 22, 23, 24 }.Select(i => doc.GetElement(new ElementId(i)).LookupParameter("Finish").AsString()));
    }

    [Fact]
    public void SheetNumbersAndViewNamesStepPastTheOnesTaken()
    {
        var app = Open(out var doc);
        // With one view per sheet, two views need two sheets.
        const string job = "{'title':'T','views':[70,72],'sheet':{'num':'A-101','per':1}}";
        Assert.StartsWith("T: 2 view(s) on 2 sheet(s) (A-101, A-102)", (string)Run(app, job)["text"]);
        // Running the same job again moves on to the next free sheet numbers and adds a (2) to
        // view names that are already taken.
        var r = Run(app, job);
        Assert.StartsWith("T: 2 view(s) on 2 sheet(s) (A-103, A-104)", (string)r["text"]);
        Assert.Equal(new[] { "T - Level 1 (2)", "T - Level 2 (2)" }, r["data"]["views"].Select(x => doc.GetElement(new ElementId((long)x)).Name));
    }

    [Fact]
    public void AJobWithoutViewsUndoesItsSchemeStep()
    {
        var app = Open(out var doc);
        // The job has a scheme but no views, so it fails.
        var r = Ask(app, "{'op':'dwRun','job':{'title':'T','views':[],'scheme':{'cat':'OST_Walls','param':'Finish'}}}");
        Assert.False((bool)r["ok"]);
        Assert.StartsWith("No views to work on.", (string)r["text"]);
        // The Type Mark that the scheme step would have written is still empty afterwards, so the
        // step was rolled back with the failed job.
        Assert.Equal("", doc.GetElement(new ElementId(10)).LookupParameter("Type Mark").AsString());
    }

    [Fact]
    public void RoomsAreTaggedInTheirOwnLevelsPlanAndOnlyOnce()
    {
        var app = Open(out var doc);
        // With dup off, the job works on the listed plans themselves; each room is tagged once, in
        // the plan of its own level.
        const string job = "{'title':'T','views':[70,72],'dup':false,'ann':[{'k':'roomTag'}]}";
        Assert.EndsWith(", 2 annotation(s).", (string)Run(app, job)["text"]);
        // A second run finds the tags already there and adds none.
        Assert.EndsWith(", 0 annotation(s).", (string)Run(app, job)["text"]);
        // The floor in both rooms too: a second run on the same plan adds no tag.
        const string floors = "{'title':'T','views':[70],'dup':false,'ann':[{'k':'tag','cats':['OST_Floors']}]}";
        Assert.EndsWith(", 2 annotation(s).", (string)Run(app, floors)["text"]);
        Assert.EndsWith(", 0 annotation(s).", (string)Run(app, floors)["text"]);
    }

    [Fact]
    public void DesignDevelopmentKeepsOnlyTheOverallExteriorDimensionsAndFloorsAreTaggedOncePerRoom()
    {
        var app = Open(out var doc);
        var r = Run(app, "{'title':'GA','stage':'dd','views':[70],'ann':[{'k':'extDims'},{'k':'tag','cats':['OST_Floors']}]}");
        var ann = Saved(doc)["drawings"]["annotation"].Where(a => (long)a["view"] == (long)r["data"]["views"][0]).ToList();
        // The four overall dimensions remain: two 12200 and two 8200. If the grids lie on the wall
        // centres, 12200 is 12000 between grids A and C plus two 100 mm half walls.
        Assert.Equal(new[] { "12200", "12200", "8200", "8200" }, ann.Where(a => (string)a["kind"] == "dimension").Select(Mm).OrderByDescending(x => x.Length).ThenBy(x => x));
        // The floor spans both rooms, so it gets two tags, one in each room, both pointing at
        // element 30.
        Assert.Equal(new long[] { 30, 30 }, ann.Where(a => (string)a["kind"] == "tag").Select(a => (long)a["refs"][0]));
    }
}
