/*
 * Hosts the web tool pages in WPF windows, one per page key, and routes each page request to one
 * of three places: licence queries answered at once, library work on a background task, or model
 * calls queued for Revit's API thread through a single shared external event. A request first
 * passes the licence gate, which may answer it, refuse it, or hold it until a licence prompt
 * succeeds. Queued items carry their originating window, so the handler replies to that window and
 * hides and reshows it around an object pick. Windows hide instead of closing until Shutdown or a
 * failed host forces them closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalreTec.Licensing;

namespace RalreTec
{
    /// <summary>
    /// Carries JSON from the web UI onto Revit's API thread. Keeps a REFERENCE to the window it
    /// came from, so a second window can never wire its requests into another one's UI.
    /// </summary>
    public class FdHandler : IExternalEventHandler
    {
        /// <summary>
        /// Enqueued by Dispatch and drained by Execute on Revit's API thread; one raised event
        /// handles every request queued up to that point, in order.
        /// </summary>
        public readonly System.Collections.Concurrent.ConcurrentQueue<KeyValuePair<FdWindow, string>> Queue
            = new System.Collections.Concurrent.ConcurrentQueue<KeyValuePair<FdWindow, string>>();

        /// <summary>
        /// Each item runs as: set pick hooks, route, count a created material, clear hooks, reply;
        /// a throwing router becomes an ok=false reply carrying the message, so the page always
        /// gets an answer.
        /// </summary>
        public void Execute(UIApplication app)
        {
            while (Queue.TryDequeue(out KeyValuePair<FdWindow, string> item))
            {
                FdWindow win = item.Key;

                // Hide the asking window only while Revit picks an object for it, then show
                // that same window again.
                ModelBuilder.PrePick  = () => win.HideTemp();
                ModelBuilder.PostPick = () => win.ShowAgain();

                JObject reply;
                try { reply = Router.Reply(app, item.Value); }
                catch (Exception ex)
                {
                    // The reply echoes the request's rid and op, so the page can match it.
                    JObject q = null; try { q = JObject.Parse(item.Value); } catch { }
                    reply = new JObject { ["ok"] = false, ["text"] = ex.Message, ["rid"] = q?["rid"], ["op"] = q?["op"] };
                }

                // Count a material only once the call actually created one.
                if ((string)reply["op"] == "texCreate" && (bool?)reply["ok"] == true)
                    LicenseManager.CountMaterial();

                // Clearing the hooks after each item stops the next queued request from hiding or
                // showing this window.
                ModelBuilder.PrePick = null;
                ModelBuilder.PostPick = null;

                // Reply to the window that asked, not whichever one happens to be active now.
                win.Send(reply.ToString(Formatting.None));
            }
        }

        public string GetName() { return "RALRETEC"; }
    }

    /// <summary>
    /// Shared companion window hosting the web UI (WebView2). One instance per PAGE, keyed by
    /// name ("detailer" / "layers" / "tags" / "facade" / ...) — so several tools can run
    /// side by side.
    /// </summary>
    public class FdWindow : Window
    {
        /// <summary>Open pages, by key. One window per key, never a single shared instance.</summary>
        static readonly Dictionary<string, FdWindow> wins = new Dictionary<string, FdWindow>();
        /// <summary>
        /// One handler and one external event serve every window; evt stays null until the first
        /// Open creates it.
        /// </summary>
        static readonly FdHandler handler = new FdHandler();
        static ExternalEvent evt;
        /// <summary>
        /// Set by Shutdown so the Closing handler lets every window close instead of hiding it.
        /// </summary>
        static bool appClosing;

        const string Page = "RALRETEC.html";
        /// <summary>
        /// The web folder beside the add-in assembly; both the embedded host and the browser
        /// fallback in Fail load the page from here.
        /// </summary>
        static string WebDir { get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "web"); } }

        // Each page key: its title and its size. All pages live in RALRETEC.html.
        static readonly Dictionary<string, Tuple<string, int, int>> Pages = new Dictionary<string, Tuple<string, int, int>>
        {
            { "detailer", Tuple.Create("RALRETEC · Finish Details", 1360, 900) },
            { "layers",   Tuple.Create("RALRETEC · Edit Type Layers", 1100, 760) },
            { "patterns", Tuple.Create("RALRETEC · Model Patterns", 1240, 820) },
            { "names",    Tuple.Create("RALRETEC · Family & Type Names", 1150, 820) },
            { "join",     Tuple.Create("RALRETEC · Join / Unjoin", 1000, 780) },
            { "sheets",   Tuple.Create("RALRETEC · Sheets & Export", 1280, 860) },
            { "materials",Tuple.Create("RALRETEC · Material Library", 1300, 880) },
            { "tags",     Tuple.Create("RALRETEC · Tag Library", 1240, 860) },
            { "params",   Tuple.Create("RALRETEC · Shared Parameters", 1240, 820) },
            { "views",    Tuple.Create("RALRETEC · Views & Sheets", 1320, 880) },
            { "inplace",  Tuple.Create("RALRETEC · In-Place to Family", 900, 720) },
            { "openings", Tuple.Create("RALRETEC · Openings", 1360, 880) },
            { "facade",   Tuple.Create("RALRETEC · Facade Patterns", 1380, 900) },
            { "drawings", Tuple.Create("RALRETEC · Sheet Maker", 1440, 920) },
            { "codes",    Tuple.Create("RALRETEC · Code Reference", 1320, 880) },
            { "families", Tuple.Create("RALRETEC · Family Library", 1380, 900) },
        };

        /// <summary>Opens (or raises) the window for <paramref name="key"/>.</summary>
        public static void Open(UIApplication app, string key)
        {
            if (evt == null) evt = ExternalEvent.Create(handler);
            // If the constructor fails, Fail runs before this assignment, so the failed window is
            // stored here briefly and removed by the next line.
            if (!wins.TryGetValue(key, out FdWindow w) || w.failed) { w = new FdWindow(app, key); wins[key] = w; }
            if (w.failed) { wins.Remove(key); return; }
            w.Show();
            // Show does not restore a minimized window, so the state is reset before Activate
            // brings it forward.
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Activate();
        }

        /// <summary>Tears the window(s) down on application shutdown (not just on close).</summary>
        public static void Shutdown()
        {
            // Must be set before the windows close, otherwise the Closing handler would cancel
            // each close and just hide them.
            appClosing = true;
            foreach (FdWindow w in new List<FdWindow>(wins.Values))
            {
                // A failure on one window is swallowed so the remaining windows are still disposed
                // and closed.
                try { w.force = true; w.host?.Dispose(); w.Close(); }
                catch { /* already closed */ }
            }
            wins.Clear();
        }

        /// <summary>Push a JSON event into page <paramref name="key"/>'s WebView only.</summary>
        public static void Push(string key, string json)
        {
            // Never creates a window: an event for a page that is not open, or whose host failed,
            // is dropped.
            if (wins.TryGetValue(key, out FdWindow w) && !w.failed) w.Send(json);
        }

        /// <summary>
        /// Does nothing when host is null, as after a failed CreateHost, and swallows post errors
        /// so a reply never throws back into the handler or a dispatcher callback.
        /// </summary>
        public void Send(string json) { try { if (host != null) host.Post(json); } catch { } }

        // The handler binds them to this window's own pick, not to whichever window runs last.
        public void HideTemp()  { if (IsVisible) { Hide(); hiddenForPick = true; } }
        /// <summary>
        /// HideTemp sets the flag only when it actually hid a visible window, so a window the user
        /// had already hidden stays hidden after the pick.
        /// </summary>
        public void ShowAgain() { if (hiddenForPick) { hiddenForPick = false; Show(); } }
        bool hiddenForPick;                // true while the window is out of the way for a Revit pick

        IHostView host;
        readonly string key;
        /// <summary>
        /// Sets title, size and owner, installs the hide-on-close rule, then creates the browser
        /// host; if that throws, Fail reports it and closes the window, leaving failed set for Open
        /// to check.
        /// </summary>
        private FdWindow(UIApplication app, string key)
        {
            this.key = key;
            Tuple<string, int, int> p;
            if (!Pages.TryGetValue(key, out p)) p = Tuple.Create("RALRETEC", 1200, 820);
            Title = p.Item1; Width = p.Item2; Height = p.Item3;

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Theme.Apply(this);
            // Owning the window by Revit's main window keeps it above Revit; if setting the owner
            // throws, the window simply stays unowned.
            try { new WindowInteropHelper(this).Owner = app.MainWindowHandle; } catch { }

            // Hide on X instead of destroying the window, unless it is being forced closed.
            Closing += (s, e) => { if (force || appClosing) return; e.Cancel = true; Hide(); };

            try
            {
                host = CreateHost();
                Content = host.View;
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
            }
        }

        /// <summary>Kept out of line so the WebView2 assemblies are only loaded here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IHostView CreateHost()
        {
            // Browser profile data lives in one per-user folder under local application data,
            // shared by every page window.
            string udf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FinishDetailer", "WebView2");
            // The .tex thumbnail previews are served from their own mapped folder.
            try { Directory.CreateDirectory(Library.TexDir); } catch { }
            // Every page is the same HTML file: "detailer" loads it bare, any other key adds a
            // fragment, e.g. "RALRETEC.html#facade".
            return new WebHost(WebDir, udf, Page + (key == "detailer" ? "" : "#" + key),
                OnMessage, Fail, Library.TexDir);
        }

        /// <summary>What the paywall prints (Features.PlanInfo).</summary>
        static JObject PlanInfo() => Features.PlanInfo();

        /// <summary>
        /// Tell every open page what plan this is, so a page opened before the trial or key
        /// resolved shows the current plan.
        /// </summary>
        public static void PushPlan()
        {
            try
            {
                // BeginInvoke runs each send on that window's own thread; x gives each lambda its
                // own window, and the loop walks a copy of the map.
                foreach (FdWindow w in new List<FdWindow>(wins.Values)) { FdWindow x = w; x.Dispatcher.BeginInvoke((Action)(() => x.SendPlan())); }
            }
            catch { }
        }

        /// <summary>
        /// A failed window is skipped.
        /// </summary>
        private void SendPlan() { if (!failed) Send(new JObject { ["evt"] = "plan", ["plan"] = PlanInfo() }.ToString(Formatting.None)); }

        /// <summary>
        /// The licence chokepoint. Every request a page sends arrives here first. Returns false
        /// when the call has been intercepted.
        /// </summary>
        private bool Gate(JObject j, Action proceed)
        {
            // A request without "op" leaves this null and falls through to the feature check
            // below.
            string op = (string)j["op"];

            // License-state queries. They never change the model and are answered right here.
            if (op == "aqPlan")
            {
                // No count attached: reading your plan must never cost a call against a free
                // one, even on a tool page.
                Send(new JObject { ["ok"] = true, ["rid"] = j["rid"], ["op"] = op, ["data"] = PlanInfo() }.ToString(Formatting.None));
                return false;
            }
            if (op == "aqAccount")
            {
                AccountWindow.Open();
                Send(new JObject { ["ok"] = true, ["rid"] = j["rid"], ["op"] = op, ["text"] = "" }.ToString(Formatting.None));
                return false;
            }
            // The paywall asking whether it may unlock what it names — once a key is in, the same
            // screen is the upgrade path.
            if (op == "aqLocked")
            {
                string want = (string)j["feature"];
                // rid and op are captured here because the reply is built later on the Dispatcher,
                // after this method has returned.
                var rid = j["rid"]; var o2 = op;
                // The license prompt is a dialog, so it runs on this window's Dispatcher.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A known feature name runs the licence prompt for that feature; a missing or
                    // unknown one only reports whether a paid plan is active.
                    bool ok = Features.Names.ContainsKey(want ?? "") ? License.Require(want, this) : LicenseManager.IsPaid();
                    Send(new JObject { ["ok"] = ok, ["rid"] = rid, ["op"] = o2, ["data"] = PlanInfo(), ["text"] = "" }.ToString(Formatting.None));
                }));
                return false;
            }

            // A request that maps to no feature, or whose lookup throws, passes straight through.
            string need = null;
            try { need = Features.ForRequest(j); } catch { }
            if (need == null) return true;
            // Material requests pass while the monthly count is above zero, whatever the plan;
            // every other gated feature needs a paid plan.
            if (need == "materials") { if (LicenseManager.MaterialsLeft() > 0) return true; }
            else if (LicenseManager.IsPaid()) return true;

            // With no materials left, the prompt asks for "materials.unlimited" instead, and a
            // refusal reports that same name.
            string shown = need == "materials" ? "materials.unlimited" : need;
            // Returning false hands the decision to the prompt: on success proceed dispatches the
            // original request, otherwise the page gets the Locked reply.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (License.Require(shown, this)) proceed();
                else Send(Features.Locked(j, shown).ToString(Formatting.None));
            }));
            return false;
        }

        private void OnMessage(string json)
        {
            // Anything that is not a JSON object is dropped without a reply.
            if (string.IsNullOrEmpty(json) || json[0] != '{') return;
            JObject j = null;
            try { j = JObject.Parse(json); } catch { }
            // JSON that fails to parse skips the gate and is dispatched as is; a parsed request is
            // dispatched only when Gate returns true, since false means Gate answered or deferred
            // it.
            if (j != null && !Gate(j, () => Dispatch(json))) return;
            Dispatch(json);
        }

        private void Dispatch(string json)
        {
            // Library work runs OFF the API thread and replies back on this window's own
            // Dispatcher. Revit-API messages still go via the ExternalEvent.
            string op = null;
            try { op = (string)JObject.Parse(json)["op"]; } catch { }
            if (op != null && Library.IsBackground(op))
            {
                Task.Run(() => Library.RunBackground(json)).ContinueWith(t =>
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // A null result or a failed background call still produces an ok=false
                        // reply for the page, carrying the request's rid and op.
                        JObject r = (t.Status == TaskStatus.RanToCompletion ? t.Result : null) ?? new JObject { ["ok"] = false,
                            ["text"] = t.Exception?.GetBaseException().Message ?? "Failed.", ["rid"] = JObject.Parse(json)["rid"], ["op"] = op };
                        Send(r.ToString(Formatting.None));
                    })));
                return;
            }
            // The window travels with the request so FdHandler replies to it; while evt is null
            // the request just waits in the queue for a later Raise.
            handler.Queue.Enqueue(new KeyValuePair<FdWindow, string>(this, json));
            if (evt != null) evt.Raise();
        }

        bool failed;                        // a host that failed to start can't come back this session
        bool force;                         // the X on a failed host really should close it

        /// <summary>
        /// Runs at most once per window: marks it failed and force-closable, hides it, explains the
        /// error, opens the page in the system browser for "detailer" only, then drops its own
        /// entry and closes.
        /// </summary>
        private void Fail(string reason)
        {
            if (failed) return;
            failed = true; force = true;
            try { Hide(); } catch { }
            string html = Path.Combine(WebDir, Page);
            TaskDialog.Show("RALRETEC",
                "The embedded browser (WebView2) could not start:\n" + reason +
                (key == "detailer"
                    ? "\n\nFinish Details will open in your normal browser instead. There use “Copy for Revit”, then in Revit run Paste Detail."
                    : "\n\nThis tool needs the embedded browser.") +
                "\nInstall the Microsoft Edge WebView2 Runtime to fix this.");
            if (key == "detailer")
                try { System.Diagnostics.Process.Start(new ProcessStartInfo(html) { UseShellExecute = true }); } catch { }

            FdWindow w;
            // Removes the entry only when it is this window, so a newer window under the same key
            // is left in place.
            if (wins.TryGetValue(key, out w) && w == this) wins.Remove(key);
            try { Close(); } catch { }
        }
    }
}
