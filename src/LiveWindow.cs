/*
 * Opens one viewer window on a dedicated STA thread, hosts an embedded browser page inside it, and
 * links that page to the host through virtual-host file mappings, a resource handler for data
 * requests and a two-way message channel. Open blocks the caller until the window exists or has
 * failed, and it records the window in the static Current property, which is shared with CloseAll
 * and the error handler. The browser starts after the window's Loaded event. Outgoing messages are
 * queued until navigation completes. Incoming messages go through Handle, which answers licence,
 * image-chunk and maximize messages itself and forwards the rest to OnMessage. Saving renders,
 * PDFs and markup first passes a licence check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    /// <summary>
    /// A live AR/VR viewer window running on its OWN STA thread.
    /// Revit stays fully usable. From Revit you can:
    ///   Publish(name, bytes) -> served as https://data.ralretec/p/{name}
    ///   Eval(js) / Post(json) -> run JS in your page, result or messages come back OnMessage
    /// </summary>
    public class LiveWindow : Window, ILiveSink
    {
        /// <summary>
        /// Holds the most recently started window thread. Once Dispatcher.Run returns after close,
        /// that thread ends.
        /// </summary>
        static Thread thread;
        /// <summary>
        /// Set on the window thread only after setup succeeds. On close it is cleared only if it
        /// still points at that same window, so a later window is never unregistered by an earlier
        /// one's teardown.
        /// </summary>
        public static LiveWindow Current { get; private set; }

        /// <summary>One Live View at a time: a second call brings the open window to the front.</summary>
        public static LiveWindow Open(string webDir, string title, Action<LiveWindow> setup)
        {
            // Read once into a local, so the check and the activation below act on the same
            // instance even if the window thread clears Current meanwhile.
            var existing = Current;
            if (existing != null)
            {
                // The existing window belongs to another thread, so it is touched only through its
                // dispatcher. BeginInvoke returns at once, and the caller gets the window back
                // without waiting for it to come forward.
                existing.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Maximized;
                    existing.Show();
                    existing.Activate();
                }));
                return existing;
            }
            // Written by the window thread and read here after ev.Wait. The wait orders the writes
            // before the reads.
            LiveWindow made = null;
            Exception err = null;
            var ev = new ManualResetEventSlim();
            LiveLog.HookProcess();
            LiveLog.Info("Opening Live View window (" + RuntimeInfo() + ")");
            // Order on the new thread: hook dispatcher errors, build the window, run setup,
            // register it, show it, signal the caller, then run the dispatcher loop until
            // BeginInvokeShutdown in the Closed handler ends it.
            thread = new Thread(() =>
            {
                try
                {
                    // CurrentDispatcher creates this thread's dispatcher on first use, so the
                    // handler is attached to the dispatcher that Run drives below.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += OnDispatcherError;
                }
                catch
                {
                }
                try
                {
                    made = new LiveWindow(webDir, title);
                    // Setup runs before Show and before Current is set. Callbacks such as
                    // OnMessage and TexturePath are therefore wired before Loaded starts the
                    // browser, and a throwing setup leaves no window registered.
                    if (setup != null) setup(made);
                    Current = made;
                    made.Closed += delegate
                    {
                        // Each step is guarded so one failure never stops the rest of the teardown.
                        if (Current == made) Current = null;
                        try { if (made.Closed2 != null) made.Closed2(); }
                        catch (Exception e2) { LiveLog.Error("Closed", e2); }
                        // Disposed after Closed2 has run.
                        try { made.wv.Dispose(); } catch { }
                        // Ends Dispatcher.Run below so the thread can exit. The shutdown is queued
                        // at Background priority, so work already queued at higher priorities runs
                        // first.
                        try { System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background); } catch { }
                        LiveLog.Info("Live View window closed");
                    };
                    made.Show();
                }
                catch (Exception e)
                {
                    err = e;
                    LiveLog.Error("Create window", e);
                }
                // Signalled on success and on failure alike, so the wait in Open always returns.
                ev.Set();
                // The message loop starts only if creation succeeded. Otherwise the thread ends
                // here.
                if (err == null)
                {
                    try { System.Windows.Threading.Dispatcher.Run(); }
                    catch (Exception e) { LiveLog.Error("Window thread", e); }
                }
            });
            // WPF windows require a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the host process alive when the process
            // exits.
            thread.IsBackground = true;
            thread.Name = "RALRETEC Live View";
            thread.Start();
            // The caller is blocked until the window has been shown or creation has thrown.
            ev.Wait();
            // Creation errors surface on the caller's thread rather than only in the log.
            if (err != null) throw err;
            return made;
        }

        // ---- crash containment ------------------------------------------------------
        // The Live View window runs on its own STA thread. An exception out of any
        // WPF/WebView2 event handler is handled here: it is written to the log,
        // reported to the page, and the window survives.
        static void OnDispatcherError(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the dispatcher loop, and so the window, running.
            e.Handled = true;
            LiveLog.Error("Live View window thread", e.Exception);
            try
            {
                // After close Current is null, and the error is only logged.
                var w = Current;
                if (w == null) return;
                var o = new JObject();
                o["t"] = "status";
                o["text"] = "Live View error: " + e.Exception.Message + "  (details: " + LiveLog.FilePath + ")";
                o["busy"] = false;
                // Post marshals to the dispatcher and queues the message if the page has not
                // finished loading.
                w.Post(o);
            }
            catch
            {
            }
        }

        // Version and location of the WebView2 wrapper actually loaded, and the .NET
        // version, written to the log.
        static string RuntimeInfo()
        {
            try
            {
                // Describes the wrapper assembly actually loaded at run time, not the one
                // referenced at build time.
                var asm = typeof(Microsoft.Web.WebView2.Core.CoreWebView2Environment).Assembly;
                return "WebView2 managed " + asm.GetName().Version + " from " + asm.Location +
                    ", .NET " + Environment.Version;
            }
            catch (Exception e) { return "WebView2 managed: " + e.GetType().Name + " " + e.Message; }
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so CloseAll returns after Close and its Closed
        /// teardown have run. A failure, for example once the dispatcher has shut down, is ignored.
        /// </summary>
        public static void CloseAll()
        {
            var w = Current;
            if (w == null) return;
            try { w.Dispatcher.Invoke(new Action(() => w.Close())); } catch { }
        }

        [DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Created during construction, which happens on the window thread, so the control belongs
        /// to that thread.
        /// </summary>
        readonly WebView2 wv = new WebView2();
        /// <summary>
        /// Concurrent, so Publish and Unpublish from the host side need no lock against reads in
        /// OnResource.
        /// </summary>
        readonly ConcurrentDictionary<string, byte[]> blobs = new ConcurrentDictionary<string, byte[]>();
        /// <summary>
        /// Messages posted before navigation completes. They are drained in order in
        /// NavigationCompleted.
        /// </summary>
        readonly ConcurrentQueue<string> pending = new ConcurrentQueue<string>();
        /// <summary>
        /// Partially received images, keyed by id. Each slot holds one chunk. Accessed only from
        /// Handle on the window thread.
        /// </summary>
        readonly Dictionary<string, StringBuilder[]> images = new Dictionary<string, StringBuilder[]>();

        readonly string webDir;
        /// <summary>
        /// Set on the window thread when navigation completes, and read in Post's dispatched action
        /// on the same thread.
        /// </summary>
        bool ready;

        // Callbacks wired by the Revit side.
        public Action<JObject> OnMessage;
        /// <summary>
        /// Maps a texture name to a file path. A null delegate, a null result or a missing file
        /// gives the page a 404.
        /// </summary>
        public Func<string, string> TexturePath;
        /// <summary>
        /// Called during teardown, before the browser control is disposed.
        /// </summary>
        public Action Closed2;
        /// <summary>
        /// Receives the suggested file name and the kind, and returns a path, or null for no save.
        /// When it is unset, a SaveFileDialog is shown instead.
        /// </summary>
        public Func<string, string, string> PickSavePath;

        LiveWindow(string webDir, string title)
        {
            this.webDir = webDir;
            Title = title;
            Width = 1480; Height = 900; MinWidth = 640; MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Theme.Apply(this);
            ShowInTaskbar = true;
            try
            {
                // The icon is looked up in an "icons" folder next to the web folder, that is,
                // inside its parent.
                string ico = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(webDir), "icons", "live32.png");
                if (System.IO.File.Exists(ico)) Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ico));
            }
            catch { }
            Content = wv;
            // Colour shown before the page paints.
            wv.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 0xF8, 0xFA, 0xFC);
            // The title bar is styled once the native window handle exists, which
            // DwmSetWindowAttribute needs.
            SourceInitialized += delegate { DarkTitleBar(); };
            // The browser starts only after the window is loaded.
            Loaded += OnLoaded;
        }

        void OnLoaded(object s, RoutedEventArgs e)
        {
            try
            {
                // Faults from the async start are seen on the thread pool and sent back to the
                // dispatcher, because Fail shows a dialog owned by the window. A failure to load
                // the WebView2 assembly appears when StartBrowser is compiled, at this call, and
                // is caught below.
                StartBrowser().ContinueWith(t =>
                {
                    if (t.IsFaulted)
                        Dispatcher.BeginInvoke(new Action(delegate { Fail(t.Exception.GetBaseException()); }));
                }, TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        // Creates the WebView2 environment with its own user-data folder and starts the page.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        async Task StartBrowser()
        {
            // Private folder, so nothing mixes with the user's normal browser data.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RALRETEC", "LiveView", "WebView2");
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(folder);
            // A null browser folder makes WebView2 use the installed runtime.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, folder,
                MakeOptions("--enable-gpu-rasterization --ignore-gpu-blocklist"));
            // wv.CoreWebView2 stays null until this completes, so Init must come after it. The
            // await resumes on the window's dispatcher, so Init runs on the window thread.
            await wv.EnsureCoreWebView2Async(env);

            Init();
            LiveLog.Info("WebView2 ready, browser " + SafeBrowserVersion(env));
        }

        static string SafeBrowserVersion(CoreWebView2Environment env)
        {
            // The version is only logged, so a failure gives "?" rather than an error.
            try { return env.BrowserVersionString; } catch { return "?"; }
        }

        // Builds the options through whichever constructor this WebView2 SDK version has,
        // filling every parameter with its default, then sets the browser arguments.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static CoreWebView2EnvironmentOptions MakeOptions(string args)
        {
            try
            {
                Type t = typeof(CoreWebView2EnvironmentOptions);
                // Constructors are tried from fewest parameters up, and the first one that
                // constructs successfully is used.
                foreach (var ctor in t.GetConstructors().OrderBy(x => x.GetParameters().Length))
                {
                    try
                    {
                        var parms = ctor.GetParameters();
                        object[] vals = new object[parms.Length];
                        for (int i = 0; i < parms.Length; i++)
                        {
                            Type p = parms[i].ParameterType;
                            // Reflection reports a missing default as DBNull or Type.Missing.
                            // Those, and null defaults, become the type's zero value for value
                            // types and null for reference types.
                            object d = parms[i].HasDefaultValue ? parms[i].DefaultValue : null;
                            if (d == null || d is DBNull || d == Type.Missing)
                                d = p.IsValueType ? Activator.CreateInstance(p) : null;
                            else if (p.IsEnum && !p.IsInstanceOfType(d))
                                d = Enum.ToObject(p, d);
                            // Enum defaults that reflection reports as their underlying number
                            // were converted back to the enum type just above.
                            vals[i] = d;
                        }
                        var o = (CoreWebView2EnvironmentOptions)ctor.Invoke(vals);
                        // The property is looked up by name. If it is absent or read-only, the
                        // options are returned without the extra arguments.
                        var prop = t.GetProperty("AdditionalBrowserArguments");
                        if (prop != null && prop.CanWrite) prop.SetValue(o, args, null);
                        return o;
                    }
                    catch (Exception e) { LiveLog.Error("WebView2 options ctor " + ctor, e); }
                }
            }
            catch (Exception e) { LiveLog.Error("WebView2 options", e); }
            return null; // null uses the runtime default rather than failing
        }

        /// <summary>
        /// Logs the error, then shows a warning owned by this window.
        /// </summary>
        void Fail(Exception ex)
        {
            // Tell the user and close, rather than leave a window with a dead page.
            LiveLog.Error("WebView2 start", ex);
            try
            {
                System.Windows.MessageBox.Show(this,
                    "The embedded browser (Microsoft Edge WebView2) could not start:\n" + ex.Message +
                    "\n\nDetails: " + LiveLog.FilePath + "\n\nInstall the Microsoft Edge WebView2 Runtime and try again.",
                    "RALRETEC Live View", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            catch { }
            // Close runs the Closed teardown, which shuts down the dispatcher and ends the window
            // thread.
            try { Close(); } catch { }
        }

        void Init()
        {
            CoreWebView2 c = wv.CoreWebView2;
            CoreWebView2Settings s = c.Settings;
            s.AreDefaultContextMenusEnabled = false;
            // Developer tools are enabled only when a devtools.flag file sits in the web folder.
            s.AreDevToolsEnabled = File.Exists(Path.Combine(webDir, "devtools.flag"));
            s.IsZoomControlEnabled = false;
            s.IsStatusBarEnabled = false;
            // The page receives the keys the browser would otherwise handle itself.
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsPinchZoomEnabled = false;

            // Local pages are served from the web folder (and its parent) under virtual hosts.
            c.SetVirtualHostNameToFolderMapping("live.ralretec", webDir, CoreWebView2HostResourceAccessKind.Allow);
            // Trimming first matters. GetDirectoryName of "a\web\" is "a\web", but of "a\web" it
            // is "a", the parent wanted here. A failure leaves only the main host mapped.
            try { c.SetVirtualHostNameToFolderMapping("aq.ralretec", Path.GetDirectoryName(webDir.TrimEnd('\\', '/')), CoreWebView2HostResourceAccessKind.Allow); }
            catch { }
            // Only requests to this host reach OnResource. The other two hosts are served straight
            // from their folders.
            c.AddWebResourceRequestedFilter("https://data.ralretec/*", CoreWebView2WebResourceContext.All);
            c.WebResourceRequested += OnResource;

            c.WebMessageReceived += (s2, a) =>
            {
                string raw = null;
                try { raw = a.TryGetWebMessageAsString(); } catch { }
                // Non-string messages, where TryGetWebMessageAsString throws, empty strings and
                // anything not starting with '{', such as JSON arrays, are ignored.
                if (string.IsNullOrEmpty(raw) || raw[0] != '{') return;
                // One bad message must never take the pipeline down.
                JObject j;
                try { j = JObject.Parse(raw); } catch { return; }
                try { Handle(j); }
                catch (Exception e) { LiveLog.Error("Page message", e); }
            };
            c.NavigationCompleted += (s2, a) =>
            {
                try
                {
                    // Set even when navigation fails, so the queue still drains. The handler also
                    // runs on every later navigation, such as a reload.
                    ready = true;
                    if (!a.IsSuccess) LiveLog.Info("Navigation failed: " + a.WebErrorStatus);
                    string m;
                    while (pending.TryDequeue(out m)) c.PostWebMessageAsString(m);
                }
                catch (Exception e) { LiveLog.Error("NavigationCompleted", e); }
            };
            // Navigation starts only after the mappings, the resource filter and both handlers are
            // in place, so no early request or message is missed.
            c.Navigate("https://live.ralretec/index.html");
        }

        // ---- entitlement lock -------------------------------------------------------
        // Saving a high-resolution render, a PDF or a markup is gated here, on the Revit
        // side, where the licence is held; the page only presents the lock.

        // Sends the current plan to the page.
        void PostPlan()
        {
            try
            {
                // Sends the plan as evaluated at this moment. Any failure is ignored, and the page
                // keeps its last plan.
                Post(new JObject { ["t"] = "plan", ["plan"] = Licensing.LicenseManager.Evaluate().ToJson() });
            }
            catch { }
        }

        bool planHooked; // one subscription per window however many times ready arrives

        /// <summary>
        /// Subscribes to licence changes so the page receives a fresh plan whenever the licence
        /// changes.
        /// </summary>
        void HookPlan()
        {
            if (planHooked) return;
            planHooked = true;
            // Marshalled to the window's dispatcher, so PostPlan runs on the window thread
            // whichever thread raises Changed.
            Action on = () =>
            {
                try { Dispatcher.BeginInvoke(new Action(PostPlan)); } catch { }
            };
            Licensing.LicenseManager.Changed += on;
            // Unsubscribes on close, so the static event no longer refers to this window.
            Closed += (s, e) => Licensing.LicenseManager.Changed -= on;
        }

        /// <summary>A paid feature's check. A paid plan passes immediately.</summary>
        bool Allowed(string feature)
        {
            // On any other plan, the decision is left to License.Require, with this window passed
            // in.
            if (Licensing.LicenseManager.IsPaid()) return true;
            bool ok = Licensing.License.Require(feature, this);
            // Sent on both outcomes, including after a prompt the user dismissed.
            PostPlan(); // the page re-syncs whichever way it went
            return ok;
        }

        void Handle(JObject j)
        {
            // A missing op gives null, which matches none of the checks, and the message goes to
            // OnMessage.
            string op = (string)j["op"];
            // There is no return here, so "ready" is also forwarded to OnMessage.
            if (op == "ready")
            {
                HookPlan();
                PostPlan(); // now - the subscriber keeps it current from here on
            }
            // The page found a feature locked: show the licence prompt, confirm nothing back.
            if (op == "aqLocked")
            {
                // The feature defaults to "live.render" when absent. The result is ignored.
                Allowed((string)j["feature"] ?? "live.render");
                return;
            }
            // An allowed "vp.img" matches nothing below and is forwarded to OnMessage.
            if (op == "vp.img" && !Allowed("live.markup"))
            {
                Post(new JObject
                {
                    ["t"] = "status",
                    ["text"] = "Markup is a Pro feature - it was not saved.",
                    ["busy"] = false
                });
                return;
            }
            if (op == "img") { ImageChunk(j); return; }
            if (op == "maximize")
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                return;
            }
            // Reached by every op not handled above. A throwing handler is logged and does not
            // affect the page channel.
            try { if (OnMessage != null) OnMessage(j); }
            catch (Exception e) { LiveLog.Error("OnMessage", e); }
        }

        /// <summary>Publish bytes under a short name; the page fetches https://data.ralretec/p/{name}.</summary>
        public void Publish(string name, byte[] data) { blobs[name] = data; }
        /// <summary>
        /// Publish overwrites any blob of the same name. Removing an unknown name does nothing.
        /// After removal the page gets a 404 for that name.
        /// </summary>
        public void Unpublish(string name) { byte[] d; blobs.TryRemove(name, out d); }

        void OnResource(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                Uri u = new Uri(e.Request.Uri);
                string path = Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/'));
                Stream body = null;
                string type = "application/octet-stream";

                if (path.StartsWith("p/"))
                {
                    byte[] b;
                    if (blobs.TryGetValue(path.Substring(2), out b))
                    {
                        // The stored array is wrapped read-only and is not copied.
                        body = new MemoryStream(b, false);
                        // Only names ending in .json get a JSON type. Everything else stays
                        // octet-stream.
                        type = path.EndsWith(".json") ? "application/json" : type;
                    }
                }
                else if (path.StartsWith("tex/"))
                {
                    // Material textures, served to the page by name.
                    string n = path.Substring(4);
                    string file = TexturePath != null ? TexturePath(n) : null;
                    // TextureStream returns null for an image it cannot decode, which becomes a
                    // 404.
                    if (file != null && File.Exists(file)) body = TextureStream(file, out type);
                }

                var env = wv.CoreWebView2.Environment;
                // Unknown paths and missing blobs or textures all end here as 404. The wildcard
                // CORS header lets the page on live.ralretec read data.ralretec responses, and
                // no-store makes a republished name fetch fresh bytes.
                e.Response = body == null
                    ? env.CreateWebResourceResponse(null, 404, "Not Found", "Access-Control-Allow-Origin: *\r\nCache-Control: no-store\r\n")
                    : env.CreateWebResourceResponse(body, 200, "OK", "Access-Control-Allow-Origin: *\r\nCache-Control: no-store\r\nContent-Type: " + type);
            }
            catch (Exception ex)
            {
                // No response is set, and the error is only logged.
                LiveLog.Error("WebResourceRequested", ex);
            }
        }

        /// <summary>
        /// Returns a stream positioned at its start and sets the matching content type.
        /// </summary>
        static Stream TextureStream(string file, out string type)
        {
            string e = Path.GetExtension(file).ToLowerInvariant();
            // JPEG and PNG files are sent as their original bytes, chosen by extension only.
            if (e == ".jpg" || e == ".jpeg") { type = "image/jpeg"; return new MemoryStream(File.ReadAllBytes(file), false); }
            if (e == ".png") { type = "image/png"; return new MemoryStream(File.ReadAllBytes(file), false); }

            // Other image formats - decode with WIC, hand back PNG.
            type = "image/png";
            // Anything that fails to open or decode yields null, with the type already set to PNG.
            try
            {
                using (var fs = File.OpenRead(file))
                {
                    // OnLoad decodes the whole image immediately, so the frames stay usable after
                    // the using block closes the file.
                    var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(fs,
                        System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    // Only the first frame is converted. Further frames of a multi-frame image are
                    // dropped.
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(dec.Frames[0]));
                    var ms = new MemoryStream();
                    enc.Save(ms);
                    // Rewound so the response body is read from the start.
                    ms.Position = 0;
                    return ms;
                }
            }
            catch { return null; }
        }

        // ---- host side of the page's calls ---------------------------------------

        /// <summary>Run JS in the page and get its JSON result.</summary>
        public Task<string> Eval(string js)
        {
            // Like Post, the call is marshalled to the window's own thread, so any thread may call
            // it; it still needs Init to have run.
            return Dispatcher.Invoke(() => wv.CoreWebView2.ExecuteScriptAsync(js));
        }

        /// <summary>Send a message to the page.</summary>
        public void Post(JObject msg)
        {
            // Serialized without indentation, then sent through the string overload below.
            Post(msg.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>Capture the live viewport exactly as rendered, to a PNG stream.</summary>
        public Task Capture(System.IO.Stream png)
        {
            // The same as Eval: run on the window thread, after the browser is ready.
            return Dispatcher.Invoke(() => wv.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, png));
        }

        public void Post(string json)
        {
            // Marshalled to the window's own dispatcher; messages sent before the page is
            // ready are queued until navigation completes.
            try
            {
                // Asynchronous, so Post returns immediately from any thread. Posts from one thread
                // reach the page in call order, since they are queued at the same priority.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Queued until NavigationCompleted drains the queue.
                        if (!ready || wv.CoreWebView2 == null) { pending.Enqueue(json); return; }
                        wv.CoreWebView2.PostWebMessageAsString(json);
                    }
                    catch (Exception e) { LiveLog.Error("Post", e); }
                }));
            }
            catch (Exception e) { LiveLog.Error("Post (dispatch)", e); }
        }

        // Large images arrive from the page as base64 chunks and are joined here once all
        // parts are in.
        void ImageChunk(JObject j)
        {
            // i is the zero-based chunk index and n the chunk count. A bad i throws, which is
            // caught and logged by the message handler.
            string id = (string)j["id"];
            int i = (int)j["i"], n = (int)j["n"];
            StringBuilder[] parts;
            if (!images.TryGetValue(id, out parts))
            {
                // The array is sized by the n of whichever chunk arrives first.
                parts = new StringBuilder[n];
                images[id] = parts;
            }
            parts[i] = new StringBuilder((string)j["d"]);
            // Chunks may arrive in any order. With n = 3 and arrivals 2, 0, 1, only the third
            // arrival passes this check.
            foreach (var p in parts) if (p == null) return; // not all here yet
            // Removed before decoding, so a damaged or refused image leaves nothing behind.
            images.Remove(id);

            var all = new StringBuilder();
            foreach (var p in parts) all.Append(p);

            // Render and PDF downloads share one path: an entitlement check, then the
            // save dialog.
            string kind = (string)j["kind"] == "pdf" ? "pdf" : "png";
            byte[] data;
            // Chunks are decoded only once joined, so chunk boundaries need not fall on base64
            // group boundaries.
            try { data = Convert.FromBase64String(all.ToString()); }
            catch
            {
                Post(new JObject { ["t"] = "saved", ["kind"] = kind, ["ok"] = false, ["text"] = "The file data was damaged." });
                return;
            }

            // Locked on the free plan, and said so to the page.
            if (!Allowed(kind == "pdf" ? "live.pdf" : "live.render"))
            {
                Post(new JObject
                {
                    ["t"] = "saved",
                    ["kind"] = kind,
                    ["ok"] = false,
                    ["text"] = (kind == "pdf" ? "PDF export" : "High-resolution render") + " is a Pro feature."
                });
                return;
            }
            string name = (string)j["name"];
            // Without a supplied name, a prefix plus the local time as yyyyMMdd_HHmmss is used,
            // for example RALRETEC_Render_ followed by the stamp and .png.
            if (name == null) name = (kind == "pdf" ? "RALRETEC_Viewpoints_" : "RALRETEC_Render_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "." + kind;

            string path = null;
            // A null path from PickSavePath counts as not saved.
            if (PickSavePath != null) path = PickSavePath(name, kind);
            else
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = kind == "pdf" ? "Export viewpoints to PDF" : "Save render",
                    FileName = name,
                    Filter = kind == "pdf" ? "PDF document (*.pdf)|*.pdf" : "PNG image (*.png)|*.png",
                    DefaultExt = "." + kind,
                    AddExtension = true,
                    OverwritePrompt = true
                };
                // The dialog is modal to this window, so it blocks only the window thread and
                // leaves the host application usable.
                if (dlg.ShowDialog(this) == true) path = dlg.FileName;
            }
            // Every outcome of the save posts exactly one "saved" reply, carrying ok and either a
            // path or a reason.
            if (path != null)
            {
                try
                {
                    File.WriteAllBytes(path, data);
                    Post(new JObject { ["t"] = "saved", ["kind"] = kind, ["ok"] = true, ["path"] = path });
                    LiveLog.Info("Saved " + kind + " " + data.Length + " bytes -> " + path);
                }
                catch (Exception e)
                {
                    Post(new JObject { ["t"] = "saved", ["kind"] = kind, ["ok"] = false, ["text"] = e.Message });
                }
            }
            else
            {
                Post(new JObject { ["t"] = "saved", ["kind"] = kind, ["ok"] = false, ["text"] = "Not saved." });
            }
        }

        void DarkTitleBar()
        {
            try
            {
                IntPtr h = new WindowInteropHelper(this).Handle;
                int on = 1;
                // A nonzero HRESULT from attribute 20 makes it retry the same value under
                // attribute 19.
                if (DwmSetWindowAttribute(h, 20, ref on, 4) != 0) DwmSetWindowAttribute(h, 19, ref on, 4);
                int cap = 0x161210;
                DwmSetWindowAttribute(h, 35, ref cap, 4); // DWMWA_CAPTION_COLOR
            }
            catch { }
        }
    }
}
