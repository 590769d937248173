/*
 * Runs texture-catalogue work off the main thread and builds Revit materials from the results.
 * RunBackground parses a JSON request and dispatches on its op: an online catalogue search, a
 * download and unzip of one map set into a per-user folder, a listing of that folder, or other
 * handlers. Whatever happens, it answers with an ok/text/rid/op envelope. Maps finds the colour,
 * normal, roughness, displacement and occlusion files by filename suffix, and Fetch, Local and
 * Create all share it. Create uses Revit's API and one transaction to reuse or make a material by
 * name, copy a Generic appearance asset, point its bitmaps at the downloaded files with real-world
 * scale, and set the shading colour, description and an optional pattern.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    /// <summary>
    /// Every member is static; the only state kept between calls is the lazily created HTTP client.
    /// </summary>
    public static class Library
    {
        /// <summary>
        /// Base query endpoint; Search appends the type, includes, sort, paging and optional query
        /// text to it.
        /// </summary>
        private static string Api => Licensing.Config.TexBase + "/api/v2/full_json";

        /// <summary>
        /// Each downloaded map set lives in a subfolder named id_res under this per-user folder, a
        /// layout that Search's "have" flag, Fetch and Local all depend on.
        /// </summary>
        public static readonly string TexDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALRETEC", "Textures");

        private static System.Net.Http.HttpClient http;
        /// <summary>
        /// Built on first use and then reused for every request; the five-minute timeout applies to
        /// searches and zip downloads alike.
        /// </summary>
        private static System.Net.Http.HttpClient Http
        {
            get
            {
                if (http != null) return http;
                var c = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                c.DefaultRequestHeaders.UserAgent.ParseAdd("RALRETEC-Revit-Addin/1.0");
                return http = c;
            }
        }

        /// <summary>
        /// Names the ops that RunBackground answers, including whatever FamLib.BackgroundOps lists.
        /// </summary>
        public static bool IsBackground(string op) =>
            op == "texSearch" || op == "texFetch" || op == "texLocal" || op == "tagScan"
            || op == "tagThumbs" || op == "openUrl" || Array.IndexOf(FamLib.BackgroundOps, op) >= 0;

        // =================================================================
        // Background work (ambientCG API: search / fetch)
        // =================================================================
        public static JObject RunBackground(string json)
        {
            JObject j;
            // An unparseable request gets an error reply with no rid or op, because neither could
            // be read.
            try { j = JObject.Parse(json); } catch { return new JObject { ["ok"] = false, ["text"] = "Bad request." }; }
            string op = (string)j["op"];
            bool ok = true; string msg = null; JToken data = null;
            try
            {
                // An op matching no case leaves ok true and data null, so the reply text is just
                // "Done.".
                switch (op)
                {
                    case "texSearch":
                        // Missing fields default to an empty query, offset 0 and 60 items; Search
                        // then clamps the limit to 1..100.
                        data = Search((string)j["q"] ?? "", (int?)j["offset"] ?? 0, (int?)j["limit"] ?? 60);
                        break;
                    case "texFetch":
                        // The resolution defaults to the 1K JPG set; success is judged only by
                        // whether Fetch returned data, and msg comes from Fetch.
                        data = Fetch((string)j["id"], (string)j["res"] ?? "1K-JPG", out msg);
                        ok = data != null; break;
                    case "texLocal":
                        data = Local();
                        break;
                    case "tagScan":
                        data = Tags.Scan((JArray)j["dirs"]);
                        break;
                    case "tagThumbs":
                        data = Tags.Thumbs((JArray)j["paths"]);
                        break;
                    case "famThumbs":
                    case "famReveal":
                    case "famIndex":
                    case "famCloudIndex":
                    case "famCloudSync":
                    case "famCloudThumbs":
                    case "famCloudGet":
                        // That handler sets ok and msg itself through the out parameters.
                        data = FamLib.RunBackground(op, j, out ok, out msg);
                        break;
                    case "openUrl":
                    {
                        string u = (string)j["url"] ?? "";
                        // Only http and https links reach the shell, so local paths and other
                        // schemes are turned down with a message.
                        if (!u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                            && !u.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                        { ok = false; msg = "Only web links can be opened."; break; }
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(u) { UseShellExecute = true });
                        msg = "Opened in your browser.";
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ok = false;
                // Network errors and timeouts (HttpClient reports a timeout as
                // TaskCanceledException) get a connection hint; any other exception passes its own
                // message through.
                msg = ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException
                      || ex is System.Net.WebException
                    ? "Could not reach ambientCG.com (" + ex.Message + "). Check the internet connection / proxy."
                    : ex.Message;
            }
            // The request's rid is echoed back so the caller can pair replies with requests; an
            // empty msg becomes "Done." or "Failed." depending on ok.
            var result = new JObject
            {
                ["ok"] = ok,
                ["text"] = string.IsNullOrEmpty(msg) ? (ok ? "Done." : "Failed.") : msg,
                ["rid"] = j["rid"],
                ["op"] = op
            };
            if (data != null) result["data"] = data;
            return result;
        }

        private static JToken Search(string q, int offset, int limit)
        {
            // Example: q " brick ", offset -5, limit 500 produce limit=100, offset=0 and q=brick;
            // a blank query adds no q parameter at all.
            string url = Api + "?type=Material&include=downloadData,previewData,tagData,displayData,dimensionsData"
                       + "&sort=Popular&limit=" + Math.Max(1, Math.Min(limit, 100)) + "&offset=" + Math.Max(0, offset)
                       + (string.IsNullOrWhiteSpace(q) ? "" : "&q=" + Uri.EscapeDataString(q.Trim()));
            string json = Http.GetStringAsync(url).GetAwaiter().GetResult();
            var info = JObject.Parse(json);
            var arr = new JArray();
            // A reply without foundAssets yields an empty page, and assets without an id are
            // skipped.
            foreach (JObject fa in (info["foundAssets"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string id = (string)fa["assetId"];
                if (string.IsNullOrEmpty(id)) continue;
                string thumb = null;
                // Previews are tried in a fixed order of sizes, then any string-valued preview
                // entry.
                if (fa["previewImage"] is JObject pv)
                    thumb = (string)(pv["256-JPG-FFFFFF"] ?? pv["256-PNG"] ?? pv["128-JPG-FFFFFF"]
                                     ?? pv.Properties().Select(p => p.Value).FirstOrDefault(v => v.Type == JTokenType.String));
                // With no usable preview, a thumbnail address is built from the asset id.
                if (thumb == null)
                    thumb = "https://acg-media.struffelproductions.com/file/ambientCG-Web/media/thumbnail/256-JPG-FFFFFF/"
                            + id + ".jpg";

                var res = new JArray();
                // Only zip downloads in the default folder are read, and only attributes ending in
                // -JPG are offered; sizes go from bytes to MB with one decimal, so 5,242,880 bytes
                // shows as 5.0.
                var dl = fa.SelectToken("downloadFolders.default.downloadFiletypeCategories.zip.downloads") as JArray;
                if (dl != null)
                    foreach (var d in dl.OfType<JObject>())
                    {
                        string attr = (string)d["attribute"] ?? "";
                        if (attr.EndsWith("-JPG", StringComparison.OrdinalIgnoreCase))
                            res.Add(new JObject { ["a"] = attr, ["mb"] = Math.Round(((double?)d["size"] ?? 0) / 1048576.0, 1) });
                    }

                // Dimensions are read as centimetres and multiplied by ten into millimetres (200
                // becomes 2000); missing or non-positive values report 0.
                double tw = (double?)fa["dimensionX"] ?? 0, th = (double?)fa["dimensionY"] ?? 0;
                // "have" is true when any id_* folder exists, whatever its resolution.
                arr.Add(new JObject
                {
                    ["id"] = id,
                    ["n"] = (string)fa["displayName"] ?? id,
                    ["cat"] = (string)fa["displayCategory"] ?? "",
                    ["tags"] = fa["tags"] ?? new JArray(),
                    ["thumb"] = thumb,
                    ["res"] = res,
                    ["w"] = tw > 0 ? tw * 10 : 0,        // cm → mm
                    ["h"] = th > 0 ? th * 10 : 0,
                    ["have"] = Directory.Exists(TexDir) &&
                               Directory.GetDirectories(TexDir, id + "_*").Length > 0
                });
            }
            // When the API gives no result count, the total falls back to the size of this page.
            return new JObject { ["items"] = arr, ["total"] = (int?)info["numberOfResults"] ?? arr.Count, ["offset"] = offset };
        }

        private static JToken Fetch(string id, string res, out string msg)
        {
            msg = "";
            // The id and resolution become folder and file names, so any characters invalid in
            // file names are rejected before disk or network work.
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                res.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { msg = "Bad material id."; return null; }
            string folder = Path.Combine(TexDir, id + "_" + res);
            // A folder that already holds a colour map is reused without downloading; a folder
            // that exists without one is downloaded again.
            if (!Directory.Exists(folder) || (string)Maps(folder)["color"] == null)
            {
                Directory.CreateDirectory(TexDir);
                string zip = Path.Combine(TexDir, id + "_" + res + ".zip");
                // The whole archive is read into memory and then written beside the map folders.
                byte[] bytes = Http.GetByteArrayAsync(Licensing.Config.TexBase + "/get?file=" +
                                                      Uri.EscapeDataString(id + "_" + res + ".zip")).GetAwaiter().GetResult();
                File.WriteAllBytes(zip, bytes);
                // Clearing the old folder stops stale files from an earlier attempt from being
                // matched by Maps.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
                using (var z = ZipFile.OpenRead(zip))
                    foreach (var e in z.Entries)
                    {
                        // Directory entries have an empty Name; only image files are kept,
                        // flattened into one folder by file name, with later duplicates
                        // overwriting earlier ones.
                        if (string.IsNullOrEmpty(e.Name)) continue;
                        string ex = Path.GetExtension(e.Name).ToLowerInvariant();
                        if (ex == ".jpg" || ex == ".jpeg" || ex == ".png")
                        {
                            string dst = Path.Combine(folder, Path.GetFileName(e.Name));
                            e.ExtractToFile(dst, true);
                        }
                    }
                // Failing to delete the zip is ignored; the extracted maps are already in place.
                try { File.Delete(zip); } catch { /* best effort */ }
            }
            var maps = Maps(folder);
            // If the archive had no colour map, the folder is left on disk but the fetch fails,
            // and the next Fetch downloads it again.
            if ((string)maps["color"] == null) { msg = "The download has no colour map."; return null; }
            return new JObject { ["id"] = id, ["res"] = res, ["folder"] = folder, ["maps"] = maps };
        }

        /// <summary>
        /// Each role takes the first file, in GetFiles order, whose lowercased name without
        /// extension ends in "_key" or "-key" for any of its keys, so file order decides rather
        /// than key order. Example: Bricks_1K_Color.jpg gives bricks_1k_color, which ends in
        /// "_color". Roles with no match, or a missing folder, give null.
        /// </summary>
        public static JObject Maps(string folder)
        {
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            Func<string[], string> find = keys =>
                files.FirstOrDefault(f =>
                {
                    string n = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                    return keys.Any(k => n.EndsWith("_" + k) || n.EndsWith("-" + k));
                });
            return new JObject
            {
                ["color"] = find(new[] { "color", "basecolor", "albedo", "diffuse", "col" }),
                ["normal"] = find(new[] { "normalgl", "normal", "nor_gl", "normaldx" }),
                ["rough"] = find(new[] { "roughness", "rough" }),
                ["disp"] = find(new[] { "displacement", "height", "disp" }),
                ["ao"] = find(new[] { "ambientocclusion", "ao" })
            };
        }

        /// <summary>
        /// Subfolders without a colour map are left out; the rest are listed in name order.
        /// </summary>
        private static JToken Local()
        {
            var arr = new JArray();
            // No texture folder yet means an empty list, not an error.
            if (!Directory.Exists(TexDir)) return arr;
            foreach (var f in Directory.GetDirectories(TexDir).OrderBy(x => x))
            {
                var maps = Maps(f);
                if ((string)maps["color"] == null) continue;
                string name = Path.GetFileName(f);
                // The name splits at the last underscore: Bricks076C_1K-JPG gives id Bricks076C
                // and res 1K-JPG; a name without an underscore keeps the whole name as id and an
                // empty res.
                int u = name.LastIndexOf('_');
                arr.Add(new JObject
                {
                    ["id"] = u > 0 ? name.Substring(0, u) : name,
                    ["res"] = u > 0 ? name.Substring(u + 1) : "",
                    ["folder"] = f,
                    ["maps"] = maps,
                    ["thumb"] = "https://tex.local/" + Uri.EscapeDataString(name) + "/" +
                                Uri.EscapeDataString(Path.GetFileName((string)maps["color"]))
                });
            }
            return arr;
        }

        // =================================================================
        // Main thread — create / update the Revit material
        // =================================================================
        public static bool Create(UIApplication app, JObject j, out string msg, out JToken data)
        {
            // Needs an open active document; the maps sent by the caller win, otherwise they are
            // found again from the folder.
            Document doc = app.ActiveUIDocument.Document;
            JObject maps = j["maps"] as JObject ?? Maps((string)j["folder"]);
            string colorF = (string)maps["color"];
            if (colorF == null || !File.Exists(colorF))
            { msg = "Download the texture first."; data = null; return false; }

            string name = ModelBuilder.San(((string)j["name"] ?? "").Trim());
            // A blank or empty name falls back to RALRETEC plus the folder name.
            if (name == "") name = "RALRETEC " + Path.GetFileName((string)j["folder"] ?? "Texture");

            // Sizes are in millimetres, floored at 1; width defaults to 1000 and height to the
            // width, so a square tile is the default.
            double wMm = Math.Max(1, (double?)j["w"] ?? 1000);
            double hMm = Math.Max(1, (double?)j["h"] ?? wMm);
            // The gloss default of -1 means the asset's glossiness is left as it is; bump defaults
            // to 0.3.
            double bump = (double?)j["bump"] ?? 0.3, gloss = (double?)j["gloss"] ?? -1;
            bool useBump = (bool?)j["useBump"] ?? true;
            // A displacement map is preferred for the bump slot, with the normal map as fallback.
            string dispF = (string)maps["disp"] ?? (string)maps["normal"];

            using (var t = new Transaction(doc, "RALRETEC: textured material"))
            {
                t.Start();

                // Material (create or reuse by name)
                Material mat = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                               .FirstOrDefault(m => m.Name == name);
                // A material with the same name is updated instead of duplicated.
                bool created = mat == null;
                if (created) mat = doc.GetElement(Material.Create(doc, name)) as Material;

                // Appearance asset = copy of a Generic asset
                AppearanceAssetElement aa = GenericAsset(app, doc, "RALRETEC " + name);
                // The rollback also undoes a material created just above.
                if (aa == null)
                { t.RollBack(); msg = "No Generic appearance asset found (install the Revit material library, or open a project that has one)."; data = null; return false; }

                using (var scope = new AppearanceAssetEditScope(doc))
                {
                    // Edits go to an editable copy of the asset and take effect only when the
                    // scope commits.
                    Asset ed = scope.Start(aa.Id);
                    // Colour map (+ the Asset Editor's Fade ≥ 1 so it isn't a blend target)
                    SetBitmap(ed, Generic.GenericDiffuse, colorF, wMm, hMm);
                    var fade = ed.FindByName(Generic.GenericDiffuseImageFade) as AssetPropertyDouble;
                    // Each write is checked with IsValidValue, so out-of-range values are skipped
                    // silently instead of throwing.
                    if (fade != null && fade.IsValidValue(1)) fade.Value = 1;
                    if (useBump && dispF != null && File.Exists(dispF))
                    {
                        SetBitmap(ed, Generic.GenericBumpMap, dispF, wMm, hMm);
                        var bm = ed.FindByName(Generic.GenericBumpAmount) as AssetPropertyDouble;
                        if (bm != null && bm.IsValidValue(bump)) bm.Value = bump;
                    }
                    if (gloss >= 0)
                    {
                        var gl = ed.FindByName(Generic.GenericGlossiness) as AssetPropertyDouble;
                        if (gl != null && gl.IsValidValue(gloss)) gl.Value = gloss;
                    }
                    scope.Commit(true);
                }
                // Every run assigns a newly copied asset, even when an existing material is
                // updated.
                mat.AppearanceAssetId = aa.Id;

                // "Color" = average so shaded views read clearly when rendering/in colour.
                Autodesk.Revit.DB.Color avg = Average(colorF);
                // Average returns null for an unreadable image, which leaves the current colour
                // unchanged.
                if (avg != null) mat.Color = avg;
                // Any exception from this setter is swallowed so material creation still
                // completes.
                try { mat.UseRenderAppearanceForShading = true; } catch { /* older/newer API */ }

                string matClass = (string)j["cls"];
                // The same text is used for both class and category, and a failure here is
                // ignored.
                if (!string.IsNullOrEmpty(matClass))
                    try { mat.MaterialClass = matClass; mat.MaterialCategory = matClass; } catch { /* optional */ }

                Parameter desc = mat.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                if (desc != null && !desc.IsReadOnly)
                    desc.Set("Texture: ambientCG " + ((string)j["id"] ?? "") + " (CC0) · RALRETEC");

                // Optional real fill pattern on the surface (projection/wireframe views)
                long patId = (long?)j["pat"] ?? 0;
                // The pattern applies only when the id names an existing fill pattern element, and
                // it is drawn in mid grey.
                if (patId > 0 && doc.GetElement(new ElementId(patId)) is FillPatternElement)
                {
                    mat.SurfaceForegroundPatternId = new ElementId(patId);
                    mat.SurfaceForegroundPatternColor = new Autodesk.Revit.DB.Color(120, 120, 120);
                }

                t.Commit();

                msg = (created ? "Material created: " : "Material updated: ") + name +
                      ". Shaded views use its average colour; Realistic / renders show the texture.";
                data = new JObject { ["id"] = mat.Id.Value, ["n"] = name };
                return true;
            }
        }

        /// <summary>
        /// Adds a bitmap to the slot when it has none connected, then sets the image path, the
        /// real-world tile size in millimetres and zero offsets; a missing property leaves the
        /// asset untouched.
        /// </summary>
        private static void SetBitmap(Asset ed, string prop, string file, double wMm, double hMm)
        {
            AssetProperty ap = ed.FindByName(prop);
            if (ap == null) return;
            if (ap.NumberOfConnectedProperties == 0) ap.AddConnectedAsset("UnifiedBitmapSchema");   // fresh library asset
            Asset bmp = ap.GetSingleConnectedAsset();
            if (bmp == null) return;
            if (bmp.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is AssetPropertyString fp) fp.Value = file;
            Dist(bmp, UnifiedBitmap.TextureRealWorldScaleX, wMm);
            Dist(bmp, UnifiedBitmap.TextureRealWorldScaleY, hMm);
            Dist(bmp, UnifiedBitmap.TextureRealWorldOffsetX, 0);
            Dist(bmp, UnifiedBitmap.TextureRealWorldOffsetY, 0);
        }

        private static void Dist(Asset a, string name, double mm)
        {
            // Properties that are missing or not distances are skipped.
            if (!(a.FindByName(name) is AssetPropertyDistance d)) return;
            double v;
            // Converts millimetres into the property's own unit; if conversion fails, inches are
            // assumed, so 1000 mm becomes about 39.37.
            try { v = UnitUtils.Convert(mm, UnitTypeId.Millimeters, d.GetUnitTypeId()); }
            catch { v = mm / 25.4; }
            if (d.IsValidValue(v)) d.Value = v;
        }

        /// <summary>Generic appearance asset to copy: one already in the project, else an installed Generic asset.</summary>
        private static AppearanceAssetElement GenericAsset(UIApplication app, Document doc, string name)
        {
            // Picks an unused element name: "RALRETEC Brick", then "RALRETEC Brick 2", "RALRETEC Brick
            // 3" and so on.
            string nm = name; int i = 2; var taken = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement)).Select(e => e.Name));
            while (taken.Contains(nm)) nm = name + " " + (i++);

            // 1) Re-use an appearance asset already in the project (e.g. one used by another RALRETEC material) —
            //    it already has every Generic property the editor needs.
            foreach (AppearanceAssetElement e in new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement)))
            {
                // The first project asset that has a diffuse property and can be duplicated is
                // copied, whichever material it belongs to.
                Asset ra = null; try { ra = e.GetRenderingAsset(); } catch { /* no rendering asset */ }
                if (ra != null && ra.Size > 0 && ra.FindByName(Generic.GenericDiffuse) != null)
                    try { return e.Duplicate(nm); } catch { /* not copyable — keep looking */ }
            }
            // 2) Otherwise copy one of the application's installed appearance assets.
            IList<Asset> assets = null;
            // A failure to list installed assets is ignored, leaving only the null result.
            try { assets = app.Application.GetAssets(Autodesk.Revit.DB.Visual.AssetType.Appearance); } catch { /* older API */ }
            if (assets != null)
                foreach (var a in assets.OrderBy(x => x.Name == "Generic" ? 0 : 1))   // prefer asset named "Generic"
                    if (a != null && a.Size > 0 && a.FindByName(Generic.GenericDiffuse) != null)
                        try { return AppearanceAssetElement.Create(doc, nm, a); }
                        catch { /* try the next one */ }
            // A null result makes Create roll back and report that no Generic asset was found.
            return null;
        }

        /// <summary>
        /// Scales the image to 16×16 and takes the integer mean of each channel over the 256
        /// pixels; for example, a red sum of 51,200 gives 200. Any load or drawing failure returns
        /// null.
        /// </summary>
        private static Autodesk.Revit.DB.Color Average(string file)
        {
            try
            {
                using (var img = Image.FromFile(file))
                using (var small = new Bitmap(img, 16, 16))
                {
                    long r = 0, g = 0, b = 0; int n = 0;
                    for (int x = 0; x < 16; x++)
                        for (int y = 0; y < 16; y++)
                        {
                            var px = small.GetPixel(x, y); r += px.R; g += px.G; b += px.B; n++;
                        }
                    return new Autodesk.Revit.DB.Color((byte)(r / n), (byte)(g / n), (byte)(b / n));
                }
            }
            catch { return null; }
        }
    }
}
