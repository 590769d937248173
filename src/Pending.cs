/*
 * Placeholders for the classes that Tools, Library and App call and that later work fills
 * (README, "To do"). Each answers that its tool is not built yet; a class's piece is deleted here
 * when its own file lands.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    static class Pending
    {
        internal static bool No(string tool, out string msg, out JToken data)
        {
            msg = tool + " is not built yet."; data = null;
            return false;
        }
    }

    public static class Drawings
    {
        public static bool Run(UIApplication app, string op, JObject j, out string msg, out JToken data) => Pending.No("The Sheet Maker", out msg, out data);
    }
}
