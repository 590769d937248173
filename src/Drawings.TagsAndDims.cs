/*
 * Annotates a view and returns how many annotations it created, so a failed or rejected placement
 * never adds to the count. TagCats resolves one tag family and its target categories. It then
 * either tags floor or ceiling hosts once per room in plans, or tags each matching element,
 * skipping elements already tagged in the view. SchemeTagsPlan marks each scheme element with a
 * tag or, when no tag family resolves, with a text note from CodeNote in the shared type made by
 * CodeType. GridDims groups parallel straight grids into dimension strings, and OverallDims
 * dimensions the outermost vertical wall faces along the view's right and up axes.
 */
namespace RalreTec;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;

static partial class Drawings
{
    // Tags the picked categories in a view. The tag family comes from "type" or,
    // failing that, from the first picked category; its own category decides
    // which element categories it can tag.
    static int TagCats(Ctx c, View v, JObject a)
    {
        Document doc = c.Doc;
        // Names that Cat maps to INVALID are dropped, and a missing "cats" array gives an empty
        // list.
        List<BuiltInCategory> cats = ((a["cats"] as JArray) ?? new JArray())
            .Select(x => Cat((string)x)).Where(b => b != BuiltInCategory.INVALID).ToList();
        // An explicit "type" wins; the first picked category is only consulted when that lookup
        // yields no FamilySymbol and the list is non-empty.
        FamilySymbol fs = doc.GetElement(Id(a["type"])) as FamilySymbol;
        if (fs == null && cats.Count > 0)
            fs = doc.GetElement(TagType(c, TagCatOf(cats[0]), ElementId.InvalidElementId)) as FamilySymbol;
        // The note strips the "OST_" prefix from each name; with no picked categories it lists
        // nothing.
        if (fs == null) { c.Note(v.Name + ": no tag family for " + string.Join(", ", cats.Select(b => b.ToString().Replace("OST_", "")))); return 0; }
        BuiltInCategory target = Tags.Bic(fs.Category);
        var want = new HashSet<BuiltInCategory>();
        // When the tag family is a multi-category tag, every valid picked category becomes a
        // target, and the set collapses duplicates. Otherwise Tags.Target maps the tag's
        // category to a single element category, and the picked list served only to find the
        // family.
        if (target == BuiltInCategory.OST_MultiCategoryTags)
        {   // extra-tag mode: every picked category is a target
            foreach (JToken x in a["cats"] as JArray ?? new JArray())
            {
                BuiltInCategory b = Cat((string)x);
                if (b != BuiltInCategory.INVALID) want.Add(b);
            }
        }
        else
        {
            BuiltInCategory e = Tags.Target(target);
            if (e != BuiltInCategory.INVALID) want.Add(e);
        }
        // Nothing taggable means no element in the view is touched.
        if (want.Count == 0) return 0;
        bool leader = (bool?)a["leader"] ?? false;
        // Offsets "dx"/"dy" are given per drawing mm and scaled to model length; a Scale below 1
        // is clamped to 1. Example: dx = 5 at Scale 100 moves every tag 500 * MM along
        // RightDirection.
        double s = MM * Math.Max(1, v.Scale);   // one drawing mm = Scale paper mm
        XYZ off = (v.RightDirection * ((double?)a["dx"] ?? 0) + v.UpDirection * ((double?)a["dy"] ?? 0)) * s;
        // Ids already tagged in the view; ids are added as tags succeed, so later passes skip
        // them.
        HashSet<long> done = TaggedIn(doc, v);
        int n = 0;
        // Floors or ceilings in a plan: one tag per host and room, placed below the
        // room's location point; hosts outside any room are tagged where they show.
        if (v is ViewPlan && want.Count == 1 && (want.Contains(BuiltInCategory.OST_Floors) || want.Contains(BuiltInCategory.OST_Ceilings)))
        {
            bool ceiling = want.Contains(BuiltInCategory.OST_Ceilings);
            List<HostObject> host = new FilteredElementCollector(doc, v.Id).OfCategory(ceiling ? BuiltInCategory.OST_Ceilings : BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType().OfType<HostObject>().ToList();
            // The key joins host and room ids, so a host spanning two rooms gets one tag in each;
            // a host tagged in the view before this run gets none.
            var seen = new HashSet<string>();
            var before = new HashSet<long>(done);
            foreach (Room r in RoomsIn(doc, v))
            {
                XYZ rp = ((LocationPoint)r.Location).Point;
                XYZ tgt;
                HostObject h = HostAt(host, rp, ceiling, out tgt);
                if (h == null || before.Contains(h.Id.Value)) continue;
                if (!seen.Add(h.Id.Value + "|" + r.Id.Value)) continue;     // one per host-room pair
                // The head sits Pap(v, 7) below the room point, flattened to the view height, plus
                // the user offset, with no leader; a tagged host goes into done so the next loop
                // passes it by.
                try { if (IndependentTag.Create(doc, fs.Id, v.Id, new Reference(h), false, TagOrientation.Horizontal,
                        Flat(rp, ViewZ(v)) - v.UpDirection * Pap(v, 7) + off) != null) { n++; done.Add(h.Id.Value); } }
                catch { /* occupied spot / overlap rejected like any tag */ }
            }
            // hosts not in any room
            foreach (HostObject h in host.Where(x => !done.Contains(x.Id.Value)))
            {
                // Hosts untagged by any room get one tag at the point Tags.Where gives, skipped
                // when it gives null.
                XYZ at = Tags.Where(h, v);
                if (at == null) continue;
                try { if (IndependentTag.Create(doc, fs.Id, v.Id, new Reference(h), false, TagOrientation.Horizontal,
                        at + off) != null) n++; } catch { }
            }
            // Returning here keeps floors and ceilings out of the general loop below.
            return n;
        }
        // exterior jobs outside plans: only elements on the building's facade
        XYZ bCtr = null;
        // bCtr stays null for other jobs, for plans, or when BuildingBox gives null, and then no
        // facade filter applies.
        if ((string)c.Job["src"] == "ext" && !(v is ViewPlan))
        { BoundingBoxXYZ bb = BuildingBox(doc); if (bb != null) bCtr = (bb.Min + bb.Max) * 0.5; }
        foreach (Element m in new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType().ToElements())
        {
            if (m.Category == null || !want.Contains(Tags.Bic(m.Category))) continue;
            // Rooms are never tagged here, even when their category is wanted.
            if (done.Contains(m.Id.Value) || m is Room) continue;
            if (bCtr != null && !OnFacade(m, v, bCtr)) continue;
            XYZ at = Tags.Where(m, v);
            if (at == null) continue;
            // The "leader" flag applies only in this general pass; floor and ceiling tags never
            // get one.
            try { if (IndependentTag.Create(doc, fs.Id, v.Id, new Reference(m), leader,
                    TagOrientation.Horizontal, at + off) != null) { n++; done.Add(m.Id.Value); } }
            catch { /* occupied spot / overlap rejected like any tag */ }
        }
        return n;
    }

    // Finish CODE text type — a copy of the job's text type, created once
    static ElementId CodeType(Ctx c)
    {
        Document doc = c.Doc;
        // Looking up the type by name first makes repeated calls reuse one type per document.
        TextNoteType found = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
            .FirstOrDefault(x => x.Name == "AQ Finish Code");
        if (found != null) return found.Id;
        // Falls back to the document's first text note type; First throws if there is none.
        var nt = (doc.GetElement(c.TextType) as TextNoteType)
              ?? new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().First();
        // Duplicating changes the document, so a Revit transaction must already be open.
        TextNoteType ct = (TextNoteType)nt.Duplicate("AQ Finish Code");
        // Each setting is guarded separately, so one failing set or missing parameter leaves the
        // others applied.
        try { ct.get_Parameter(BuiltInParameter.LEADER_OFFSET_SHEET)?.Set(255); } catch { }
        try { ct.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD)?.Set(1); } catch { }
        try { ct.get_Parameter(BuiltInParameter.LEADER_LINE_WEIGHT)?.Set(0); } catch { }
        return ct.Id;
    }

