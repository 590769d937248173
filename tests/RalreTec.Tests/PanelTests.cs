/*
 * Tests the Facade Patterns and In-Place to Family ops end to end: each test sends a JSON request
 * through Router.Reply, then checks the reply and the model. Open builds on RouterTests.Open, so
 * it uses the same sample model, and it also points the application at a family template folder.
 * Ask stamps the app name and protocol version onto each request. Both tests depend on element ids
 * in that sample model.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RalreTec;
using Xunit;

// Facade Patterns and In-Place to Family through Router.Reply, with the stand-in family templates.
public class PanelTests
{
    internal static UIApplication Open(out Document doc)
    {
        // Loads the sample model before the template path is set, so the model loads the same way
        // as in every other test class.
        var app = RouterTests.Open(out doc);
        // Family-building ops read their templates from this path. The "templates" folder must be
        // copied next to the test binaries, or fpMake and ipConvert cannot create families.
        app.Application.FamilyTemplatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates");
        return app;
    }

    /// <summary>
    /// Mutates the JObject passed in, overwriting any "app" or "v" it already has, so every request
    /// passes the router's app and version check.
    /// </summary>
    static JObject Ask(UIApplication app, JObject j) { j["app"] = "finish-detailer"; j["v"] = 3; return Router.Reply(app, j.ToString()); }

    [Fact]
    public void APatternIsPutOnTheSurfaceThroughTheSelectedLines()
    {
        var app = Open(out var doc);
        // Looks the pattern up by its tile name, not by a fixed id, so the test does not depend on
        // how fpList numbers its entries.
        var pat = (string)Ask(app, new JObject { ["op"] = "fpList" })["data"].First(p => (string)p["tile"] == "Hexagon")["id"];
        // With nothing selected, fpMake must refuse before it builds anything.
        Assert.Equal("Select two or more model lines first: the surface is lofted through them.", (string)Ask(app, new JObject { ["op"] = "fpMake", ["pat"] = pat })["text"]);
        // Selects the two elements the loft goes through; the refusal above says these must be
        // model lines.
        app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { new ElementId(45), new ElementId(46) });
        // Sets u=6 and v=4 as the surface divisions; the assertion below checks only u.
        var r = Ask(app, new JObject { ["op"] = "fpMake", ["pat"] = pat, ["u"] = 6, ["v"] = 4, ["name"] = "Hex Facade" });
        Assert.True((bool)r["ok"], (string)r["text"]);
        // Single() also asserts that exactly one instance of the new family was placed in the
        // project.
        var fi = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single(f => f.Symbol.FamilyName == "Hex Facade");
        // The mass family's file holds the divided surface, carrying the panel family PanelLib built.
        var ds = JObject.Parse(File.ReadAllText((string)r["data"]["file"]))["surfaces"].Single();
        Assert.Equal(6, (int)ds["u"]);
        Assert.Equal(pat, (string)ds["panel"]);
        var panel = app.Application.OpenDocumentFile((string)r["data"]["panel"]);
        // The panel family must contain at least one GenericForm, which shows it has real
        // geometry.
        Assert.True(new FilteredElementCollector(panel).OfClass(typeof(GenericForm)).Count() > 0);
    }

    [Fact]
    public void AnInPlaceElementBecomesALoadableFamilyInItsPlace()
    {
        var app = Open(out var doc);
        // The sample model holds exactly one in-place element, so Single() both counts and names
        // it.
        var list = Ask(app, new JObject { ["op"] = "ipList" })["data"]["items"];
        Assert.Equal("Reception Desk", (string)list.Single()["n"]);
        // Records the in-place element's insertion point before conversion, so the new instance's
        // position can be compared to it.
        var at = ((LocationPoint)doc.GetElement(new ElementId(44)).Location).Point;
        // A whitespace-only name must be refused. EndsWith tolerates any prefix the reply puts
        // before the element's message.
        var bad = Ask(app, JObject.Parse("{\"op\":\"ipConvert\",\"items\":[{\"id\":44,\"name\":\" \"}]}"));
        Assert.EndsWith("Reception Desk: give the family a name", (string)bad["text"]);
        // Backslashes in the temp path are doubled because the path is spliced straight into raw
        // JSON text.
        var r = Ask(app, JObject.Parse("{\"op\":\"ipConvert\",\"items\":[{\"id\":44,\"name\":\"Desk A\",\"cat\":\"OST_Casework\"}],\"folder\":\"" + Path.GetTempPath().Replace("\\", "\\\\") + "\"}"));
        Assert.True((bool)r["ok"], (string)r["text"]);
        // Conversion deletes the in-place element, so id 44 no longer resolves.
        Assert.Null(doc.GetElement(new ElementId(44)));
        var fi = (FamilyInstance)doc.GetElement(new ElementId((long)r["data"][0]["instance"]));
        Assert.Equal("Desk A", fi.Symbol.FamilyName);
        // The category requested as "OST_Casework" must end up as the loaded family's category.
        Assert.Equal(BuiltInCategory.OST_Casework, Tags.Bic(fi.Symbol.Family.FamilyCategory));
        Assert.True(((LocationPoint)fi.Location).Point.IsAlmostEqualTo(at));
        // Once converted, nothing in-place is left to list.
        Assert.Empty(Ask(app, new JObject { ["op"] = "ipList" })["data"]["items"]);
    }
}
