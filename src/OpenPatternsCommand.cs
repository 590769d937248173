/*
 * Opens or raises the "patterns" page window with no licence check; the page's own requests still pass
 * the window's licence gate.
 */
using Autodesk.Revit.Attributes; using Autodesk.Revit.UI; using Autodesk.Revit.DB;

namespace RalreTec {
 /// <summary>Launches the Model Patterns (WebView2) companion window.</summary>
 [Transaction(TransactionMode.Manual)]
 public class OpenPatternsCommand : IExternalCommand {
  public Result Execute(ExternalCommandData d, ref string m, ElementSet e){
   FdWindow.Open(d.Application, "patterns"); return Result.Succeeded;
  }
 }
}
