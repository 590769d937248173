/*
 * Tests three groups of ops through Router.Reply against the sample model: shared parameters
 * (sp*), views and sheets (vs*), and sheet naming and export (sheets*). OpenWithSharedFile adds a
 * fresh shared parameter file, which the parameter-creating ops need. The file parsers for sheet
 * lists are private, so Read reaches them by reflection. The export tests write to temp folders
 * and also check PrintManager.Jobs for the print job. In the sample model, id 60 is sheet A100
 * "Cover", id 50 is the active view "Level 1", and 40 is a model element.
 */
using System.IO.Compression;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RalreTec;
using Xunit;

// Shared Parameters (sp*), Views & Sheets (vs*) and Sheets & Export (sheets*) through Router.Reply.
public class ViewsTests
{
    static JObject Ask(UIApplication app, string fields) =>
        Router.Reply(app, "{\"app\":\"finish-detailer\",\"v\":3," + fields + "}");

    /// <summary>
    /// GetTempFileName creates an empty file, so each test writes its shared parameters to a file
    /// of its own.
    /// </summary>
    static UIApplication OpenWithSharedFile(out Document doc, out string file)
    {
        var app = RouterTests.Open(out doc);
        file = Path.GetTempFileName();
        app.Application.SharedParametersFilename = file;
        return app;
    }

    [Fact]
    public void SharedParameterIsWrittenToTheFileAndBoundToItsCategories()
    {
        var app = OpenWithSharedFile(out var doc, out var file);
        // The two category ids make the parameter bind to elements 40 and 41 but not 42. "fgroup"
        // names the group the definition is written under.
        var r = Ask(app, "\"op\":\"spCreate\",\"fgroup\":\"Fire\",\"params\":[{\"name\":\"Fire Rating\",\"cats\":[-2000011,-2000032]}]");
        Assert.True((bool)r["ok"], (string)r["text"]);
        // The file's tab-separated definition line shows the parameter was written with data type
        // TEXT.
        Assert.Contains("\tFire Rating\tTEXT\t", File.ReadAllText(file));
        Assert.NotNull(doc.GetElement(new ElementId(40)).LookupParameter("Fire Rating"));
        Assert.NotNull(doc.GetElement(new ElementId(41)).LookupParameter("Fire Rating"));
        Assert.Null(doc.GetElement(new ElementId(42)).LookupParameter("Fire Rating"));
        Assert.Contains("Fire", Ask(app, "\"op\":\"spInfo\"")["data"]["fgroups"].Select(t => (string)t));
        // Removing by name unbinds the parameter, so element 40 no longer has it.
        Assert.True((bool)Ask(app, "\"op\":\"spRemove\",\"names\":[\"Fire Rating\"]")["ok"]);
        Assert.Null(doc.GetElement(new ElementId(40)).LookupParameter("Fire Rating"));
    }

    [Fact]
    public void SharedParameterRowsWithoutCategoriesOrWithBadNamesAreRefused()
    {
        var app = OpenWithSharedFile(out _, out _);
        // One row lacks categories and the other has a name containing ':'. Either fault stops the
        // whole request.
        var r = Ask(app, "\"op\":\"spCreate\",\"params\":[{\"name\":\"No Cats\"},{\"name\":\"A:B\",\"cats\":[-2000011]}]");
        Assert.False((bool)r["ok"]);
        // Each problem row is listed by name. Only the start of the text is checked, so the
        // wording of the "A:B" reason is free.
        Assert.StartsWith("Nothing created. Problems: No Cats: choose at least one category; A:B:", (string)r["text"]);
        // Nothing named "No Cats" was created above, so there is nothing to remove.
        Assert.Equal("Nothing to remove.", (string)Ask(app, "\"op\":\"spRemove\",\"names\":[\"No Cats\"]")["text"]);
    }

