/*
 * Tests the v3 tool-page ops (layers, fill patterns, type listing and renaming, geometry joins)
 * against the sample model. Each request is sent through Router.Reply as a JSON string. The tests
 * check both the reply and the model afterwards. Every test opens a fresh model, so edits in one
 * test do not affect another.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RalreTec;
using Xunit;

// The v3 ops of Finish Details' tool pages, each through Router.Reply as FdHandler hands them on.
public class ToolsTests
{
    /// <summary>
    /// fields is spliced into the JSON text unescaped, so callers must pass valid JSON fragments.
    /// </summary>
    static JObject Ask(UIApplication app, string fields) =>
        Router.Reply(app, "{\"app\":\"finish-detailer\",\"v\":3," + fields + "}");

    [Fact]
    public void SetLayersReordersAddsAndEditsTheTypesLayers()
    {
        var app = RouterTests.Open(out var doc);
        var got = Ask(app, "\"op\":\"getLayers\",\"typeId\":31");
        // Type 31 starts with two layers, which the setLayers test reorders.
        Assert.Equal(2, ((JArray)got["data"]["type"]["layers"]).Count);
        // A "src" index keeps an existing layer and moves it (src 1 first, then src 0). A row
        // without "src" adds a new layer. "w" is in millimetres, and "fn" names a
        // MaterialFunctionAssignment.
        var r = Ask(app, "\"op\":\"setLayers\",\"typeId\":31,\"layers\":[{\"src\":1,\"w\":200,\"fn\":\"Structure\",\"mat\":21}," +
                         "{\"src\":0,\"w\":25,\"fn\":\"Finish2\",\"mat\":20},{\"w\":10,\"fn\":\"Insulation\",\"mat\":22}]");
        Assert.True((bool)r["ok"], (string)r["text"]);
        var ls = ((HostObjAttributes)doc.GetElement(new ElementId(31))).GetCompoundStructure().GetLayers();
        // The order of material ids 21, 20, 22 shows the two layers swapped and the new one
        // appended.
        Assert.Equal(new[] { 21L, 20L, 22L }, ls.Select(l => l.MaterialId.Value));
        Assert.Equal(MaterialFunctionAssignment.Finish2, ls[1].Function);
        // Revit stores widths in feet, so 25 mm is about 0.08202 ft; multiplying by 304.8 gives 25
        // again.
        Assert.Equal(25, ls[1].Width * 304.8, 6);
    }

    [Fact]
    public void SetLayersRefusesWhatIsNoLayeredTypeOrHasNoLayers()
    {
        var app = RouterTests.Open(out _);
        // Id 40 is an element, not a type with a compound structure, so it is refused before its
        // layers are read.
        Assert.Equal("That type has no layers.", (string)Ask(app, "\"op\":\"setLayers\",\"typeId\":40,\"layers\":[{\"w\":10}]")["text"]);
        // An empty layer list is refused rather than clearing the type.
        Assert.Equal("A type needs at least one layer.", (string)Ask(app, "\"op\":\"setLayers\",\"typeId\":31,\"layers\":[]")["text"]);
    }

    [Fact]
    public void ApplyPatternBuildsAModelPatternAndSetsItOnTheMaterial()
    {
        var app = RouterTests.Open(out var doc);
        // The "grid" generator gets two line families at 0° and 90°, each 300 apart. dup false
        // sets the pattern on material 21 itself.
        var r = Ask(app, "\"op\":\"applyPattern\",\"name\":\"Tile 300\",\"gen\":\"grid\",\"matId\":21,\"dup\":false," +
                         "\"grids\":[{\"a\":0,\"ox\":0,\"oy\":0,\"off\":300},{\"a\":90,\"ox\":0,\"oy\":0,\"off\":300}]");
        Assert.True((bool)r["ok"], (string)r["text"]);
        var pat = (FillPatternElement)doc.GetElement(((Material)doc.GetElement(new ElementId(21))).SurfaceForegroundPatternId);
        Assert.Equal(FillPatternTarget.Model, pat.GetFillPattern().Target);
        // Each grid in the request becomes one grid of the pattern.
        Assert.Equal(2, pat.GetFillPattern().GridCount);
        var listed = Ask(app, "\"op\":\"listPatterns\"")["data"]["patterns"].Single(p => (string)p["n"] == "Tile 300");
        // listPatterns reports the spacing as 300 again, so offsets round-trip in the units the
        // request used.
        Assert.Equal(300, (double)listed["grids"][0]["off"], 6);
    }

    [Fact]
    public void ApplyPatternNeedsAModelPattern()
    {
        // Pattern id 99 is not a model pattern, so the material is left unchanged.
        var r = Ask(RouterTests.Open(out _), "\"op\":\"applyPattern\",\"matId\":21,\"patId\":99");
        Assert.Equal("Nothing was changed. Choose a model pattern.", (string)r["text"]);
    }

    [Fact]
    public void TypesAreListedSelectedAndRenamed()
    {
        var app = RouterTests.Open(out var doc);
        var t = Ask(app, "\"op\":\"listTypes\"")["data"]["types"].Single(x => (long)x["id"] == 30);
        // "k" is 2 for type 30, matching the two elements selectTypes picks below.
        Assert.Equal(2, (int)t["k"]);
        Ask(app, "\"op\":\"selectTypes\",\"ids\":[30]");
        // Selecting a type selects its placed elements, here 40 and 43.
        Assert.Equal(new[] { 40L, 43L }, app.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value).OrderBy(v => v));
        Assert.True((bool)Ask(app, "\"op\":\"rename\",\"types\":[{\"id\":30,\"n\":\"Exterior Wall\"}]")["ok"]);
        Assert.Equal("Exterior Wall", doc.GetElement(new ElementId(30)).Name);
    }

    [Fact]
    public void RenameCountsNothingUnchangedAndFailsOnATakenName()
    {
        var app = RouterTests.Open(out var doc);
        // Neither row counts as a change: the first gives the type's existing name, and the second
        // is blank.
        Assert.Equal("0 name(s) changed.", (string)Ask(app, "\"op\":\"rename\",\"types\":[{\"id\":30,\"n\":\"Ext Wall\"},{\"id\":31,\"n\":\" \"}]")["text"]);
        ((ElementType)doc.GetElement(new ElementId(30))).Duplicate("Party Wall");
        var r = Ask(app, "\"op\":\"rename\",\"types\":[{\"id\":30,\"n\":\"Party Wall\"}]");
        Assert.False((bool)r["ok"]);
        // A taken name fails the request and adds exactly one entry to errs.
        Assert.Single((JArray)r["data"]["errs"]);
    }

    [Fact]
    public void JoinJoinsTouchingElementsInTheAskedOrderAndUnjoins()
    {
        var app = RouterTests.Open(out var doc);
        // Category ids come from joinInfo, not fixed constants, and are found by display name.
        var cats = Ask(app, "\"op\":\"joinInfo\",\"scope\":\"all\"")["data"]["cats"];
        long walls = (long)cats.Single(c => (string)c["n"] == "Walls")["id"], floors = (long)cats.Single(c => (string)c["n"] == "Floors")["id"];
        // order "b" makes the b list's elements (floors) the cutting side of each join; the reply
        // counts 2 joins.
        var r = Ask(app, "\"op\":\"join\",\"scope\":\"all\",\"order\":\"b\",\"a\":[" + walls + "],\"b\":[" + floors + "]");
        Assert.Equal(2, (int)r["data"]["n"]);
        Element wall = doc.GetElement(new ElementId(40)), floor = doc.GetElement(new ElementId(41));
        // Checks that the floor cuts the wall, which shows the requested order was applied.
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, floor, wall));
        Ask(app, "\"op\":\"join\",\"scope\":\"all\",\"action\":\"unjoin\",\"a\":[" + walls + "],\"b\":[" + floors + "]");
        Assert.False(JoinGeometryUtils.AreElementsJoined(doc, wall, floor));
        // An empty "a" list is refused.
        Assert.False((bool)Ask(app, "\"op\":\"join\",\"a\":[],\"b\":[" + floors + "]")["ok"]);
    }
}
