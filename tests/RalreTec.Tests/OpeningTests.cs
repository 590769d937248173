/*
 * Checks the opening voids that ovRun places where pipes and ducts pass through walls and
 * ceilings, and how OnChanged moves a void after its element moves. Move stands in for the updater
 * by calling OnChanged inside the moving transaction, or leaves it out to make a void go stale.
 * Sizes are read in feet, and MM turns millimetre offsets into feet.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RalreTec;
using Xunit;

// Openings through Router.Reply and OnChanged on the sample model: pipe 47 rises through ceiling 42,
// rectangular duct 48 runs through wall 40.
public class OpeningTests
{
    /// <summary>
    /// Feet per millimetre, since Revit works in feet.
    /// </summary>
    const double MM = 1 / 304.8;

    static JObject Ask(UIApplication app, string ov) { var j = JObject.Parse(ov); j["app"] = "finish-detailer"; j["v"] = 3; return Router.Reply(app, j.ToString()); }
    /// <summary>
    /// Builds an ovRun request for the given categories, with walls and ceilings as hosts and
    /// cutting on; more is added to the end of the object.
    /// </summary>
    static string Run(string cats, string more = "") =>
        "{'op':'ovRun','cats':{" + cats + "},'hosts':['OST_Walls','OST_Ceilings'],'opt':{'cut':true}" + more + "}";
    /// <summary>
    /// The voids are the family instances whose family name starts with RALRETEC Void.
    /// </summary>
    static List<FamilyInstance> Voids(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
        .Where(f => f.Symbol.FamilyName.StartsWith("RALRETEC Void")).ToList();
    /// <summary>
    /// Reads a named parameter as a double, in feet.
    /// </summary>
    static double D(Element e, string n) => e.LookupParameter(n).AsDouble();

    static void Move(Document doc, long id, XYZ by, bool follow)
    {
        using (var t = new Transaction(doc, "move"))
        {
            t.Start();
            ElementTransformUtils.MoveElement(doc, new ElementId(id), by);
            // What OpeningUpdater does inside the transaction.
            if (follow) Openings.OnChanged(doc, new List<ElementId> { new ElementId(id) });
            t.Commit();
        }
    }

    [Fact]
    public void APipeThroughTheCeilingGetsAVoidThatCutsItAndFollowsThePipe()
    {
        var app = PanelTests.Open(out var doc);
        // With off 25, the void is 25 mm larger on each side of the pipe.
        var r = Ask(app, Run("'OST_PipeCurves':{'m':'p','s':'auto','off':25}"));
        Assert.True((bool)r["ok"], (string)r["text"]);
        var v = Voids(doc).Single();
        Assert.Equal("RALRETEC Void Floor Round", v.Symbol.FamilyName);
        // The 0.328 ft pipe plus 2 × 25 mm gives the diameter.
        Assert.Equal(0.328 + 50 * MM, D(v, "Diameter"), 6);
        // The ceiling is 8.795 to 9 ft at 7 ft north; the void rises from its underside.
        Assert.Equal(0.205, D(v, "Total Depth"), 3);
        Assert.True(((LocationPoint)v.Location).Point.IsAlmostEqualTo(new XYZ(10, 7, 8.795)));
        Assert.Equal(42, InstanceVoidCutUtils.GetElementsBeingCut(v).Single().Value);
        // The family's form follows those parameters: the void is the diameter across and the ceiling's depth up.
        var b = v.get_BoundingBox(null);
        Assert.Equal(0.328 + 50 * MM, b.Max.Y - b.Min.Y, 6);
        Assert.Equal(8.795, b.Min.Z, 3);
        Assert.Equal(9, b.Max.Z, 3);
        // The family file is saved as JSON, and its one form ties its size to the parameters.
        var saved = JObject.Parse(File.ReadAllText(Path.Combine(RalreTec.Licensing.Paths.FamiliesDir, "Openings", "RALRETEC Void Floor Round.rfa")));
        Assert.Equal(new[] { "Diameter", "Diameter", "Total Depth" }, saved["forms"].Single()["ties"].Select(t => (string)t["p"]).OrderBy(n => n));

        Move(doc, 47, new XYZ(2, 0, 0), true);
        Assert.True(((LocationPoint)v.Location).Point.IsAlmostEqualTo(new XYZ(12, 7, 8.795)));
        // After following the pipe, the void is listed as ok.
        Assert.Equal("ok", (string)Ask(app, "{'op':'ovList'}")["data"].Single()["now"]);
    }

    [Fact]
    public void TheShapeCanBeForcedAndAWallVoidFacesAlongTheWallsNormal()
    {
        var app = PanelTests.Open(out var doc);
        // The duct is forced round and the pipe square, with no offsets.
        Assert.True((bool)Ask(app, Run("'OST_DuctCurves':{'m':'p','s':'round','off':0},'OST_PipeCurves':{'m':'p','s':'rect','off':0}"))["ok"]);
        var duct = Voids(doc).Single(v => v.Symbol.FamilyName.Contains("Wall"));
        // The circle around the 1.312 x 0.656 ft duct, through wall 40 (on y = 0, 1.026 ft thick).
        Assert.Equal("RALRETEC Void Wall Round", duct.Symbol.FamilyName);
        // A circle round a 1.312 by 0.656 ft rectangle has its diagonal as diameter, about 1.467
        // ft.
        Assert.Equal(Math.Sqrt(1.312 * 1.312 + 0.656 * 0.656), D(duct, "Diameter"), 6);
        // The void's Y axis lies along the wall's normal, facing either way.
        Assert.True(duct.GetTransform().BasisY.IsAlmostEqualTo(new XYZ(0, -1, 0)) || duct.GetTransform().BasisY.IsAlmostEqualTo(XYZ.BasisY));
        // Half the depth along that axis from the location point reaches the wall's middle at (5,
        // 0, 4).
        var at = ((LocationPoint)duct.Location).Point + duct.GetTransform().BasisY * (D(duct, "Total Depth") / 2);
        Assert.True(at.IsAlmostEqualTo(new XYZ(5, 0, 4)));
        var box = duct.get_BoundingBox(null);
        Assert.Equal(D(duct, "Total Depth"), box.Max.Y - box.Min.Y, 6);
        Assert.Equal(D(duct, "Diameter"), box.Max.Z - box.Min.Z, 6);
        Assert.Equal(4, (box.Min.Z + box.Max.Z) / 2, 6);
        // The square around the pipe.
        var pipe = Voids(doc).Single(v => v.Symbol.FamilyName == "RALRETEC Void Floor Rect");
        // A square round the 0.328 ft pipe with no offset is 0.328 on each side.
        Assert.Equal(0.328, D(pipe, "Width"), 6);
        Assert.Equal(0.328, D(pipe, "Length"), 6);
    }

    [Fact]
    public void ABoxSizedVoidTakesTheDuctsWidthAcrossAndHeightUp()
    {
        var app = PanelTests.Open(out var doc);
        Assert.True((bool)Ask(app, Run("'OST_DuctCurves':{'m':'b','s':'auto','off':25}"))["ok"]);
        var v = Voids(doc).Single();
        // Box mode takes the duct's width and height, each plus 2 × 25 mm.
        Assert.Equal(1.312 + 50 * MM, D(v, "Width"), 6);
        Assert.Equal(0.656 + 50 * MM, D(v, "Height"), 6);
        // Its box: the width along the wall, the height up from the sill, through the wall's depth.
        var b = v.get_BoundingBox(null);
        Assert.Equal(1.312 + 50 * MM, b.Max.X - b.Min.X, 6);
        Assert.Equal(0.656 + 50 * MM, b.Max.Z - b.Min.Z, 6);
        Assert.Equal(D(v, "Total Depth"), b.Max.Y - b.Min.Y, 6);
    }

    [Fact]
    public void AVoidWhoseElementLeftIsListedClearAndGoesWithDel()
    {
        var app = PanelTests.Open(out var doc);
        // An empty category map is refused with a prompt.
        Assert.Equal("Choose the categories that pass through.", (string)Ask(app, "{'op':'ovRun','cats':{}}")["text"]);
        Ask(app, Run("'OST_PipeCurves':{'m':'p','s':'auto','off':0}"));
        // Moved off the ceiling with no updater to follow it.
        Move(doc, 47, new XYZ(0, 30, 0), false);
        // Without the updater, the void stays behind and is listed as clear.
        Assert.Equal("clear", (string)Ask(app, "{'op':'ovList'}")["data"].Single()["now"]);
        // Running again with del removes the clear void.
        var r = Ask(app, Run("'OST_PipeCurves':{'m':'p','s':'auto','off':0}", ",'del':true"));
        Assert.Equal(1, (int)r["data"]["removed"]);
        Assert.Empty(Voids(doc));
    }

    [Fact]
    public void TheSelfTestFindsEveryVoidWhereItExpects()
    {
        var app = PanelTests.Open(out _);
        // The self-test builds its own model from the template and reports PASS on success.
        var report = OpeningsSelfTest.Run(app.Application, "DefaultMetric.rte");
        Assert.True(report.StartsWith("PASS"), report);
    }
}
