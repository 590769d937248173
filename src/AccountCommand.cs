/*
 * Opens the account window directly, with no licence check and no open document needed, and always
 * reports success.
 */
using Autodesk.Revit.Attributes; using Autodesk.Revit.UI; using Autodesk.Revit.DB;
using RalreTec.Licensing;

namespace RalreTec {
 [Transaction(TransactionMode.Manual)]
 public class AccountCommand : IExternalCommand {
  public Result Execute(ExternalCommandData d, ref string m, ElementSet e) { AccountWindow.Open(); return Result.Succeeded; }
 }
}
