/*
 * Builds the add-in's ribbon when Revit starts, links the licensing and family-library hooks,
 * starts a background licence refresh and registers two updaters; on shutdown it closes the live
 * view and detailer windows. OnStartup first stores the assembly path and icon folder in static
 * fields, because every later Add call reads them. Add turns each entry into a push button bound
 * to a command class in this assembly, and Img loads that button's icons from disk. Panels appear
 * on the tab in the order they are created here.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// One tab name shared by tab creation and every panel, so all panels land on the same tab.
        /// </summary>
        const string Tab = "RALRETEC";
        /// <summary>
        /// Set once in OnStartup and read by Add and Img; both are null until OnStartup runs.
        /// </summary>
        static string asm, iconDir;

        public Result OnStartup(UIControlledApplication app)
        {
            // PushButtonData needs this DLL path so Revit can load the command class named in each
            // Add call.
            asm = Assembly.GetExecutingAssembly().Location;
            iconDir = Path.Combine(Path.GetDirectoryName(asm), "icons");
            // When the tab already exists, the error is swallowed and the panels below are added
            // to that existing tab.
            try { app.CreateRibbonTab(Tab); } catch { }     // exists if Revit reloads the app

            // License: Revit window handle
            try { Licensing.License.RevitWindow = app.MainWindowHandle; } catch { }
            // Family library: Revit version, which families need Pro, previews from .rfa files
            try { Licensing.Api.RevitVersion = app.ControlledApplication.VersionNumber; } catch { }
            // These two assignments are not inside a try, so an exception here would end OnStartup
            // before any panel is created.
            Licensing.Features.FamiliesNeedPro = Licensing.FamCloud.NeedsPro;
            Licensing.FamCloud.PreviewFromFile = FamLib.Preview;
            // Push the current plan to the detailer window whenever the license changes
            Licensing.LicenseManager.Changed += FdWindow.PushPlan;
            // The handler is attached on the line above, before the refresh starts, so a change
            // raised by this refresh still reaches the detailer window.
            Licensing.LicenseManager.RefreshInBackground();

            // ── RALRETEC (own button, own tab) ──
            Add(app.CreateRibbonPanel(Tab, "RALRETEC"), "AQAccount", "Account", "RalreTec.AccountCommand", "account",
                "Your RALRETEC plan: Free, 14-day trial or Pro. " +
                "Enter a license key, start the free trial, deactivate this PC or manage your subscription.");

            // ── Details (own panel) ──
            var dPanel = app.CreateRibbonPanel(Tab, "Details");
            // The "\n" splits the label over two lines on a large button; the icon base name
            // "detailer" resolves to detailer32.png and detailer16.png in the icons folder.
            Add(dPanel, "AQDetailer", "Finish\nDetails", "RalreTec.OpenCommand", "detailer",
                "Finish section details (floors, walls, ceilings, stairs, doors…). " +
                "Model them in Revit or create a drafting view.");

            Add(dPanel, "AQPaste", "Paste\nDetail", "RalreTec.PasteDetailCommand", "paste",
                "Fallback for the browser version: use a detail copied with “Copy for Revit”.");

            // ── Layers & model patterns (own panel) ──
            var lPanel = app.CreateRibbonPanel(Tab, "Layers & Patterns");
            // Button ids such as "AQSplit" must be unique, because Revit rejects a second item
            // with the same name.
            Add(lPanel, "AQSplit", "Split\nLayers", "RalreTec.SplitLayersCommand", "split",
                "Select existing walls / floors / ceilings (or pick after clicking): every layer of their type becomes its own element.");

            Add(lPanel, "AQLayers", "Edit Type\nLayers", "RalreTec.OpenLayersCommand", "layers",
                "Reorder, add, delete and edit the layers of a wall / floor / ceiling / roof type.");

            Add(lPanel, "AQPatterns", "Model\nPatterns", "RalreTec.OpenPatternsCommand", "patterns",
                "Create model (surface) patterns — tiles with grout joints, planks, herringbone, hexagons, any .pat — and put them on materials.");

            Add(lPanel, "AQFacade", "Facade\nPatterns", "RalreTec.OpenFacadeCommand", "facade",
                "Select model lines: RALRETEC makes a surface from them (mass), divides it (Divide Surface) and puts a parametric " +
                "curtain panel pattern on it — triangles / squares / hexagons with glass, pyramids, Islamic stars, mashrabiya and more.");

            // ── Manage model (own panel) ──
            var mPanel = app.CreateRibbonPanel(Tab, "Manage");
            Add(mPanel, "AQNames", "Family &\nType Names", "RalreTec.OpenNamesCommand", "names",
                "Every family and type by category: select their instances and rename (find / replace / prefix / suffix).");

            Add(mPanel, "AQJoin", "Join /\nUnjoin", "RalreTec.OpenJoinCommand", "join",
                "Join, unjoin or switch the join order between two groups of categories (e.g. walls with structural columns).");

            Add(mPanel, "AQParams", "Shared\nParameters", "RalreTec.OpenParamsCommand", "params",
                "Create shared parameters and add them to the project in one step: name, data type, group, instance / type and categories. The shared parameter file is handled for you.");

            Add(mPanel, "AQInPlace", "In-Place\nto Family", "RalreTec.OpenInPlaceCommand", "inplace",
                "Turn Model In-Place elements into real loadable families (your name and category), placed at the same spot; the in-place element is removed.");

            // ── Output: sheets + export (one list of commands for drawings) ──
            var oPanel = app.CreateRibbonPanel(Tab, "Output");
            // Tooltip text is joined with + only to keep the source readable; Revit receives it as
            // one string.
            Add(oPanel, "AQDrawings", "Sheet\nMaker", "RalreTec.OpenDrawingsCommand", "drawings",
                "Ready architectural drawings in one go: general layout, partition, furniture, floor / wall finish, ceiling, site, sections, " +
                "interior and exterior elevations (N / S / E / W made for you) and enlargements. Pick the views and the sheet: RALRETEC makes the " +
                "view template, colour filters, tags, dimensions, spot elevations, legend and schedule, and lays out the sheet. " +
                "Shop Drawing or Design Development detail.");

            Add(oPanel, "AQViews", "Views &\nSheets", "RalreTec.OpenViewsCommand", "views",
                "Rename views and sheets in one list, create sheets (also from Excel / CSV), and put views on sheets - a view already on a sheet is duplicated for you.");

            Add(oPanel, "AQSheets", "Sheets &\nExport", "RalreTec.OpenSheetsCommand", "sheets",
                "Export / print sheets or views to PDF, DWG, DXF, DWF, images or a printer, with file names built from parameters.");

            // ── Coordination: openings through pipes / ducts / walls etc. ──
            var cPanel = app.CreateRibbonPanel(Tab, "Coordination");
            Add(cPanel, "AQOpenings", "Openings", "RalreTec.OpenOpeningsCommand", "openings",
                "Automatic openings (voids) in walls, floors, roofs, ceilings and beams wherever pipes, ducts, cable trays, doors, windows or any " +
                "category you pick pass through. Sized from the element's own parameters (e.g. a 2000 x 2000 window) + your offset, and kept up " +
                "to date when the model changes.");

            // ── Visualize: real-time render window ──
            var lvPanel = app.CreateRibbonPanel(Tab, "Visualize");
            Add(lvPanel, "AQLive", "Live\nView", "RalreTec.OpenLiveViewCommand", "live",
                "Real-time render window (like Enscape / D5): walk or fly through the model with W A S D (Shift = 4x faster), sky and sun, shadows, " +
                "ambient occlusion, look presets, rooms, saved views and high-resolution renders. Live-linked: edit in any normal Revit view and the " +
                "changes appear in the window. View only - nothing can be selected or edited there.");

            // ── Library: families / materials / tags + codes ──
            var libPanel = app.CreateRibbonPanel(Tab, "Library");
            Add(libPanel, "AQFamilies", "Family\nLibrary", "RalreTec.OpenFamiliesCommand", "families",
                "Your family library by category (doors, windows, furniture, lighting, plumbing, structure, site…) with " +
                "previews: search, load into the project and place in one click. Point it at any folder of .rfa files.");

            Add(libPanel, "AQMaterials", "Material\nLibrary", "RalreTec.OpenMaterialsCommand", "materials",
                "Search thousands of free realistic textures (stone, marble, wood, tiles, concrete…), download them and create Revit materials in one click. " +
                "Textures: ambientCG.com (CC0).");

            Add(libPanel, "AQTags", "Tag\nLibrary", "RalreTec.OpenTagsCommand", "tags",
                "Find tag families for every category (Autodesk library + your folders), load them and tag all elements in the view or selection. " +
                "Select a tag to see what it shows, change its text size / font / bold, reload it, or show any parameter with the RALRETEC Smart Tag.");

            Add(libPanel, "AQCodes", "Code\nReference", "RalreTec.OpenCodesCommand", "codes",
                "Search building code requirements for Dubai (Dubai Building Code 2021, Resolution 225/2024), Abu Dhabi (ADIBC 2013, Accessibility Standards 2013) " +
                "and Saudi Arabia (SBC): stairs, ramps, corridors, doors, ceiling heights, guards, parking, toilets, accessibility. Every entry cites the code, " +
                "edition and clause. ابحث بالعربي أو الإنجليزي.");

            // Neither updater registration is wrapped in a try, so an exception here leaves the
            // ribbon built but OnStartup never returns Succeeded.
            OpeningUpdater.Register(app);
            SmartTagUpdater.Register(app);
            return Result.Succeeded;
        }

        /// <summary>
        /// Creates a button from its id, its label, the fully qualified command class and an icon
        /// base name; Revit creates that class when the button is clicked. For example, icon
        /// "split" loads split32.png as the large image and split16.png as the small one. When an
        /// icon file is missing, that image stays unset and the button is still added.
        /// </summary>
        static void Add(RibbonPanel p, string id, string text, string cls, string icon, string tip)
        {
            var d = new PushButtonData(id, text, asm, cls) { ToolTip = tip };
            var big = Img(icon + "32.png"); var small = Img(icon + "16.png");
            if (big != null) d.LargeImage = big;
            if (small != null) d.Image = small;
            p.AddItem(d);
        }

        /// <summary>
        /// Returns null when the file does not exist or cannot be read, which Add treats as "no
        /// icon".
        /// </summary>
        static System.Windows.Media.Imaging.BitmapImage Img(string file)
        {
            try
            {
                var f = Path.Combine(iconDir, file); if (!File.Exists(f)) return null;
                var b = new System.Windows.Media.Imaging.BitmapImage();
                // OnLoad caching reads the whole image during EndInit, so the file is not kept
                // open after loading.
                b.BeginInit(); b.UriSource = new Uri(f); b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; b.EndInit();
                return b;
            } catch { return null; }
        }

        /// <summary>
        /// Closes the live view first and then the detailer window; neither call is guarded, so an
        /// exception would propagate to Revit.
        /// </summary>
        public Result OnShutdown(UIControlledApplication app)
        {
            LiveView.Shutdown();
            FdWindow.Shutdown();
            return Result.Succeeded;
        }
    }
}
