/*
 * Keeps a local mirror of a server-published catalogue of .rfa family files under the families
 * directory. FetchManifest downloads the manifest and writes it to manifest.json. Cached parses
 * that file into Item records, and Index, Find, Thumbs and NeedsPro all read through it. Ensure
 * downloads one item to a .part file, checks its SHA-256, moves it into place and records rel,
 * sha256 and updated_at in _cloud_state.json. Sync fetches the manifest, deletes recorded files
 * that are no longer listed, then refreshes or downloads items through Ensure. Reads and writes of
 * the two JSON files are serialised on gate, while HTTP transfers run outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalreTec.Licensing
{
    /// <summary>
    /// 参数族来自服务端的族清单,不是这里写死的一份。
    ///
    ///   - 清单地址 Config.ApiBase + "/api/families/manifest",拉到后缓存在本地。
    ///   - 族文件走 /api/families/{id}/download(清单给了 download_url 就用它),条目里带 size + sha256 可以校验。
    ///   - 条目几个字段可能是 null,全部按可空读。
    /// </summary>
    public static class FamCloud
    {
        /// <summary>
        /// Taken around every read and write of manifest.json and _cloud_state.json in this class,
        /// so threads in this process don't interleave a read with another thread's rewrite.
        /// </summary>
        private static readonly object gate = new object();

        /// <summary>从族文件里抽取内嵌预览图,由宿主注入;没注入就不抽。</summary>
        public static Func<string, byte[]> PreviewFromFile;

        /// <summary>
        /// Read from Paths.FamiliesDir on every access, so the paths below follow any change to
        /// Paths.Root.
        /// </summary>
        public static string Dir => Paths.FamiliesDir;
        private static string ManifestFile => Path.Combine(Dir, "manifest.json");
        private static string StateFile => Path.Combine(Dir, "_cloud_state.json");
        private static string ThumbDir => Path.Combine(Dir, "thumbs");

        /// <summary>
        /// Turns arbitrary text into one path segment: invalid file-name characters become '_',
        /// each ".." becomes '_', and end spaces and dots are trimmed. On Windows, "../Doors."
        /// becomes ".._Doors.", then "__Doors.", then "__Doors". Null or blank input, or input that
        /// trims to nothing, returns dflt.
        /// </summary>
        static string Safe(string s, string dflt)
        {
            s = (s ?? "").Trim();
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            s = s.Replace("..", "_").Trim(' ', '.');
            return s.Length == 0 ? dflt : s;
        }
        /// <summary>
        /// Converts '/' to '\' so GetFileName drops any folder part, sanitises the rest, and forces
        /// an .rfa extension. "lib/Door A.rfa" gives "Door A.rfa". A null name with id "42" gives
        /// "family_42.rfa".
        /// </summary>
        static string SafeFile(string f, string id)
        {
            var n = Safe(Path.GetFileName((f ?? "").Replace('/', '\\')), "family_" + Safe(id, "x"));
            if (!n.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)) n += ".rfa";
            return n;
        }

        /// <summary>
        /// 规范化清单条目。字段可能是 null,按可空读;没有 id 的条目跳过,
        /// 不会因为一个条目脏就整张清单解析失败。
        /// </summary>
        static List<Item> Parse(JObject m)
        {
            var list = new List<Item>();
            // A missing or non-array "families" value produces an empty list, not an exception.
            foreach (var t in (m?["families"] as JArray) ?? new JArray())
            {
                if (!(t is JObject o)) continue;
                // Because of this skip, every Item has a non-null Id, which Find and the state
                // records rely on.
                if ((string)o["id"] == null) continue;
                // A missing size becomes 0 and a missing sha256 becomes "", and an empty Sha turns
                // off hash checks in Current and Ensure. Name falls back to file_name and can
                // still be null.
                list.Add(new Item
                {
                    Id = (string)o["id"],
                    Name = (string)o["name"] ?? (string)o["file_name"],
                    Category = (string)o["category"],           // null 时 Rel 落到 Other
                    FileName = (string)o["file_name"],
                    Size = (long?)o["size"] ?? 0,
                    Sha = ((string)o["sha256"] ?? "").ToLowerInvariant(),
                    Updated = (string)o["updated_at"] ?? "",
                    Tier = (string)o["tier"] ?? "free",        // 没给这个字段就按免费处理
                    ThumbUrl = (string)o["thumb_url"],
                    DownloadUrl = (string)o["download_url"]    // 可空:空了就用固定路径
                });
            }
            // 重名的文件名会落到同一个 Rel,后面那个会覆盖前面那个。Rel 要唯一就得在这里区分开:
            // 重复者文件名末尾加 _<id>。
            foreach (var g in list.GroupBy(i => i.Rel, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                foreach (var i in g.Skip(1))                   // 清单里先出现的那个保持原名
                    i.FileName = Path.GetFileNameWithoutExtension(SafeFile(i.FileName, i.Id)) + "_" + Safe(i.Id, "x") + ".rfa";
            return list;
        }

        /// <summary>读本地缓存的清单,没有就是空列表。</summary>
        public static List<Item> Cached()
        {
            // Re-reads and re-parses the file on every call, so callers get fresh Item objects. A
            // read or parse error looks the same as having no cache.
            lock (gate)
                try { if (File.Exists(ManifestFile)) return Parse(JObject.Parse(File.ReadAllText(ManifestFile, Encoding.UTF8))); }
                catch { }
            return new List<Item>();
        }

        /// <summary>
        /// Called only under gate here. A missing or unreadable file yields an empty "files" record
        /// map.
        /// </summary>
        static JObject LoadState()
        {
            try { if (File.Exists(StateFile)) return JObject.Parse(File.ReadAllText(StateFile, Encoding.UTF8)); }
            catch { }
            return new JObject { ["files"] = new JObject() };
        }
        /// <summary>
        /// Rewrites the whole state file as UTF-8 without a BOM.
        /// </summary>
        static void SaveState(JObject s) { Directory.CreateDirectory(Dir); File.WriteAllText(StateFile, s.ToString(), new UTF8Encoding(false)); }

        /// <summary>GET 一个 URL,跟着跳转走 —— 同站才带 Bearer token,不同站(对象存储签名地址)绝不带。</summary>
        static System.Net.Http.HttpResponseMessage Get(string url, string bearer)
        {
            // A relative url is resolved against ApiBase, and the same base decides whether the
            // bearer may travel.
            var baseU = new System.Uri(Config.ApiBase);
            var u = new System.Uri(url, System.UriKind.RelativeOrAbsolute);
            if (!u.IsAbsoluteUri) u = new System.Uri(baseU, url);
            // Redirects are followed by hand, for at most six requests. A relative Location is
            // resolved against the current URI.
            for (int hop = 0; hop < 6; hop++)
            {
                var msg = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, u);
                // The token is attached per hop, only when Api.SameSite accepts the pair and the
                // port matches or the hop is HTTPS. A redirect from the API to another host, such
                // as a signed storage address, is therefore fetched without it.
                if (bearer != null && Api.SameSite(baseU, u) && (u.Port == baseU.Port || u.Scheme == System.Uri.UriSchemeHttps))
                    msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                // Only headers are awaited here. The caller owns the response, disposes it and
                // reads the body.
                var r = Api.Http.SendAsync(msg, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                var sc = (int)r.StatusCode;
                if (sc >= 300 && sc < 400 && r.Headers.Location != null)
                {
                    var next = r.Headers.Location.IsAbsoluteUri ? r.Headers.Location : new System.Uri(u, r.Headers.Location);
                    r.Dispose();
                    // Any redirect to a scheme other than http or https aborts with an
                    // IOException, which callers turn into an error string.
                    if (next.Scheme != System.Uri.UriSchemeHttps && next.Scheme != System.Uri.UriSchemeHttp) throw new IOException("Bad redirect.");
                    u = next; continue;
                }
                // This also returns a 3xx response that has no Location, and callers then treat it
                // as a non-success status.
                return r;
            }
            throw new IOException("Too many redirects.");
        }

        /// <summary>拉清单并落盘缓存。离线时返回 null,调用方用 Cached()。</summary>
        public static JObject FetchManifest(out string err)
        {
            err = null;
            try
            {
                // The manifest is requested without a bearer token.
                using (var r = Get(Config.ApiBase + "/api/families/manifest", null))
                {
                    var s = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // The body is read first, but a non-success status only reports, for example,
                    // "Manifest: HTTP 503", and the old cache stays untouched.
                    if (!r.IsSuccessStatusCode) { err = "Manifest: HTTP " + (int)r.StatusCode; return null; }
                    var m = JObject.Parse(s);
                    // The cache is replaced only after the JSON parses. A malformed body falls
                    // into the catch below and is reported as offline.
                    lock (gate) { Directory.CreateDirectory(Dir); File.WriteAllText(ManifestFile, m.ToString(), new UTF8Encoding(false)); }
                    return m;
                }
            }
            catch (Exception e) { err = "Offline - using the families already downloaded (" + ((e.InnerException ?? e).Message) + ")"; return null; }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters without dashes, the same form Parse stores in Sha.
        /// </summary>
        public static string Sha256File(string f)
        {
            using (var fs = File.OpenRead(f)) using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>这一项本地是否已经是最新的 —— 文件在 + (sha 匹配) + (updated_at 没变)。</summary>
        static bool Current(Item i, JObject state)
        {
            // A missing file is never current, whatever the state says.
            if (!File.Exists(i.Full)) return false;
            var st = state["files"]?[i.Id] as JObject;
            // With a download record, no file is hashed: the record's sha256 and updated_at must
            // both equal the manifest's. A new updated_at with the same hash still counts as
            // stale.
            if (st != null) return (string)st["sha256"] == i.Sha && (string)st["updated_at"] == i.Updated;
            // With no record, the file was not placed by Ensure. It is accepted when the manifest
            // has no hash or the hash matches, and an I/O error counts as not current.
            try { return i.Sha.Length == 0 || Sha256File(i.Full) == i.Sha; } catch { return false; }
        }

        /// <summary>
        /// 下载一个族到本地。Pro 且本机没有订阅 token 时返回 subscription_required —— 下载那一刻才问,
        /// 不在加载库时就要。
        /// </summary>
        public static bool Ensure(Item i, out string err)
        {
            err = null;
            // The snapshot is used only for the currency check. The write below reloads the state.
            JObject state; lock (gate) state = LoadState();
            if (Current(i, state)) return true;

            string bearer = null;
            // Free items are fetched with no bearer. The subscription token is looked up only for
            // Pro items that actually need a download.
            if (i.Pro)
            {
                bearer = LicenseManager.PaidToken();
                if (bearer == null) { err = "subscription_required"; return false; }
            }
            string url = !string.IsNullOrEmpty(i.DownloadUrl)
                ? i.DownloadUrl                                  // 清单给了就用它(可能是签名地址)
                : Config.ApiBase + "/api/families/" + Uri.EscapeDataString(i.Id) + "/download";
            // The temp file sits next to the target, so the later File.Move stays in the same
            // folder.
            var tmp = i.Full + ".part";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(i.Full));
                using (var r = Get(url, bearer))
                {
                    if (!r.IsSuccessStatusCode)
                    {
                        var body = ""; try { body = r.Content.ReadAsStringAsync().GetAwaiter().GetResult(); } catch { }
                        string code = null;
                        try { code = (string)JObject.Parse(body)["error"]; } catch { }
                        // A JSON body such as {"error":"expired"} gives "expired". A non-JSON 404
                        // gives "http_404".
                        err = code ?? ("http_" + (int)r.StatusCode);
                        return false;
                    }
                    using (var fs = File.Create(tmp)) r.Content.CopyToAsync(fs).GetAwaiter().GetResult();
                }
                if (i.Sha.Length > 0 && Sha256File(tmp) != i.Sha) { File.Delete(tmp); err = "sha_mismatch"; return false; } // 校验不过就丢,别留半截

                // The state is reloaded under the lock instead of reusing the earlier snapshot, so
                // records written by other Ensure calls in the meantime are kept.
                lock (gate)
                {
                    if (File.Exists(i.Full)) File.Delete(i.Full);
                    File.Move(tmp, i.Full);
                    var s = LoadState();
                    ((JObject)s["files"])[i.Id] = new JObject { ["rel"] = i.Rel, ["sha256"] = i.Sha, ["updated_at"] = i.Updated };
                    SaveState(s);
                }
                return true;
            }
            catch (Exception e)
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                // Every exception, including file-system errors after the download, is reported
                // with the "network: " prefix, and the partial file is removed first.
                err = "network: " + ((e.InnerException ?? e).Message);
                return false;
            }
        }

        public static JObject Sync(bool allFree)
        {
            string merr;
            // When offline, the cached list is used only for the report. The block below is
            // skipped, so nothing is deleted, updated or downloaded.
            var m = FetchManifest(out merr);                     // 离线也继续走:用本地缓存
            var items = m != null ? Parse(m) : Cached();
            int removed = 0, updated = 0, downloaded = 0;
            var fails = new List<string>();
            if (m != null)
            {
                lock (gate)
                {                                                 // 清单里没了的删掉;只动我们下载记录里的文件
                    // Deletion is driven by the state records, so a file without a record is never
                    // removed. A record is dropped even when deleting its file fails.
                    var saved = LoadState();
                    var files = (JObject)saved["files"];
                    var live = new HashSet<string>(items.Select(i => i.Id));
                    foreach (var p in files.Properties().ToList())
                        if (!live.Contains(p.Name))
                        {
                            // removed is counted whenever no exception occurs, including when the
                            // recorded file was already gone.
                            try { var f = Path.Combine(Dir, (string)p.Value["rel"]); if (File.Exists(f)) File.Delete(f); removed++; } catch { }
                            files.Remove(p.Name);
                        }
                    SaveState(saved);
                }
                // A fresh snapshot is taken after the removals above.
                JObject state; lock (gate) state = LoadState();
                foreach (var i in items)
                {
                    bool exists = File.Exists(i.Full);
                    bool cur = exists && Current(i, state);
                    // An existing, stale file with no record falls through, and the next if needs
                    // a missing file, so it is left alone. A current file is skipped as well.
                    if (exists && !cur)
                    {
                        if (state["files"]?[i.Id] != null)        // 有我们下载的记录但文件不是最新的才更新 ——
                        {                                          // 没有下载记录的文件不该碰
                            string e;
                            // A lapsed subscription leaves the old copy in place and is neither
                            // counted nor listed as a failure.
                            if (Ensure(i, out e)) updated++; else if (e == "subscription_required") { /* 无订阅,停在现状 */ } else fails.Add(i.Name + ": " + e);
                            continue;
                        }
                    }
                    if (!exists && allFree && !i.Pro)
                    {                                              // 全量下载,只管免费族 —— Pro 绝不自动拿
                        string e;
                        if (Ensure(i, out e)) downloaded++;
                        else fails.Add(i.Name + ": " + e);
                    }
                }
            }
            // With 120 items, 3 downloads and 1 removal, this reads "120 cloud families, 3
            // downloaded, 1 removed.".
            var txt = m != null
                ? (items.Count + " cloud families" + (downloaded > 0 ? ", " + downloaded + " downloaded" : "")
                   + (updated > 0 ? ", " + updated + " updated" : "") + (removed > 0 ? ", " + removed + " removed" : "") + ".")
                : merr;
            // Only the first five failures are named in the text. The counters still cover all of
            // them.
            if (fails.Count > 0) txt += " Failed: " + string.Join("; ", fails.Take(5));
            return new JObject { ["ok"] = m != null, ["offline"] = m == null, ["text"] = txt, ["removed"] = removed, ["updated"] = updated, ["downloaded"] = downloaded };
        }

        /// <summary>
        /// 把缓存的清单翻译成库端消费的 index 形状:
        /// p 相对路径 n 文件名 title 显示名 cat 分类(已规范化) rc 后端原分类 kb sub ver types id tier have,
        /// 外加 root、cloud 与 built。
        /// </summary>
        public static JObject Index()
        {
            // Built from the cached manifest only, with no network access.
            var l = Cached();
            var a = new JArray();
            // "cat" uses the same sanitised category as the folder in Rel. "kb" is integer
            // division, so 1536 bytes shows as 1. "have" checks the disk for each item.
            foreach (var i in l)
                a.Add(new JObject
                {
                    ["p"] = i.Rel,
                    ["n"] = Path.GetFileNameWithoutExtension(i.FileName ?? i.Name),
                    ["title"] = i.Name,
                    ["cat"] = Safe(i.Category, "Other"),
                    ["rc"] = i.Category ?? "",          // 后端原分类
                    ["sub"] = "",                        // 清单没有 sub/ver/types,一律空着
                    ["kb"] = i.Size / 1024,             // 卡片上的大小
                    ["ver"] = "",
                    ["types"] = 0,
                    ["id"] = i.Id,
                    ["tier"] = i.Pro ? "pro" : "free",
                    ["have"] = File.Exists(i.Full)
                });
            // "built" is the manifest file's last write time in local time, or "" when nothing is
            // cached.
            return new JObject { ["root"] = Dir, ["cloud"] = true, ["items"] = a, ["built"] = File.Exists(ManifestFile) ? File.GetLastWriteTime(ManifestFile).ToString("yyyy-MM-dd HH:mm") : "" };
        }

        public static Item Find(string relOrId)
        {
            // Id matches exactly, while Rel and the full path match ignoring case. The manifest is
            // re-parsed on each call, and a null argument finds nothing because every Id is
            // non-null.
            return Cached().FirstOrDefault(i => i.Id == relOrId || string.Equals(i.Rel, relOrId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(i.Full, relOrId, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsCloudRoot(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return false;
            // Both sides are made absolute and compared without trailing backslashes and ignoring
            // case. A path that GetFullPath rejects counts as not the root.
            try { return string.Equals(Path.GetFullPath(root).TrimEnd('\\'), Path.GetFullPath(Dir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>缩略图:优先读下载下来的预览图,没有再回落到族文件的内嵌预览抽取。</summary>
        public static JObject Thumbs(JArray rels)
        {
            var o = new JObject();
            var l = Cached();
            // Thumbnails are cached as thumbs\<sanitised id>.png whatever the image format, and
            // the MIME check below sniffs the bytes.
            Directory.CreateDirectory(ThumbDir);
            // At most 60 paths are answered per call. Later paths are absent from the result.
            foreach (var rel in (rels ?? new JArray()).Select(x => (string)x).Take(60))
            {
                var it = l.FirstOrDefault(i => string.Equals(i.Rel, rel, StringComparison.OrdinalIgnoreCase));
                byte[] b = null;
                if (it != null)
                {
                    var pv = Path.Combine(ThumbDir, Safe(it.Id, "x") + ".png");
                    try
                    {
                        if (File.Exists(pv)) b = File.ReadAllBytes(pv);
                        else if (!string.IsNullOrEmpty(it.ThumbUrl))
                        {
                            // Fetched without a bearer. A failed download leaves b null, so the
                            // embedded-preview fallback is tried next.
                            using (var r = Get(it.ThumbUrl, null)) if (r.IsSuccessStatusCode)
                                {
                                    b = r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                                    File.WriteAllBytes(pv, b);
                                }
                        }
                    }
                    catch { }
                    if (b == null && File.Exists(it.Full) && PreviewFromFile != null) try { b = PreviewFromFile(it.Full); } catch { }
                }
                // Bytes that start with 0xFF 0xD8 are labelled JPEG. Everything else is labelled
                // PNG.
                var mime = b != null && b.Length > 3 && b[0] == 255 && b[1] == 216 ? "image/jpeg" : "image/png";
                // An unknown path, or an item with no image from any source, maps to a JSON null.
                o[rel] = b == null ? null : "data:" + mime + ";base64," + Convert.ToBase64String(b);
            }
            return o;
        }

        /// <summary>
        /// 这条请求是否涉及 Pro 族。下载请求看 ids;加载请求只看云端族目录下的路径,
        /// 以清单里的 tier 为准。
        /// </summary>
        public static bool NeedsPro(JObject j)
        {
            // For downloads, only ids that resolve in the cached manifest count. An unknown id
            // never makes a request Pro.
            if ((string)j["op"] == "famCloudGet")
            {
                // 下载单族时,清单里是 pro 的族不免检
                return (j["ids"] as JArray ?? new JArray()).Select(x => Find((string)x)).Any(i => i != null && i.Pro);
            }
            var root = (string)j["root"];
            foreach (var p in (j["paths"] as JArray ?? new JArray()).Select(x => (string)x).ToList())
            {
                // A relative path is joined to root. A missing root gives the path relative to the
                // current directory.
                var rel = Path.IsPathRooted(p) ? p : Path.Combine(root ?? "", p);
                if (IsCloudRoot(Path.GetDirectoryName(Path.GetDirectoryName(rel))))   // 云端根目录,其下才是分类目录
                {
                    var it = Find(rel);                          // rel = "<root>\<分类>\<文件名>"
                    // A cloud path that is not in the manifest is treated as free.
                    if (it != null && it.Pro) return true;       // 清单里有就信清单
                }
            }
            return false;
        }

        /// <summary>一个族条目。Rel 靠分类目录加文件名拼一个相对路径。</summary>
        public sealed class Item
        {
            /// <summary>
            /// Each field holds the raw manifest value. Size and Sha hold the parsed fallbacks 0
            /// and "", and FileName may have a disambiguating _&lt;id&gt; suffix from Parse.
            /// </summary>
            public string Id, Name, Category, FileName, Sha, Updated, Tier, ThumbUrl, DownloadUrl;
            public long Size;
            /// <summary>
            /// Recomputed on each access from the sanitised category, with null giving "Other", and
            /// the sanitised file name. An Item whose FileName changes gets a new Rel.
            /// </summary>
            public string Rel => Safe(Category, "Other") + "\\" + SafeFile(FileName, Id);
            public string Full => Path.Combine(Dir, Rel);
            /// <summary>
            /// Any tier other than "pro", in any case, counts as free, including unknown values.
            /// </summary>
            public bool Pro => string.Equals(Tier, "pro", StringComparison.OrdinalIgnoreCase);
        }
    }
}
