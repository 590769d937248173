// Stand-in for the Revit API (Revit is a CAD host that can't be had here): the application, the UI
// side (ribbon, documents, selection, external commands and events, dialogs), document events and
// the dynamic-updater registry. A ribbon only records what an add-in puts on it; a dialog writes
// its text to the console; an external event runs its handler when raised.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public string SharedParametersFilename { get; set; } = "";
        public string FamilyTemplatePath { get; set; } = "";
        public Dictionary<string, string> LibraryPaths { get; } = new Dictionary<string, string>();
        public IDictionary<string, string> GetLibraryPaths() => LibraryPaths;
        public UI.AddInId ActiveAddInId { get; set; } = new UI.AddInId(new Guid("0e3f2b6a-7c1d-4a55-9b0e-5d2c8f4a1b70"));
        public Creation.Application Create { get; } = new Creation.Application();
        public List<Document> Documents { get; } = new List<Document>();
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        internal void RaiseChanged(Document d, string tx, List<ElementId> a, List<ElementId> m, List<ElementId> x)
            => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(d, tx, a, m, x));
        /// <summary>Raised by the host before it drops a document.</summary>
        public void Close(Document d) { DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(d)); Documents.Remove(d); }

        public DefinitionFile OpenSharedParameterFile()
            => string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : DefinitionFile.Read(SharedParametersFilename);

        /// <summary>
        /// The template path is never read, so any string, even one naming no file, gives the same
        /// project; Revit builds the new project from the template file it is given.
        /// </summary>
        public Document NewProjectDocument(string template) { var d = new Document(this) { Title = "Project1" }; ModelFile.Template(d); d.IsModified = false; Documents.Add(d); return d; }
        /// <summary>
        /// The unit system is ignored, so Metric and Imperial give the same project; in Revit the
        /// unit system shapes the new project.
        /// </summary>
        public Document NewProjectDocument(UnitSystem u) => NewProjectDocument("");
        public Document NewFamilyDocument(string template)
        {
            var d = new Document(this) { IsFamilyDocument = true, Title = Path.GetFileNameWithoutExtension(template) };
            d.FamilyManager = new FamilyManager(d);
            var cat = Families.CategoryFromTemplate(template);
            d.OwnerFamily = d.Add(new Family { Name = d.Title, FamilyCategory = Category.Of(cat) });
            // What a template holds: its centre reference planes, the Ref. Level plan and the Front elevation.
            d.Add(new ReferencePlane { Name = "Center (Left/Right)", Plane = Plane.CreateByNormalAndOrigin(XYZ.BasisX, XYZ.Zero) });
            d.Add(new ReferencePlane { Name = "Center (Front/Back)", Plane = Plane.CreateByNormalAndOrigin(XYZ.BasisY, XYZ.Zero) });
            d.Add(new ViewPlan { Name = "Ref. Level" });
            d.Add(new ViewSection { Name = "Front", ViewType = ViewType.Elevation, ViewDirection = -XYZ.BasisY, UpDirection = XYZ.BasisZ });
            if (d.Title.IndexOf("Pattern Based", StringComparison.OrdinalIgnoreCase) >= 0) PatternGrids.Make(d);
            Documents.Add(d);
            return d;
        }
        public Document OpenDocumentFile(string path) => Families.Open(this, path);
        /// <summary>The installed appearance library: one Generic asset.</summary>
        public IList<DB.Visual.Asset> GetAssets(DB.Visual.AssetType t) => new List<DB.Visual.Asset> { DB.Visual.Asset.NewGeneric() };
    }

    public class ControlledApplication
    {
        internal ControlledApplication(Application a) { App = a; }
        internal Application App;
        public string VersionNumber => App.VersionNumber;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add => App.DocumentChanged += value; remove => App.DocumentChanged -= value; }
    }
}

