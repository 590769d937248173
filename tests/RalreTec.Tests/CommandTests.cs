/*
 * Runs the layer-splitting and modelled-detail commands on the sample model that RouterTests.Open
 * loads, through both SplitLayersCommand.Execute and the Router JSON entry points. Each test opens
 * a new document, sets the stub UI document's selection or queues a pick, sends one request, and
 * then collects walls, floors, ceilings or drafting views by class to check what was built.
 * Element 40 is a wall, 41 a floor, 42 a ceiling and 43 another wall in that model.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RalreTec;
using Xunit;

public class CommandTests
{
    /// <summary>
    /// The file beside the test assembly is read again each time the property is used, so every
    /// test that uses it gets the same payload text.
    /// </summary>
    static string Clip => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "paste.json"));

    [Fact]
    public void SplitLayersMakesAWallPerLayer()
    {
        var app = RouterTests.Open(out var doc);
        app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { new ElementId(40) });
        string m = "";
        // The message argument is passed by ref, as the external command interface needs, and an
        // empty ElementSet stands for no elements.
        Assert.Equal(Result.Succeeded, new SplitLayersCommand().Execute(new ExternalCommandData(app), ref m, new ElementSet()));
        // Wall 43 is left out, so only the walls made from wall 40 are counted.
        var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(w => w.Id.Value != 43).ToList();
        Assert.Equal(3, walls.Count);
        Assert.All(walls, w => Assert.Equal(1, w.WallType.GetCompoundStructure().LayerCount));
        // Each new wall stands where its layer stood: brick outside, gypsum inside.
        var ys = walls.OrderBy(w => w.WallType.Name).Select(w => ((LocationCurve)w.Location).Curve.GetEndPoint(0).Y).ToList();
        // After sorting by type name, the first and last walls are compared on their start point's
        // Y; Revit works in feet, so 0.5 is about 152 mm across the old wall's depth.
        Assert.True(Math.Abs(ys[0] - ys[2]) > 0.5);
    }

    [Fact]
    public void SplitStacksFloorAndCeilingLayers()
    {
        var app = RouterTests.Open(out var doc);
        app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { new ElementId(41), new ElementId(42) });
        // The v3 split op works on the current selection, here a floor and a ceiling at once.
        var r = Router.Reply(app, "{\"app\":\"finish-detailer\",\"v\":3,\"op\":\"split\"}");
        Assert.True((bool)r["ok"], (string)r["text"]);
        // The floor keeps its top; the structure layer sits right below the finish.
        var floors = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Select(f => f.get_BoundingBox(null)).OrderByDescending(b => b.Max.Z).ToList();
        Assert.Equal(2, floors.Count);
        // The last argument is the decimal precision, so the top must be 0 to six places.
        Assert.Equal(0, floors[0].Max.Z, 6);
        // The lower floor's top meets the upper floor's bottom exactly, so no gap or overlap is
        // left between the layers.
        Assert.Equal(floors[0].Min.Z, floors[1].Max.Z, 6);
        Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(Ceiling)).Count());
    }

    [Fact]
    public void SplitWithoutSelectionOrPickIsCancelled()
    {
        // Nothing is selected and no pick is queued, so the command stops without changing the
        // model.
        var r = Router.Reply(RouterTests.Open(out _), "{\"app\":\"finish-detailer\",\"v\":3,\"op\":\"split\"}");
        Assert.Equal("Selection cancelled — nothing was changed.", (string)r["text"]);
    }

    [Fact]
    public void PastedDetailPayloadDrawsADraftingView()
    {
        var app = RouterTests.Open(out var doc);
        // Router.Run reports success as a bool and its text through msg, which becomes the failure
        // message.
        Assert.True(Router.Run(app, Clip, out string msg), msg);
        var v = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>().Single();
        Assert.Equal("FD - Wall - Brick", v.Name);
        Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).Count());
    }

    [Fact]
    public void ModelledDetailBecomesTheTypeOfThePickedFloor()
    {
        var app = RouterTests.Open(out var doc);
        // Layer thicknesses are in millimetres; the layer flagged with st is the one the test
        // later finds at the core index.
        const string req = "{\"app\":\"finish-detailer\",\"v\":2,\"kind\":\"floor\",\"detail\":\"Floor\",\"material\":\"Tile\"," +
                           "\"layers\":[{\"name\":\"Tile\",\"kind\":\"til\",\"t\":10},{\"name\":\"Screed\",\"kind\":\"scr\",\"t\":50,\"st\":true}]}";
        // With no selection and no queued pick, the first reply is the cancel text; the same
        // request succeeds once element 41 is queued as the pick.
        Assert.Equal("Selection cancelled — nothing was changed.", (string)Router.Reply(app, req)["text"]);
        app.ActiveUIDocument.Selection.Picks.Add(new ElementId(41));
        Assert.True((bool)Router.Reply(app, req)["ok"]);
        var t = ((Floor)doc.GetElement(new ElementId(41))).FloorType;
        Assert.Equal("FD - Floor - Tile", t.Name);
        // GetWidth returns feet, and times 304.8 gives millimetres: 10 + 50 = 60.
        Assert.Equal(60, t.GetCompoundStructure().GetWidth() * 304.8, 6);
        // The core is the screed: the tile above it is the top (exterior) shell.
        Assert.Equal(1, t.GetCompoundStructure().GetFirstCoreLayerIndex());
    }

    [Fact]
    public void ModelledDetailInLayersMakesAWallPerLayer()
    {
        var app = RouterTests.Open(out var doc);
        app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { new ElementId(43) });
        // buildMode layers asks for one wall per layer instead of one compound wall type.
        var r = Router.Reply(app, "{\"app\":\"finish-detailer\",\"v\":2,\"kind\":\"wall\",\"buildMode\":\"layers\",\"detail\":\"Wall\",\"material\":\"Brick\"," +
                                  "\"layers\":[{\"name\":\"Brick\",\"kind\":\"blk\",\"t\":100},{\"name\":\"Gap\",\"kind\":\"air\",\"t\":50},{\"name\":\"Block\",\"kind\":\"conc\",\"t\":200}]}");
        Assert.True((bool)r["ok"], (string)r["text"]);
        Assert.Equal(3, new FilteredElementCollector(doc).OfClass(typeof(Wall)).Count());
        // A roof kind is refused by its kind, even with an empty layer list.
        Assert.Equal("Only floor, wall and ceiling details can be modelled.",
            (string)Router.Reply(app, "{\"app\":\"finish-detailer\",\"v\":2,\"kind\":\"roof\",\"layers\":[]}")["text"]);
    }
}