    [Fact]
    public void DefaultSharedParameterFileIsMadeAndChosen()
    {
        var app = RouterTests.Open(out _);
        // The "default" mode creates Params.DefaultFile if needed and makes it the application's
        // shared parameter file.
        Assert.True((bool)Ask(app, "\"op\":\"spFile\",\"mode\":\"default\"")["ok"]);
        Assert.Equal(Params.DefaultFile, app.Application.SharedParametersFilename);
        Assert.True(File.Exists(Params.DefaultFile));
    }

    [Fact]
    public void SheetsAreCreatedButNotOverAnExistingNumber()
    {
        var app = RouterTests.Open(out var doc);
        // The sample model already has sheet A100, so "a100" is skipped. This shows that sheet
        // numbers are compared without regard to case.
        var r = Ask(app, "\"op\":\"vsCreate\",\"rows\":[{\"num\":\"A101\",\"name\":\"Plans\"},{\"num\":\"a100\",\"name\":\"Again\"}]");
        Assert.Equal("1 sheet(s) created without a title block. Skipped: a100 (exists)", (string)r["text"]);
        // data lists only the sheets that were created, so index 0 is A101.
        var s = (ViewSheet)doc.GetElement(new ElementId((long)r["data"][0]));
        Assert.Equal("Plans", s.Name);
        Assert.Contains(Ask(app, "\"op\":\"vsInfo\"")["data"]["sheets"], t => (string)t["num"] == "A101");
    }

    [Fact]
    public void AViewAlreadyOnASheetIsPlacedAsADuplicate()
    {
        var app = RouterTests.Open(out var doc);
        long s2 = (long)Ask(app, "\"op\":\"vsCreate\",\"rows\":[{\"num\":\"A101\",\"name\":\"Plans\"}]")["data"][0];
        // The first placement puts view 50 on sheet 60.
        Assert.True((bool)Ask(app, "\"op\":\"vsPlace\",\"sheet\":60,\"views\":[50]")["ok"]);
        // View 50 is now on a sheet, so placing it on the new sheet places a duplicate instead.
        var r = Ask(app, "\"op\":\"vsPlace\",\"sheet\":" + s2 + ",\"views\":[50]");
        Assert.Contains("1 duplicated", (string)r["text"]);
        var placed = ((ViewSheet)doc.GetElement(new ElementId(s2))).GetAllPlacedViews().Single();
        // The duplicate's name is the view name plus the target sheet's number.
        Assert.Equal("Level 1 - A101", doc.GetElement(placed).Name);
        // Id 50 is a view, not a sheet, so it cannot be the target.
        Assert.Equal("Choose a sheet.", (string)Ask(app, "\"op\":\"vsPlace\",\"sheet\":50,\"views\":[50]")["text"]);
    }

    [Fact]
    public void RenameSwapsSheetNumbersAndSkipsBlankNames()
    {
        var app = RouterTests.Open(out var doc);
        long s2 = (long)Ask(app, "\"op\":\"vsCreate\",\"rows\":[{\"num\":\"A101\",\"name\":\"Plans\"}]")["data"][0];
        // Sheets 60 and the new sheet swap numbers A100 and A101, so the rename must get past the
        // clash while one number is briefly in use twice. The blank name for view 50 is skipped.
        var r = Ask(app, "\"op\":\"vsRename\",\"items\":[{\"id\":60,\"num\":\"A101\"},{\"id\":" + s2 + ",\"num\":\"A100\"},{\"id\":50,\"name\":\" \"}]");
        // Two changes count: the two number swaps. The blank name is not counted.
        Assert.Equal("2 change(s) saved.", (string)r["text"]);
        Assert.Equal("A101", ((ViewSheet)doc.GetElement(new ElementId(60))).SheetNumber);
        Assert.Equal("Level 1", doc.GetElement(new ElementId(50)).Name);
    }

