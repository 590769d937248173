/*
 * Persists a model's saved viewpoint list as JSON in two places: a DataStorage element in the
 * Revit document, and a viewpoints.json file in a per-model folder under local application data.
 * Save builds one JSON envelope with a millisecond "saved" stamp. It writes that envelope to the
 * project element when CanUseStorage allows, then tries the file in every case. Load reads both
 * copies and returns the items of the one with the larger stamp. Markup PNGs sit beside the file
 * in a markups subfolder, named by a viewpoint id that has passed SafeId, and Folder gives the
 * location every file path starts from.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    // Live View viewpoints (saved camera views, with their markup images). A saved angle is worth nothing unless it
    // outlives the session: this class gives each item a home. One copy goes into Revit — a project-owned
    // ExtensibleStorage DataStorage element, one per model — and a mirror file sits next to the other RALRETEC app
    // data. The file is the only copy for models that cannot take a project element, such as read-only, workshared
    // and linked ones.
    internal static class LiveViewpoints
    {
        // Fixed for RALRETEC; it never changes, so already-saved viewpoints stay readable.
        static readonly Guid SchemaGuid = new Guid("b7e0c5a2-4d1f-4f6e-9a83-27a1c0de5f31");
        const string SchemaName = "RALRETEC_LiveViewpoints";
        /// <summary>
        /// The schema has this single string field, and the whole envelope is stored in it as one
        /// JSON string.
        /// </summary>
        const string FieldJson = "Json";

        // Reads both copies and keeps whichever was saved last; ties (and reads predating "saved") fall back to the
        // project. The winner is returned as store so the page knows where an edit has to be written back to.
        public static JArray Load(Document doc, out string store)
        {
            JObject proj = null, file = null;
            try { proj = ReadStorage(doc); }
            catch (Exception ex) { LiveLog.Error("Viewpoints: read project storage", ex); }
            try
            {
                string path = FilePath(doc);
                if (File.Exists(path)) file = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception ex) { LiveLog.Error("Viewpoints: read file", ex); }

            // A missing copy scores -1 and a copy without "saved" scores 0, so any existing copy
            // beats a missing one. For example, project 1000 and file 1200 gives the file. Save
            // writes identical JSON to both, so after a normal save the two tie and the project
            // wins.
            long ps = proj == null ? -1 : (long?)proj["saved"] ?? 0;
            long fs = file == null ? -1 : (long?)file["saved"] ?? 0;
            JObject pick = ps >= fs ? proj : file;
            // When neither copy exists, store reports where a first save would go: project when
            // CanUseStorage is true, otherwise file.
            store = pick == null ? (CanUseStorage(doc) ? "project" : "file") : (ReferenceEquals(pick, proj) ? "project" : "file");
            // A winning copy that has no items array yields an empty list, never null.
            return (pick?["items"] as JArray) ?? new JArray();
        }

        // Writes the project element and then the mirror file. The file copy is the fallback a user can reach in
        // Explorer, so it is not an afterthought; when the file fails too there is nothing left and that is reported.
        public static string Save(Document doc, JArray items, out string error)
        {
            error = null;
            // The envelope is serialized once, so the project and the file receive identical text
            // and an identical saved stamp.
            string json = new JObject
            {
                ["v"] = 1,
                ["saved"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["app"] = "RALRETEC 29.2",
                ["items"] = items
            }.ToString(Formatting.None);

            // Store ends as project if the element write succeeds, file if only the file is
            // written, and none if neither is. Error can still be set when file is returned,
            // because it then carries the project failure.
            string store = "file";
            if (CanUseStorage(doc))
            {
                try { WriteStorage(doc, json); store = "project"; }
                catch (Exception ex)
                {
                    error = ex.Message;
                    LiveLog.Error("Viewpoints: write project storage", ex);
                }
            }
            try
            {
                string path = FilePath(doc);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                // File.Move throws when the target exists, so the old file is removed first.
                // Between the delete and the move, only the .tmp copy exists.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path); // the full JSON is written to a temporary file first, then moved into place
            }
            catch (Exception ex)
            {
                LiveLog.Error("Viewpoints: write file", ex);
                // A file failure is reported only when no project copy was written. When the
                // project copy was saved, the failure is just logged and store stays project.
                if (store == "file") { error = ex.Message; store = "none"; }
            }
            return store;
        }

        public static void WriteSnapshot(Document doc, string id, string base64)
        {
            try
            {
                // Invalid base64 throws FormatException, which reaches the catch and is only
                // logged. An existing image for the same id is overwritten.
                if (!SafeId(id) || string.IsNullOrEmpty(base64)) return;
                string dir = Path.Combine(Folder(doc), "markups");
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, id + ".png"), Convert.FromBase64String(base64));
            }
            catch (Exception ex) { LiveLog.Error("Viewpoints: write markup image", ex); }
        }

        public static void DeleteSnapshot(Document doc, string id)
        {
            try
            {
                // An id that fails SafeId, or an image that does not exist, is skipped without any
                // error.
                if (!SafeId(id)) return;
                string path = Path.Combine(Folder(doc), "markups", id + ".png");
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) { LiveLog.Error("Viewpoints: delete markup image", ex); }
        }

        // The id names a file on disk, so it is a filename component: characters that could carry a path (slashes,
        // dots, drive colons, "%") are refused.
        static bool SafeId(string id)
        {
            // Ids of 64 or more characters are refused. For example, "vp_01" passes, while "../x"
            // fails on its dots and slash.
            return !string.IsNullOrEmpty(id) && id.Length < 64 && id.All(c =>
                char.IsLetterOrDigit(c) || c == '_' || c == '-');
        }

        // Project storage is only written to a document that is not read-only, has no open transaction, and is
        // neither workshared nor linked; anything else uses the file alone.
        static bool CanUseStorage(Document doc)
        {
            // If any of these properties throws, the document is treated as file-only.
            try { return !doc.IsReadOnly && !doc.IsModifiable && !doc.IsWorkshared && !doc.IsLinked; }
            catch { return false; }
        }

        // One folder per model, next to the other RALRETEC data. The title alone is never the key — two open
        // copies of the same project share a title — so it is joined with a hash of the path; a workshared model
        // hashes the central path, so a local copy and the central end up in the same folder.
        public static string Folder(Document doc)
        {
            string key = "";
            try
            {
                if (doc.IsWorkshared)
                {
                    ModelPath mp = doc.GetWorksharingCentralModelPath();
                    if (mp != null) key = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
                }
            }
            catch { }
            // Without a central path, the saved file path is the key. An unsaved document has no
            // path, so its title is used instead.
            if (string.IsNullOrEmpty(key)) key = doc.PathName;
            if (string.IsNullOrEmpty(key)) key = "unsaved:" + doc.Title;

            string h;
            // The key is lowercased before hashing, so paths that differ only in case share a
            // folder. The suffix is the first 10 hex digits of the SHA-1 digest.
            using (SHA1 sha = SHA1.Create())
                h = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key.ToLowerInvariant())))
                    .Replace("-", "").Substring(0, 10);

            // Invalid filename characters and spaces become underscores, so the title "Tower A"
            // gives "Tower_A", and the folder is named name_hash.
            string name = new string((doc.Title ?? "project").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ' ' ? '_' : ch).ToArray());
            if (name.Length > 40) name = name.Substring(0, 40);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RALRETEC", "viewpoints", name + "_" + h);
        }

        static string FilePath(Document doc) { return Path.Combine(Folder(doc), "viewpoints.json"); }

        // ----- ExtensibleStorage ------------------------------------------------------------------

        static Schema GetSchema(bool create)
        {
            Schema s = Schema.Lookup(SchemaGuid);
            // Reads pass create false, so a model that was never saved to gets null here.
            // ReadStorage then returns null without registering the schema.
            if (s != null || !create) return s;

            SchemaBuilder b = new SchemaBuilder(SchemaGuid);
            b.SetSchemaName(SchemaName);
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.SetVendorId("DORSALIN");
            b.SetDocumentation("RALRETEC Live View viewpoints and markups (JSON).");
            b.AddSimpleField(FieldJson, typeof(string));
            return b.Finish();
        }

        // Found by schema rather than by remembered ElementId; the first DataStorage that carries the entity wins.
        static DataStorage FindStorage(Document doc, Schema s)
        {
            if (s == null) return null;
            foreach (DataStorage ds in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)))
            {
                // An element whose entity access throws is skipped rather than ending the search.
                try { if (ds.GetEntity(s).IsValid()) return ds; }
                catch { }
            }
            return null;
        }

        static JObject ReadStorage(Document doc)
        {
            Schema s = GetSchema(false);
            DataStorage ds = FindStorage(doc, s);
            if (ds == null) return null;
            // An empty field counts as no project copy.
            string json = ds.GetEntity(s).Get<string>(FieldJson);
            return string.IsNullOrEmpty(json) ? null : JObject.Parse(json);
        }

        static void WriteStorage(Document doc, string json)
        {
            using (Transaction t = new Transaction(doc, "RALRETEC Live View viewpoints"))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);
                // This exception, like any other thrown in here, propagates to Save, which records
                // its message as error.
                if (t.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start a transaction.");
                try
                {
                    Schema s = GetSchema(true);
                    Element host = FindStorage(doc, s);
                    // The first write creates the DataStorage element, and later writes find and
                    // reuse it, so the model keeps a single element.
                    if (host == null) host = DataStorage.Create(doc);
                    Entity e = new Entity(s);
                    e.Set(FieldJson, json);
                    // SetEntity replaces any earlier entity of this schema on the element, so the
                    // field holds the newest envelope.
                    host.SetEntity(e);
                    if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("The transaction was not committed.");
                }
                catch
                {
                    // A failed Commit has already ended the transaction, so rollback runs only for
                    // exceptions thrown mid-transaction. The exception is then rethrown to Save.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    throw;
                }
            }
        }
    }
}
