// Stand-in for the add-in's web server, which can't be had here: a small HTTP server on this
// machine that the add-in reaches through config.json's "apiBase" (http://localhost:PORT).
//   mono stubs/Server/bin/Debug/net48/Server.exe PORT
// The licence and trial routes always refuse: no key, token or trial is ever granted.
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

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
            Json(c, 404, new JObject { ["error"] = "not_found" });
        }
        catch (Exception e)
        {
            try { Json(c, 500, new JObject { ["error"] = "server_error", ["message"] = e.Message }); } catch { }
        }
    }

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