    // Elements of the scheme category in the view that carry a scheme value
    static IEnumerable<Element> SchemeEls(Ctx c, View v)
    {
        if (c.SCat == BuiltInCategory.INVALID) return Enumerable.Empty<Element>();
        // Elements whose scheme value Get returns as null are left out, so callers can rely on a
        // non-null code.
        return new FilteredElementCollector(c.Doc, v.Id).OfCategory(c.SCat)
            .WhereElementIsNotElementType().ToElements().Where(e => Get(e, c.SParam, c.SPid) != null);
    }

    // One Finish CODE note, with a leader to the target when one is given
    static Element CodeNote(Ctx c, View v, string code, XYZ head, XYZ target)
    {
        // Right and bottom alignment anchor the text's lower-right corner at head.
        TextNote n = TextNote.Create(c.Doc, v.Id, head, code,
            new TextNoteOptions(CodeType(c)) { HorizontalAlignment = HorizontalTextAlignment.Right,
                VerticalAlignment = VerticalTextAlignment.Bottom });
        // A target within 0.001 ft of the head gets no leader. The leader kind depends on whether
        // the target lies left or right of the head along RightDirection, and a failed AddLeader
        // leaves the note without a leader.
        if (target != null && target.DistanceTo(head) > 0.001)
            try { n.AddLeader(target.DotProduct(v.RightDirection) < head.DotProduct(v.RightDirection)
                ? (TextNoteLeaderTypes)0 : (TextNoteLeaderTypes)1).End = target; }
            catch { }
        return n;
    }
    static int SchemeTagsPlan(Ctx c, View v, JObject a)
    {
        Document doc = c.Doc;
        string mode = (string)a["mode"] ?? "tag";
        FamilySymbol symbol = null;
        // An unresolved tag family switches the whole run to text notes rather than failing.
        if (mode == "tag")
            if ((symbol = doc.GetElement(TagType(c, TagCatOf(c.SCat), Id(a["type"]), "finish|mark")) as FamilySymbol) == null) mode = "text";   // no tag family → code notes
        // Only tag mode pre-fills skipped ids from existing tags.
        HashSet<long> done = mode == "tag" ? TaggedIn(doc, v) : new HashSet<long>();   // re-runs skip tagged marks
        int n = 0;
        double z = ViewZ(v);
        foreach (Element e in SchemeEls(c, v))
        {
            if (done.Contains(e.Id.Value)) continue;
            string code = Get(e, c.SParam, c.SPid);
            // Straight walls: the mark stands off the room-side face, with a leader
            // back to the face
            XYZ head, target;
            bool leader;
            if (e is Wall w && Straight(w, out Line l))
            {
                // The wall midpoint comes from the normalized parameter 0.5 and is brought to the
                // view height.
                XYZ pm = Flat(l.Evaluate(0.5, true), z);
                XYZ nh = RoomSide(doc, w, l);
                // Half the width from the centreline reaches the face on RoomSide's side. Example:
                // a 200 mm wall puts target 100 mm off the centre and head a further Pap(v, 9)
                // out.
                target = pm + nh * (w.Width / 2);                       // on the wall face
                head = pm + nh * (w.Width / 2 + Pap(v, 9));
                leader = true;
            }
            else
            {
                XYZ hit = Tags.Where(e, v);
                if (hit == null) continue;
                target = Flat(hit, z);
                // The head moves Pap(v, 4) right and Pap(v, 4) down from the hit point.
                head = target + (v.RightDirection - v.UpDirection) * Pap(v, 4);   // standoff only, no leader
                leader = false;
            }
            try
            {
                // Text mode passes the target only for walls, so only wall notes get leaders.
                if (mode == "tag")
                { if (IndependentTag.Create(doc, symbol.Id, v.Id, new Reference(e), leader,
                        TagOrientation.Horizontal, head) != null) n++; }
                else { CodeNote(c, v, code, head, leader ? target : null); n++; }
            }
            catch { /* occupied spot / overlap rejected like any tag */ }
        }
        return n;
    }

