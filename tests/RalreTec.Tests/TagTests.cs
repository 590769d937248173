/*
 * Tests the Tag Library in three ways: through tag* requests to Router.Reply, through
 * Library.RunBackground for folder scans, and through the Tags helpers directly. Two model sources
 * are used. RouterTests.Open loads the sample model with its fixed element ids, and Project starts
 * a blank project from the DefaultMetric.rte template, which supplies the M_ tag families. Tag
 * family files are read from a "tags" folder beside the test binaries.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RalreTec;
using Xunit;

// The Tag Library: tag* ops through Router.Reply, the background scan, and the rules the Sheet Maker shares.
public class TagTests
{
    /// <summary>
    /// Holds "Wall Tag.rfa" and "Floor Tag.rfa", which the scan, load and reload tests use.
    /// </summary>
    static readonly string Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tags");

    static JObject Ask(UIApplication app, JObject j) { j["app"] = "finish-detailer"; j["v"] = 3; return Router.Reply(app, j.ToString()); }

    /// <summary>
    /// A blank metric project gives the tests loaded tag families (M_Wall Tag, M_Door Tag) that the
    /// sample model lacks.
    /// </summary>
    static UIApplication Project(out Document doc)
    {
        var app = new UIApplication(new Application());
        doc = app.Application.NewProjectDocument("DefaultMetric.rte");
        app.ActiveUIDocument = new UIDocument(doc);
        return app;
    }

    [Fact]
    public void ScanFindsTheTagFamiliesAndNamesMissingFolders()
    {
        // The scan takes a raw JSON string and no UIApplication. The second folder does not exist,
        // so the reply should report it rather than fail.
        var r = Library.RunBackground(new JObject { ["app"] = "finish-detailer", ["v"] = 3, ["op"] = "tagScan", ["dirs"] = new JArray(Dir, Dir + "x") }.ToString());
        // The names come back in alphabetical order.
        Assert.Equal(new[] { "Floor Tag", "Wall Tag" }, r["data"]["items"].Select(t => (string)t["n"]));
        // The missing folder is reported exactly as it was given.
        Assert.Equal(Dir + "x", (string)r["data"]["missing"][0]);
    }

    [Fact]
    public void LoadedTagsTagEveryElementOfTheViewOnce()
    {
        var app = RouterTests.Open(out var doc);
        var r = Ask(app, new JObject { ["op"] = "tagLoad", ["paths"] = new JArray(Path.Combine(Dir, "Wall Tag.rfa"), Path.Combine(Dir, "Floor Tag.rfa")) });
        Assert.True((bool)r["ok"], (string)r["text"]);
        // Scope "view" tags the untagged elements of the active view; three are tagged here.
        Assert.Equal(3, (int)Ask(app, new JObject { ["op"] = "tagAll", ["scope"] = "view" })["data"]["n"]);
        var tagged = new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().SelectMany(t => t.GetTaggedLocalElementIds()).Select(i => i.Value);
        // Checks exactly which elements got a tag, not just how many.
        Assert.Equal(new[] { 40L, 41L, 43L }, tagged.OrderBy(v => v));
        // The second run finds nothing left to tag and is not ok, so no element gets a second tag.
        Assert.False((bool)Ask(app, new JObject { ["op"] = "tagAll", ["scope"] = "view" })["ok"]);
    }

    [Fact]
    public void ASelectedTagShowsItsFamilyAndText()
    {
        var app = Project(out var doc);
        var sym = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.FamilyName == "M_Wall Tag");
        var wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId(), false);
        // Places a horizontal tag at the origin in the active view, so tagInfo has a selected tag
        // to describe.
        var tag = IndependentTag.Create(doc, sym.Id, doc.ActiveView.Id, new Reference(wall), false, TagOrientation.Horizontal, XYZ.Zero);
        app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { tag.Id });
        var sel = Ask(app, new JObject { ["op"] = "tagInfo" })["data"]["sel"];
        Assert.Equal("M_Wall Tag", (string)sel["fam"]);
        // The label's text is reported as the parameter name in braces.
        Assert.Equal("{Type Mark}", (string)sel["labels"][0]["text"]);
        // Compares the size to six decimal places, since it is a floating-point value.
        Assert.Equal(2.5, (double)sel["types"][0]["size"], 6);
        Assert.Equal(wall.Id.Value, (long)sel["tagged"][0]);
    }

    [Fact]
    public void EditChangesTheTextAndReloadWantsTheFamilysOwnFile()
    {
        var app = Project(out var doc);
        var sym = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.FamilyName == "M_Door Tag");
        // Edits the "2.5mm Arial" text type to size 3 and bold.
        var r = Ask(app, new JObject { ["op"] = "tagEdit", ["sym"] = sym.Id.Value, ["types"] = new JArray(new JObject { ["n"] = "2.5mm Arial", ["size"] = 3.0, ["bold"] = true }) });
        Assert.True((bool)r["ok"], (string)r["text"]);
        // Queries the symbol id returned by tagEdit, not the original one, since the edit may
        // return a different symbol.
        var t = Ask(app, new JObject { ["op"] = "tagDetail", ["sym"] = r["data"]["sym"] })["data"]["types"][0];
        Assert.True((double)t["size"] == 3.0 && (bool)t["bold"]);
        // Reloading from a file of a different family is refused, and the message names the file
        // and the expected family.
        var other = Ask(app, new JObject { ["op"] = "tagReload", ["sym"] = sym.Id.Value, ["path"] = Path.Combine(Dir, "Wall Tag.rfa") });
        Assert.Equal("Wall Tag.rfa is not the family “M_Door Tag”.", (string)other["text"]);
    }

    [Fact]
    public void SmartTagFillsTheLinesFromItsRule()
    {
        var app = RouterTests.Open(out var doc);
        ((ElementType)doc.GetElement(new ElementId(32))).LookupParameter("Type Mark").Set("C1");
        var r = Ask(app, JObject.Parse("{\"op\":\"tagSmart\",\"act\":\"save\",\"cats\":[\"OST_Ceilings\"],\"sep\":\"-\",\"lines\":[[{\"p\":\"Type Mark\",\"pre\":\"CL \"}],[\"Type Mark\",\"Mark\",\"Type Mark\"],[]]}"));
        Assert.True((bool)r["ok"], (string)r["text"]);
        var ceiling = doc.GetElement(new ElementId(42));
        Assert.Equal("CL C1", ceiling.LookupParameter(TagEdit.LineNames[0]).AsString());
        Assert.Equal("C1-C1", ceiling.LookupParameter(TagEdit.LineNames[1]).AsString());
        // The rule covers only ceilings, so element 40 gets no tag line parameter.
        Assert.Null(doc.GetElement(new ElementId(40)).LookupParameter(TagEdit.LineNames[0]));
        Assert.True((bool)Ask(app, JObject.Parse("{\"op\":\"tagSmart\",\"act\":\"delete\",\"cats\":[\"OST_Ceilings\"]}"))["ok"]);
        // Deleting the rule blanks the line values but leaves the parameter in place.
        Assert.Equal("", ceiling.LookupParameter(TagEdit.LineNames[1]).AsString());
        Assert.Equal("Choose at least one category.", (string)Ask(app, JObject.Parse("{\"op\":\"tagSmart\",\"act\":\"delete\",\"cats\":[]}"))["text"]);
    }

    [Fact]
    public void TheTagSelfTestPasses()
    {
        var report = TagSelfTest.Run(new Application(), "DefaultMetric.rte");
        // The report is passed as the failure message, so a failing check shows which part failed.
        Assert.True(report.StartsWith("ALL PASS"), report);
    }

    [Fact]
    public void TagCategoriesMapToWhatTheyTagAndTagsGoWhereElementsStand()
    {
        Assert.Equal(BuiltInCategory.OST_Doors, Tags.Target(BuiltInCategory.OST_DoorTags));
        Assert.Equal(BuiltInCategory.OST_Rooms, Tags.Target(BuiltInCategory.OST_RoomTags));
        // A category that is not a tag category maps to INVALID.
        Assert.Equal(BuiltInCategory.INVALID, Tags.Target(BuiltInCategory.OST_Doors));
        Assert.Equal(BuiltInCategory.OST_Walls, Tags.Bic(Category.GetCategory(null, BuiltInCategory.OST_Walls)));
        RouterTests.Open(out var doc);
        var v = doc.ActiveView;
        // Tags.Where gives the tag point for an element in a view. Element 40 yields X = 10 and
        // element 41 yields Y = 7.5 in the sample model.
        Assert.Equal(10, Tags.Where(doc.GetElement(new ElementId(40)), v).X, 6);
        var floor = Tags.Where(doc.GetElement(new ElementId(41)), v);
        Assert.Equal(7.5, floor.Y, 6);
    }
}
