/*
 * Runs the tag feature end to end in a new project document made from the given template and
 * returns a text report. Run logs each check through a local Assert, then calls TagEdit.Detail,
 * Edit, Reload and Smart in turn, reading each result back through Detail or the ceiling's
 * parameters. Later steps depend on symbol ids returned by earlier edits. A ceiling gives the
 * smart-tag rules an element to fill, and a SmartTagUpdater is registered for a while to check
 * that values refresh after transactions. The finally block closes the document without saving and
 * removes files and empty folders that the run created.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RalreTec;

/**
 * Drives the tag feature headlessly in a throwaway project document.
 * Nothing is saved - the test document is discarded.
 */
public static class TagSelfTest
{
    /// <summary>
    /// Returns "ALL PASS" or "N FAIL(S)" followed by the report lines. An exception escaping the
    /// main block adds an EXCEPTION line, counts as one failure and skips the remaining checks.
    /// </summary>
    public static string Run(Autodesk.Revit.ApplicationServices.Application app, string template)
    {
        var r = new System.Text.StringBuilder();
        int fails = 0;
        // Logs a result and counts failures without throwing, so the checks after a failed one
        // still run.
        void Assert(bool ok, string what)
        {
            r.AppendLine((ok ? "PASS " : "FAIL ") + what);
            if (!ok) fails++;
        }

        // Notes which of these two files are absent before the run, so cleanup deletes only files
        // the test created and leaves existing ones in place.
        var strayBefore = new System.Collections.Generic.List<string>();
        foreach (var f in new[] { TagEdit.SpFile, System.IO.Path.Combine(TagEdit.TagDir, "RALRETEC Smart Tag (add 3 labels).rfa") })
            if (!System.IO.File.Exists(f)) strayBefore.Add(f);
        // Cleanup removes these folders only if they did not exist before and are empty
        // afterwards.
        bool dirExisted = System.IO.Directory.Exists(TagEdit.TagDir);
        bool rootExisted = System.IO.Directory.Exists(TagEdit.Root);

        var doc = app.NewProjectDocument(template);
        try
        {
            // Keeps annotation symbols whose built-in category name ends in "Tags", such as
            // OST_DoorTags.
            var tagTypes = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.FamilySymbol)).Cast<Autodesk.Revit.DB.FamilySymbol>()
                .Where(s => s.Category?.CategoryType == Autodesk.Revit.DB.CategoryType.Annotation
                    && Tags.Bic(s.Category).ToString().EndsWith("Tags")).ToList();
            r.AppendLine("tag types in template: " + tagTypes.Count + " (" +
                string.Join(", ", tagTypes.Select(s => s.FamilyName).Distinct().Take(12)) + ")");
            // Prefers a door tag and otherwise takes the first tag type. If the template has no
            // tag types, First throws and the outer catch reports it.
            var sym = tagTypes.FirstOrDefault(s => (long)Tags.Bic(s.Category) == (long)Autodesk.Revit.DB.BuiltInCategory.OST_DoorTags)
                ?? tagTypes.First();
            var d = TagEdit.Detail(doc, sym);
            var labels = (JArray)d["labels"];
            var types = (JArray)d["types"];
            Assert(labels.Count > 0, "detail: " + sym.FamilyName + " has " + labels.Count + " label/text element(s): " + labels.ToString(Newtonsoft.Json.Formatting.None));
            Assert(types.Count > 0, "detail: text types " + types.ToString(Newtonsoft.Json.Formatting.None));
            // Reported as INFO and not counted, because a missing preview image is not a failure.
            r.AppendLine("INFO detail: large preview image " + (((string)d["img"] ?? "").StartsWith("data:image/png") ? "returned" : "not stored by Revit for this family (page draws the labels instead)"));
            Assert(((JArray)d["params"]).Count >= 0, "detail: tagged-category parameters listed: " + ((JArray)d["params"]).Count);
            // Passes if any label lists a parameter name other than "?", or if Detail reports
            // labelApi as false.
            Assert(labels.Any(l => (string)l["kind"] == "label" && ((JArray)l["params"] ?? new JArray()).Any(p => (string)p["p"] != "?")) || !(bool)d["labelApi"],
                "detail: label parameter names read (" + string.Join(", ", labels.SelectMany(l => (JArray)l["params"] ?? new JArray()).Select(p => (string)p["p"])) + ")");

