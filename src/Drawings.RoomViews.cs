/*
 * Builds detail views for one room: a plan callout and an elevation marker with its side views.
 * Both builders first find a floor plan of the room's level through PlanFor, then fit their crop
 * to footprint points from RoomPoints. All geometry is in feet, so millimetre margins are divided
 * by 304.8. With no plan, MakeCallout returns null and MakeElevations returns an empty list; each
 * notes the reason through the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalreTec
{
    public static partial class Drawings
    {
        // =====================================================================
        //  Callout + elevation markers for a room.
        //
        //  A room callout is a rectangle on the room's floor plan, cropped to the
        //  room with some context round it. An elevation marker stands at the room
        //  and looks up to four ways, one view per available side, each cropped
        //  to frame the room.
        // =====================================================================

        // The floor plan for a room's own level — the view a callout lives in.
        private static ViewPlan PlanFor(Ctx c, Autodesk.Revit.DB.Architecture.Room room)
        {
            var doc = c.Doc;
            // The job's parent view wins if it is a non-template plan on the room's level; unlike
            // the fallback, its view type is not checked for FloorPlan.
            if (doc.GetElement(Id(c.Job["parent"])) is ViewPlan named &&
                !named.IsTemplate && named.GenLevel != null && named.GenLevel.Id == room.LevelId)
                return named;
            // Floor plans without a view template sort first; the result is null when the level
            // has no floor plan.
            return new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(x => !x.IsTemplate && x.ViewType == ViewType.FloorPlan
                    && x.GenLevel != null && x.GenLevel.Id == room.LevelId)
                .OrderBy(x => x.ViewTemplateId == ElementId.InvalidElementId ? 0 : 1).FirstOrDefault();
        }

        // The room's footprint points (feet), for fitting crop boxes to the room.
        private static System.Collections.Generic.IList<XYZ> RoomPoints(Autodesk.Revit.DB.Architecture.Room room)
        {
            var pts = new System.Collections.Generic.List<XYZ>();
            // Finish boundaries trace the rooms' finish faces.
            var loops = room.GetBoundarySegments(new SpatialElementBoundaryOptions
                { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish });
            if (loops != null)
                foreach (var loop in loops)
                    foreach (var seg in loop)
                    {
                        // Each segment gives its start point and its midpoint, taken by normalized
                        // parameter 0.5; a segment's end point is the next segment's start.
                        var cv = seg.GetCurve(); pts.Add(cv.GetEndPoint(0)); pts.Add(cv.Evaluate(0.5, true));
                    }
            // Two bounding-box corners still give the min and max that MakeCallout uses.
            if (pts.Count == 0)                                   // unbounded room — fall back to its bbox
            {
                var b = room.get_BoundingBox(null);
                pts.Add(b.Min); pts.Add(b.Max);
            }
            return pts;
        }

        // One rectangular callout view around the room, named, cropped around it.
        private static View MakeCallout(Ctx c, Autodesk.Revit.DB.Architecture.Room room)
        {
            var doc = c.Doc;
            var plan = PlanFor(c, room);
            if (plan == null) { c.Note($"{room.Number}: no floor plan of its level to make a callout in."); return null; }

            var pts = RoomPoints(room);
            // 400/304.8 ≈ 1.312 ft; a room spanning X 0 to 10 ft gets a callout from -1.312 to
            // 11.312.
            double pad = 400.0 / 304.8;                           // ~400mm of context round the room
            var lo = new XYZ(pts.Min(p => p.X) - pad, pts.Min(p => p.Y) - pad, 0);
            var hi = new XYZ(pts.Max(p => p.X) + pad, pts.Max(p => p.Y) + pad, 0);

            var cvTypeId = Id(c.Job["calloutVft"]);
            // Falls back to the plan's own type when the job's id resolves to no element.
            if (doc.GetElement(cvTypeId) == null) cvTypeId = plan.GetTypeId();

            var cv = ViewSection.CreateCallout(doc, plan.Id, cvTypeId, lo, hi);
            Unique(n => cv.Name = n, $"{room.Number} {room.Name} - {c.Title}".Trim());
            return cv;
        }

        // An elevation marker at the room → one elevation view per available side, each named.
        private static List<View> MakeElevations(Ctx c, Autodesk.Revit.DB.Architecture.Room room)
        {
            var doc = c.Doc; var made = new List<View>();
            var plan = PlanFor(c, room);
            if (plan == null) { c.Note($"{room.Number}: no floor plan of its level for the elevation marker."); return made; }

            // the elevation view type — job's, else the first elevation FAMILY TYPE
            var evTypeId = Id(c.Job["elevVft"]);
            // The job's type is kept only if it resolves to a ViewFamilyType; otherwise a type
            // whose name contains "interior" is preferred, ignoring case.
            if (doc.GetElement(evTypeId) as ViewFamilyType == null)
            {
                var evTypes = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .Where(t => t.ViewFamily == ViewFamily.Elevation).ToList();
                var pickEv = evTypes.FirstOrDefault(t => t.Name.IndexOf("interior", StringComparison.OrdinalIgnoreCase) >= 0)
                          ?? evTypes.FirstOrDefault();
                if (pickEv == null) throw new Exception("the project has no elevation view type");
                evTypeId = pickEv.Id;
            }

            // the marker at the room, then one view per open side of it
            var anchor = ((LocationPoint)room.Location).Point;
            // Scale defaults to 20 when the job gives none.
            int scale = (int?)c.Job["scale"] ?? 20;
            var marker = ElevationMarker.CreateElevationMarker(doc, evTypeId, anchor, scale);

            var pts = RoomPoints(room);
            double baseZ = room.Level.Elevation + room.BaseOffset;
            // 7.874 ft is 2400 mm; a room with an unbounded height of 2 ft still gets a top 7.874
            // ft above its base.
            double topZ = baseZ + Math.Max(room.UnboundedHeight, 2400.0 / 304.8);   // at least ~2.4m tall
            var corners = new List<XYZ>();
            // Each footprint point appears at both base and top height, so the box covers the
            // room's full height.
            foreach (var p in pts) { corners.Add(new XYZ(p.X, p.Y, baseZ)); corners.Add(new XYZ(p.X, p.Y, topZ)); }

            // Counts only the views created, so numbering stays 01, 02, … even when a side is
            // skipped.
            int n = 1;
            for (int i = 0; i < 4; i++)
            {
                if (!marker.IsAvailableIndex(i)) continue;
                var ev = marker.CreateElevation(doc, plan.Id, i);
                doc.Regenerate();                                  // the new view must know where it looks

                // frame the room: widen the box until everything lies inside it
                var cb = ev.CropBox; var inv = cb.Transform.Inverse;
                // Moves the room corners into the crop box's own frame, where X and Y span the
                // view and -Z measures distance ahead.
                var local = corners.Select(p => inv.OfPoint(p)).ToList();
                // 150 mm ≈ 0.492 ft of side margin; depth is the farthest corner ahead, at least 1
                // ft, plus 300 mm, so a corner at Z = -12 gives 12.984 ft.
                double away = 150.0 / 304.8, depth = Math.Max(1.0, local.Max(p => -p.Z)) + 300.0 / 304.8;
                // Only X and Y are refitted; the box keeps its own Z range.
                cb.Min = new XYZ(local.Min(p => p.X) - away, local.Min(p => p.Y) - away, cb.Min.Z);
                cb.Max = new XYZ(local.Max(p => p.X) + away, local.Max(p => p.Y) + away, cb.Max.Z);
                // A failed crop is noted, and the view is still named and returned.
                try { ev.CropBox = cb; ev.CropBoxActive = true; ev.CropBoxVisible = false; }
                catch (Exception ex) { c.Note($"{ev.Name}: crop - {ex.Message}"); }
                // Far-clip failures are ignored, and a missing parameter is skipped.
                try { ev.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR)?.Set(depth); } catch { }

                // n is formatted as two digits, so the first view ends "ELEVATION 01".
                Unique(nm => ev.Name = nm, $"{room.Number} {room.Name} - ELEVATION {n++:00}".Trim());
                made.Add(ev);
            }
            return made;
        }
    }
}