    // Grid dimensions: per set of parallel straight grids, one string across all
    // of them and, for more than two, one outer-to-outer dimension
    static int GridDims(Ctx c, View v)
    {
        Document doc = c.Doc;
        XYZ right = v.RightDirection, up = v.UpDirection;
        int n = 0;
        var lines = new List<Tuple<Grid, Line>>();
        foreach (Grid g in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Grid)).Cast<Grid>())
        {
            // Arc grids are skipped.
            if (g.IsCurved) continue;                      // arc grids are skipped
            // the grid's extent in this view
            Line mine = null;
            // The view-specific extent is preferred; any exception, or no Line, falls back to the
            // model curve, and a grid that is not a Line there is dropped.
            try { mine = g.GetCurvesInView(DatumExtentType.ViewSpecific, v).OfType<Line>().FirstOrDefault(); } catch { }
            if (mine == null) mine = g.Curve as Line;      // Model extents as fallback
            if (mine != null) lines.Add(Tuple.Create(g, mine));
        }
        var clusters = new List<List<Tuple<Grid, Line>>>();
        foreach (var x in lines)
        {
            // group parallel grids
            List<Tuple<Grid, Line>> cl = clusters.FirstOrDefault(gr => Math.Abs(gr[0].Item2.Direction.DotProduct(x.Item2.Direction)) > 0.9999);
            if (cl == null) clusters.Add(cl = new List<Tuple<Grid, Line>>()); cl.Add(x);
        }
        // Single grids get no dimension.
        foreach (List<Tuple<Grid, Line>> gr in clusters.Where(gr => gr.Count >= 2))
        {
            XYZ d = gr[0].Item2.Direction.Normalize();
            // the dimension goes to the bottom or left end of the grids
            XYZ outDir = Math.Abs(d.DotProduct(up)) > 0.7 ? (d.DotProduct(up) > 0 ? -d : d)
                                                          : (d.DotProduct(right) > 0 ? -d : d);
            // Crossing with Z gives the horizontal axis at right angles to the grids, along which
            // their positions are compared.
            XYZ along = outDir.CrossProduct(XYZ.BasisZ).Normalize();   // dimension line axis
            // For each grid, the end furthest along outDir; the cluster takes the smallest of
            // these.
            double outer = gr.Min(t => Math.Max(t.Item2.GetEndPoint(0).DotProduct(outDir), t.Item2.GetEndPoint(1).DotProduct(outDir)));
            var pts = gr.Select(t => new KeyValuePair<double, Reference>(t.Item2.Origin.DotProduct(along), new Reference(t.Item1))).ToList();
            // The line runs 1 ft past the outermost grid positions, at the first grid's height.
            double lo = pts.Min(h => h.Key) - 1, hi = pts.Max(h => h.Key) + 1, gZ = gr[0].Item2.Origin.Z;
            System.Func<double, Tuple<XYZ, XYZ>> lnAt = s => Tuple.Create(outDir * s + along * lo + XYZ.BasisZ * gZ, outDir * s + along * hi + XYZ.BasisZ * gZ);
            var refs = Distinct(pts);
            // The full string and the outer-to-outer line sit at Pap(v, 16) and Pap(v, 9) inside
            // outer, so they do not overlap.
            Tuple<XYZ, XYZ> ln1 = lnAt(outer - Pap(v, 16));
            if (Dim(c, v, ln1.Item1, ln1.Item2, refs) != null) n++;     // complete span set
            // With two references the full string already measures outer to outer.
            if (refs.Count > 2)
            { Tuple<XYZ, XYZ> ln = lnAt(outer - Pap(v, 9));
              if (Dim(c, v, ln.Item1, ln.Item2, new List<Reference> { refs.First(), refs.Last() }) != null) n++; }   // outer-to-outer
        }
        return n;
    }

    // Overall dimensions: one per view direction between the outermost vertical
    // wall faces, 7 paper mm beyond the walls' low side
    static int OverallDims(Ctx c, View v)
    {
        Document doc = c.Doc;
        XYZ right = v.RightDirection, up = v.UpDirection;
        int n = 0;
        double z = ViewZ(v);
        var walls = new FilteredElementCollector(doc, v.Id).OfClass(typeof(Wall)).Cast<Wall>().ToList();
        if (walls.Count == 0) return 0;
        foreach (XYZ axis in new[] { right, up })
        {
            // Wall extents and the dimension line's offset are measured along the other view axis.
            XYZ across = axis.IsAlmostEqualTo(right) ? up : right;
            FaceHit lo = null, hi = null;
            double blo = double.MaxValue, bhi = double.MinValue;
            foreach (Wall w in walls)
            {
                // Model bounding boxes; walls without one neither widen the extent nor offer
                // faces.
                BoundingBoxXYZ bb = w.get_BoundingBox(null);
                if (bb == null) continue;
                blo = Math.Min(blo, Math.Min(bb.Min.DotProduct(across), bb.Max.DotProduct(across)));
                bhi = Math.Max(bhi, Math.Max(bb.Min.DotProduct(across), bb.Max.DotProduct(across)));
                // Faces from every wall compete; only the lowest and highest Pos along axis
                // survive.
                foreach (FaceHit h in Faces(w, v, axis, false))
                {
                    // horizontal faces are never outermost
                    if (Math.Abs(h.F.FaceNormal.Z) > 0.01) continue;
                    if (lo == null || h.Pos < lo.Pos) lo = h;
                    if (hi == null || h.Pos > hi.Pos) hi = h;
                }
            }
            // An axis with no usable vertical face gets no dimension, while the other axis is
            // still tried.
            if (lo == null) continue;
            if (hi.Pos - lo.Pos < 500 * MM) continue;   // under half a metre: nothing to dimension
            // The line sits Pap(v, 7) below the smallest across coordinate of all wall boxes.
            double o = blo - Pap(v, 7);
            // Endpoints run 1 ft beyond both faces, at the view height, while the references stay
            // on the two faces.
            XYZ a = axis * (lo.Pos - 1) + across * o + XYZ.BasisZ * z;
            XYZ b = axis * (hi.Pos + 1) + across * o + XYZ.BasisZ * z;
            if (Dim(c, v, a, b, new List<Reference> { lo.R, hi.R }) != null) n++;
        }
        return n;
    }
}
