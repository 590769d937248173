/*
 * The small records the Sheet Maker passes between its steps: the job context that RunJob fills
 * and every later step reads, one planned sheet with its cells and side column, a vertical face
 * with its edge points, a face hit along a direction, and a filterable parameter.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    public static partial class Drawings
    {
        /// <summary>One job's shared state: the document, the job, the scheme and the running log.</summary>
        private class Ctx
        {
            public Document Doc;
            public UIApplication App;
            public JObject Job;
            public string Title, Stage;
            public ElementId DimType = ElementId.InvalidElementId, TextType = ElementId.InvalidElementId;
            // The scheme: its category, the parameter by name and by id, and its items by value.
            public BuiltInCategory SCat = BuiltInCategory.INVALID;
            public string SParam;
            public ElementId SPid = ElementId.InvalidElementId;
            public Dictionary<string, JObject> Items = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            // The room each view was made for, by view id.
            public Dictionary<long, Room> RoomOf = new Dictionary<long, Room>();
            public List<string> Log = new List<string>();
            public int Made;

            /// <summary>Blank notes are dropped.</summary>
            public void Note(string s) { if (!string.IsNullOrWhiteSpace(s)) Log.Add(s.Trim()); }
        }

        /// <summary>One sheet: its views, one cell each, and the side column's width and top-left corner.</summary>
        private class SheetPlan
        {
            public List<View> Views;
            public ViewSheet Sheet;
            public string Label;
            public List<BoundingBoxXYZ> Cells = new List<BoundingBoxXYZ>();
            public double ColW;
            public XYZ ColTop;
        }

        /// <summary>A vertical planar face: its reference, normal, origin, edge points and element.</summary>
        private class FI
        {
            public PlanarFace F;
            public Reference R;
            public XYZ N, O;
            public List<XYZ> P;
            public Element E;
        }

        /// <summary>A planar face and its station along a direction.</summary>
        private class FaceHit
        {
            public PlanarFace F;
            public Reference R;
            public double Pos;
        }

        /// <summary>A filterable parameter: its id (negative for built-in ones) and its name.</summary>
        private class PInfo
        {
            public ElementId Id;
            public string Name;
        }
    }
}
