/*
 * Serves one UI through string commands: it reports sheets or printable views with paper sizes,
 * parameter names, sheet sets, printers and export setups, turns rule lists into file names, and
 * exports or prints a selection. Run is the single entry point and sends each command to Info,
 * FileName, Export or a folder dialog, filling msg and data for the caller. Export first builds
 * one unique base name per view, then runs each requested format in its own try block. A failure
 * in one format is recorded in the error list and the remaining formats still run. Print changes
 * the model's print settings inside a transaction that it always rolls back.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RalreTec;
public static class Sheets{
    /// <summary>
    /// Returns false only for an unknown command or a failed export; every other path returns true
    /// with its result in data.
    /// </summary>
    public static bool Run(UIApplication app,string op,JObject j,out string msg,out JToken data){Document doc=app.ActiveUIDocument.Document;msg="";data=null;
        switch(op){
            // ---- INFO (all data for the UI) ----
            case "sheetsInfo":data=Info(doc,(bool?)j["views"]==true);return true;
            // id → file name resolver
            case "sheetsNames":data=new JArray(Ids(j["ids"]).Select(id=>doc.GetElement(id)).Where(e=>e!=null).Select(e=>new JObject{["id"]=(long)e.Id.Value,["f"]=FileName(doc,e,(JArray)j["rule"])}));return true;
            case "sheetsExport":return Export(doc,j,out msg,out data);
            case "browseFolder":
                // A cancelled dialog leaves data null, so the caller receives no path but the
                // command still reports success.
                using(var d=new System.Windows.Forms.FolderBrowserDialog{Description="Export folder"}){d.SelectedPath=(string)j["path"]??"";
                    if(d.ShowDialog()==System.Windows.Forms.DialogResult.OK)data=d.SelectedPath;}return true;
            default:msg="Unknown command.";return false;}}
    /// <summary>
    /// A missing ids token yields an empty sequence, and each entry is read as a long element id.
    /// </summary>
    static IEnumerable<ElementId> Ids(JToken t)=>((JArray)t??new JArray()).Select(x=>new ElementId((long)x));

    /// <summary>
    /// Each row holds a name, then the long side and the short side in millimetres.
    /// </summary>
    static readonly string[,] Iso={{"A0","1189","841"},{"A1","841","594"},{"A2","594","420"},{"A3","420","297"},{"A4","297","210"},{"B1","1000","707"},{"B2","707","500"}};
    /// <summary>
    /// Reads the title block's width and height, converting feet to millimetres (304.8 mm per
    /// foot), and matches either orientation against the table within 6 mm. For example, 420.2 ×
    /// 296.8 rounds to 420 × 297 and returns "A3", and a 900 × 600 sheet returns "900×600". It
    /// returns an empty string and zero sizes when there is no title block or no size parameter.
    /// </summary>
    static string Size(Document doc,ViewSheet s,out double w,out double h){
        w=h=0;
        // Only title blocks owned by this sheet are searched, and only the first one found is
        // used.
        var tb=new FilteredElementCollector(doc,s.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();if(tb==null)return"";
        var pw=tb.get_Parameter(BuiltInParameter.SHEET_WIDTH);var ph=tb.get_Parameter(BuiltInParameter.SHEET_HEIGHT);if(pw==null||ph==null)return"";
        w=Math.Round(pw.AsDouble()*304.8);h=Math.Round(ph.AsDouble()*304.8);
        double mx=Math.Max(w,h),mn=Math.Min(w,h);
        for(int i=0;i<Iso.GetLength(0);i++)
            if(Math.Abs(mx-double.Parse(Iso[i,1]))<6&&Math.Abs(mn-double.Parse(Iso[i,2]))<6)return Iso[i,0];
        return w+"×"+h;}

    static JToken Info(Document doc,bool views){
        var items=new JArray();var pm=new SortedSet<string>();Element probe=null;
        // Placeholder sheets are skipped and sheets are ordered by number; the first item listed
        // becomes the probe for parameter names.
        if(!views)foreach(var s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s=>!s.IsPlaceholder).OrderBy(s=>s.SheetNumber)){
            double w,h;var size=Size(doc,s,out w,out h);
            items.Add(new JObject{["id"]=(long)s.Id.Value,["num"]=s.SheetNumber,["name"]=s.Name,
                ["rev"]=s.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION)?.AsString()??"",["size"]=size,["w"]=w,["h"]=h});if(probe==null)probe=s;}
        else foreach(var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v=>!v.IsTemplate&&v.CanBePrinted&&!(v is ViewSheet)&&v.ViewType!=ViewType.ProjectBrowser&&v.ViewType!=ViewType.SystemBrowser).OrderBy(v=>v.ViewType.ToString()).ThenBy(v=>v.Name)){
            // For views, the size field carries the scale text instead, and a scale of zero or
            // less is shown as 1:1.
            items.Add(new JObject{["id"]=(long)v.Id.Value,["num"]=v.ViewType.ToString(),["name"]=v.Name,["rev"]="",["size"]="1:"+(v.Scale>0?v.Scale:1)});if(probe==null)probe=v;}
        // Parameter names come only from the first item, on the assumption that the other sheets
        // or views share the same parameters.
        if(probe!=null)foreach(Parameter p in probe.Parameters)if(p.Definition!=null)pm.Add(p.Definition.Name);
        var pj=new SortedSet<string>();if(doc.ProjectInformation!=null)foreach(Parameter p in doc.ProjectInformation.Parameters)if(p.Definition!=null)pj.Add(p.Definition.Name);
        var sets=new JArray();foreach(ViewSheetSet ss in new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()){
            var ids=new JArray();foreach(View v in ss.Views)ids.Add((long)v.Id.Value);sets.Add(new JObject{["n"]=ss.Name,["ids"]=ids});}
        // If the printer list cannot be read, an empty list is returned rather than an error.
        var printers=new JArray();try{foreach(string p in PrinterSettings.InstalledPrinters)printers.Add(p);}catch{}
        var setups=new JArray(new FilteredElementCollector(doc).OfClass(typeof(PrintSetting)).Select(e=>e.Name).OrderBy(n=>n));
        JArray dwg;try{dwg=new JArray(BaseExportOptions.GetPredefinedSetupNames(doc));}catch{dwg=new JArray();}
        // An unsaved document has no path, so the Documents folder is offered as the default
        // output folder.
        string folder="";try{folder=string.IsNullOrEmpty(doc.PathName)?Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments):Path.GetDirectoryName(doc.PathName);}catch{}
        return new JObject{["items"]=items,["params"]=new JArray(pm),["proj"]=new JArray(pj),["sets"]=sets,["printers"]=printers,["setups"]=setups,["dwg"]=dwg,["folder"]=folder,["doc"]=doc.Title};
    }

    // ---------------- file name: build SEQUENTIALLY from rule pieces ----------------
    // rule = [{p: "NUMBER", pre:"", suf:"", sep:" - "}, ...]  Fixed text is given as "fixed" instead of p
    // Each piece wraps its own parameter (prefix/suffix around a parameter value); pieces join with separator.
    // src "e"=sheet/view element, "p"=project info. Special item "Sheet Size" is computed.
    static string Val(Document doc,Element e,string name,string src){
        // The source "p" reads from project information; every other value reads from the element
        // itself.
        var host=src=="p"?doc.ProjectInformation:e;
        if(host==null)return"";
        // "Sheet Size" is computed by Size and is never looked up as a parameter, and it is only
        // available for sheets.
        if(src!="p"&&name=="Sheet Size"&&e is ViewSheet vs){double w,h;return Size(doc,vs,out w,out h);}
        var p=host.LookupParameter(name);
        if(p==null||!p.HasValue)return"";
        switch(p.StorageType){
            case StorageType.String:return p.AsString()??"";
            // An element-id parameter yields the referenced element's name, falling back to its
            // display text when the element is gone.
            case StorageType.ElementId:var r=doc.GetElement(p.AsElementId());return r!=null?r.Name:(p.AsValueString()??"");
            default:return p.AsValueString()??"";}}
    /// <summary>
    /// Invalid file-name characters become underscores, then outer spaces and trailing dots are
    /// removed; for example, " A/B. " becomes "A_B".
    /// </summary>
    static string Clean(string s){foreach(char c in Path.GetInvalidFileNameChars())s=s.Replace(c,'_');return s.Trim().TrimEnd('.');}
    public static string FileName(Document doc,Element e,JArray rule){
        // Without a rule, sheets are named "number - name" and other views use their own name.
        if(rule==null||rule.Count==0){var vs=e as ViewSheet;return Clean(vs!=null?vs.SheetNumber+" - "+vs.Name:e.Name);}
        var sb=new StringBuilder();
        // Pieces are joined in order, and the separator after the last piece is dropped. For
        // example, with [{p:NUMBER,sep:" - "},{fixed:"Rev",pre:"("}], sheet A-101 becomes "A-101 -
        // (Rev".
        for(int i=0;i<rule.Count;i++){var p=(JObject)rule[i];
            string val=p["fixed"]!=null?(string)p["fixed"]:Val(doc,e,(string)p["p"],(string)p["src"]??"e");
            sb.Append((string)p["pre"]??"").Append(val).Append((string)p["suf"]??"");
            if(i<rule.Count-1)sb.Append((string)p["sep"]??"");}
        // If every piece is empty, the element's own cleaned name is used, so a file name is never
        // blank.
        var n=Clean(sb.ToString());return n==""?Clean(e.Name):n;}

    // ---------------- EXPORT ----------------
    static bool Export(Document doc,JObject j,out string msg,out JToken data){
        data=null;
        // Ids that are missing or are not views are silently dropped.
        var els=Ids(j["ids"]).Select(id=>doc.GetElement(id) as View).Where(v=>v!=null).ToList();
        if(els.Count==0){msg="Select at least one sheet or view.";return false;}
        string folder=(string)j["folder"]??"";if(folder==""){msg="Choose an output folder.";return false;}
        Directory.CreateDirectory(folder);
        var rule=(JArray)j["rule"];var formats=(JObject)j["formats"]??new JObject();
        bool combine=(bool?)j["combine"]==true;
        // An empty combined name falls back to the cleaned document title.
        string comb=Clean((string)j["combinedName"]??"");if(comb=="")comb=Clean(doc.Title);
        bool sub=(bool?)j["subfolders"]==true;
        var made=new System.Collections.Generic.List<string>();var errs=new System.Collections.Generic.List<string>();
        // per-element base name, made unique (append (2), (3)…)
        var baseOf=els.ToDictionary(v=>v.Id,v=>FileName(doc,v,rule));
        var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Duplicates get numbered in list order, ignoring case; three views named "A-101" become
        // "A-101", "A-101 (2)" and "A-101 (3)".
        foreach(var v in els){var n=baseOf[v.Id];var orig=n;int k=2;while(!used.Add(n)){n=orig+" ("+k+")";k++;}baseOf[v.Id]=n;}
        // With subfolders enabled each format writes to an upper-case folder such as "PDF" under
        // the output folder; the folder is created on demand.
        Func<string,string> dir=fmt=>{var d=sub?Path.Combine(folder,fmt.ToUpper()):folder;Directory.CreateDirectory(d);return d;};

        if(formats["pdf"] is JObject pdf)try{
            var o=new PDFExportOptions{PaperFormat=ExportPaperFormat.Default};
            // Any value other than the listed ones falls through to the default: fit to page,
            // centred, colour and low raster quality.
            o.ZoomType=(string)pdf["zoom"]=="zoom"?ZoomType.Zoom:ZoomType.FitToPage;
            o.PaperPlacement=(string)pdf["place"]=="offset"?PaperPlacementType.LowerLeft:PaperPlacementType.Center;
            o.ColorDepth=(string)pdf["color"]=="gray"?ColorDepthType.GrayScale:(string)pdf["color"]=="bw"?ColorDepthType.BlackLine:ColorDepthType.Color;
            o.RasterQuality=(string)pdf["raster"]=="high"?RasterQualityType.High:(string)pdf["raster"]=="medium"?RasterQualityType.Medium:(string)pdf["raster"]=="presentation"?RasterQualityType.Presentation:RasterQualityType.Low;
            o.AlwaysUseRaster=((string)pdf["hidden"])=="raster";
            o.ViewLinksInBlue=(bool?)pdf["blue"]==true;o.HideReferencePlane=(bool?)pdf["hideRef"]??true;
            o.HideUnreferencedViewTags=(bool?)pdf["hideTags"]??true;o.HideScopeBoxes=(bool?)pdf["hideScope"]??true;
            o.HideCropBoundaries=(bool?)pdf["hideCrop"]??true;o.ReplaceHalftoneWithThinLines=(bool?)pdf["halftone"]==true;
            o.MaskCoincidentLines=(bool?)pdf["mask"]==true;o.StopOnError=false;
            if(o.ZoomType==ZoomType.Zoom)o.ZoomPercentage=(int?)pdf["zoomPct"]??100;
            // Offsets arrive in millimetres and are converted to feet, and they are set only for
            // lower-left placement.
            if(o.PaperPlacement==PaperPlacementType.LowerLeft){o.OriginOffsetX=((double?)pdf["ox"]??0.0)/304.8;o.OriginOffsetY=((double?)pdf["oy"]??0.0)/304.8;}
            var d=dir("pdf");
            if(combine){
                o.Combine=true;o.FileName=comb;
                // A combined export makes one PDF named after comb that holds all the selected
                // views, in selection order.
                if(doc.Export(d,els.Select(v=>v.Id).ToList(),o))made.Add(Path.Combine(d,comb+".pdf"));else errs.Add("PDF (combined) failed.");
            }else foreach(var v in els){o.Combine=false;o.FileName=baseOf[v.Id];
                if(doc.Export(d,new List<ElementId>{v.Id},o))made.Add(Path.Combine(d,baseOf[v.Id]+".pdf"));else errs.Add("PDF "+baseOf[v.Id]+" failed.");}
        }catch(Exception e){errs.Add("PDF: "+e.Message);}

        foreach(string kind in new[]{"dwg","dxf"})if(formats[kind] is JObject x)try{
            // named export setup if given, default options otherwise
            string setup=(string)x["setup"]??"";
            var d=dir(kind);
            if(kind=="dwg"){
                // A named setup is used when it resolves; an empty name or a null lookup falls
                // back to default options.
                var o=(setup!=""?DWGExportOptions.GetPredefinedOptions(doc,setup):null)??new DWGExportOptions();
                // Merged views default to on when the request leaves them unset.
                o.MergedViews=(bool?)x["merged"]??true;
                foreach(var v in els){ if(doc.Export(d,baseOf[v.Id],new List<ElementId>{v.Id},o
)) made.Add(Path.Combine(d,baseOf[v.Id]+".dwg"));else errs.Add("DWG "+baseOf[v.Id]+" failed.");}
            }else{
                var o=(setup!=""?DXFExportOptions.GetPredefinedOptions(doc,setup):null)??new DXFExportOptions();
                foreach(var v in els){ if(doc.Export(d,baseOf[v.Id],new List<ElementId>{v.Id},o
)) made.Add(Path.Combine(d,baseOf[v.Id]+".dxf"));else errs.Add("DXF "+baseOf[v.Id]+" failed.");}
            }
        }catch(Exception e){errs.Add(kind.ToUpper()+": "+e.Message);}

        if(formats["dwf"] is JObject)try{
            // The merge flag follows the combine choice, so a combined DWF holds all the views in
            // one file.
            var d=dir("dwf");var o=new DWFExportOptions{MergedViews=combine,StopOnError=false};
            if(combine){var vs=new ViewSet();foreach(var v in els)vs.Insert(v);if(doc.Export(d,comb,vs,o))made.Add(Path.Combine(d,comb+".dwf"));else errs.Add("DWF (combined) failed.");}
            else foreach(var v in els){var vs=new ViewSet();vs.Insert(v);if(doc.Export(d,baseOf[v.Id],vs,o))made.Add(Path.Combine(d,baseOf[v.Id]+".dwf"));else errs.Add("DWF "+baseOf[v.Id]+" failed.");}
        }catch(Exception e){errs.Add("DWF: "+e.Message);}

        // images, per sheet — exported to temp, renamed
        if(formats["img"] is JObject im)try{
            var d=dir("img");string ext=(string)im["type"]=="jpg"?".jpg":".png";
            int dpi=(int?)im["dpi"]??150;
            foreach(var v in els){
                // Each view is exported into its own fresh temp folder because the export names
                // its output file itself; the first file found there is then moved under the
                // unique base name.
                string tmp=Path.Combine(Path.GetTempPath(),"ralretec_img_"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(tmp);
                // The pixel size is at least 256 and defaults to 4000. The requested dpi is
                // rounded down to a supported step, so 200 becomes 150 and 72 or lower becomes 72.
                var o=new ImageExportOptions{ExportRange=ExportRange.SetOfViews,FilePath=Path.Combine(tmp,"x"),ZoomType=ZoomFitType.FitToPage,PixelSize=Math.Max(256,(int?)im["px"]??4000),
                    FitDirection=FitDirectionType.Horizontal,HLRandWFViewsFileType=ext==".jpg"?ImageFileType.JPEGLossless:ImageFileType.PNG,
                    ShadowViewsFileType=ext==".jpg"?ImageFileType.JPEGLossless:ImageFileType.PNG,
                    ImageResolution=dpi>=600?ImageResolution.DPI_600:dpi>=300?ImageResolution.DPI_300:dpi>=150?ImageResolution.DPI_150:ImageResolution.DPI_72};
                // A view whose export throws is reported on its own; its temp folder still goes and
                // the other views go on.
                try{
                    o.SetViewsAndSheets(new List<ElementId>{v.Id});
                    doc.ExportImage(o);
                    var f=Directory.GetFiles(tmp).FirstOrDefault();
                    // An existing file at the destination is deleted first so the move can replace it.
                    if(f!=null){string dst=Path.Combine(d,baseOf[v.Id]+Path.GetExtension(f));if(File.Exists(dst))File.Delete(dst);File.Move(f,dst);made.Add(dst);}else errs.Add("Image "+baseOf[v.Id]+" failed.");
                }catch(Exception e){errs.Add("Image "+baseOf[v.Id]+": "+e.Message);}
                // Failures while cleaning up the temp folder are ignored, so cleanup never counts
                // as an export problem.
                try{Directory.Delete(tmp,true);}catch{}
            }
        }catch(Exception e){errs.Add("Images: "+e.Message);}

        if(formats["print"] is JObject pr)try{
            // A print job counts as one entry in the made list, however many sheets it submitted.
            var n=Print(doc,els,pr);made.Add(n+" sheet(s) sent to "+(string)pr["printer"]);
        }catch(Exception e){errs.Add("Print: "+e.Message);}

        // The output folder is opened through the shell, and any failure to open it is ignored.
        if((bool?)j["open"]==true)try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder){UseShellExecute=true});}catch{}
        data=new JObject{["made"]=new JArray(made),["errs"]=new JArray(errs)};
        msg=made.Count+" file(s) / job(s) created in "+folder+(errs.Count>0?" — "+errs.Count+" problem(s).":".");
        // The export reports failure only when nothing at all was produced, even if some formats
        // succeeded partly or logged errors.
        return made.Count>0;
    }

    /// <summary>
    /// Returns the number of sheets or views whose print submission succeeded, and throws when no
    /// printer is named.
    /// </summary>
    static int Print(Document doc,List<View> els,JObject o){
        string printer=(string)o["printer"]??"";if(printer=="")throw new Exception("Choose a printer.");
        // Direct Revit PrintManager API: one ViewSheetSetting, SelectNewPrintDriver, CombinedFile, Apply()+SubmitPrint() PER item (reliable per-sheet orientation/size);
        int made=0;
        // Print settings are changed inside this transaction and rolled back at the end, so no
        // change stays in the model.
        using(var tx=new Transaction(doc,"RALRETEC: print")){tx.Start();
            var pm=doc.PrintManager;
            pm.SelectNewPrintDriver(printer);pm.PrintRange=Autodesk.Revit.DB.PrintRange.Select;pm.PrintToFile=false;
            pm.CombinedFile=true;
            // At least one copy is always printed, even when zero or a negative number is
            // requested.
            pm.CopyNumber=Math.Max(1,(int?)o["copies"]??1);
            string setup=(string)o["setup"]??"";
            var ps=pm.PrintSetup;
            // If no saved setting matches the name, the current setting is left as it is.
            if(setup!=""){
                var s=new FilteredElementCollector(doc).OfClass(typeof(PrintSetting)).Cast<PrintSetting>().FirstOrDefault(x=>x.Name==setup);
                if(s!=null)ps.CurrentPrintSetting=s;
            }else ps.CurrentPrintSetting=ps.InSession;
            var vss=pm.ViewSheetSetting;
            foreach(var v in els){
                // --- per-sheet physical size / orientation — manual fit + orientation unless a named preset is in use ---
                if(setup==""&&v is ViewSheet vs){
                    double w,h;string size=Size(doc,vs,out w,out h);
                    var pp=ps.CurrentPrintSetting.PrintParameters;
                    // The first paper whose name contains the size label is chosen, for example
                    // "A3". An empty label matches nothing, and a failed assignment ends the
                    // search.
                    foreach(Autodesk.Revit.DB.PaperSize p in pm.PaperSizes)if(size!=""&&p.Name.IndexOf(size,StringComparison.OrdinalIgnoreCase)>=0){try{pp.PaperSize=p;break;}catch{break;}}
                    // A square or wider sheet prints landscape, and a taller sheet prints
                    // portrait.
                    try{pp.PageOrientation=w>=h?PageOrientationType.Landscape:PageOrientationType.Portrait;}catch{}
                    try{pp.ZoomType=ZoomType.FitToPage;pp.PaperPlacement=PaperPlacementType.Center;}catch{}
                }
                // Each submission carries one view, so each sheet can take its own paper size and
                // orientation.
                var vset=new ViewSet();vset.Insert(v);            // exactly ONE sheet per print
                vss.CurrentViewSheetSet=vss.InSession;
                vss.CurrentViewSheetSet.Views=vset;
                // Apply must run before SubmitPrint so this sheet's size and orientation are used
                // for its job.
                pm.Apply();                                          // per-sheet size/orientation takes effect
                if(pm.SubmitPrint())made++;
            }
            tx.RollBack();                                           // leave the model untouched
        }
        return made;
    }
}
