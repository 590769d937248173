/*
 * Opens or raises the "families" page window with no licence check up front; requests from the
 * page still pass the window's gate.
 */
using Autodesk.Revit.Attributes; using Autodesk.Revit.UI; using Autodesk.Revit.DB;

namespace RalreTec {
 /// <summary>Launches the Family Library (WebView2) companion window.</summary>
 [Transaction(TransactionMode.Manual)]
 public class OpenFamiliesCommand : IExternalCommand {
  public Result Execute(ExternalCommandData d, ref string m, ElementSet e){
   FdWindow.Open(d.Application, "families"); return Result.Succeeded;
  }
 }
}
