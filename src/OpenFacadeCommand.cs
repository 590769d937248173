/*
 * Ribbon command that checks the "facade" licence feature, then opens or raises the facade page
 * window; a refused check cancels the command.
 */
using Autodesk.Revit.Attributes; using Autodesk.Revit.UI; using Autodesk.Revit.DB;
using RalreTec.Licensing;

namespace RalreTec {
 [Transaction(TransactionMode.Manual)]
 public class OpenFacadeCommand : IExternalCommand {
  public Result Execute(ExternalCommandData d, ref string m, ElementSet e){
   if (!License.Require("facade")) return Result.Cancelled;
   FdWindow.Open(d.Application, "facade"); return Result.Succeeded;
  }
 }
}
