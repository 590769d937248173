/*
 * Refills tag reading parameters whenever watched elements or element types change. Revit calls
 * Execute with the ids that changed; changed types are expanded to their instances in the
 * categories the rules name. The collected ids and the rules are then passed to TagEdit.Fill.
 * Register must run once at startup so the updater and its triggers exist.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    /// <summary>
    /// Stage 3 - Smart Tag. Fills the AQ Tag reading parameters (Line 1..3) on elements as they are placed
    /// or edited - so a freshly added tag (which always reads the element) shows the right text without the
    /// dialog ever being opened again.
    /// </summary>
    public class SmartTagUpdater : IUpdater
    {
        /// <summary>
        /// Made once in the constructor; Register checks it against the registry, so it must stay
        /// identical across sessions.
        /// </summary>
        private readonly UpdaterId id;

        public SmartTagUpdater(AddInId addin)
        {
            // The fixed GUID plus the add-in id forms the identity Revit stores, so changing it
            // would register a separate updater.
            id = new UpdaterId(addin, new System.Guid("8d3e6a14-2c7b-4f59-a0e8-5b1c9f2d7e64"));
        }

        public void Execute(UpdaterData data)
        {
            try
            {
                Document doc = data.GetDocument();
                // Family documents are skipped even if they carry rules.
                if (doc.IsFamilyDocument) return;
                JObject rules = TagEdit.Rules.Read(doc);
                if (rules.Count == 0) return;                       // no library config at all -> nothing to sync

                // Only act on the elements that changed this time - editing one tag line re-fires
                // this for just that instance, not the whole model. (Deleted/undone elements simply
                // won't resolve, so they're skipped.)
                List<ElementId> targets = new List<ElementId>();
                HashSet<ElementId> types = new HashSet<ElementId>();   // re-evaluate the instances using a changed type
                foreach (ElementId elemId in data.GetModifiedElementIds().Concat(data.GetAddedElementIds()))
                {
                    Element elem = doc.GetElement(elemId);
                    if (elem == null) continue;
                    if (elem is ElementType) types.Add(elemId);     // a type changed (e.g. the ESTIMATION parameters) -> all its tags are affected
                    else targets.Add(elemId);
                }

                if (types.Count > 0)
                {
                    // only the categories that have rules in the Tag Library
                    List<BuiltInCategory> categories = new List<BuiltInCategory>();
                    foreach (JProperty prop in rules.Properties())
                    {
                        // Rule keys that are not BuiltInCategory names, such as a misspelt one,
                        // fail TryParse and are ignored rather than throwing.
                        if (System.Enum.TryParse(prop.Name, out BuiltInCategory cat)) categories.Add(cat);
                    }
                    if (categories.Count > 0)
                    {
                        // Instances of a changed type are added even if they did not change
                        // themselves; one that also changed directly is then listed twice.
                        targets.AddRange(new FilteredElementCollector(doc)
                            .WherePasses(new ElementMulticategoryFilter(categories))
                            .WhereElementIsNotElementType()
                            .Where(e => types.Contains(e.GetTypeId()))
                            .Select(e => e.Id));
                    }
                }

                // Fill runs inside Revit's updater transaction, so its parameter writes join the
                // user's change.
                if (targets.Count > 0) TagEdit.Fill(doc, targets, rules);
            }
            catch { /* never throw out of an updater - it would disrupt placement */ }
        }

        public UpdaterId GetUpdaterId() => id;
        /// <summary>
        /// Annotations priority places this updater among others that Revit runs for the same
        /// change.
        /// </summary>
        public ChangePriority GetChangePriority() => ChangePriority.Annotations;
        public string GetUpdaterName() => "RALRETEC Smart Tag";
        public string GetAdditionalInformation() => "Fills the AQ Tag Line 1..3 parameters from the parameters picked in the Tag Library.";

        /// <summary>Registers the updater (idempotent - safe to call on every startup / model open).</summary>
        public static void Register(UIControlledApplication app)
        {
            try
            {
                SmartTagUpdater u = new SmartTagUpdater(app.ActiveAddInId);
                if (UpdaterRegistry.IsUpdaterRegistered(u.GetUpdaterId())) return;   // already set up - don't double-register
                // Passing true marks it optional, so Revit opens documents without a warning when
                // this add-in is not loaded.
                UpdaterRegistry.RegisterUpdater(u, true);            // optional updater
                // Watch TYPE changes (e.g. the ESTIMATION parameters - type parameters repeat
                // across instances), type additions and any ELEMENT change.
                UpdaterRegistry.AddTrigger(u.GetUpdaterId(), new ElementIsElementTypeFilter(true), Element.GetChangeTypeAny());
                UpdaterRegistry.AddTrigger(u.GetUpdaterId(), new ElementIsElementTypeFilter(true), Element.GetChangeTypeElementAddition());
                // A false flag makes the filter pass ElementType elements, which feeds the types
                // branch of Execute.
                UpdaterRegistry.AddTrigger(u.GetUpdaterId(), new ElementIsElementTypeFilter(false), Element.GetChangeTypeAny());
            }
            catch { /* already something - leave it be */ }
        }
    }
}