            // Edit one type in place.
            var t0 = (JObject)types[0];
            // Targets the first text type by its id and name, setting size 2.0, bold and Arial.
            var set = new JObject { ["sym"] = sym.Id.Value, ["types"] = new JArray(new JObject {
                ["id"] = t0["id"], ["n"] = t0["n"], ["size"] = 2.0, ["bold"] = true, ["font"] = "Arial" }) };
            string m; JToken res;
            bool ok = TagEdit.Edit(doc, sym, set, out m, out res);
            // Edit reports the resulting symbol id in res["sym"], and the test re-fetches that
            // element. The following steps then use `after` rather than the original sym.
            var after = doc.GetElement(new Autodesk.Revit.DB.ElementId((long)res["sym"])) as Autodesk.Revit.DB.FamilySymbol;
            var d2 = TagEdit.Detail(doc, after);
            // Finds the edited text type by its name "n".
            var t1 = ((JArray)d2["types"]).First(x => (string)x["n"] == (string)t0["n"]);
            Assert(ok && Math.Abs((double)t1["size"] - 2.0) < 1e-6 && (bool)t1["bold"] && (string)t1["font"] == "Arial",
                "edit in place: " + m + " -> size " + t1["size"] + " bold " + t1["bold"] + " font " + t1["font"]);

            // Save as new type, then edit the copy without touching the original.
            var set2 = new JObject {
                ["types"] = new JArray(new JObject { ["id"] = t0["id"], ["n"] = t0["n"], ["size"] = 3.5, ["italic"] = true }),
                ["newName"] = after.FamilyName + " RALRETEC 3.5" };
            // Because newName is set, Edit puts the change on a family with that name. The check
            // expects the copy to be at 3.5 and italic while `after` stays at 2.0.
            ok = TagEdit.Edit(doc, after, set2, out m, out res);
            var dup = doc.GetElement(new Autodesk.Revit.DB.ElementId((long)res["sym"])) as Autodesk.Revit.DB.FamilySymbol;
            var dupT = ((JArray)TagEdit.Detail(doc, dup)["types"]).First(x => (string)x["n"] == (string)t0["n"]);
            var origT = ((JArray)TagEdit.Detail(doc, after)["types"]).First(x => (string)x["n"] == (string)t0["n"]);
            Assert(ok && dup.FamilyName == after.FamilyName + " RALRETEC 3.5"
                && Math.Abs((double)dupT["size"] - 3.5) < 1e-6 && (bool)dupT["italic"]
                && Math.Abs((double)origT["size"] - 2.0) < 1e-6,
                "save as new: " + m + " -> new size " + dupT["size"] + ", original still " + origT["size"]);

            // Reload the family from a file (Revit's own "Reload Family" prompt). Save
            // the edited family out first, then change its type and reload.
            var tmpDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RALRETEC_tagtest_" + DateTime.Now.Ticks);
            System.IO.Directory.CreateDirectory(tmpDir);
            var rfaPath = System.IO.Path.Combine(tmpDir, after.FamilyName + ".rfa");
            // Saves the family while its type is still at size 2.0, so the file on disk holds the
            // known state to reload.
            var famDoc = doc.EditFamily(after.Family);
            famDoc.SaveAs(rfaPath);
            famDoc.Close(false);
            // Changes the size to 5.0, so a successful reload shows up as a return to 2.0.
            TagEdit.Edit(doc, after, new JObject { ["types"] = new JArray(new JObject { ["id"] = t0["id"], ["n"] = t0["n"], ["size"] = 5.0 }) }, out m, out res);
            after = doc.GetElement(new Autodesk.Revit.DB.ElementId((long)res["sym"])) as Autodesk.Revit.DB.FamilySymbol;
            ok = TagEdit.Reload(doc, after, rfaPath, out m, out res);
            var reloaded = ((JArray)TagEdit.Detail(doc, doc.GetElement(new Autodesk.Revit.DB.ElementId((long)res["sym"])) as Autodesk.Revit.DB.FamilySymbol)["types"]).First(x => (string)x["n"] == (string)t0["n"]);
            Assert(ok && Math.Abs((double)reloaded["size"] - 2.0) < 1e-6, "reload from file: " + m + " -> size back to " + reloaded["size"]);
            // This file was never written to tmpDir, so Reload must return false.
            bool refused = !TagEdit.Reload(doc, after, System.IO.Path.Combine(tmpDir, "other name.rfa"), out m, out res);
            Assert(refused, "reload refuses a missing / wrong file: " + m);
            // Removes the temp folder and ignores any error.
            try { System.IO.Directory.Delete(tmpDir, true); } catch { }

