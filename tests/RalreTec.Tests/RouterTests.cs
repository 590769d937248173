/*
 * Builds the shared starting point for the router tests: a UIApplication whose active document is
 * a model loaded from a JSON file beside the test binaries. Other test classes call Open too. The
 * two tests here check that a request is answered with the request's own rid and data, and that a
 * request naming a different app is refused.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RalreTec;
using Xunit;

public class RouterTests
{
    /// <summary>
    /// The model argument lets a caller load a file other than sample.json. Setting
    /// ActiveUIDocument is needed because view- and selection-based ops read the active document.
    /// </summary>
    internal static UIApplication Open(out Document doc, string model = "sample.json")
    {
        var app = new UIApplication(new Application());
        doc = ModelFile.Load(app.Application, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, model));
        app.ActiveUIDocument = new UIDocument(doc);
        return app;
    }

    [Fact]
    public void ListMaterialsAnswersWithTheModelsMaterials()
    {
        var app = Open(out _);
        var r = Router.Reply(app, "{\"app\":\"finish-detailer\",\"v\":3,\"op\":\"listMaterials\",\"rid\":7}");
        Assert.True((bool)r["ok"], (string)r["text"]);
        // The reply echoes the request's rid, so a caller can match replies to requests.
        Assert.Equal(7, (int)r["rid"]);
        // The JSONPath "$..n" collects every "n" at any depth, so the test does not depend on how
        // materials are grouped in the reply.
        var names = r["data"].SelectTokens("$..n").Select(t => (string)t).ToList();
        Assert.Contains("Brick", names);
        Assert.Contains("Gypsum", names);
    }

    [Fact]
    public void AnotherAppsPayloadIsRefused()
    {
        var r = Router.Reply(Open(out _), "{\"app\":\"other\",\"v\":3,\"op\":\"listMaterials\"}");
        Assert.False((bool)r["ok"]);
    }
}
