/*
 * Opens or raises the "names" page window with no licence check; the page's own requests still pass
 * the window's licence gate.
 */
using Autodesk.Revit.Attributes; using Autodesk.Revit.UI; using Autodesk.Revit.DB;

namespace RalreTec {
 /// <summary>Launches the Family & Type Names (WebView2) companion window.</summary>
 [Transaction(TransactionMode.Manual)]
 public class OpenNamesCommand : IExternalCommand {
  public Result Execute(ExternalCommandData d, ref string m, ElementSet e){
   FdWindow.Open(d.Application, "names"); return Result.Succeeded;
  }
 }
}