namespace Autodesk.Revit.DB
{
    public enum UnitSystem { Metric, Imperial }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }

    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        readonly Document doc; readonly string tx; readonly List<ElementId> a, m, d;
        internal DocumentChangedEventArgs(Document doc, string tx, List<ElementId> a, List<ElementId> m, List<ElementId> d)
        { this.doc = doc; this.tx = tx; this.a = a; this.m = m; this.d = d; }
        public Document GetDocument() => doc;
        public ICollection<ElementId> GetAddedElementIds() => a.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => m.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => d.ToList();
    }

    public class DocumentClosingEventArgs : RevitAPIEventArgs
    {
        internal DocumentClosingEventArgs(Document d) { Document = d; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.DB
{
    // ------------------------------------------------------------------ dynamic updaters
    public class UpdaterId
    {
        public UpdaterId(UI.AddInId a, Guid g) { AddInId = a; Guid = g; }
        public UI.AddInId AddInId { get; }
        public Guid Guid { get; }
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }

    public class UpdaterData
    {
        readonly Document doc; readonly List<ElementId> a, m, d;
        internal UpdaterData(Document doc, List<ElementId> a, List<ElementId> m, List<ElementId> d) { this.doc = doc; this.a = a; this.m = m; this.d = d; }
        public Document GetDocument() => doc;
        public ICollection<ElementId> GetAddedElementIds() => a;
        public ICollection<ElementId> GetModifiedElementIds() => m;
        public ICollection<ElementId> GetDeletedElementIds() => d;
    }

    /// <summary>The updaters an add-in registered, with their triggers; run when a transaction commits.</summary>
    public static class UpdaterRegistry
    {
        class Reg { public IUpdater U; public List<(ElementFilter F, ChangeType C)> Triggers = new List<(ElementFilter, ChangeType)>(); }
        static readonly List<Reg> regs = new List<Reg>();

        public static bool IsUpdaterRegistered(UpdaterId id) => regs.Any(r => r.U.GetUpdaterId().Guid == id.Guid);
        public static void RegisterUpdater(IUpdater u) => RegisterUpdater(u, false);
        public static void RegisterUpdater(IUpdater u, bool optional)
        {
            if (IsUpdaterRegistered(u.GetUpdaterId())) throw new Exceptions.ArgumentException("The updater is already registered.");
            regs.Add(new Reg { U = u });
        }
        /// <summary>
        /// The document is ignored, so the updater is registered for every document; Revit's
        /// overload registers it for the given document only.
        /// </summary>
        public static void RegisterUpdater(IUpdater u, Document d, bool optional) => RegisterUpdater(u, optional);
        public static void UnregisterUpdater(UpdaterId id) => regs.RemoveAll(r => r.U.GetUpdaterId().Guid == id.Guid);
        /// <summary>
        /// This removes the updater entirely, where Revit's overload unregisters it from the given
        /// document only.
        /// </summary>
        public static void UnregisterUpdater(UpdaterId id, Document d) => UnregisterUpdater(id);
        public static void AddTrigger(UpdaterId id, ElementFilter f, ChangeType c) => regs.First(r => r.U.GetUpdaterId().Guid == id.Guid).Triggers.Add((f, c));
        /// <summary>
        /// The trigger applies in every document here; Revit's overload adds it for the given
        /// document only.
        /// </summary>
        public static void AddTrigger(UpdaterId id, Document d, ElementFilter f, ChangeType c) => AddTrigger(id, f, c);
        /// <summary>What the host's ribbon log reads: the names of the registered updaters.</summary>
        public static IList<string> Names => regs.Select(r => r.U.GetUpdaterName()).ToList();

        static bool running;
        internal static void Run(Document doc, List<ElementId> a, List<ElementId> m, List<ElementId> d)
        {
            if (running) return;
            running = true;
            try
            {
                foreach (var r in regs.ToList())
                {
                    bool Hit(ElementId id, ChangeType want) => r.Triggers.Any(t => (t.C == ChangeType.Any || t.C == want) && doc.GetElement(id) is Element e && t.F.PassesFilter(e));
                    var ad = a.Where(id => Hit(id, ChangeType.Addition)).ToList();
                    var mo = m.Where(id => Hit(id, ChangeType.Geometry)).ToList();
                    if (ad.Count + mo.Count == 0) continue;
                    r.U.Execute(new UpdaterData(doc, ad, mo, d));
                }
            }
            finally { running = false; }
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode m) { Mode = m; } public TransactionMode Mode { get; } }
    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute { public RegenerationAttribute(RegenerationOption o) { } }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string m = null) : base(m) { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string m = "The user aborted the pick operation.") : base(m) { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string m = null) : base(m) { } }
    public class ArgumentNullException : ArgumentException { public ArgumentNullException(string m = null) : base(m) { } }
    public class ArgumentOutOfRangeException : ArgumentException { public ArgumentOutOfRangeException(string m = null) : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string m = null) : base(m) { } }
    public class ArgumentsInconsistentException : ArgumentException { public ArgumentsInconsistentException(string m = null) : base(m) { } }
    public class InvalidObjectException : InvalidOperationException { public InvalidObjectException(string m = null) : base(m) { } }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.UI.Selection;

    public enum Result { Succeeded, Failed, Cancelled }

    public class AddInId
    {
        public AddInId(Guid g) { Guid = g; }
        public Guid Guid { get; }
    }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalApplication { Result OnStartup(UIControlledApplication application); Result OnShutdown(UIControlledApplication application); }
    public interface IExternalEventHandler { void Execute(UIApplication app); string GetName(); }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(Application app) { Application = app; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public AddInId ActiveAddInId { get; set; } = new AddInId(new Guid("0e3f2b6a-7c1d-4a55-9b0e-5d2c8f4a1b70"));
        /// <summary>
        /// This is always zero; Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public event EventHandler<Events.IdlingEventArgs> Idling;
        /// <summary>The host calls this between requests, as Revit does when it is idle.</summary>
        public void RaiseIdling() => Idling?.Invoke(this, new Events.IdlingEventArgs());
    }

    public class UIDocument
    {
        public UIDocument(Document d) { Document = d; Selection = new Selection.Selection(d); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        /// <summary>The user clicks once: an instance at the origin, on the active view's level.</summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol s)
        {
            using (var t = new Transaction(Document, "Place " + s.FamilyName))
            {
                t.Start();
                if (!s.IsActive) s.Activate();
                Document.Create.NewFamilyInstance(XYZ.Zero, s, ActiveView?.GenLevel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                t.Commit();
            }
        }
    }

    /// <summary>Records the tabs, panels and buttons that an add-in puts on the ribbon.</summary>
    public class UIControlledApplication
    {
        public UIControlledApplication(Application app) { ControlledApplication = new ControlledApplication(app); }
        public ControlledApplication ControlledApplication { get; }
        public AddInId ActiveAddInId { get; set; } = new AddInId(new Guid("0e3f2b6a-7c1d-4a55-9b0e-5d2c8f4a1b70"));
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public List<string> Tabs { get; } = new List<string>();
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
        /// <summary>
        /// Nothing in this stub raises this event, unlike UIApplication.Idling with its
        /// RaiseIdling; Revit raises it whenever the host is idle.
        /// </summary>
        public event EventHandler<Events.IdlingEventArgs> Idling;
        public void CreateRibbonTab(string name)
        {
            if (Tabs.Contains(name)) throw new Exceptions.ArgumentException("A tab with this name already exists.");
            Tabs.Add(name);
        }
        public RibbonPanel CreateRibbonPanel(string tab, string name)
        {
            if (!Tabs.Contains(tab)) throw new Exceptions.ArgumentException("The tab does not exist.");
            var p = new RibbonPanel(tab, name); Panels.Add(p); return p;
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public string Tab { get; }
        public string Name { get; }
        public List<PushButtonData> Items { get; } = new List<PushButtonData>();
        public RibbonItem AddItem(PushButtonData d)
        {
            if (Items.Any(i => i.Name == d.Name)) throw new Exceptions.ArgumentException("An item with this name already exists.");
            Items.Add(d); return new RibbonItem(d.Name);
        }
    }

    public class RibbonItem { internal RibbonItem(string n) { Name = n; } public string Name { get; } }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assembly, string className) { Name = name; Text = text; AssemblyName = assembly; ClassName = className; }
        public string Name { get; }
        public string Text { get; set; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }

    /// <summary>An external event: Raise runs the handler with the host's UIApplication.</summary>
    public class ExternalEvent
    {
        readonly IExternalEventHandler h;
        ExternalEvent(IExternalEventHandler h) { this.h = h; }
        public static UIApplication Host { get; set; }
        public static ExternalEvent Create(IExternalEventHandler h) => new ExternalEvent(h);
        /// <summary>
        /// The handler runs at once, on the caller's thread, with the static Host, and the answer
        /// is always Accepted. Revit instead queues the request and calls the handler later, when
        /// it can take API calls.
        /// </summary>
        public ExternalEventRequest Raise() { h.Execute(Host); return ExternalEventRequest.Accepted; }
        public void Dispose() { }
    }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public enum TaskDialogResult { None, Ok, Cancel, Yes, No, Close, Retry }
    public static class TaskDialog
    {
        /// <summary>
        /// This always answers Ok without waiting, where Revit shows a modal dialog and returns
        /// only once the user dismisses it.
        /// </summary>
        public static TaskDialogResult Show(string title, string text) { Console.Error.WriteLine(title + ": " + text); return TaskDialogResult.Ok; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    /// <summary>
    /// This does nothing here; in Revit it asks for the next Idling event to come without the usual
    /// delay.
    /// </summary>
    public class IdlingEventArgs : EventArgs { public void SetRaiseWithoutDelay() { } }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter { bool AllowElement(Element elem); bool AllowReference(Reference reference, XYZ position); }

    /// <summary>The current selection; a pick takes the selected elements that pass the filter, or
    /// is cancelled when none does, as when the user presses Esc.</summary>
    public class Selection
    {
        readonly Document doc;
        List<ElementId> ids = new List<ElementId>();
        internal Selection(Document d) { doc = d; }
        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> s) { ids = s.ToList(); }
        /// <summary>What the user would pick when prompted, handed in by the host; none answers as Esc.</summary>
        public List<ElementId> Picks = new List<ElementId>();
        /// <summary>
        /// The ObjectType and the prompt are ignored, and every result refers to a whole element.
        /// In Revit, picking an edge, face or point gives a reference to that subelement.
        /// </summary>
        public IList<Reference> PickObjects(ObjectType t, ISelectionFilter f, string prompt)
        {
            var r = Picks.Select(doc.GetElement).Where(e => e != null && (f == null || f.AllowElement(e))).Select(e => new Reference(e)).ToList();
            if (r.Count == 0) throw new Exceptions.OperationCanceledException();
            return r;
        }
        public IList<Reference> PickObjects(ObjectType t, string prompt) => PickObjects(t, null, prompt);
    }
}
