/*
 * Registers a Revit dynamic updater that passes the document and the modified element ids to
 * Openings.OnChanged whenever a non-type element's geometry changes. Register builds the updater
 * from the add-in id, skips everything if that id is already registered, then adds one geometry
 * trigger.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace RalreTec
{
    /// <summary>
    /// Auto-update for RALRETEC openings. When a watched element's geometry
    /// changes, the modified element ids are handed to Openings.OnChanged.
    ///
    /// The trigger uses the geometry-change-type filter only, on non-type
    /// elements.
    /// </summary>
    public class OpeningUpdater : IUpdater
    {
        private readonly UpdaterId id;

        public OpeningUpdater(AddInId addin)
        {
            // The fixed Guid with the add-in id forms the identity that Register's duplicate check
            // compares.
            this.id = new UpdaterId(addin,
                new Guid("6b0f3c52-9d1e-4f7a-8e43-2a5c7d9e1f08"));
        }

        public void Execute(UpdaterData data)
        {
            try
            {
                // No transaction is started here: the updater already runs
                // inside the document's open transaction, and
                // Openings.OnChanged does its edits inline.
                Openings.OnChanged(data.GetDocument(),
                                   data.GetModifiedElementIds());
            }
            catch { }
        }

        public UpdaterId GetUpdaterId() => id;

        public ChangePriority GetChangePriority()
        {
            return ChangePriority.Annotations;
        }

        public string GetUpdaterName() => "RALRETEC Openings";
        public string GetAdditionalInformation() =>
            "Moves / resizes RALRETEC openings when their reference elements or hosts change.";

        public static void Register(Autodesk.Revit.UI.UIControlledApplication app)
        {
            try
            {
                OpeningUpdater u = new OpeningUpdater(app.ActiveAddInId);
                // RegisterUpdater raises an exception for an id already registered, so this early
                // return prevents that.
                if (UpdaterRegistry.IsUpdaterRegistered(u.GetUpdaterId()))
                    return;
                // True marks the updater optional, letting documents open when this add-in is
                // absent.
                UpdaterRegistry.RegisterUpdater(u, true);

                // Geometry-only trigger on non-type elements.
                UpdaterRegistry.AddTrigger(u.GetUpdaterId(),
                    new ElementIsElementTypeFilter(true),
                    Element.GetChangeTypeGeometry());
            }
            catch { }
        }
    }
}