    [Fact]
    public void OrganiseSetsAParameterItAddsToViewsAndSheets()
    {
        var app = OpenWithSharedFile(out var doc, out _);
        // The "Status" parameter is added to the views and sheets, then set to "Issued" on both
        // ids.
        var r = Ask(app, "\"op\":\"vsOrg\",\"ids\":[50,60],\"param\":\"Status\",\"value\":\"Issued\"");
        Assert.True((bool)r["ok"], (string)r["text"]);
        Assert.Equal("Issued", doc.GetElement(new ElementId(50)).LookupParameter("Status").AsString());
        Assert.Equal("Issued", doc.GetElement(new ElementId(60)).LookupParameter("Status").AsString());
        // The lists show it as a column, with its value on the view.
        var info = Ask(app, "\"op\":\"vsInfo\"")["data"];
        // "pv" lists the extra parameter columns shown in the view and sheet lists.
        Assert.Contains("Status", info["pv"].Select(x => (string)x));
        Assert.Equal("Issued", (string)info["views"].Single(v => (long)v["id"] == 50)["p"]["Status"]);
        // Id 40 is neither a view nor a sheet, so the request is refused.
        Assert.Equal("Tick views or sheets first.", (string)Ask(app, "\"op\":\"vsOrg\",\"ids\":[40]")["text"]);
    }

    [Fact]
    public void DeleteKeepsTheActiveViewAndOpenChangesIt()
    {
        var app = RouterTests.Open(out var doc);
        // View 50 is the active view, so it cannot be deleted.
        Assert.Equal("The active view cannot be deleted - open another view first.", (string)Ask(app, "\"op\":\"vsDelete\",\"ids\":[50]")["text"]);
        // Opening sheet 60 makes it active, which frees view 50 for deletion.
        Assert.True((bool)Ask(app, "\"op\":\"vsOpen\",\"id\":60")["ok"]);
        Assert.Equal(60, app.ActiveUIDocument.ActiveView.Id.Value);
        Assert.True((bool)Ask(app, "\"op\":\"vsDelete\",\"ids\":[50]")["ok"]);
        Assert.Null(doc.GetElement(new ElementId(50)));
    }

