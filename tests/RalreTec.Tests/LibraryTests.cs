/*
 * Checks the texture search, fetch, local listing and material creation ops, mostly as background
 * requests and once through Router.Reply on an open document. Fetched maps are kept in folders
 * under Library.TexDir and listed from there, so a test can set up a folder by hand first.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Newtonsoft.Json.Linq;
using RalreTec;
using Xunit;

// The Material Library against the stand-in texture catalogue: background ops as FdHandler runs them.
[Collection("Server")]
public class LibraryTests
{
    /// <summary>
    /// The fields are pasted into the JSON text, so they must be valid JSON members.
    /// </summary>
    static JObject Bg(string fields) => Library.RunBackground("{\"app\":\"finish-detailer\",\"v\":3," + fields + "}");

    [Fact]
    public void SearchFindsByWordAndClampsItsPage()
    {
        // The query is trimmed and matches two textures by the word.
        var r = Bg("\"op\":\"texSearch\",\"q\":\" wall \"");
        Assert.Equal(new[] { "Bricks001", "Tiles004" }, r["data"]["items"].Select(t => (string)t["id"]));
        Assert.Equal(2000, (double)r["data"]["items"][0]["w"]);
        // A limit of 0 and a negative offset are clamped to one item from the start, while total
        // still counts all four.
        r = Bg("\"op\":\"texSearch\",\"limit\":0,\"offset\":-5");
        Assert.Equal("Bricks001", (string)r["data"]["items"].Single()["id"]);
        Assert.Equal(4, (int)r["data"]["total"]);
        // A limit above the catalogue size returns all four items.
        Assert.Equal(4, Bg("\"op\":\"texSearch\",\"limit\":500")["data"]["items"].Count());
    }

    [Fact]
    public void FetchedMapsAreListedAndMadeIntoAMaterial()
    {
        // The fetch reports the folder it used and the path of each map by role.
        var r = Bg("\"op\":\"texFetch\",\"id\":\"Wood003\"");
        Assert.True((bool)r["ok"], (string)r["text"]);
        string folder = (string)r["data"]["folder"];
        Assert.EndsWith("Wood003_1K-JPG_Roughness.jpg", (string)r["data"]["maps"]["rough"]);
        Assert.Contains(Bg("\"op\":\"texLocal\"")["data"], t => (string)t["folder"] == folder);
        var app = RouterTests.Open(out var doc);
        // texCreate makes a material from a fetched folder; w is sent as 1500 here.
        var c = Router.Reply(app, new JObject { ["app"] = "finish-detailer", ["v"] = 3, ["op"] = "texCreate", ["folder"] = folder, ["name"] = "Oak", ["w"] = 1500 }.ToString());
        Assert.True((bool)c["ok"], (string)c["text"]);
        var mat = (Material)doc.GetElement(new ElementId((long)c["data"]["id"]));
        var asset = ((AppearanceAssetElement)doc.GetElement(mat.AppearanceAssetId)).GetRenderingAsset();
        // The colour map is the bitmap connected to the generic diffuse property.
        var bmp = asset.FindByName(Generic.GenericDiffuse).GetSingleConnectedAsset();
        Assert.Equal((string)r["data"]["maps"]["color"], ((AssetPropertyString)bmp.FindByName(UnifiedBitmap.UnifiedbitmapBitmap)).Value);
        // The material's shading colour is checked within a range, not against one exact value.
        Assert.InRange(mat.Color.Red, 150, 170);
    }

    [Fact]
    public void AFolderWithoutAColourMapIsLeftOutAndFetchedAgain()
    {
        string folder = Path.Combine(Library.TexDir, "Concrete002_1K-JPG");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        // The folder gets only an empty normal map and no colour map.
        File.WriteAllText(Path.Combine(folder, "Concrete002_1K-JPG_NormalGL.jpg"), "");
        var local = Bg("\"op\":\"texLocal\"");
        Assert.True((bool)local["ok"], (string)local["text"]);
        // Without a colour map, the folder is left out of the local list.
        Assert.DoesNotContain(local["data"], t => (string)t["folder"] == folder);
        var r = Bg("\"op\":\"texFetch\",\"id\":\"Concrete002\"");
        Assert.EndsWith("Concrete002_1K-JPG_Color.jpg", (string)r["data"]["maps"]["color"]);
    }

    [Fact]
    public void FetchRefusesABadOrUnknownId()
    {
        // An id holding a slash is refused before any fetch.
        Assert.Equal("Bad material id.", (string)Bg("\"op\":\"texFetch\",\"id\":\"a/b\"")["text"]);
        Assert.False((bool)Bg("\"op\":\"texFetch\",\"id\":\"Nothing9\"")["ok"]);
    }
}
