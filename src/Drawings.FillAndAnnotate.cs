/*
 * Fills string parameters on one category's elements from a value taken off the type, type mark,
 * keynote, comments or material. It also lists placed rooms and runs a per-view annotation pass.
 * Fill reads its settings from a JSON job, writes inside one transaction and reports a count;
 * Source picks the value per element. Annotate walks the job's "ann" entries and sends each key to
 * a helper that suits a plan or an elevation-like view, adding every count to the context's
 * running total. The helpers below find planar faces, wall end references and a view's rooms,
 * build dimensions from references de-duplicated by station, and tag only rooms that have no tag
 * yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalreTec;

/// <summary>The drawing lab: schemes (plan normalisation), templates (type shims + annotation policy), annotation (room tags,
/// dimension strings, scheme tags) and fills. Everything writes through the Revit API; the AI reads the results via the bridge.</summary>
public static partial class Drawings
{
    /// <summary>Give every element a value on a parameter: read it from type/mark/keynote/material. The "I see Mark 01 but no keynote" fix.</summary>
    static bool Fill(Document doc, JObject j, out string msg)
    {
        var cat = Cat((string)j["cat"]);
        string param = ((string)j["param"] ?? "").Trim();
        string src = (string)j["src"] ?? "mark";
        // Overwriting needs an explicit true; a missing or null "over" keeps every non-blank value
        // already set.
        bool over = (bool?)j["over"] == true;
        int n = 0, skipped = 0;
        using var t = new Transaction(doc, "RALRETEC: fill " + param);
        t.Start();
        foreach (var e in OfCat(doc, cat))
        {
            var p = e.LookupParameter(param);
            // An element without the parameter, or with a read-only or non-string one, counts as
            // skipped; that count only shapes the message.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) { skipped++; continue; }
            // Without overwrite, a non-blank value is left alone and counted neither as filled nor
            // as skipped.
            if (!over && !string.IsNullOrWhiteSpace(p.AsString())) continue;
            var v = Source(doc, e, src);
            // A blank source value writes nothing, so that element keeps its current value; a
            // written value is trimmed first.
            if (!string.IsNullOrWhiteSpace(v)) { p.Set(v!.Trim()); n++; }
        }
        // One commit covers every write; an exception before it leaves the transaction
        // uncommitted, and disposing it through the using rolls the writes back.
        t.Commit();
        // The hint appears only when nothing was filled and at least one element was skipped: 0
        // filled and 5 skipped shows it, 2 filled and 5 skipped does not.
        msg = n + " element(s) filled from " + src + "."
              + (skipped > 0 && n == 0 ? " The parameter “" + param + "” is not on these elements yet: assign one value first (or tick “create”)." : "");
        return n > 0;
    }
    static string? Source(Document doc, Element e, string src)
    {
        // The type can be null; the "type" and "mark" cases then return null, while keynote and
        // material fall back to the instance.
        var type = doc.GetElement(e.GetTypeId());
        switch (src)
        {
            case "type": return type?.Name;
            case "mark": return (type?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK))?.AsString();
            // The type keynote wins; the instance keynote is read only when the type's value or
            // parameter is null, so an empty type value still stops the fallback.
            case "keynote": return (type?.get_Parameter(BuiltInParameter.KEYNOTE_PARAM))?.AsString() ?? e.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)?.AsString();
            case "comments": return e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            case "material":
                // The material of the dominant layer (the one Revit schedules), else the element's first material. This is
                // what gives walls, floors and ceilings the same legible hatch; set a finish by hand only where you want to override it.
                var cs = (type as HostObjAttributes)?.GetCompoundStructure();
                if (cs is { LayerCount: > 0 })
                {
                    // The first layer with a positive width is used, so zero-width layers are
                    // passed over; layer 0 is used when every width is zero.
                    var layer = cs.GetLayers().FirstOrDefault(x => x.Width > 0) ?? cs.GetLayers()[0];
                    // A layer material that does not resolve to a Material gives null, and Fill
                    // then writes nothing.
                    return (doc.GetElement(layer.MaterialId) as Autodesk.Revit.DB.Material)?.Name;
                }
                // Paint materials are left out; FirstOrDefault gives null when the element reports
                // no material.
                var m = e.GetMaterialIds(false).FirstOrDefault();
                return m != null ? (doc.GetElement(m) as Autodesk.Revit.DB.Material)?.Name : null;
            // An unknown source name gives null, so Fill fills nothing and returns false.
            default: return null;
        }
    }
    /// <summary>Every placed room (unplaced ones excluded), ordered by level name, then by number.</summary>
    static JToken RoomList(Document doc)
    {
        // A positive area and a location keep out unplaced and unenclosed rooms; numbers sort as
        // strings, so "10" comes before "2", and rooms without a level sort first under "".
        return new JArray(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().Cast<SpatialElement>().OfType<Autodesk.Revit.DB.Architecture.Room>()
            .Where(r => r.Area > 0 && r.Location != null)
            .Select(r => new JObject { ["id"] = r.Id.Value, ["n"] = r.Name, ["num"] = r.Number, ["lvl"] = r.Level?.Name ?? "", ["lid"] = r.LevelId.Value })
            .OrderBy(x => (string)x["lvl"]).ThenBy(x => (string)x["num"]));
    }
    // ─── the drawing annotation pack ─────────────────────────────────────────────────────────────────────────────────
    //
    // The complete template annotation pass: tags of every category (rooms, doors, windows, plan and 3D views), detailed
    // orthogonal dimension strings (grid-to-grid, axis-to-axis, wall runs, openings, overall, diagonal), ELEVATION level
    // lines, and the scheme boxes. One bridge call builds the whole pack, and every dimension anchors to REAL reference
    // planes and faces, so the numbers are exact and they stay where you drag them.

    static void Annotate(Ctx c, View v)
    {
        var plan = v is ViewPlan;
        // A detail view counts as elevation-like only when it is not a plan.
        var elev = ViewKind(v) is "section" or "elevation" || (ViewKind(v) == "detail" && v is not ViewPlan);
        // A missing "ann" gives an empty array, so nothing runs; entries that are not objects are
        // ignored.
        foreach (var a in (c.Job["ann"] as JArray ?? new JArray()).OfType<JObject>())
        {
            // Only an explicit false turns an entry off; a missing "on" runs it.
            if ((bool?)a["on"] == false) continue;
            // n starts at 0 for each entry, so an entry that throws adds nothing to the total.
            var k = (string)a["k"]; int n = 0;
            try
            {
                // An unknown key, or a key that does not suit this view kind, leaves n at 0; "tag"
                // runs in any view.
                switch (k)
                {
                    case "roomTag": if (plan) n = RoomTags(c, v, a); break;
                    case "tag": n = TagCats(c, v, a); break;
                    case "schemeTag": if (plan) n = SchemeTagsPlan(c, v, a); else if (elev) n = SchemeTagsElev(c, v, a); break;
                    case "gridDims": if (plan) n = GridDims(c, v); break;
                    case "elevGrid": if (elev) n = ElevGridDims(c, v); break;
                    case "levelDims": if (elev) n = LevelDims(c, v); break;
                    case "overallW": if (elev) n = OverallWidth(c, v); break;
                    case "overallDims": if (plan) n = OverallDims(c, v); break;
                    case "roomDims": if (plan) n = RoomDims(c, v); break;
                    case "schemeDims": if (plan) n = SchemeDims(c, v); else if (elev) n = ElevChain(c, v); break;
                    case "openDims": if (plan) n = OpenDims(c, v); break;
                    case "extDims": if (plan) n = ExtDims(c, v); break;
                    case "roomChains": if (plan) n = RoomChains(c, v); break;
                    case "spot": if (plan) n = Spots(c, v, a); break;
                    case "elevDims": if (elev) n = ElevDims(c, v); break;
                }
            }
            catch (Exception x) { c.Note(v.Name + " · " + k + ": " + x.Message); }
            c.Made += n;
        }
    }

    /// <summary>The planar faces of an element's solids that carry a reference, with their position along a direction.</summary>
    static List<FaceHit> Faces(Element e, View v, XYZ dir, bool facing = false)
    {
        var hits = new List<FaceHit>();
        foreach (var go in Geo(e, v))
        {
            if (go is not Solid so || so.Faces.Size == 0) continue;
            foreach (Face f in so.Faces)
            {
                if (f is not PlanarFace pf || pf.Reference == null) continue;
                double d = pf.FaceNormal.DotProduct(dir);
                if (facing ? d < 0.99 : Math.Abs(d) < 0.999) continue;
                // Pos is the face origin's station along dir, so faces from different solids can
                // be compared by position.
                hits.Add(new FaceHit { F = pf, R = pf.Reference, Pos = pf.Origin.DotProduct(dir) });
            }
        }
        return hits;
    }

    /// <summary>The element sits on the viewer's side of the view centre, and, for hosted items (doors, windows), on a
    /// wall that runs parallel to the view, so a door belongs to the ELEVATION of the wall it is cut into, not to the
    /// end elevations.</summary>
    static bool OnFacade(Element e, View v, XYZ centre)
    {
        var vd = v.ViewDirection;
        var p = (e.Location as LocationPoint)?.Point;
        // A point-less element falls back to the centre of its model bounding box; an element with
        // neither is never on the facade.
        if (p == null) { var bb = e.get_BoundingBox(null); if (bb == null) return false; p = (bb.Min + bb.Max) * 0.5; }
        // Only points strictly in front of the centre along the view direction pass: with
        // direction (0,-1,0) and centre y = 0, a point at y = -5 gives 5 and passes.
        if ((p - centre).DotProduct(vd) <= 0) return false;
        // The host wall's normal must be within about 45° of the view direction, since its
        // absolute cosine must exceed 0.7.
        if (e is FamilyInstance fi && fi.Host is Wall hw && Math.Abs(hw.Orientation.DotProduct(vd)) <= 0.7) return false;
        return true;
    }

    /// <summary>One dimension. Returns null when there is nothing to measure (fewer than two references, or a
    /// zero-length dimension line), rather than a degenerate one.</summary>
    static Dimension? Dim(Ctx c, View v, XYZ a, XYZ b, IList<Reference> refs)
    {
        // Distances are in feet, so 0.001 rejects lines shorter than about 0.3 mm.
        if (refs.Count < 2 || a.DistanceTo(b) < 0.001) return null;
        var rs = new ReferenceArray(); foreach (var r in refs) rs.Append(r);
        var line = Line.CreateBound(a, b);
        // When the context's dimension type does not resolve to a DimensionType, the overload
        // without a type is used.
        return c.Doc.GetElement(c.DimType) is Autodesk.Revit.DB.DimensionType dt
            ? c.Doc.Create.NewDimension(v, line, rs, dt) : c.Doc.Create.NewDimension(v, line, rs);
    }

    /// <summary>References sorted and de-duplicated by position (a dimension with two references at the same station is invalid).</summary>
    static List<Reference> Distinct(IEnumerable<KeyValuePair<double, Reference>> hits)
    {
        var o = new List<Reference>(); double prev = double.NaN;
        foreach (var h in hits.OrderBy(x => x.Key))
            if (double.IsNaN(prev) || Math.Abs(h.Key - prev) >= 2 / 304.8) { o.Add(h.Value); prev = h.Key; }
        return o;
    }
    static XYZ Flat(XYZ p, double z) => new(p.X, p.Y, z);
    /// <summary>
    /// A view without a generating level, or one whose GenLevel throws, gives elevation 0.
    /// </summary>
    static double ViewZ(View v) { try { return v.GenLevel?.Elevation ?? 0; } catch { return 0; } }

    /// <summary>A wall tagged with a straight centreline takes part in the face scan; a curved one is skipped (a straight chain).</summary>
    static bool Straight(Wall w, out Line ln)
    {
        ln = (w.Location as LocationCurve)?.Curve as Line;
        return ln != null && ln.Length > 1.0 / 12 * 4; // ≥ 4 inches, so a jamb or a sliver adds nothing to a perimeter chain
    }

    /// <summary>Which side of a wall the ROOM bounded by it is on (its normal), taking the first hit.</summary>
    static XYZ RoomSide(Document doc, Wall w, Line ln)
    {
        var n = w.Orientation;                       // a unit normal of the wall; the probe point sits a metre above the centreline
        var mid = ln.Evaluate(0.5, true) + XYZ.BasisZ * (1 / 0.3048);
        // The probe reaches 0.3 m past the wall face: for a 0.2 m wall it tests points 0.4 m
        // either side of the centreline.
        double probe = w.Width / 2 + 0.3 / 0.3048;
        // The positive normal is returned when a room sits on that side, when rooms sit on both
        // sides, or when neither side has a room.
        return doc.GetRoomAtPoint(mid + n * probe) != null ? n : doc.GetRoomAtPoint(mid - n * probe) != null ? -n : n;
    }

    /// <summary>The two end references of a STRAIGHT wall, at its end faces; false if there are none.</summary>
    static bool EndRefs(Wall w, View v, Line ln, out KeyValuePair<double, Reference> a, out KeyValuePair<double, Reference> b)
    {
        var d = ln.Direction.Normalize();
        // Endpoint stations along the wall direction are swapped where needed, so t0 is always the
        // lower one.
        double t0 = ln.GetEndPoint(0).DotProduct(d), t1 = ln.GetEndPoint(1).DotProduct(d);
        if (t0 > t1) (t0, t1) = (t1, t0);
        // The search window is the wall width plus 2 cm: a 0.2 m wall accepts faces within 0.22 m
        // of each end.
        double tol = w.Width + 0.02 / 0.3048;
        var cand = Faces(w, v, d);
        // Near each end, the outermost face wins: the lowest station at the start, the highest at
        // the end.
        var f0 = cand.Where(f => Math.Abs(f.Pos - t0) < tol).OrderBy(f => f.Pos).FirstOrDefault();
        var f1 = cand.Where(f => Math.Abs(f.Pos - t1) < tol).OrderByDescending(f => f.Pos).FirstOrDefault();
        var r0 = f0?.R; var r1 = f1?.R;
        // Without a face, the station falls back to the centreline end so the pair still carries a
        // position.
        double x0 = f0?.Pos ?? t0, x1 = f1?.Pos ?? t1;
        if (r0 == null || r1 == null)
        {
            // For a missing end, the first line parallel to the wall that gives both endpoint
            // references fills it; the loop stops at the next line once both ends are set.
            foreach (var go in Geo(w, v, true))
            {
                if (go is not Line ln2 || Math.Abs(ln2.Direction.DotProduct(d)) < 0.999) continue;
                Reference? lo = null, hi = null;
                try { lo = ln2.GetEndPointReference(0); hi = ln2.GetEndPointReference(1); } catch { }
                if (lo == null || hi == null) continue;
                double p = ln2.GetEndPoint(0).DotProduct(d), q = ln2.GetEndPoint(1).DotProduct(d);
                if (p > q) { (lo, hi) = (hi, lo); (p, q) = (q, p); }
                if (r0 == null) { r0 = lo; x0 = p; }
                if (r1 == null) { r1 = hi; x1 = q; } else break;
            }
        }
        a = new KeyValuePair<double, Reference>(x0, r0!); b = new KeyValuePair<double, Reference>(x1, r1!);
        // Both references are required, and the ends must be more than 5 cm apart (about 0.164
        // ft).
        return r0 != null && r1 != null && x1 - x0 > 0.05 / 0.3048;
    }

    /// <summary>
    /// Collects ids of elements tagged in this view, by independent tags and by room tags; a tag
    /// that throws is ignored.
    /// </summary>
    static HashSet<long> TaggedIn(Document doc, View v)
    {
        var s = new HashSet<long>();
        foreach (var tag in new FilteredElementCollector(doc, v.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            try { foreach (var id in tag.GetTaggedLocalElementIds()) s.Add(id.Value); } catch { }
        foreach (var rt in new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_RoomTags).OfType<Autodesk.Revit.DB.Architecture.RoomTag>())
            try { if (rt.Room != null) s.Add(rt.Room.Id.Value); } catch { }
        return s;
    }

    /// <summary>
    /// Prefers rooms the view itself collects; when there are none, falls back to placed rooms on
    /// the view's level. With an active crop box, only room points inside its X/Y bounds are kept,
    /// ignoring Z; a view without a level returns the empty list.
    /// </summary>
    static List<Autodesk.Revit.DB.Architecture.Room> RoomsIn(Document doc, View v)
    {
        var own = new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().Cast<SpatialElement>().OfType<Autodesk.Revit.DB.Architecture.Room>().Where(r => r.Area > 0 && r.Location != null).ToList();
        if (own.Count > 0) return own;
        var lvl = v.GenLevel; if (lvl == null) return own;
        var cb = v.CropBoxActive ? v.CropBox : null;
        var inv = cb?.Transform.Inverse;
        return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().Cast<SpatialElement>().OfType<Autodesk.Revit.DB.Architecture.Room>().Where(r => r.Area > 0 && r.Location != null && r.LevelId == lvl.Id)
            .Where(r => { if (cb == null) return true; var q = inv.OfPoint(((LocationPoint)r.Location!).Point); return q.X >= cb.Min.X && q.X <= cb.Max.X && q.Y >= cb.Min.Y && q.Y <= cb.Max.Y; })
            .ToList();
    }

    static int RoomTags(Ctx c, View v, JObject a)
    {
        var doc = c.Doc; var tt = Id(a["type"]);
        var already = TaggedIn(doc, v);
        int n = 0;
        foreach (var r in RoomsIn(doc, v))
        {
            // Rooms already tagged are skipped, so running the pass again adds no duplicate tags.
            if (already.Contains(r.Id.Value)) continue;
            var p = ((LocationPoint)r.Location!).Point;
            try
            {
                var tag = doc.Create.NewRoomTag(new LinkElementId(r.Id), new UV(p.X, p.Y), v.Id);
                // The type is changed only when the requested type resolves to an element and
                // differs from the tag's current type.
                if (tag != null && doc.GetElement(tt) != null && tag.GetTypeId() != tt) tag.ChangeTypeId(tt);
                if (tag != null) n++;
            }
            catch { /* a room without an area, or with no leader: skip */ }
        }
        return n;
    }
}