    /// <summary>
    /// Calls a private static parser on Views that takes a Stream and returns rows of cell strings.
    /// </summary>
    static List<List<string>> Read(string method, Stream s) =>
        (List<List<string>>)typeof(Views).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { s });

    [Fact]
    public void SheetListsAreReadFromXlsxAndCsv()
    {
        var ms = new MemoryStream();
        // leaveOpen is true, so disposing the archive finishes the zip but keeps the MemoryStream
        // usable.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Put(string n, string x) { using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(x); }
            Put("xl/workbook.xml", "<workbook xmlns:r=\"rel\"><sheets><sheet name=\"S\" r:id=\"rId1\"/></sheets></workbook>");
            Put("xl/_rels/workbook.xml.rels", "<Relationships><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            // The second shared string is split over two rich-text runs, which must be joined.
            Put("xl/sharedStrings.xml", "<sst><si><t>A101</t></si><si><r><t>Ground </t></r><r><t>Floor</t></r></si></sst>");
            // Column B is absent, cell C1 points to shared string 1, and D1 holds the raw number
            // 1E2.
            Put("xl/worksheets/sheet1.xml", "<worksheet><sheetData><row><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\" t=\"s\"><v>1</v></c><c r=\"D1\"><v>1E2</v></c></row></sheetData></worksheet>");
        }
        // The stream is rewound so the parser reads the zip from its start.
        ms.Position = 0;
        // Cells are placed by column letter, so the missing B becomes "". The runs join to "Ground
        // Floor", and 1E2 reads as "100".
        Assert.Equal(new[] { "A101", "", "Ground Floor", "100" }, Read("ReadXlsx", ms)[0]);
        // Semicolon is the separator here. The quoted field keeps its own ';', and each doubled
        // quote "" becomes one quote.
        var csv = Read("ReadCsv", new MemoryStream(System.Text.Encoding.UTF8.GetBytes("A101;\"Plan; \"\"new\"\"\"\r\nA102;x,y\r\n")));
        Assert.Equal(new[] { "A101", "Plan; \"new\"" }, csv[0]);
        // The comma in "x,y" is not a separator in this input.
        Assert.Equal(new[] { "A102", "x,y" }, csv[1]);
    }

    [Fact]
    public void FileNamesFollowTheRule()
    {
        // The rule joins Sheet Number and Sheet Name with "_", and wraps the name in "(" and ")".
        var r = Ask(RouterTests.Open(out _), "\"op\":\"sheetsNames\",\"ids\":[60,50],\"rule\":[{\"p\":\"Sheet Number\",\"sep\":\"_\"},{\"p\":\"Sheet Name\",\"pre\":\"(\",\"suf\":\")\"}]");
        // Results follow the ids order. View 50 has neither sheet parameter, yet its separator,
        // prefix and suffix are still written, giving "_()".
        Assert.Equal(new[] { "A100_(Cover)", "_()" }, r["data"].Select(t => (string)t["f"]));
    }

    [Fact]
    public void EveryFormatIsWrittenUnderItsComputedName()
    {
        var app = RouterTests.Open(out _);
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // subfolders puts each format in its own upper-case folder. Files are named "number -
        // name" for sheets and by view name for views. "px" sets the image size.
        var r = Ask(app, "\"op\":\"sheetsExport\",\"ids\":[60,50],\"folder\":\"" + dir + "\",\"subfolders\":true," +
                         "\"formats\":{\"pdf\":{},\"dwg\":{},\"dxf\":{},\"img\":{\"px\":256},\"print\":{\"printer\":\"Microsoft Print to PDF\"}}");
        Assert.True((bool)r["ok"], (string)r["text"]);
        foreach (var f in new[] { "PDF/A100 - Cover.pdf", "PDF/Level 1.pdf", "DWG/A100 - Cover.dwg", "DXF/Level 1.dxf", "IMG/A100 - Cover.png" })
            Assert.True(File.Exists(Path.Combine(dir, f)), f);
        // Printing records a job of the form printer|DrawingSheet: name|…, and the test looks for
        // the Cover sheet's job.
        Assert.Contains(PrintManager.Jobs, j => j.StartsWith("Microsoft Print to PDF|DrawingSheet: Cover|"));
        // combine writes one file per format under combinedName, so two formats give two files.
        r = Ask(app, "\"op\":\"sheetsExport\",\"ids\":[60,50],\"folder\":\"" + dir + "\",\"combine\":true,\"combinedName\":\"Set\",\"formats\":{\"pdf\":{},\"dwf\":{}}");
        Assert.Equal(2, ((JArray)r["data"]["made"]).Count);
        Assert.True(File.Exists(Path.Combine(dir, "Set.pdf")) && File.Exists(Path.Combine(dir, "Set.dwf")));
    }

    [Fact]
    public void ExportNeedsViewsAFolderAndAPrinter()
    {
        var app = RouterTests.Open(out _);
        // Id 40 is not a sheet or view, so the request fails before the folder is checked.
        Assert.Equal("Select at least one sheet or view.", (string)Ask(app, "\"op\":\"sheetsExport\",\"ids\":[40],\"folder\":\"x\"")["text"]);
        Assert.Equal("Choose an output folder.", (string)Ask(app, "\"op\":\"sheetsExport\",\"ids\":[60]")["text"]);
        var r = Ask(app, "\"op\":\"sheetsExport\",\"ids\":[60],\"folder\":\"" + Path.GetTempPath() + "\",\"formats\":{\"print\":{}}");
        // A print format without a printer is reported in errs under the "Print:" prefix, not as
        // the reply's main text.
        Assert.Equal("Print: Choose a printer.", (string)r["data"]["errs"][0]);
    }
}
