// Stand-in for the Revit API (Revit is a CAD host that can't be had here): export options, the
// exporters (each writes a small file listing the view and what it shows, a PDF being a real
// one-page-per-view document), and the print manager, whose printer is a queue of submitted jobs.
namespace Autodesk.Revit.DB
{
    public class ViewSet : System.Collections.IEnumerable
    {
        readonly List<View> items = new List<View>();
        public bool Insert(View v) { if (items.Contains(v)) return false; items.Add(v); return true; }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public enum ExportPaperFormat { Default, ISO_A4, ISO_A3, ISO_A2, ISO_A1, ISO_A0 }
    public enum FitDirectionType { Horizontal, Vertical }

    public class PDFExportOptions
    {
        public ExportPaperFormat PaperFormat { get; set; }
        public ZoomType ZoomType { get; set; } = ZoomType.FitToPage;
        public int ZoomPercentage { get; set; } = 100;
        public PaperPlacementType PaperPlacement { get; set; } = PaperPlacementType.Center;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public bool AlwaysUseRaster { get; set; }
        public bool ViewLinksInBlue { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public bool StopOnError { get; set; }
        public double OriginOffsetX { get; set; }
        public double OriginOffsetY { get; set; }
        public bool Combine { get; set; }
        public string FileName { get; set; } = "";
    }
    public class BaseExportOptions
    {
        public bool MergedViews { get; set; }
        public bool StopOnError { get; set; } = true;
        /// <summary>The DWG export setups saved in the model.</summary>
        public static IList<string> GetPredefinedSetupNames(Document d) => d.Elements.OfType<ExportDWGSettings>().Select(e => e.Name).ToList();
    }
    public class ExportDWGSettings : Element { }
    public class ViewSheetSet : Element
    {
        public ViewSet Views { get; set; } = new ViewSet();
    }
    public class DWGExportOptions : BaseExportOptions
    {
        /// <summary>
        /// This stub gives null for every name, even one that GetPredefinedSetupNames lists,
        /// whereas Revit returns the saved options of a setup that exists.
        /// </summary>
        public static DWGExportOptions GetPredefinedOptions(Document d, string name) => null;
    }
    public class DXFExportOptions : BaseExportOptions
    {
        public static DXFExportOptions GetPredefinedOptions(Document d, string name) => null;
    }
    public class DWFExportOptions : BaseExportOptions { }
    public class ImageExportOptions
    {
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = "";
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
        internal List<ElementId> Views = new List<ElementId>();
        public void SetViewsAndSheets(IList<ElementId> ids) => Views = ids.ToList();
    }

    /// <summary>What the exporters write.</summary>
    static class Exporting
    {
        static string Describe(Document d, View v)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(v.Title).Append('\n');
            foreach (var e in new FilteredElementCollector(d, v.Id)) sb.Append(e.Id.Value).Append(' ').Append(e.Category?.Name).Append(' ').Append(e.Name).Append('\n');
            if (v is ViewSheet s) foreach (var p in s.GetAllPlacedViews()) sb.Append("view ").Append((d.GetElement(p) as View)?.Title).Append('\n');
            return sb.ToString();
        }

        internal static bool Write(Document d, string folder, string name, ICollection<ElementId> views, string ext)
        {
            var vs = views.Select(d.GetElement).OfType<View>().ToList();
            if (vs.Count == 0 || !Directory.Exists(folder)) return false;
            File.WriteAllText(Path.Combine(folder, name + "." + ext), string.Concat(vs.Select(v => Describe(d, v))));
            return true;
        }

