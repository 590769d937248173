/*
 * Runs the layer split on the current selection and shows its report in a dialog, cancelling when
 * no document is open or the split fails.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace RalreTec
{
    [Transaction(TransactionMode.Manual)]
    public class SplitLayersCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string message, ElementSet elements)
        {
            if (d.Application.ActiveUIDocument == null)
            {
                TaskDialog.Show("RALRETEC", "Open a Revit project first.");
                return Result.Cancelled;
            }

            string report;
            bool ok;
            // An exception becomes the report text, so the user still sees a dialog and Revit gets
            // Cancelled rather than an error.
            try { ok = Tools.SplitSelected(d.Application, out report); }
            catch (Exception ex) { ok = false; report = ex.Message; }

            TaskDialog.Show("RALRETEC · Split Layers", report);
            return ok ? Result.Succeeded : Result.Cancelled;
        }
    }
}
