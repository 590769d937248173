/*
 * Ribbon command that checks the "openings" licence feature, then opens or raises the "openings" page
 * window; a refused check cancels the command.
 */
using Autodesk.Revit.Attributes; using Autodesk.Revit.UI; using Autodesk.Revit.DB;
using RalreTec.Licensing;

namespace RalreTec {
 /// <summary>Launches the Openings (WebView2) companion window.</summary>
 [Transaction(TransactionMode.Manual)]
 public class OpenOpeningsCommand : IExternalCommand {
  public Result Execute(ExternalCommandData d, ref string m, ElementSet e){
   if (!License.Require("openings")) return Result.Cancelled;
   FdWindow.Open(d.Application, "openings"); return Result.Succeeded;
  }
 }
}
