/*
 * Validates a JSON payload and turns every failure into a false result with a message rather than
 * an exception: bad JSON, a wrong "app" tag, no open document, or a handler that throws. Reply
 * uses the same path and packs the outcome into an object that echoes the request's identifiers.
 */
using Newtonsoft.Json.Linq;
using Autodesk.Revit.UI;

namespace RalreTec;

// Routes a Finish Detailer payload by its version: v3 and later to Tools, v2 to ModelBuilder,
// older ones to DraftBuilder.
public static class Router
{
    public static bool Run(UIApplication app, string json, out string msg)
    {
        // For callers that do not need returned data.
        return Run(app, json, out msg, out _);
    }

    public static bool Run(UIApplication app, string json, out string msg, out JToken? data)
    {
        data = null;
        JObject payload;
        try { payload = JObject.Parse(json); }
        catch { msg = "Not a Finish Detailer payload."; return false; }
        if ((string?)payload["app"] != "finish-detailer") { msg = "Not a Finish Detailer payload."; return false; }
        if (app.ActiveUIDocument == null) { msg = "Open a Revit project first."; return false; }
        try
        {
            // A missing or null "v" counts as 1; for example v=2 goes to ModelBuilder and v=5 goes
            // to Tools.
            int version = (int?)payload["v"] ?? 1;
            if (version >= 3) return Tools.Run(app, payload, out msg, out data);
            return version >= 2 ? ModelBuilder.Run(app, payload, out msg) : DraftBuilder.Run(app, payload, out msg);
        }
        catch (Exception ex) { msg = ex.Message; return false; }
    }

    // Runs a request and wraps the outcome as a reply, echoing the request's rid and op.
    public static JObject Reply(UIApplication app, string json)
    {
        // rid and op are read separately so they can still be echoed when Run fails; unparseable
        // JSON leaves both null.
        JToken? rid = null;
        JToken? op = null;
        try
        {
            JObject request = JObject.Parse(json);
            rid = request["rid"];
            op = request["op"];
        }
        catch { }

        bool ok;
        string msg;
        JToken? data;
        try { ok = Run(app, json, out msg, out data); }
        catch (Exception ex) { ok = false; msg = ex.Message; data = null; }

        var reply = new JObject
        {
            ["ok"] = ok,
            ["text"] = string.IsNullOrEmpty(msg) ? (ok ? "Done." : "Failed.") : msg,
        };
        // Keys are added only when present, so a reply without a rid, op or data simply omits
        // them.
        if (rid != null) reply["rid"] = rid;
        if (op != null) reply["op"] = op;
        if (data != null) reply["data"] = data;
        return reply;
    }
}