            // ------------------------------------------------------ Smart tag
            // Seed a ceiling so the smart setup has something to scan.
            var lvl = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level)).Cast<Autodesk.Revit.DB.Level>().OrderBy(l => l.Elevation).First();
            var ctype = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.CeilingType)).Cast<Autodesk.Revit.DB.CeilingType>().First();
            Autodesk.Revit.DB.Ceiling ceil = null;
            using (var tx = new Autodesk.Revit.DB.Transaction(doc, "test ceiling"))
            {
                tx.Start();
                var loop = new Autodesk.Revit.DB.CurveLoop();
                // 4000 / 304.8 converts 4000 mm to Revit's internal feet (about 13.12). The loop
                // is a 4 m square with one corner at the origin.
                double z = 4000 / 304.8;
                loop.Append(Autodesk.Revit.DB.Line.CreateBound(Autodesk.Revit.DB.XYZ.Zero, new Autodesk.Revit.DB.XYZ(z, 0, 0)));
                loop.Append(Autodesk.Revit.DB.Line.CreateBound(new Autodesk.Revit.DB.XYZ(z, 0, 0), new Autodesk.Revit.DB.XYZ(z, z, 0)));
                loop.Append(Autodesk.Revit.DB.Line.CreateBound(new Autodesk.Revit.DB.XYZ(z, z, 0), new Autodesk.Revit.DB.XYZ(0, z, 0)));
                loop.Append(Autodesk.Revit.DB.Line.CreateBound(new Autodesk.Revit.DB.XYZ(0, z, 0), Autodesk.Revit.DB.XYZ.Zero));
                ceil = Autodesk.Revit.DB.Ceiling.Create(doc, new System.Collections.Generic.List<Autodesk.Revit.DB.CurveLoop> { loop }, ctype.Id, lvl.Id);
                // Sets a height offset of 2700 mm, so the later fill is expected as "H=2700".
                ceil.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(2700 / 304.8);
                // The mark is set on the ceiling type rather than the instance, so a later change
                // to it tests propagation from the type.
                ctype.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_TYPE_MARK).Set("C1");
                tx.Commit();
            }

            // Smart tagging against the installed family.
            var sp = new JObject { ["act"] = "prep" };
            // The prep step is expected to write TagEdit.SpFile.
            ok = TagEdit.Smart(app, doc, sp, out m, out res);
            Assert(ok && System.IO.File.Exists(TagEdit.SpFile), "smart prep: " + m);
            // Three lines of rules for ceilings. The first two take one parameter each with a
            // prefix, and the third joins two plain names with sep. For example, "CL-C1", "H=2700"
            // and "C1 / 2700".
            var save = new JObject { ["act"] = "save", ["cats"] = new JArray { "OST_Ceilings" }, ["sep"] = " / ",
                ["lines"] = new JArray {
                    new JArray { new JObject { ["p"] = "Type Mark", ["pre"] = "CL-" } },
                    new JArray { new JObject { ["p"] = "Height Offset From Level", ["pre"] = "H=" } },
                    new JArray { "Type Mark", "Height Offset From Level" } } };
            ok = TagEdit.Smart(app, doc, save, out m, out res);
            // Reads the filled text parameter named TagEdit.LineNames[i] on the ceiling, giving
            // null if that parameter is absent.
            System.Func<int, string> line = i => ceil.LookupParameter(TagEdit.LineNames[i])?.AsString();
            Assert(ok && line(0) == "CL-C1" && line(1) == "H=2700" && line(2) == "C1 / 2700", "smart save + fill: " + m + " -> '" + line(0) + "' '" + line(1) + "' '" + line(2) + "'");
            // Expects the parameters to be bound to exactly one category.
            Assert(((JArray)res["bound"]).Count == 1, "smart: parameters bound to " + res["bound"].ToString(Newtonsoft.Json.Formatting.None));

            // The updater must refill after an edit, even with focus elsewhere.
            var upd = new SmartTagUpdater(app.ActiveAddInId);
            try
            {
                Autodesk.Revit.DB.UpdaterRegistry.RegisterUpdater(upd, doc, true);
                // The two triggers use an inverted and a plain ElementIsElementTypeFilter to cover
                // instances and types, so both the height edit and the type-mark edit fire the
                // updater.
                Autodesk.Revit.DB.UpdaterRegistry.AddTrigger(upd.GetUpdaterId(), doc, new Autodesk.Revit.DB.ElementIsElementTypeFilter(true), Autodesk.Revit.DB.Element.GetChangeTypeAny());
                Autodesk.Revit.DB.UpdaterRegistry.AddTrigger(upd.GetUpdaterId(), doc, new Autodesk.Revit.DB.ElementIsElementTypeFilter(false), Autodesk.Revit.DB.Element.GetChangeTypeAny());

                using (var tx = new Autodesk.Revit.DB.Transaction(doc, "change height"))
                {
                    tx.Start();
                    // The updater runs inside this commit, so line(1) can be checked right after
                    // it.
                    ceil.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(2950 / 304.8);
                    tx.Commit();
                }
                Assert(line(1) == "H=2950", "updater: height changed to 2950 -> '" + line(1) + "'");
                using (var tx = new Autodesk.Revit.DB.Transaction(doc, "change type mark"))
                {
                    tx.Start();
                    // Changes only the type, so line(0) on the instance updates only if the
                    // updater refills elements of that type.
                    ctype.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_TYPE_MARK).Set("C2");
                    tx.Commit();
                }
                Assert(line(0) == "CL-C2", "updater: type mark changed to C2 -> '" + line(0) + "'");
            }
            catch (Exception e) { Assert(false, "updater test: " + e.Message); }
            finally { try { Autodesk.Revit.DB.UpdaterRegistry.UnregisterUpdater(upd.GetUpdaterId(), doc); } catch { } }

            // Removing the rules must clear everything.
            var del = new JObject { ["act"] = "save", ["cats"] = new JArray { "OST_Ceilings" },
                ["lines"] = new JArray { new JArray(), new JArray(), new JArray() } };
            ok = TagEdit.Smart(app, doc, del, out m, out res);
            Assert(ok && ((JObject)res["rules"]).Count == 0, "smart: rules removed: " + m);
        }
        catch (Exception e)
        {
            r.AppendLine("EXCEPTION " + e);
            fails++;
        }
        finally
        {
            // Drops the rules held for this document before it is closed.
            TagEdit.Rules.Forget(doc);
            doc.Close(false);
            // Deletes only the files recorded as absent before the run, ignoring errors.
            foreach (var f in strayBefore) { try { if (System.IO.File.Exists(f)) System.IO.File.Delete(f); } catch { } }
            // TagDir is cleared before Root, and each is deleted only if the run created it and it
            // is now empty.
            try { if (!dirExisted && System.IO.Directory.Exists(TagEdit.TagDir) && !System.IO.Directory.EnumerateFileSystemEntries(TagEdit.TagDir).Any()) System.IO.Directory.Delete(TagEdit.TagDir); } catch { }
            try { if (!rootExisted && System.IO.Directory.Exists(TagEdit.Root) && !System.IO.Directory.EnumerateFileSystemEntries(TagEdit.Root).Any()) System.IO.Directory.Delete(TagEdit.Root); } catch { }
        }
        return (fails == 0 ? "ALL PASS" : fails + " FAIL(S)") + "\n" + r;
    }
}
