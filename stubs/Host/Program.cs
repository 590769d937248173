// Stand-in for Revit (a CAD host that can't be had here) and for the tool page: opens a model file,
// answers one JSON request a line from standard input as FdWindow and FdHandler would, prints one
// JSON reply a line, and can run Split Layers and Paste Detail as Revit runs a ribbon command.
//   mono stubs/Host/bin/Debug/net48/Host.exe model.json [saved.json] < requests
// Host lines: {"host":"select","ids":[…]}, {"host":"pick","ids":[…]} (what a pick prompt answers),
// {"host":"split"}, {"host":"paste","file":"…"},
// {"host":"save","path":"…"}, {"host":"live","dir":"…"} (Live View: what it posts and publishes goes
// to that folder), {"host":"selftest","name":"tags"}, "openings" or "exterior" (with "stage", prints the self-test's report), {"host":"idle"} (Revit idles once Live View's half second has passed), {"host":"account","act":"trial|activate|deactivate|refresh",…};
// every other line is a page request. The licence files and config.json live in root/ beside the
// program (Paths.Root), whose config.json points the add-in at the stand-in server (stubs/Server).
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalreTec;
using RalreTec.Licensing;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Host.exe model.json [saved.json] < requests"); return 2; }
        Paths.Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "root");
        var app = new UIApplication(new Application());
        app.Application.FamilyTemplatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates");
        // Revit's family library, where the Sheet Maker looks for a tag family a project lacks.
        app.Application.LibraryPaths["Metric Library"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tags");
        // As App.OnStartup does: the Revit version, the family library's hooks, and the licence checked again in the background.
        Api.RevitVersion = app.Application.VersionNumber;
        Features.FamiliesNeedPro = FamCloud.NeedsPro;
        FamCloud.PreviewFromFile = FamLib.Preview;
        LicenseManager.RefreshInBackground();
        // The updaters App.OnStartup registers: openings follow their elements, smart tags their hosts.
        var ui = new UIControlledApplication(app.Application);
        OpeningUpdater.Register(ui);
        SmartTagUpdater.Register(ui);
        var doc = ModelFile.Load(app.Application, args[0]);
        app.ActiveUIDocument = new UIDocument(doc);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            Console.WriteLine(Answer(app, line).ToString(Formatting.None));
        }
        if (args.Length > 1) ModelFile.Save(doc, args[1]);
        return 0;
    }

    internal static JObject Answer(UIApplication app, string json)
    {
        JObject j = null;
        try { j = JObject.Parse(json); } catch { }
        if (j?["host"] != null) return Host(app, j);
        // The licence-state queries FdWindow.Gate answers itself; the account window and the
        // licence prompt are dialogs, so here aqLocked only reports whether a paid plan is active.
        string ask = (string)j?["op"];
        if (ask == "aqPlan" || ask == "aqLocked" || ask == "aqAccount")
            return new JObject { ["ok"] = ask != "aqLocked" || LicenseManager.IsPaid(), ["rid"] = j["rid"], ["op"] = ask, ["data"] = Features.PlanInfo() };
        // The licence gate, as FdWindow.Gate applies it; the prompt that could unlock it is a
        // dialog, so here a locked request is refused at once.
        string need = null;
        try { if (j != null) need = Features.ForRequest(j); } catch { }
        if (need != null && !(need == "materials" ? LicenseManager.MaterialsLeft() > 0 : LicenseManager.IsPaid()))
            return Features.Locked(j, need == "materials" ? "materials.unlimited" : need);
        string op = (string)j?["op"];
        if (op != null && Library.IsBackground(op)) return Library.RunBackground(json) ?? new JObject { ["ok"] = false };
        JObject reply;
        try { reply = Router.Reply(app, json); }
        catch (Exception ex) { reply = new JObject { ["ok"] = false, ["text"] = ex.Message }; }
        // A material is counted only once the call created one, as FdHandler counts it.
        if ((string)reply["op"] == "texCreate" && (bool?)reply["ok"] == true) LicenseManager.CountMaterial();
        return reply;
    }

    /// <summary>What the user does in Revit itself: select, run a ribbon command, save.</summary>
    static JObject Host(UIApplication app, JObject j)
    {
        var doc = app.ActiveUIDocument.Document;
        string m = "";
        switch ((string)j["host"])
        {
            case "select":
                app.ActiveUIDocument.Selection.SetElementIds(j["ids"].Select(t => new ElementId((long)t)).ToList());
                return new JObject { ["ok"] = true };
            case "pick":
                app.ActiveUIDocument.Selection.Picks = j["ids"].Select(t => new ElementId((long)t)).ToList();
                return new JObject { ["ok"] = true };
            case "split":
                var r = new SplitLayersCommand().Execute(new ExternalCommandData(app), ref m, new ElementSet());
                return new JObject { ["ok"] = r == Result.Succeeded, ["result"] = r.ToString() };
            case "paste":
                // PasteDetailCommand reads the system clipboard, which needs WPF; the clipboard here
                // is the file, handed on to Router.Run behind the same licence check.
                if (!LicenseManager.IsPaid()) return Features.Locked(j, "detail.paste");
                bool ok = Router.Run(app, File.ReadAllText((string)j["file"]), out string msg);
                return new JObject { ["ok"] = ok, ["text"] = msg };
            case "account":
                // What the buttons of the account window run.
                string text;
                bool done = (string)j["act"] switch
                {
                    "trial" => LicenseManager.StartTrial((string)j["email"], out text),
                    "activate" => LicenseManager.Activate((string)j["key"], out text),
                    "deactivate" => LicenseManager.Deactivate(out text),
                    _ => LicenseManager.Refresh(true, out text),
                };
                return new JObject { ["ok"] = done, ["text"] = text, ["plan"] = Features.PlanInfo() };
            case "live":
                // OpenLiveViewCommand opens a window; here the viewer is a folder.
                var sink = new FolderViewer((string)j["dir"]);
                LiveView.Open(app, sink);
                return new JObject { ["ok"] = true, ["posted"] = sink.New() };
            case "idle":
                Thread.Sleep(600);
                app.RaiseIdling();
                return new JObject { ["ok"] = true, ["posted"] = FolderViewer.Last?.New() };
            case "selftest":
                // The self-tests nothing in the add-in calls: each runs on a new project of its own.
                string report = (string)j["name"] switch
                {
                    "tags" => TagSelfTest.Run(app.Application, (string)j["template"] ?? "DefaultMetric.rte"),
                    "openings" => OpeningsSelfTest.Run(app.Application, (string)j["template"] ?? "DefaultMetric.rte"),
                    "exterior" => Drawings.SelfTestExterior(app.Application, (string)j["template"] ?? "DefaultMetric.rte", (string)j["stage"] ?? "sd"),
                    _ => "Unknown self-test."
                };
                return new JObject { ["ok"] = report.StartsWith("ALL PASS") || report.StartsWith("PASS"), ["report"] = report };
            case "save":
                ModelFile.Save(doc, (string)j["path"]);
                return new JObject { ["ok"] = true };
        }
        return new JObject { ["ok"] = false, ["text"] = "Unknown host command." };
    }
}

/// <summary>The Live View page's stand-in: each package published is written to the folder, each
/// message posted is kept (and written to posts.jsonl).</summary>
class FolderViewer : ILiveSink
{
    readonly string dir;
    readonly List<JObject> posted = new List<JObject>();
    int seen;
    public static FolderViewer Last;
    /// <summary>What was posted since the last call.</summary>
    public JArray New() { var r = new JArray(posted.Skip(seen)); seen = posted.Count; return r; }
    public FolderViewer(string d) { dir = d; Directory.CreateDirectory(d); Last = this; }
    public void Post(JObject msg)
    {
        posted.Add(msg);
        File.AppendAllText(Path.Combine(dir, "posts.jsonl"), msg.ToString(Formatting.None) + "\n");
    }
    public void Publish(string name, byte[] data) => File.WriteAllBytes(Path.Combine(dir, name), data);
    public void Unpublish(string name) => File.Delete(Path.Combine(dir, name));
}