        /// <summary>
        /// This stub always writes one file for all the views, whatever Combine says. Every page is
        /// A4 portrait whatever PaperFormat, zoom or placement ask, with at most 60 text lines a
        /// page. Revit writes a file per view when Combine is false and lays each view out on the
        /// chosen paper.
        /// </summary>
        internal static bool Pdf(Document d, string folder, IList<ElementId> views, PDFExportOptions o)
        {
            var vs = views.Select(d.GetElement).OfType<View>().ToList();
            if (vs.Count == 0 || !Directory.Exists(folder)) return false;
            string name = string.IsNullOrEmpty(o.FileName) ? vs[0].Name : o.FileName;
            // a plain PDF: one page a view, its description as lines of text
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<int>();
            foreach (var v in vs)
            {
                var lines = Describe(d, v).Split('\n').Take(60).Select(l => "(" + l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T*");
                var content = "BT /F1 9 Tf 11 TL 36 806 Td " + string.Join(" ", lines) + " ET";
                objs.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + objs.Count + " 0 R >>");
                kids.Add(objs.Count);
            }
            objs[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids.Select(k => k + " 0 R")) + "] /Count " + kids.Count + " >>";
            var sb = new System.Text.StringBuilder("%PDF-1.4\n"); var offs = new List<int>();
            for (int i = 0; i < objs.Count; i++) { offs.Add(sb.Length); sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
            int xref = sb.Length;
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var off in offs) sb.Append(off.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(Path.Combine(folder, name + ".pdf"), sb.ToString(), System.Text.Encoding.ASCII);
            return true;
        }

        internal static void Image(Document d, ImageExportOptions o)
        {
            var dir = Path.GetDirectoryName(o.FilePath);
            if (!Directory.Exists(dir)) throw new Exceptions.ArgumentException("The folder does not exist.");
            foreach (var v in o.Views.Select(d.GetElement).OfType<View>())
            {
                var ext = o.HLRandWFViewsFileType == ImageFileType.PNG ? ".png" : ".jpg";
                // This stub saves a blank white picture PixelSize wide and three quarters of that
                // high, so 512 gives 512 by 384. It ignores FitDirection, ImageResolution and the
                // shadow-view file type, whereas Revit renders the view itself.
                using (var bmp = new System.Drawing.Bitmap(Math.Max(1, o.PixelSize), Math.Max(1, o.PixelSize * 3 / 4)))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.White);
                    bmp.Save(o.FilePath + " - " + v.Name + ext, ext == ".png" ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
        }
    }

    // ------------------------------------------------------------------ printing
    public class PaperSize { internal PaperSize(string n) { Name = n; } public string Name { get; } }
    public class PaperSizeSet : List<PaperSize> { }
    public class PrintParameters
    {
        public PaperSize PaperSize { get; set; }
        public PageOrientationType PageOrientation { get; set; }
        public ZoomType ZoomType { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
    }
    public interface IPrintSetting { PrintParameters PrintParameters { get; } }
    public class PrintSetting : Element, IPrintSetting { public PrintParameters PrintParameters { get; } = new PrintParameters(); }
    public class InSessionPrintSetting : IPrintSetting { public PrintParameters PrintParameters { get; } = new PrintParameters(); }
    public class PrintSetup
    {
        public InSessionPrintSetting InSession { get; } = new InSessionPrintSetting();
        public IPrintSetting CurrentPrintSetting { get; set; }
        internal PrintSetup() { CurrentPrintSetting = InSession; }
    }
    public interface IViewSheetSet { ViewSet Views { get; set; } }
    public class InSessionViewSheetSet : IViewSheetSet { public ViewSet Views { get; set; } = new ViewSet(); }
    public class ViewSheetSetting
    {
        public InSessionViewSheetSet InSession { get; } = new InSessionViewSheetSet();
        public IViewSheetSet CurrentViewSheetSet { get; set; }
        internal ViewSheetSetting() { CurrentViewSheetSet = InSession; }
    }

    /// <summary>Print settings of the document; the printer is a list of submitted jobs.</summary>
    public class PrintManager
    {
        readonly Document doc;
        internal PrintManager(Document d) { doc = d; }
        public static List<string> Printers { get; } = new List<string> { "Microsoft Print to PDF" };
        /// <summary>Every job the printer has taken: printer, view title, copies, paper, orientation.</summary>
        public static List<string> Jobs { get; } = new List<string>();
        public string PrinterName { get; private set; } = "";
        public void SelectNewPrintDriver(string name)
        {
            if (!Printers.Contains(name)) throw new Exceptions.ArgumentException("The printer is not installed: " + name);
            PrinterName = name;
        }
        public PrintRange PrintRange { get; set; }
        public bool PrintToFile { get; set; }
        public bool CombinedFile { get; set; }
        public int CopyNumber { get; set; } = 1;
        public PrintSetup PrintSetup { get; } = new PrintSetup();
        public ViewSheetSetting ViewSheetSetting { get; } = new ViewSheetSetting();
        public PaperSizeSet PaperSizes { get; } = new PaperSizeSet { new PaperSize("A4"), new PaperSize("A3"), new PaperSize("A2"), new PaperSize("A1"), new PaperSize("A0") };
        PrintParameters applied;
        public void Apply() => applied = PrintSetup.CurrentPrintSetting.PrintParameters;
        /// <summary>
        /// This stub records every view of the current sheet set as a job, whatever PrintRange,
        /// PrintToFile or CombinedFile say. Revit prints only the active view when the range is
        /// Current and writes to a file when PrintToFile is set.
        /// </summary>
        public bool SubmitPrint()
        {
            if (PrinterName == "") return false;
            var pp = applied ?? PrintSetup.CurrentPrintSetting.PrintParameters;
            foreach (View v in ViewSheetSetting.CurrentViewSheetSet.Views)
                Jobs.Add(PrinterName + "|" + v.Title + "|" + CopyNumber + "|" + pp.PaperSize?.Name + "|" + pp.PageOrientation);
            return ViewSheetSetting.CurrentViewSheetSet.Views.Size > 0;
        }
    }
}
