/*
 * Opens the "drawings" page only after the "sheetmaker" licence check passes, so the licence name
 * and the page key differ and must be kept in step separately.
 */
using Autodesk.Revit.Attributes; using Autodesk.Revit.UI; using Autodesk.Revit.DB;
using RalreTec.Licensing;

namespace RalreTec {
 /// <summary>Launches the Sheet Maker (WebView2) companion window.</summary>
 [Transaction(TransactionMode.Manual)]
 public class OpenDrawingsCommand : IExternalCommand {
  public Result Execute(ExternalCommandData d, ref string m, ElementSet e){
   if (!License.Require("sheetmaker")) return Result.Cancelled;
   FdWindow.Open(d.Application, "drawings"); return Result.Succeeded;
  }
 }
}
