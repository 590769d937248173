/*
 * Opens a live view on a recording sink and checks the package it publishes. The sink keeps every
 * posted message and every published file by name, so the test can find the pkg post and read its
 * JSON and binary files.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RalreTec;
using Xunit;

public class LiveViewTests
{
    /// <summary>
    /// The sink keeps posted messages in order and the published files by name; unpublishing
    /// removes a file.
    /// </summary>
    class Viewer : ILiveSink
    {
        public readonly List<JObject> Posts = new List<JObject>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public void Post(JObject m) => Posts.Add(m);
        public void Publish(string n, byte[] d) => Files[n] = d;
        public void Unpublish(string n) => Files.Remove(n);
    }

    [Fact]
    public void TheExportPacksTheModelsElementsAndMaterials()
    {
        var app = RouterTests.Open(out var doc);
        var v = new Viewer();
        LiveView.Open(app, v);
        // The pkg post's id names the two published files, id.json and id.bin.
        var id = (string)v.Posts.Single(p => (string)p["t"] == "pkg")["id"];
        var meta = JObject.Parse(System.Text.Encoding.UTF8.GetString(v.Files[id + ".json"]));
        Assert.True((bool)meta["full"]);
        // The furniture (44) is drawn too.
        Assert.Equal(new[] { "40", "41", "42", "43", "44", "47", "48" }, meta["elems"].Select(e => (string)e["k"]).OrderBy(k => k));
        Assert.Contains("Brick", meta["mats"].Select(m => (string)m["n"]));
        var bin = v.Files[id + ".bin"];
        // The binary file begins with a fixed four-byte header value.
        Assert.Equal(0x564C5141u, BitConverter.ToUInt32(bin, 0));
        // Every element's box faces: 12 triangles an element.
        Assert.Equal(7 * 36, (int)BitConverter.ToUInt32(bin, 12));
        // Rooms (40 and 41 in the building) are skipped.
        var b = new Viewer();
        LiveView.Open(RouterTests.Open(out _, "building.json"), b);
        var pkg = JObject.Parse(System.Text.Encoding.UTF8.GetString(b.Files[(string)b.Posts.Single(p => (string)p["t"] == "pkg")["id"] + ".json"]));
        Assert.DoesNotContain(pkg["elems"], e => (string)e["k"] == "40" || (string)e["k"] == "41");
    }
}
