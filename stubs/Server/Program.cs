// Stand-in for the add-in's web server, which can't be had here: a small HTTP server on this
// machine that the add-in reaches through config.json's "apiBase" (http://localhost:PORT).
//   mono stubs/Server/bin/Debug/net48/Server.exe PORT
// The licence and trial routes always refuse: no key, token or trial is ever granted. It also
// serves the family cloud (a manifest of the sample .rfa files in families/, free/ and pro/, and
// their downloads; a Pro family is never handed out) and a texture catalogue of a few sample materials (search, previews and zip downloads of
// colour / normal / roughness maps it draws itself); config.json's "texBase" points Library at it.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

/// <summary>
/// Main needs a port number as its first argument and exits with 2 without one; otherwise it starts
/// StandIn on that port and blocks its thread for ever, with KeepAlive holding the listener
/// referenced. StandIn accepts requests in a background loop and hands each one to Answer. Answer
/// routes by path, with any trailing slash removed, and writes a JSON or binary reply; an exception
/// becomes a 500 carrying the exception's message. Families reads the folder tree again on every
/// manifest or download request, so files added while the server runs show up. Catalogue builds its
/// zips and previews in memory on every request, and a search builds each hit's zip once just to
/// report its size.
/// </summary>
public static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port)) { Console.Error.WriteLine("usage: Server.exe PORT"); return 2; }
        var l = StandIn.Start(port);
        Console.WriteLine("Stand-in server on http://localhost:" + port + "/ (Ctrl+C stops it)");
        Thread.Sleep(Timeout.Infinite);
        GC.KeepAlive(l);
        return 0;
    }
}

/// <summary>Answers each request on its own thread-pool task.</summary>
public static class StandIn
{
    public static HttpListener Start(int port)
    {
        var l = new HttpListener();
        l.Prefixes.Add("http://localhost:" + port + "/");
        l.Start();
        Task.Run(() =>
        {
            while (l.IsListening)
            {
                HttpListenerContext c;
                try { c = l.GetContext(); } catch { break; }
                Task.Run(() => Answer(c));
            }
        });
        return l;
    }

    static void Answer(HttpListenerContext c)
    {
        try
        {
            string path = c.Request.Url.AbsolutePath.TrimEnd('/');
            switch (path)
            {
                // The licence server: every key, validation, release and trial is turned down.
                case "/api/license/activate":
                case "/api/license/validate":
                    Json(c, 403, new JObject { ["error"] = "invalid_key", ["message"] = "This license key is not valid." });
                    return;
                case "/api/license/deactivate":
                    Json(c, 403, new JObject { ["error"] = "not_activated", ["message"] = "This computer holds no seat of that key." });
                    return;
                case "/api/trial/start":
                    Json(c, 403, new JObject { ["error"] = "trial_unavailable", ["message"] = "No trial can be started on this computer." });
                    return;
            }
            if (path == "/api/families/manifest") { Json(c, 200, Families.Manifest()); return; }
            if (path.StartsWith("/api/families/") && path.EndsWith("/download"))
            {
                var f = Families.Find(Uri.UnescapeDataString(path.Substring(14, path.Length - 14 - 9)));
                if (f == null) Json(c, 404, new JObject { ["error"] = "not_found", ["message"] = "No such family." });
                else if (f.Tier == "pro") Json(c, 403, new JObject { ["error"] = "subscription_required", ["message"] = "A Pro family needs a subscription." });
                else Send(c, 200, "application/octet-stream", File.ReadAllBytes(f.Path));
                return;
            }
            if (path == "/api/v2/full_json") { Json(c, 200, Catalogue.Search(c.Request.QueryString, Base(c))); return; }
            if (path == "/get" && Catalogue.Zip(c.Request.QueryString["file"] ?? "") is byte[] zip) { Send(c, 200, "application/zip", zip); return; }
            if (path.StartsWith("/preview/") && Catalogue.Preview(path.Substring(9)) is byte[] jpg) { Send(c, 200, "image/jpeg", jpg); return; }
            Json(c, 404, new JObject { ["error"] = "not_found" });
        }
        catch (Exception e)
        {
            try { Json(c, 500, new JObject { ["error"] = "server_error", ["message"] = e.Message }); } catch { }
        }
    }

    static string Base(HttpListenerContext c) => "http://localhost:" + c.Request.Url.Port;

    static void Json(HttpListenerContext c, int status, JObject body) =>
        Send(c, status, "application/json", Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None)));

    static void Send(HttpListenerContext c, int status, string type, byte[] bytes)
    {
        c.Response.StatusCode = status;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = bytes.Length;
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        c.Response.OutputStream.Close();
    }
}

/// <summary>The sample texture catalogue: each material is a colour, and its maps are drawn from it.</summary>
static class Catalogue
{
    class Tex
    {
        public string Id, Name, Category; public string[] Tags; public Color Color; public int WidthCm;
        public Tex(string id, string name, string category, string[] tags, Color color, int widthCm) { Id = id; Name = name; Category = category; Tags = tags; Color = color; WidthCm = widthCm; }
    }

