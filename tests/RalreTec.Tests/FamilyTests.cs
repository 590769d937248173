/*
 * Checks the Family Library ops and the family cloud through Library.RunBackground, which needs no
 * open document, and loads a family into a document through Router.Reply. The Server collection
 * keeps these tests from running in parallel with others that use the same server.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RalreTec;
using RalreTec.Licensing;
using Xunit;

// The Family Library on the sample .rfa files, and the family cloud against the stand-in server.
[Collection("Server")]
public class FamilyTests
{
    static readonly string Free = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "families", "free");

    /// <summary>
    /// Stamps the app name and v3 on a request and runs it as a background op.
    /// </summary>
    static JObject Bg(JObject j) { j["app"] = "finish-detailer"; j["v"] = 3; return Library.RunBackground(j.ToString()); }

    [Fact]
    public void FolderIsListedByCategoryWithPreviews()
    {
        var r = Bg(new JObject { ["op"] = "famIndex", ["root"] = Free });
        // The index groups the families under their category, here Doors then Furniture.
        Assert.Equal(new[] { "Doors", "Furniture" }, r["data"]["items"].Select(t => (string)t["cat"]));
        var p = (string)r["data"]["items"][0]["p"];
        var thumbs = Bg(new JObject { ["op"] = "famThumbs", ["root"] = Free, ["paths"] = new JArray(p) });
        // A thumbnail comes back as a PNG data URI keyed by the family's path.
        Assert.StartsWith("data:image/png;base64,iVBORw0KGgo", (string)thumbs["data"][p]);
        // A root that does not exist gives a message naming the path.
        Assert.Equal("Folder not found: " + Free + "x", (string)Bg(new JObject { ["op"] = "famIndex", ["root"] = Free + "x" })["text"]);
    }

    [Fact]
    public void LoadBringsTheFamilyInAndPlacesIt()
    {
        var app = RouterTests.Open(out var doc);
        // Paths are relative to the root, and place asks for an instance to be placed after
        // loading.
        var req = new JObject { ["app"] = "finish-detailer", ["v"] = 3, ["op"] = "famLoad", ["root"] = Free, ["paths"] = new JArray("Furniture/Desk.rfa"), ["place"] = true };
        var r = Router.Reply(app, req.ToString());
        Assert.True((bool)r["ok"], (string)r["text"]);
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>(), f => f.Symbol.FamilyName == "Desk");
        req["paths"] = new JArray("Furniture/None.rfa");
        // A missing file is reported by name and reason, and the count of loaded families is zero.
        Assert.Equal("0 families loaded. Not loaded: None.rfa: file not found", (string)Router.Reply(app, req.ToString())["text"]);
    }

    [Fact]
    public void SyncDownloadsTheFreeFamiliesAndAProOneNeedsTheLicence()
    {
        // Syncing everything downloads the two free families, so the free desk exists on disk
        // afterwards.
        var r = Bg(new JObject { ["op"] = "famCloudSync", ["all"] = true });
        Assert.Equal(2, (int)r["data"]["downloaded"]);
        Assert.True(File.Exists(FamCloud.Find("free-desk").Full));
        // A request needs Pro when any listed id is a Pro family; an unknown id alone does not.
        Assert.True(FamCloud.NeedsPro(JObject.Parse("{\"op\":\"famCloudGet\",\"ids\":[\"free-desk\",\"pro-window-bay\"]}")));
        Assert.False(FamCloud.NeedsPro(JObject.Parse("{\"op\":\"famCloudGet\",\"ids\":[\"free-desk\",\"unknown\"]}")));
        // Fetching a Pro family without a licence fails and names it as a Pro family.
        var get = Bg(new JObject { ["op"] = "famCloudGet", ["ids"] = new JArray("pro-window-bay") });
        Assert.False((bool)get["ok"]);
        Assert.Contains("a Pro family", (string)get["text"]);
    }
}
