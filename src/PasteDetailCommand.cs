/*
 * Runs from a ribbon command: checks the licence feature, reads clipboard text and, if it mentions
 * "finish-detailer", passes it to Router.Run. Any message Router.Run returns is shown in a dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalreTec;

// RALRETEC › Paste · Detail: reads the Finish Detailer payload off the Windows clipboard and hands
// it to the Router.
[Transaction(TransactionMode.Manual)]
public class PasteDetailCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        if (!Licensing.License.Require("detail.paste")) return Result.Cancelled;
        string? clip = null;
        // A clipboard read that throws is treated the same as an empty clipboard.
        try { clip = System.Windows.Clipboard.GetText(); } catch { }

        // Only a substring check; parsing the JSON and checking its "app" field happen in
        // Router.Run.
        if (string.IsNullOrWhiteSpace(clip) || !clip.Contains("finish-detailer"))
        {
            TaskDialog.Show("RALRETEC",
                "No detail found on the clipboard.\n" +
                "In RALRETEC › Finish Details click “Copy for Revit”, then run this command again.");
            return Result.Cancelled;
        }

        bool ok = Router.Run(data.Application, clip, out string msg);
        if (!string.IsNullOrEmpty(msg)) TaskDialog.Show("RALRETEC", msg);
        // The command result follows the router's boolean.
        return ok ? Result.Succeeded : Result.Failed;
    }
}
