/*
 * The Family Library: .rfa files in a folder, grouped by the category folder they sit in, with
 * their embedded previews, loaded into the project and placed in one click. The cloud library
 * (Licensing.FamCloud) answers the famCloud* ops; its folder is listed the same way. The ops that
 * only read files run off Revit's thread through RunBackground; famLoad runs on it through Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using OpenMcdf;
using RalreTec.Licensing;

namespace RalreTec
{
    public static class FamLib
    {
        /// <summary>The ops Library runs on a task: they read files and the network, never the model.</summary>
        public static readonly string[] BackgroundOps = { "famThumbs", "famReveal", "famIndex", "famCloudIndex", "famCloudSync", "famCloudThumbs", "famCloudGet" };

        /// <summary>
        /// The preview image an .rfa holds: the PNG inside its "RevitPreview4.0" stream, which
        /// starts after a header. Null when the file has none or is no compound file.
        /// </summary>
        public static byte[] Preview(string path)
        {
            try
            {
                using (var root = RootStorage.OpenRead(path))
                {
                    if (!root.TryOpenStream("RevitPreview4.0", out CfbStream s)) return null;
                    byte[] b;
                    using (s) using (var ms = new MemoryStream()) { s.CopyTo(ms); b = ms.ToArray(); }
                    for (int i = 0; i + 8 <= b.Length; i++)
                        if (b[i] == 0x89 && b[i + 1] == 0x50 && b[i + 2] == 0x4E && b[i + 3] == 0x47)
                            return b.Skip(i).ToArray();
                    return null;
                }
            }
            catch { return null; }
        }

        /// <summary>A path from the page: relative ones sit under root.</summary>
        static string Full(string root, string p) => Path.IsPathRooted(p) ? p : Path.Combine(root ?? "", p);

        /// <summary>
        /// Every .rfa under root, by the first folder below it (its category; "Other" for files
        /// in root itself), in the shape FamCloud.Index gives the cloud library.
        /// </summary>
        static JObject Index(string root)
        {
            if (FamCloud.IsCloudRoot(root)) return FamCloud.Index();
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) throw new Exception("Folder not found: " + root);
            var a = new JArray();
            foreach (var f in Directory.EnumerateFiles(root, "*.rfa", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // Revit's backups (Door.0001.rfa) are left out.
                string n = Path.GetFileNameWithoutExtension(f);
                if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\.\d{4}$")) continue;
                string rel = f.Substring(root.TrimEnd('\\', '/').Length + 1);
                string[] parts = rel.Split('\\', '/');
                a.Add(new JObject
                {
                    ["p"] = rel,
                    ["n"] = n,
                    ["title"] = n,
                    ["cat"] = parts.Length > 1 ? parts[0] : "Other",
                    ["rc"] = parts.Length > 1 ? parts[0] : "",
                    ["sub"] = parts.Length > 2 ? parts[1] : "",
                    ["kb"] = new FileInfo(f).Length / 1024,
                    ["ver"] = "",
                    ["types"] = 0,
                    ["id"] = "",
                    ["tier"] = "free",
                    ["have"] = true
                });
            }
            return new JObject { ["root"] = root, ["cloud"] = false, ["items"] = a, ["built"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
        }

        public static JToken RunBackground(string op, JObject j, out bool ok, out string msg)
        {
            ok = true; msg = "";
            string root = (string)j["root"];
            switch (op)
            {
                case "famIndex":
                    return Index(root);
                case "famThumbs":
                {
                    // At most 60 previews a call, as FamCloud.Thumbs answers.
                    var o = new JObject();
                    foreach (var p in (j["paths"] as JArray ?? new JArray()).Select(x => (string)x).Take(60))
                    {
                        var b = Preview(Full(root, p));
                        o[p] = b == null ? null : "data:image/png;base64," + Convert.ToBase64String(b);
                    }
                    return o;
                }
                case "famReveal":
                {
                    string f = Full(root, (string)j["path"] ?? "");
                    if (!File.Exists(f)) { ok = false; msg = "File not found: " + f; return null; }
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.GetDirectoryName(f)) { UseShellExecute = true });
                    msg = "Opened " + Path.GetDirectoryName(f) + ".";
                    return null;
                }
                case "famCloudIndex":
                {
                    // The manifest is fetched when the server answers; offline, the cached one is listed.
                    FamCloud.FetchManifest(out string err);
                    var idx = FamCloud.Index();
                    if (err != null) msg = err;
                    return idx;
                }
                case "famCloudSync":
                {
                    var r = FamCloud.Sync((bool?)j["all"] ?? false);
                    ok = (bool)r["ok"]; msg = (string)r["text"];
                    return r;
                }
                case "famCloudThumbs":
                    return FamCloud.Thumbs(j["paths"] as JArray);
                case "famCloudGet":
                {
                    // Each id is downloaded unless it is current; a Pro family needs the
                    // subscription token, which Ensure asks for.
                    var got = new JArray(); var fails = new List<string>();
                    foreach (var id in (j["ids"] as JArray ?? new JArray()).Select(x => (string)x))
                    {
                        var it = FamCloud.Find(id);
                        if (it == null) { fails.Add(id + ": not in the library"); continue; }
                        if (FamCloud.Ensure(it, out string e)) got.Add(it.Rel);
                        else fails.Add(it.Name + ": " + (e == "subscription_required" ? "a Pro family - start the trial or enter a license key" : e));
                    }
                    ok = got.Count > 0 || fails.Count == 0;
                    msg = got.Count + " famil" + (got.Count == 1 ? "y" : "ies") + " ready." + (fails.Count > 0 ? " Failed: " + string.Join("; ", fails) : "");
                    return new JObject { ["root"] = FamCloud.Dir, ["paths"] = got };
                }
            }
            ok = false; msg = "Unknown command.";
            return null;
        }

        public static bool Run(UIApplication app, string op, JObject j, out string msg, out JToken data)
        {
            data = null;
            if (op != "famLoad") { msg = "Unknown command."; return false; }
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;
            string root = (string)j["root"];
            var paths = (j["paths"] as JArray ?? new JArray()).Select(x => Full(root, (string)x)).ToList();
            if (paths.Count == 0) { msg = "Choose a family first."; return false; }
            var loaded = new List<Family>(); var errs = new List<string>();
            using (var t = new Transaction(doc, "RALRETEC: load families"))
            {
                t.Start();
                foreach (var f in paths)
                {
                    if (!File.Exists(f)) { errs.Add(Path.GetFileName(f) + ": file not found"); continue; }
                    // A family already in the project is found by its name and used as it is.
                    string name = Path.GetFileNameWithoutExtension(f);
                    Family fam = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(x => x.Name == name);
                    if (fam == null && !doc.LoadFamily(f, out fam)) { errs.Add(name + ": Revit could not load it"); continue; }
                    loaded.Add(fam);
                }
                if (loaded.Count > 0) t.Commit(); else t.RollBack();
            }
            data = new JArray(loaded.Select(x => x.Id.Value));
            msg = loaded.Count + " famil" + (loaded.Count == 1 ? "y" : "ies") + " loaded." + (errs.Count > 0 ? " Not loaded: " + string.Join("; ", errs) : "");
            // One family asked to be placed: Revit's placement prompt starts with its first type.
            if (loaded.Count == 1 && ((bool?)j["place"] ?? false))
            {
                var sym = loaded[0].GetFamilySymbolIds().Select(id => doc.GetElement(id)).OfType<FamilySymbol>().FirstOrDefault();
                if (sym != null)
                    try { uidoc.PromptForFamilyInstancePlacement(sym); msg += " Placed " + sym.FamilyName + "."; }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            }
            return loaded.Count > 0;
        }
    }
}
