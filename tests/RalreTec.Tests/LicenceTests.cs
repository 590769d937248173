/*
 * Checks the licence gate: which request names which Pro feature, what a locked reply holds, how
 * the free material count is stored, and how key and trial requests fare against the test server.
 * Features.ForRequest gives the feature a request needs, or null when the request is free.
 */
using Newtonsoft.Json.Linq;
using RalreTec.Licensing;
using Xunit;

// The licence gate and the account flows against the stand-in server, which always refuses.
[Collection("Server")]
public class LicenceTests
{
    /// <summary>
    /// Need parses the request and returns the needed feature's name, or null.
    /// </summary>
    static string Need(string json) => Features.ForRequest(JObject.Parse(json));

    [Fact]
    public void EveryProOpNamesItsFeatureAndTheRestPass()
    {
        // A request with els and no op counts as a detail draft.
        Assert.Equal("detail.draft", Need("{\"app\":\"finish-detailer\",\"els\":[]}"));
        // The same dwRun op sent with v 2 needs no feature.
        Assert.Null(Need("{\"app\":\"finish-detailer\",\"v\":2,\"op\":\"dwRun\"}"));
        Assert.Null(Need("{\"app\":\"other\"}"));
        foreach (var (op, want) in new[] { ("dwRun", "sheetmaker"), ("ovPlace", "openings"), ("fpMake", "facade"), ("vsExcel", "views.excel"),
                     ("vsOrg", "views.organize"), ("vsDelete", "views.delete"), ("tagEdit", "tags.edit"), ("texCreate", "materials"), ("listMaterials", null) })
            Assert.Equal(want, Need("{\"app\":\"finish-detailer\",\"v\":3,\"op\":\"" + op + "\"}"));
        // tagSmart alone is free; only act save needs tags.smart.
        Assert.Null(Need("{\"app\":\"finish-detailer\",\"v\":3,\"op\":\"tagSmart\"}"));
        Assert.Equal("tags.smart", Need("{\"app\":\"finish-detailer\",\"v\":3,\"op\":\"tagSmart\",\"act\":\"save\"}"));
    }

    [Fact]
    public void ExportAndPatternRequestsAreFreeOnlyInTheirPlainForm()
    {
        string Ex(string rest) => Need("{\"app\":\"finish-detailer\",\"v\":3,\"op\":\"sheetsExport\"," + rest + "}");
        // PDF with dwg set to false and a naming rule made only of a parameter and a separator
        // stays free.
        Assert.Null(Ex("\"formats\":{\"pdf\":{},\"dwg\":false},\"rule\":[{\"p\":\"Sheet Number\",\"sep\":\" - \"},{\"p\":\"Sheet Name\"}]"));
        // DXF is counted under the DWG export feature.
        Assert.Equal("export.dwg", Ex("\"formats\":{\"dxf\":{}}"));
        Assert.Equal("export.image", Ex("\"formats\":{\"pdf\":{},\"img\":{}}"));
        Assert.Equal("export.print", Ex("\"formats\":{\"print\":{}}"));
        // A prefix in the naming rule makes it need export.naming.
        Assert.Equal("export.naming", Ex("\"formats\":{\"pdf\":{}},\"rule\":[{\"p\":\"Sheet Number\",\"pre\":\"A-\"}]"));
        string Pat(string rest) => Need("{\"app\":\"finish-detailer\",\"v\":3,\"op\":\"applyPattern\"," + rest + "}");
        // A grid pattern at -90 degrees with segments is free, while one at 45 degrees needs the
        // library feature.
        Assert.Null(Pat("\"gen\":\"grid\",\"grids\":[{\"a\":-90,\"seg\":[1,2]}]"));
        Assert.Equal("patterns.library", Pat("\"gen\":\"grid\",\"grids\":[{\"a\":45}]"));
        Assert.Equal("patterns.pat", Pat("\"src\":\"pat\",\"grids\":[{\"a\":0}]"));
        // Applying an existing pattern by id is free.
        Assert.Null(Pat("\"patId\":5"));
    }

    [Fact]
    public void ALockedReplyNamesTheFeatureAndEchoesTheRequest()
    {
        // The locked reply carries ok false, the feature name and the request's rid.
        var r = Features.Locked(JObject.Parse("{\"op\":\"dwRun\",\"rid\":9}"), "sheetmaker");
        Assert.False((bool)r["ok"]);
        Assert.Equal("sheetmaker", (string)r["locked"]);
        Assert.Equal(9, (int)r["rid"]);
        Assert.StartsWith("🔒 Sheet Maker is a Pro feature.", (string)r["text"]);
    }

    [Fact]
    public void TheFreeMaterialCountIsKeptInTheProtectedLicenceFile()
    {
        // The stored licence is copied first and written back in finally, so the shared file is
        // unchanged after the test.
        var before = Store.Load();
        try
        {
            int left = LicenseManager.MaterialsLeft();
            LicenseManager.CountMaterial();
            Assert.Equal(left - 1, LicenseManager.MaterialsLeft());
            // MatCount holds the number used: with the monthly allowance F and left materials
            // remaining before, it is F - left + 1 after one count.
            Assert.Equal(LicenseManager.FreeMaterialsPerMonth - left + 1, Store.Load().MatCount);
        }
        finally { Store.Save(before); }
    }

    [Fact]
    public void TheStandInServerRefusesEveryKeyAndTrial()
    {
        Assert.False(LicenseManager.Activate("ABCD-EFGH-IJKL", out string m));
        Assert.Equal("This license key is not valid.", m);
        Assert.False(LicenseManager.StartTrial("me@example.com", out m));
        Assert.Equal("No trial can be started on this computer.", m);
        // A key of only spaces gets its own message.
        Assert.False(LicenseManager.Activate("  ", out m));
        Assert.Equal("Enter your license key.", m);
        // With every activation refused, the plan stays free with the full monthly material
        // allowance.
        var plan = Features.PlanInfo();
        Assert.Equal("free", (string)plan["plan"]);
        Assert.Equal(LicenseManager.FreeMaterialsPerMonth, (int)plan["materials_left"]);
    }
}
