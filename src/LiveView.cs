/*
 * Streams the active Revit document into a live viewer window and keeps it current. Open binds a
 * window to the active document, creates the external event, and attaches DocumentChanged,
 * DocumentClosing and Idling once. Viewer messages go into a concurrent inbox, and Handler drains
 * them on Revit's main thread through Do. Model edits collect element ids into dirty and
 * dirtyTypes. After 500 ms without a new edit, Idling runs either Delta or FullExport. Both run a
 * CustomExporter over a dedicated 3D view and hand the result to Send as a .json/.bin pair. The
 * static doc, win, session, sync and selfEdit fields are shared by every path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    /// <summary>What Live View posts to and publishes on: the viewer window, or any other viewer.</summary>
    public interface ILiveSink
    {
        void Post(JObject msg);
        void Publish(string name, byte[] data);
        void Unpublish(string name);
    }

    public static class LiveView
    {
        /// <summary>
        /// The single external-event handler behind evt; every queued message is processed by its
        /// Execute.
        /// </summary>
        static readonly Handler handler = new Handler();
        /// <summary>
        /// Filled by the window callbacks and drained on Revit's main thread by Handler.Execute, so
        /// callers never touch the Revit API directly.
        /// </summary>
        static readonly ConcurrentQueue<JObject> inbox = new ConcurrentQueue<JObject>();

        static UIApplication uiapp;
        static Document doc;
        static ILiveSink win;
        static ExternalEvent evt;
        static LiveExportContext.Session session;
        /// <summary>
        /// sync starts on; while it is off, edits keep accumulating but Idling sends nothing.
        /// selfEdit is raised around this class's own transactions so OnChangedCore ignores them.
        /// </summary>
        static bool hooked, sync = true, selfEdit;

        /// <summary>
        /// Raw ElementId values awaiting the next Delta; added, deleted and modified instances all
        /// land here.
        /// </summary>
        static readonly HashSet<long> dirty = new HashSet<long>();
        /// <summary>
        /// Ids of modified element types; Delta expands each one to every instance that uses it.
        /// </summary>
        static readonly HashSet<long> dirtyTypes = new HashSet<long>();
        /// <summary>
        /// Restarted on every accepted change; Idling waits until it reads at least 500 ms, so a
        /// burst of edits becomes one sync.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch since = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Set when an edit can only be reflected by re-reading the whole model; it takes
        /// precedence over the id sets.
        /// </summary>
        static bool needFull;
        /// <summary>
        /// Link instance ids recorded by the last full export, so deleting one of them forces
        /// another full export.
        /// </summary>
        static HashSet<long> linkIds = new HashSet<long>();

        public static void Open(UIApplication app)
        {
            uiapp = app;
            if (evt == null) evt = ExternalEvent.Create(handler);

            var active = app.ActiveUIDocument.Document;
            // True when nothing is bound yet, the bound document is no longer valid, or a
            // different project is active.
            bool projectChanged = doc == null || !doc.IsValidObject || !active.Equals(doc);
            // Reuse the open window as it is only while it still shows this project.
            if (win != null && LiveWindow.Current == win && !projectChanged)
            {
                // Same project and same live window: the window is reopened with an empty title
                // and no setup callback, and nothing is re-exported.
                LiveWindow.Open(WebDir, "", null);
                return;
            }
            doc = active;
            // The extraction session, with its texture and material state, survives a reopen of
            // the same project and is replaced only for a new one.
            if (projectChanged || session == null) session = new LiveExportContext.Session();
            // Edits still pending from another project are not this one's.
            if (projectChanged) { dirty.Clear(); dirtyTypes.Clear(); }
            // Does nothing after the first call until Unhook resets the flag.
            Hook(app);

            // Must be read before OpenWindow replaces win. Reaching here with our window still
            // current means the project changed under an open window.
            bool rebind = win != null && LiveWindow.Current == win;
            OpenWindow();

            if (rebind)
            {
                // A synthetic "ready" makes Do send the new title, viewpoints and a full export to
                // the rebound window.
                inbox.Enqueue(new JObject { ["op"] = "ready" });
                evt.Raise();
            }
        }

        /// <summary>
        /// Binds the active project to a viewer that is no window (the host program's stand-in
        /// for the page) and sends it what a new window gets on "ready".
        /// </summary>
        public static void Open(UIApplication app, ILiveSink viewer)
        {
            uiapp = app;
            if (evt == null) evt = ExternalEvent.Create(handler);
            doc = app.ActiveUIDocument.Document;
            session = new LiveExportContext.Session();
            Hook(app);
            win = viewer;
            inbox.Enqueue(new JObject { ["op"] = "ready" });
            evt.Raise();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void OpenWindow()
        {
            // Each callback only queues a message and raises the event, so all Revit work happens
            // in Handler.Execute. TexturePath reads the session's texture map under a lock on the
            // session object and returns null for an unknown id.
            win = LiveWindow.Open(WebDir, "RALRETEC Live View — " + doc.Title, Setup);
        }

        // A method rather than a lambda, so no cached delegate of a window type sits among
        // LiveView's own: the class then loads where there are no windows (the host program).
        static void Setup(LiveWindow w)
        {
            w.OnMessage = j => { inbox.Enqueue(j); evt.Raise(); };
            w.TexturePath = id =>
            {
                lock (session) return session.TexById.TryGetValue(id, out var p) ? p : null;
            };
            // Closing is handled as an ordinary "closed" message, so cleanup runs on the main
            // thread in Do.
            w.Closed2 = () => { inbox.Enqueue(new JObject { ["op"] = "closed" }); evt.Raise(); };
        }

        public static void Shutdown()
        {
            // Errors from closing windows are swallowed. Events stay attached here; only the
            // "closed" message unhooks them.
            try { LiveWindow.CloseAll(); } catch { }
            win = null;
        }

        // ---------------- change tracking ----------------

        /// <summary>
        /// Events get attached once, the first time Live View is opened in a session. The per-
        /// document bookkeeping such as window, document, extraction session and pending changes
        /// is reset when a window is opened for a different project.
        /// </summary>
        static void Hook(UIApplication app)
        {
            if (hooked) return;
            hooked = true;
            app.Application.DocumentChanged += OnChanged;
            app.Application.DocumentClosing += OnClosing;
            app.Idling += OnIdling;
        }

        static void Unhook()
        {
            // Each detach is guarded on its own so one failure does not leave the others attached.
            // Clearing hooked lets the next Open attach again.
            if (!hooked || uiapp == null) return;
            hooked = false;
            try { uiapp.Application.DocumentChanged -= OnChanged; } catch { }
            try { uiapp.Application.DocumentClosing -= OnClosing; } catch { }
            try { uiapp.Idling -= OnIdling; } catch { }
        }

        static void OnChanged(object sender, DocumentChangedEventArgs e)
        {
            try { OnChangedCore(e); }
            // Never let an exception cross back into Revit's event dispatcher.
            catch (Exception ex) { LiveLog.Error("DocumentChanged", ex); }
        }

        static void OnChangedCore(DocumentChangedEventArgs e)
        {
            // Ignores our own transactions, and any change while no window or document is bound.
            if (selfEdit || win == null || doc == null) return;
            Document d;
            try { d = e.GetDocument(); } catch { return; }
            // Changes in other open documents are ignored.
            if (!d.Equals(doc)) return;

            foreach (var id in e.GetAddedElementIds())
            {
                dirty.Add(id.Value);
                // Linked models only appear in the model after a full export, so
                // the first event after a fresh import has to trigger one.
                try { if (d.GetElement(id) is RevitLinkInstance) needFull = true; } catch { }
            }
            foreach (var id in e.GetDeletedElementIds())
            {
                // Deleted ids stay in dirty so Delta lists them for replacement. Because
                // GetElement then returns null, they also trigger the lights and rooms refresh.
                dirty.Add(id.Value);
                if (linkIds.Contains(id.Value)) needFull = true;
            }
            foreach (var id in e.GetModifiedElementIds())
            {
                Element el = null; try { el = d.GetElement(id); } catch { }
                if (el is Material || el is AppearanceAssetElement) needFull = true;     // colour edit
                else if (el is RevitLinkInstance) needFull = true;  // moving a link in needs geometry it has not read
                else if (el is DataStorage) continue;               // our own write-backs
                else if (el is ElementType) dirtyTypes.Add(id.Value);
                else if (el is View || el is RevitLinkType) { if (el is RevitLinkType) needFull = true; }
                else dirty.Add(id.Value);
            }
            // Runs even when every id was skipped, so own storage writes also postpone the next
            // sync by 500 ms.
            since.Restart();
        }

        static void OnClosing(object sender, DocumentClosingEventArgs e)
        {
            try
            {
                // Only the bound project matters. The window is kept so the viewer can show the
                // notice, but doc is cleared, which stops Idling and further tracking.
                if (doc != null && e.Document.Equals(doc))
                {
                    win?.Post(new JObject { ["t"] = "status", ["text"] = "The Revit project was closed.", ["busy"] = false, ["closed"] = true });
                    doc = null;
                    dirty.Clear(); dirtyTypes.Clear();
                }
            }
            catch (Exception ex) { LiveLog.Error("DocumentClosing", ex); }
        }

        static void OnIdling(object sender, IdlingEventArgs e)
        {
            try
            {
                // Nothing happens while paused or unbound; pending ids are kept for when sync
                // resumes.
                if (win == null || doc == null || !sync) return;
                if (!needFull && dirty.Count == 0 && dirtyTypes.Count == 0) return;
                // Example: an edit at 0 ms and an idle tick at 200 ms only re-arm the event. A
                // tick at 520 ms exports. SetRaiseWithoutDelay asks Revit to raise Idling again
                // promptly instead of waiting for the next user activity.
                if (since.ElapsedMilliseconds < 500) { e.SetRaiseWithoutDelay(); return; }

                if (needFull)
                {
                    // A full export covers every pending id, so all three are cleared before it
                    // starts.
                    needFull = false;
                    dirty.Clear();
                    dirtyTypes.Clear();
                    FullExport((UIApplication)sender, keepCamera: true);
                }
                else Delta();
            }
            catch (Exception ex)
            {
                // Failures are logged and shown in the viewer's status line instead of reaching
                // Revit.
                LiveLog.Error("Idling", ex);
                try { win?.Post(new JObject { ["t"] = "status", ["text"] = "Live sync: " + ex.Message, ["busy"] = false }); } catch { }
            }
        }

        static void Delta()
        {
            // The ids are copied, then the live set is cleared, so edits arriving later start a
            // fresh batch.
            var ids = new HashSet<long>(dirty);
            dirty.Clear();

            // A type change can alter every instance of that type. A scan of all non-type elements
            // adds those whose type id is in the set.
            if (dirtyTypes.Count > 0)
            {
                var types = new HashSet<long>(dirtyTypes);
                dirtyTypes.Clear();
                foreach (var el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    ElementId tid;
                    try { tid = el.GetTypeId(); } catch { continue; }
                    if (tid != null && types.Contains(tid.Value)) ids.Add(el.Id.Value);
                }
            }
            // Type edits with no instances, or no edits at all, send nothing.
            if (ids.Count == 0) return;

            var view = LiveViewFor(doc);
            if (view == null) return;
            // "quiet" marks this as a background status, unlike the full-export messages.
            win.Post(new JObject
            {
                ["t"] = "status",
                ["text"] = "Syncing " + ids.Count + " change" + (ids.Count == 1 ? "" : "s") + "…",
                ["busy"] = true,
                ["quiet"] = true
            });

            // Passing the id set and false limits extraction to those elements, and there is no
            // progress callback.
            var ctx = new LiveExportContext(doc, session, ids, false, null);
            Run(view, ctx);
            // replace names every id as a string, including deleted ones that produce no geometry.
            // mats carries only what NewMaterials reports for this run.
            var meta = new JObject
            {
                ["full"] = false,
                ["replace"] = new JArray(ids.Select(i => (JToken)i.ToString())),
                ["mats"] = ctx.NewMaterials(),
                ["elems"] = ctx.Elements
            };
            // Lights are recomputed in full when any id is a lighting fixture or no longer exists.
            if (ids.Any(i => { var x = doc.GetElement(new ElementId(i)); return x == null || x.Category != null && x.Category.Id.Value == (long)BuiltInCategory.OST_LightingFixtures; })) meta["lights"] = Lights(doc);
            // Rooms are recomputed the same way when any id is a Room or was deleted.
            if (ids.Any(i => { var x = doc.GetElement(new ElementId(i)); return x == null || x is Room; })) meta["rooms"] = Rooms(doc);
            Send(meta, ctx.BuildBinary(), "Synced " + ids.Count + " change" + (ids.Count == 1 ? "" : "s") + ".");
        }

        // ---------------- messages from the viewer ----------------

        static void Do(UIApplication app, JObject j)
        {
            // Dispatches on "op"; unknown ops are ignored.
            switch ((string)j["op"])
            {
                case "ready":
                    if (doc == null)
                    {
                        win?.Post(new JObject { ["t"] = "status", ["text"] = "Open a Revit project, then click Live View again.", ["busy"] = false });
                        return;
                    }
                    // Sent before the viewpoints and the full export, carrying the title, current
                    // sync state and the Windows user name.
                    win.Post(new JObject { ["t"] = "doc", ["title"] = doc.Title, ["sync"] = sync, ["user"] = Environment.UserName, ["version"] = "29.2" });
                    LoadViewpoints();
                    // keepCamera false lets the viewer place its camera for a first load.
                    FullExport(app, keepCamera: false);
                    break;

                case "vp.save":
                    SaveViewpoints(j);
                    break;

                case "vp.img":
                    if (doc == null) break;
                    LiveViewpoints.WriteSnapshot(doc, (string)j["id"], (string)j["d"]);
                    break;

                case "vp.imgdel":
                    if (doc == null) break;
                    LiveViewpoints.DeleteSnapshot(doc, (string)j["id"]);
                    break;

                case "reload":
                    if (doc == null) return;
                    // Materials are reset here and again inside FullExport; the camera is kept.
                    session.ResetMaterials();
                    FullExport(app, keepCamera: true);
                    break;

                case "sync":
                    // A missing or null "on" turns sync on.
                    sync = (bool?)j["on"] ?? true;
                    // Resuming restarts the debounce, so edits made while paused go out 500 ms
                    // later.
                    if (sync && doc != null) { since.Restart(); }
                    break;

                case "done":
                    var id = (string)j["id"];
                    if (id == null || win == null) break;
                    // The viewer has decoded this package.
                    win.Unpublish(id + ".bin");
                    win.Unpublish(id + ".json");
                    break;

                case "closed":
                    // All per-document state is dropped, but session is kept. A later Open sees
                    // doc null and creates a new one.
                    win = null; doc = null; dirty.Clear(); dirtyTypes.Clear(); needFull = false;
                    // Let go of Revit while the viewer is gone, so a later project gets fresh events.
                    Unhook();
                    break;
            }
        }

        static void FullExport(UIApplication app, bool keepCamera)
        {
            var view = LiveViewFor(doc);
            if (view == null)
            {
                win?.Post(new JObject { ["t"] = "status", ["text"] = "Could not create the 3D view used by Live View.", ["busy"] = false });
                return;
            }

            int total = 0;
            // The total is only for progress text. If counting fails it stays 0, and progress
            // shows the element count without a fraction.
            try { total = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().GetElementCount(); } catch { }

            win.Post(new JObject { ["t"] = "status", ["text"] = "Reading the model…", ["busy"] = true, ["frac"] = 0 });
            session.ResetMaterials();

            var sw = System.Diagnostics.Stopwatch.StartNew();
            long lastPost = 0;
            // Progress posts are throttled to one per 150 ms. frac is capped at 0.95, so 500 of
            // 1000 elements shows 0.5, and an overrun never shows done before Send.
            var ctx = new LiveExportContext(doc, session, null, true, n =>
            {
                if (sw.ElapsedMilliseconds - lastPost < 150) return;
                lastPost = sw.ElapsedMilliseconds;
                win?.Post(new JObject
                {
                    ["t"] = "status",
                    ["text"] = "Reading the model… " + n + (total > 0 ? " / " + total : "") + " elements",
                    ["busy"] = true,
                    ["frac"] = total > 0 ? Math.Min(0.95, (double)n / total) : 0d
                });
            });
            Run(view, ctx);
            // Replaced on each full export and checked by OnChangedCore when elements are deleted.
            linkIds = new HashSet<long>(ctx.LinkInstanceIds);

            // A full package carries everything the viewer needs to rebuild the scene; Delta sends
            // only the changed subset.
            Send(new JObject
            {
                ["full"] = true,
                ["keepCamera"] = keepCamera,
                ["title"] = doc.Title,
                ["mats"] = ctx.NewMaterials(),
                ["elems"] = ctx.Elements,
                ["rooms"] = Rooms(doc),
                ["levels"] = Levels(doc),
                ["lights"] = Lights(doc),
                ["views"] = Cameras(doc),
                ["sun"] = Sun(doc, view),
                ["sources"] = ctx.Sources,
                ["stats"] = new JObject { ["verts"] = ctx.VertexCount, ["tris"] = ctx.TriangleCount, ["ms"] = sw.ElapsedMilliseconds }
            }, ctx.BuildBinary(), null);
        }

        static void Run(View3D view, LiveExportContext ctx)
        {
            using (var exporter = new CustomExporter(doc, ctx))
            {
                // Curves and other geometric objects are not passed to the context, and an element
                // that fails does not stop the export.
                exporter.IncludeGeometricObjects = false;
                exporter.ShouldStopOnError = false;
                exporter.Export(view);
            }
        }

        /// <summary>
        /// pkg numbers the packages k1, k2, … for the process lifetime.
        /// </summary>
        static int pkg;
        static string lastPkg;
        /// <summary>
        /// The viewer's web files are expected in web/live beside the add-in assembly.
        /// </summary>
        static string WebDir { get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "web", "live"); } }
        const string ViewName = "RALRETEC Live";

        /// <summary>
        /// One package = two files (<id>.json + <id>.bin), published on the
        /// frame's custom scheme. The viewer loads the .json first, then the
        /// .bin it names, and acknowledges which id it finished so both files
        /// can be unpublished.
        /// </summary>
        static void Send(JObject meta, byte[] bin, string done)
        {
            // With no window, the package is discarded.
            if (win == null) return;
            // Example: the third package becomes k3, published as k3.bin and k3.json.
            var id = "k" + (++pkg);
            lastPkg = id;
            if (done != null) meta["done"] = done;
            // Both files are published before the "pkg" notice, so the viewer can fetch them as
            // soon as it hears the id.
            win.Publish(id + ".bin", bin);
            win.Publish(id + ".json", System.Text.Encoding.UTF8.GetBytes(meta.ToString(Formatting.None)));
            win.Post(new JObject { ["t"] = "pkg", ["id"] = id, ["full"] = meta["full"] });
        }

        // ---------------- the 3D view we export from ----------------

        /// <summary>
        /// A purpose-made, ordinary 3D view named "RALRETEC Live". This deliberately avoids the Revit user's current view template,
        /// section box and crop box, so Live View always exports the full model.
        /// </summary>
        static View3D LiveViewFor(Document d)
        {
            // The first non-template 3D view with the fixed name is reused.
            var existing = new FilteredElementCollector(d).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(x => !x.IsTemplate && x.Name == ViewName);

            // The view counts as stale if anything could hide or simplify geometry: a section box,
            // a crop box, a template, a detail level other than Fine, or hidden links.
            bool stale = existing != null
                      && (existing.IsSectionBoxActive
                          || existing.CropBoxActive
                          || existing.ViewTemplateId != ElementId.InvalidElementId
                          || existing.DetailLevel != ViewDetailLevel.Fine
                          || LinksHidden(existing));

            if (existing != null && !stale) return existing;
            // No transaction can start on a read-only document or while one is already open, so
            // the existing view, which may be null or stale, is returned unchanged.
            if (d.IsReadOnly || d.IsModifiable) return existing; // can't heal it right now; use it as-is

            // Marks the repair as our own edit, so its DocumentChanged is not queued as a model
            // change.
            selfEdit = true;
            try
            {
                using (var t = new Transaction(d, "RALRETEC Live View"))
                {
                    t.Start();

                    if (existing == null)
                    {
                        var vft = new FilteredElementCollector(d)
                                    .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                        // Without a 3D view family type no view can be made; callers treat null as
                        // "cannot export".
                        if (vft == null) { t.RollBack(); return null; }

                        existing = View3D.CreateIsometric(d, vft.Id);
                        try { existing.Name = ViewName; } catch { }
                    }

                    // Each setting is guarded on its own, so one refused change does not stop the
                    // rest.
                    try { existing.ViewTemplateId = ElementId.InvalidElementId; } catch { }
                    try { existing.IsSectionBoxActive = false; } catch { }
                    try { existing.CropBoxActive = false; existing.CropBoxVisible = false; } catch { }
                    try { existing.DetailLevel = ViewDetailLevel.Fine; } catch { }
                    try { existing.DisplayStyle = DisplayStyle.Realistic; } catch { }
                    try { existing.AreAnnotationCategoriesHidden = true; } catch { }

                    // Keep model categories visible and hide the rest, plus the
                    // listed model categories that should not be exported. Linked
                    // models always stay visible so their geometry is read too.
                    foreach (Category c in d.Settings.Categories)
                    {
                        try
                        {
                            if (!existing.CanCategoryBeHidden(c.Id)) continue;
                            // "wanted" is the hidden state. Example: Walls is a model category, so
                            // it is shown. Rooms is a model category but in the list, so it is
                            // hidden. Annotation categories are hidden.
                            var wanted = c.CategoryType != CategoryType.Model;
                            var built = (BuiltInCategory)c.Id.Value;
                            if (built == BuiltInCategory.OST_Rooms || built == BuiltInCategory.OST_Levels ||
                                built == BuiltInCategory.OST_Grids || built == BuiltInCategory.OST_Lines ||
                                built == BuiltInCategory.OST_Cameras || built == BuiltInCategory.OST_Mass ||
                                built == BuiltInCategory.OST_Areas || built == BuiltInCategory.OST_MEPSpaces ||
                                built == BuiltInCategory.OST_SectionBox || built == BuiltInCategory.OST_CLines)
                                wanted = true;
                            // Links are always shown, even if another rule would hide them.
                            if (built == BuiltInCategory.OST_RvtLinks) wanted = false;
                            // Only differing categories are written, keeping the transaction
                            // small.
                            if (existing.GetCategoryHidden(c.Id) != wanted)
                                existing.SetCategoryHidden(c.Id, wanted);
                        }
                        catch { }
                    }
                    t.Commit();
                }
            }
            catch { /* reuse as-is below */ }
            finally { selfEdit = false; }

            return existing;
        }

        static bool LinksHidden(View3D v)
        {
            // A failed query counts as "not hidden", so it never makes the view stale.
            try { return v.GetCategoryHidden(new ElementId(BuiltInCategory.OST_RvtLinks)); }
            catch { return false; }
        }

        // ---------------- viewpoints ----------------

        /// <summary>Push the viewpoints for this model. "store" says where they
        /// came from, or "none".</summary>
        static void LoadViewpoints()
        {
            try
            {
                string store;
                var items = LiveViewpoints.Load(doc, out store);
                win?.Post(new JObject { ["t"] = "vps", ["items"] = items, ["store"] = store });
            }
            catch (Exception ex)
            {
                LiveLog.Error("Load viewpoints", ex);
                // On failure the viewer still gets an empty list with store "none" and the error
                // text.
                win?.Post(new JObject { ["t"] = "vps", ["items"] = new JArray(), ["store"] = "none", ["error"] = ex.Message });
            }
        }

        static void SaveViewpoints(JObject j)
        {
            if (doc == null) return;
            // A missing or non-array "items" saves an empty list.
            var items = (j["items"] as JArray) ?? new JArray();
            selfEdit = true;                 // writing our own storage is not content
            string store, err;
            try
            {
                store = LiveViewpoints.Save(doc, items, out err);
            }
            finally { selfEdit = false; }

            // Reports the store, the item count sent and any error text from Save.
            win?.Post(new JObject
            {
                ["t"]     = "vpsaved",
                ["store"] = store,
                ["count"] = items.Count,
                ["error"] = err
            });
        }

        // ---------------- export (main thread) ----------------

        static double[] P(XYZ p) { return new[] { Math.Round(p.X * 0.3048 - session.Ox, 3), Math.Round(p.Z * 0.3048 - session.Oz, 3), Math.Round(-(p.Y * 0.3048 - session.Oy), 3) }; }
        /// <summary>
        /// Directions are only axis-swapped like P, with no scaling or origin shift, and rounded to
        /// four decimals.
        /// </summary>
        static double[] V(XYZ v) { return new[] { Math.Round(v.X, 4), Math.Round(v.Z, 4), Math.Round(-v.Y, 4) }; }

        // ---------------- rooms (for plan-driven flying) ----------------

        static JArray Rooms(Document d)
        {
            var a = new JArray();
            foreach (Room r in new FilteredElementCollector(d)
                .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>())
            {
                try
                {
                    // Rooms with no area, such as unplaced or unenclosed ones, or without a
                    // location are skipped.
                    if (r.Area <= 0 || r.Location == null) continue;
                    var bb = r.get_BoundingBox(null);
                    if (bb == null) continue;

                    // Stand at the label point, floor level: that is a point on the floor inside the room.
                    var lp = (r.Location as LocationPoint)?.Point ?? (bb.Min + bb.Max) / 2;
                    var stand = new XYZ(lp.X, lp.Y, bb.Min.Z);

                    // P negates Y, so the corners may swap on that axis. Example: Y from 0 to 10
                    // ft maps to 0 and -3.048, hence the per-axis min/max below.
                    var min = P(bb.Min); var max = P(bb.Max);
                    a.Add(new JObject
                    {
                        ["id"] = r.Id.Value.ToString(),
                        ["name"] = r.Name.Replace(" " + r.Number, "").Trim(),
                        ["num"] = r.Number,
                        ["level"] = r.Level != null ? r.Level.Name : "",
                        ["p"] = new JArray(P(stand)),
                        ["b"] = new JArray(Math.Min(min[0], max[0]), Math.Min(min[1], max[1]), Math.Min(min[2], max[2]),
                                           Math.Max(min[0], max[0]), Math.Max(min[1], max[1]), Math.Max(min[2], max[2])),
                        ["area"] = Math.Round(r.Area * 0.09290304, 2)
                    });
                }
                catch { }
            }
            return a;
        }

        static JArray Levels(Document d)
        {
            var a = new JArray();
            // Sorted by elevation. Only the height is sent, using P's vertical component, so it
            // shares the room and geometry origin.
            foreach (Level l in new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>().OrderBy(x => x.Elevation))
                a.Add(new JObject { ["name"] = l.Name, ["y"] = P(new XYZ(0, 0, l.Elevation))[1] });
            return a;
        }

        // ---------------- lights ----------------

        /// <summary>
        /// Every lighting fixture, as a point just below its bounding box.
        /// </summary>
        static JArray Lights(Document d)
        {
            var list = new JArray();
            // At most 3000 fixtures are sent; later ones are dropped.
            const int cap = 3000;
            foreach (var el in new FilteredElementCollector(d)
                     .OfCategory(BuiltInCategory.OST_LightingFixtures)
                     .WhereElementIsNotElementType())
            {
                if (list.Count >= cap) break;
                try
                {
                    var bb = el.get_BoundingBox(null);
                    if (bb == null) continue;
                    var c = (bb.Min + bb.Max) * 0.5;
                    // 0.3 ft, about 9 cm, below the bottom of the box at its horizontal centre.
                    list.Add(new JArray(P(new XYZ(c.X, c.Y, bb.Min.Z - 0.3))));
                }
                catch { }
            }
            return list;
        }

        static JArray Cameras(Document d)
        {
            var a = new JArray();
            foreach (View3D v in new FilteredElementCollector(d).OfClass(typeof(View3D)).Cast<View3D>())
            {
                try
                {
                    // Only perspective, non-template views are listed, and the export view itself
                    // is left out.
                    if (v.IsTemplate || !v.IsPerspective || v.Name == ViewName) continue;
                    var o = v.GetOrientation();
                    a.Add(new JObject { ["name"] = v.Name, ["p"] = new JArray(P(o.EyePosition)), ["f"] = new JArray(V(o.ForwardDirection)) });
                }
                catch { }
            }
            return a;
        }

        static JObject Sun(Document d, View3D v)
        {
            // Defaults in degrees, used when the view has no sun settings or reading them fails.
            double alt = 45, az = 135, north = 0;
            try
            {
                var ss = v.SunAndShadowSettings;
                if (ss != null)
                {
                    // The active frame's angles are tried first, falling back to the settings'
                    // fixed altitude and azimuth. Both are converted from radians.
                    try { alt = ss.GetFrameAltitude(ss.ActiveFrame) * 180.0 / Math.PI; az = ss.GetFrameAzimuth(ss.ActiveFrame) * 180.0 / Math.PI; }
                    catch { alt = ss.Altitude * 180.0 / Math.PI; az = ss.Azimuth * 180.0 / Math.PI; }
                }
            }
            catch { }

            // True north comes from the project position's angle; on failure it stays 0.
            try { north = d.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle * 180.0 / Math.PI; } catch { }

            // Sun direction from azimuth and altitude, into the viewer's Y-up frame the same way V() maps Revit's Z-up one.
            var azr = (az - north) * Math.PI / 180.0;
            var alr = alt * Math.PI / 180.0;
            // Example: altitude 45, azimuth 135, north 0 gives (0.5, -0.5, 0.707). V turns that
            // into [0.5, 0.7071, 0.5].
            var dx = Math.Sin(azr) * Math.Cos(alr);
            var dy = Math.Cos(azr) * Math.Cos(alr);
            var dz = Math.Sin(alr);
            var dir = new XYZ(dx, dy, dz);

            return new JObject
            {
                ["alt"] = Math.Round(alt, 2),
                ["az"] = Math.Round(az, 2),
                ["north"] = Math.Round(north, 2),
                ["dir"] = new JArray(V(dir))
            };
        }
        // ---------------- main-thread requests ----------------

        /// <summary>
        /// Drains the messages queued by the viewer and handles them on Revit's main thread.
        /// </summary>
        class Handler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                // The application reference is refreshed on every run for later use by Unhook.
                uiapp = app;
                JObject j;
                // One raise handles every queued message, so several raises before a run are
                // covered by a single drain.
                while (inbox.TryDequeue(out j))
                {
                    try { Do(app, j); }
                    catch (Exception ex)
                    {
                        // A failing message is logged and reported, and the remaining messages are
                        // still processed.
                        LiveLog.Error("ExternalEvent " + (string)j["op"], ex);
                        try { win?.Post(new JObject { ["t"] = "status", ["text"] = ex.Message, ["busy"] = false }); } catch { }
                    }
                }
            }

            public string GetName() { return "RALRETEC Live View"; }
        }
    }
}
