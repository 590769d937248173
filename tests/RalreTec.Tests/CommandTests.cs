using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalreTec;
using Xunit;

public class CommandTests
{
    [Fact]
    public void SplitLayersMakesAWallPerLayer()
    {
        var app = RouterTests.Open(out var doc);
        app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { new ElementId(40) });
        string m = "";
        Assert.Equal(Result.Succeeded, new SplitLayersCommand().Execute(new ExternalCommandData(app), ref m, new ElementSet()));
        var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
        Assert.Equal(3, walls.Count);
        Assert.All(walls, w => Assert.Equal(1, w.WallType.GetCompoundStructure().LayerCount));
        // Each new wall stands where its layer stood: brick outside, gypsum inside.
        var ys = walls.OrderBy(w => w.WallType.Name).Select(w => ((LocationCurve)w.Location).Curve.GetEndPoint(0).Y).ToList();
        Assert.True(Math.Abs(ys[0] - ys[2]) > 0.5);
    }

    [Fact]
    public void PastedDetailPayloadDrawsADraftingView()
    {
        var app = RouterTests.Open(out var doc);
        var clip = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "paste.json"));
        Assert.True(Router.Run(app, clip, out string msg), msg);
        var v = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>().Single();
        Assert.Equal("FD - Wall - Brick", v.Name);
        Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).Count());
    }
}