    static readonly Tex[] All =
    {
        new Tex("Bricks001", "Bricks 001", "Bricks", new[] { "brick", "wall", "red" }, Color.FromArgb(150, 62, 45), 200),
        new Tex("Concrete002", "Concrete 002", "Concrete", new[] { "concrete", "grey", "floor" }, Color.FromArgb(160, 160, 155), 250),
        new Tex("Wood003", "Wood Floor 003", "Wood", new[] { "wood", "floor", "oak" }, Color.FromArgb(160, 110, 60), 150),
        new Tex("Tiles004", "Tiles 004", "Tiles", new[] { "tiles", "wall", "white" }, Color.FromArgb(235, 235, 230), 100),
    };
    const string Res = "1K-JPG";

    /// <summary>What the catalogue's search answers: matching materials, a page of them.</summary>
    public static JObject Search(System.Collections.Specialized.NameValueCollection q, string at)
    {
        string word = (q["q"] ?? "").Trim().ToLowerInvariant();
        var hits = All.Where(t => word == "" || t.Id.ToLowerInvariant().Contains(word) || t.Name.ToLowerInvariant().Contains(word) || t.Tags.Contains(word)).ToList();
        int offset = int.TryParse(q["offset"], out int o) ? Math.Max(0, o) : 0, limit = int.TryParse(q["limit"], out int l) ? Math.Max(1, l) : 100;
        return new JObject
        {
            ["numberOfResults"] = hits.Count,
            ["foundAssets"] = new JArray(hits.Skip(offset).Take(limit).Select(t => new JObject
            {
                ["assetId"] = t.Id, ["displayName"] = t.Name, ["displayCategory"] = t.Category, ["tags"] = new JArray(t.Tags),
                ["dimensionX"] = t.WidthCm, ["dimensionY"] = t.WidthCm,
                ["previewImage"] = new JObject { ["256-JPG-FFFFFF"] = at + "/preview/" + t.Id + ".jpg" },
                ["downloadFolders"] = new JObject { ["default"] = new JObject { ["downloadFiletypeCategories"] = new JObject { ["zip"] = new JObject
                {
                    ["downloads"] = new JArray(new JObject { ["attribute"] = Res, ["size"] = Zip(t.Id + "_" + Res + ".zip").Length })
                } } } }
            }))
        };
    }

    /// <summary>The zip of one material's maps, named as the catalogue names them; null for an unknown file.</summary>
    public static byte[] Zip(string file)
    {
        var t = All.FirstOrDefault(x => file == x.Id + "_" + Res + ".zip");
        if (t == null) return null;
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (map, c) in new[] { ("Color", t.Color), ("NormalGL", Color.FromArgb(128, 128, 255)), ("Roughness", Color.FromArgb(180, 180, 180)) })
                using (var s = z.CreateEntry(t.Id + "_" + Res + "_" + map + ".jpg").Open()) { var b = Jpg(c, 64); s.Write(b, 0, b.Length); }
        return ms.ToArray();
    }

    public static byte[] Preview(string file) => All.FirstOrDefault(x => file == x.Id + ".jpg") is Tex t ? Jpg(t.Color, 256) : null;

    static byte[] Jpg(Color c, int size)
    {
        using (var bmp = new Bitmap(size, size))
        using (var g = Graphics.FromImage(bmp))
        using (var ms = new MemoryStream())
        {
            g.Clear(c);
            bmp.Save(ms, ImageFormat.Jpeg);
            return ms.ToArray();
        }
    }
}

/// <summary>The family cloud: families/&lt;tier&gt;/&lt;category&gt;/&lt;name&gt;.rfa beside the program.</summary>
static class Families
{
    public class Fam { public string Id, Name, Category, Tier, Path; }

    static string Dir => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "families");

    static IEnumerable<Fam> All() =>
        from tier in new[] { "free", "pro" }
        let d = System.IO.Path.Combine(Dir, tier)
        where Directory.Exists(d)
        from f in Directory.GetFiles(d, "*.rfa", SearchOption.AllDirectories).OrderBy(x => x)
        let name = System.IO.Path.GetFileNameWithoutExtension(f)
        select new Fam { Id = tier + "-" + name.ToLowerInvariant().Replace(' ', '-'), Name = name, Category = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(f)), Tier = tier, Path = f };

    public static Fam Find(string id) => All().FirstOrDefault(f => f.Id == id);

    /// <summary>The manifest FamCloud reads, sizes and sha256 taken from the files.</summary>
    public static JObject Manifest()
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return new JObject
            {
                ["families"] = new JArray(All().Select(f => new JObject
                {
                    ["id"] = f.Id, ["name"] = f.Name, ["category"] = f.Category, ["file_name"] = f.Name + ".rfa", ["tier"] = f.Tier,
                    ["size"] = new FileInfo(f.Path).Length, ["updated_at"] = File.GetLastWriteTimeUtc(f.Path).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ["sha256"] = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(f.Path))).Replace("-", "").ToLowerInvariant()
                }))
            };
    }
}
