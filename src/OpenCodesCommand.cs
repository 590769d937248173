/*
 * Opens or raises the "codes" page window without a licence check, and always reports success to
 * Revit.
 */
using Autodesk.Revit.Attributes; using Autodesk.Revit.UI; using Autodesk.Revit.DB;

namespace RalreTec {
 [Transaction(TransactionMode.Manual)]
 public class OpenCodesCommand : IExternalCommand {
  public Result Execute(ExternalCommandData d, ref string m, ElementSet e){
   FdWindow.Open(d.Application, "codes"); return Result.Succeeded;
  }
 }
}
