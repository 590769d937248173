// ============================================================================
//  RALRETEC — self-test for the automatic openings
//
//  Builds a linked source project and a host project with known geometry,
//  runs Openings.RunAll, and measures every resulting void: centre and size
//  of the generic element are compared with the expected values. It then
//  moves and resizes a pipe and runs again, and finally runs once more with
//  "place only" (no cut) and checks the status list.
// ============================================================================
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RalreTec
{
    /// <summary>
    /// Static self-test harness for the openings tool. Run is the only public entry point, and the
    /// private helpers build the test geometry, compute the expected voids and compare them with
    /// the placed ones.
    /// </summary>
    public static class OpeningsSelfTest
    {
        /// <summary>
        /// Feet per millimetre, because Revit stores lengths in feet. Multiplying millimetres by MM
        /// gives feet, and dividing feet by MM gives millimetres again; R uses the division.
        /// </summary>
        const double MM = 1.0 / 304.8;

        /// <summary>
        /// Builds a model point from millimetre coordinates. For example, P(2000, 2000, 2000)
        /// becomes about (6.5617, 6.5617, 6.5617) ft.
        /// </summary>
        static XYZ P(double x, double y, double z)
        {
            return new XYZ(x * MM, y * MM, z * MM);
        }

        /// <summary>
        /// Returns an already started transaction whose failures go through Fail, so that warnings
        /// and resolvable errors raised while building geometry do not stop the test. The caller
        /// owns the transaction and must Commit it inside its using block; disposing an uncommitted
        /// transaction rolls it back.
        /// </summary>
        static Transaction T(Document d, string n)
        {
            Transaction transaction = new Transaction(d, n);
            transaction.Start();
            FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
            failureHandlingOptions.SetFailuresPreprocessor(new Fail());
            // After a rollback the failure messages are cleared rather than kept.
            failureHandlingOptions.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(failureHandlingOptions);
            return transaction;
        }

        /// <summary>
        /// Corners are given in millimetres, and z is the elevation at which all four edges lie;
        /// the loop is closed by the last edge back to the first corner.
        /// </summary>
        static CurveLoop Rect(double x0, double y0, double x1, double y1, double z)
        {
            // Counter-clockwise when viewed from above.
            CurveLoop cl = new CurveLoop();
            XYZ p = P(x0, y0, z);
            XYZ p2 = P(x1, y0, z);
            XYZ p3 = P(x1, y1, z);
            XYZ p4 = P(x0, y1, z);
            cl.Append(Line.CreateBound(p, p2));
            cl.Append(Line.CreateBound(p2, p3));
            cl.Append(Line.CreateBound(p3, p4));
            cl.Append(Line.CreateBound(p4, p));
            return cl;
        }

        /// <summary>
        /// Builds both projects, runs the tool three times and returns the report text, with PASS
        /// or FAIL and the failure count prepended. Exceptions are caught and turned into an
        /// "ERROR" report, and both documents are closed without saving on every path.
        /// </summary>
        public static string Run(Autodesk.Revit.ApplicationServices.Application app, string template)
        {
            StringBuilder log = new StringBuilder();
            // The folder name uses only the time of day, so two runs in the same second share a
            // folder; the SaveAs below overwrites the existing file in that case.
            string dir = Path.Combine(Path.GetTempPath(), "RALRETEC_selftest_" + DateTime.Now.ToString("HHmmss"));
            Directory.CreateDirectory(dir);
            Document src = null;
            Document doc = null;
            try
            {
                RevitLinkInstance li;
                src = app.NewProjectDocument(template);
                Level srcGround;
                Level srcUpper;
                using (Transaction t = T(src, "levels"))
                {
                    // Both documents get the same two levels: srcGround and ground at elevation zero
                    // and srcUpper and upper at the upper elevation.
                    MkLevels(src, out srcGround, out srcUpper);
                    t.Commit();
                }
                Dictionary<string, Element> linked = new Dictionary<string, Element>();
                using (Transaction t = T(src, "mep"))
                {
                    // These three elements live only in the link source. The "L-" prefix keeps
                    // their keys apart from the host elements' keys in the report.
                    linked["L-pipe vertical"] = MkPipe(src, srcGround, P(2000.0, 2000.0, 2000.0), P(2000.0, 2000.0, 4500.0), 100.0);
                    linked["L-pipe sloped"] = MkPipe(src, srcGround, P(4000.0, 1500.0, 2000.0), P(4000.0, 2500.0, 4500.0), 80.0);
                    linked["L-duct rect vertical"] = MkDuct(src, srcGround, P(6000.0, 3000.0, 2000.0), P(6000.0, 3000.0, 4500.0), round: false, 0.0, 400.0, 200.0);
                    t.Commit();
                }
                string path = Path.Combine(dir, "aq_link_src.rvt");
                src.SaveAs(path, new SaveAsOptions
                {
                    OverwriteExistingFile = true
                });
                // Only UniqueIds are kept for the linked elements, because the Element objects
                // belong to the document that is closed next. They are resolved again through the
                // loaded link document after linking.
                Dictionary<string, string> linkedUids = linked.ToDictionary(k => k.Key, k => k.Value.UniqueId);
                src.Close(false);
                src = null;
                doc = app.NewProjectDocument(template);
                Dictionary<string, Element> els = new Dictionary<string, Element>();
                Level ground;
                Level upper;
                Floor flatFloor;
                Floor slopedFloor;
                Floor linkHostFloor;
                Element ceiling;
                Element straightWall;
                Element rotatedWall;
                using (Transaction t = T(doc, "hosts"))
                {
                    MkLevels(doc, out ground, out upper);
                    // The floor type is the non-foundation type that sorts highest by the queried
                    // parameter; a type lacking the parameter counts as 0. First throws if the
                    // template has no such type.
                    FloorType floorType = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().Where(x => !x.IsFoundationSlab).OrderByDescending(x => x.get_Parameter((BuiltInParameter)(-1001902))?.AsDouble() ?? 0.0).First();
                    // The flat floor sits on the upper level and spans 0–10000 mm in X and Y, so
                    // every host element keyed only with "/ floor" must cross it.
                    flatFloor = Floor.Create(doc, new List<CurveLoop> { Rect(0.0, 0.0, 10000.0, 10000.0, 3000.0) }, floorType.Id, upper.Id);
                    // Same floor type, but with a slope arrow along y = 4000 mm from x = 12000 to
                    // 20000 and a slope of 0.12, so the slab is tilted where the vertical pipe at
                    // (15000, 3000) passes.
                    slopedFloor = Floor.Create(doc, new List<CurveLoop> { Rect(12000.0, 0.0, 20000.0, 8000.0, 3000.0) }, floorType.Id, upper.Id, false, Line.CreateBound(P(12000.0, 4000.0, 3000.0), P(20000.0, 4000.0, 3000.0)), 0.12);
                    // Receives the three linked elements. After the link transform they land at X
                    // 37000–38500 mm, which lies inside this 30000–45000 by −2000–10000 mm
                    // outline.
                    linkHostFloor = Floor.Create(doc, new List<CurveLoop> { Rect(30000.0, -2000.0, 45000.0, 10000.0, 3000.0) }, floorType.Id, upper.Id);
                    // The ceiling type with the widest compound structure is chosen. Types without
                    // a structure, or whose structure query throws, count as 0.
                    CeilingType ceilingType = new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>().OrderByDescending(delegate (CeilingType x)
                    {
                        try
                        {
                            return x.GetCompoundStructure()?.GetWidth() ?? 0.0;
                        }
                        catch
                        {
                            return 0.0;
                        }
                    }).First();
                    // The ceiling is placed on the lower level, and the parameter set on the next
                    // line moves it up to its final height.
                    ceiling = Ceiling.Create(doc, new List<CurveLoop> { Rect(0.0, 11000.0, 10000.0, 20000.0, 0.0) }, ceilingType.Id, ground.Id);
                    ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(2700.0 * MM);
                    // The widest basic wall type is used. Curtain and stacked types are excluded
                    // by the Kind filter.
                    WallType wt = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Where(x => x.Kind == WallKind.Basic).OrderByDescending(x => x.Width).First();
                    // Two walls, the second one rotated by 30°, so that the rotation is covered as well.
                    straightWall = Wall.Create(doc, Line.CreateBound(P(12000.0, 12000.0, 0.0), P(22000.0, 12000.0, 0.0)), wt.Id, ground.Id, 3000.0 * MM, 0.0, false, false);
                    // The run is (8660, 5000) mm, which is about 10000 mm long at 30° to X, with
                    // its midpoint at (16330, 17500). The rotated-wall pipe below is centred on
                    // that point.
                    rotatedWall = Wall.Create(doc, Line.CreateBound(P(12000.0, 15000.0, 0.0), P(20660.0, 20000.0, 0.0)), wt.Id, ground.Id, 3000.0 * MM, 0.0, false, false);
                    t.Commit();
                }
                using (Transaction t = T(doc, "mep"))
                {
                    // Host-side elements. Each key decides the host in the expectation loop
                    // further down, so a new key must contain the right host word.
                    els["pipe vertical / floor"] = MkPipe(doc, ground, P(2000.0, 2000.0, 2000.0), P(2000.0, 2000.0, 4500.0), 100.0);
                    els["duct round vertical / floor"] = MkDuct(doc, ground, P(4000.0, 2000.0, 2000.0), P(4000.0, 2000.0, 4500.0), round: true, 250.0);
                    els["duct rect vertical / floor"] = MkDuct(doc, ground, P(6000.0, 2000.0, 2000.0), P(6000.0, 2000.0, 4500.0), round: false, 0.0, 400.0, 200.0);
                    els["pipe sloped / floor"] = MkPipe(doc, ground, P(1500.0, 6000.0, 2000.0), P(2500.0, 6000.0, 4500.0), 80.0);
                    els["pipe vertical / sloped floor"] = MkPipe(doc, ground, P(15000.0, 3000.0, 1000.0), P(15000.0, 3000.0, 6000.0), 100.0);
                    els["pipe vertical / ceiling"] = MkPipe(doc, ground, P(2000.0, 13000.0, 2000.0), P(2000.0, 13000.0, 3400.0), 50.0);
                    // Whether an opening is expected here is not taken from the name. Expect
                    // reports none only when the pipe's line never enters the host's solids.
                    els["pipe stops above ceiling (no opening)"] = MkPipe(doc, ground, P(8000.0, 13000.0, 2900.0), P(8000.0, 13000.0, 2980.0), 50.0);
                    // The five points drop from 2950 to 2450 mm, so the curved flex duct descends
                    // through the ceiling zone. Expect handles it with the bisection branch.
                    els["flex duct / ceiling"] = MkFlex(doc, ground, new XYZ[5]
                    {
                        P(4000.0, 16000.0, 2950.0),
                        P(4800.0, 16000.0, 2930.0),
                        P(5500.0, 16000.0, 2850.0),
                        P(5900.0, 16000.0, 2650.0),
                        P(6000.0, 16000.0, 2450.0)
                    }, 200.0);
                    // Runs in Y from 11000 to 13000 mm at height 1500, which crosses the straight
                    // wall lying on y = 12000.
                    els["duct round horizontal / wall"] = MkDuct(doc, ground, P(15000.0, 11000.0, 1500.0), P(15000.0, 13000.0, 1500.0), round: true, 300.0);
                    els["duct rect horizontal / wall"] = MkDuct(doc, ground, P(18000.0, 11000.0, 2000.0), P(18000.0, 13000.0, 2000.0), round: false, 0.0, 500.0, 300.0);
                    // rotated wall: direction (0.866, 0.5), midpoint (16330, 17500); the pipe runs along (-0.5, 0.866), 2000 mm long
                    XYZ across = new XYZ(-0.5, 0.8660254, 0.0);
                    XYZ p = P(16330.0, 17500.0, 1200.0);
                    // Stepping 1000 mm each way along across gives a 2000 mm pipe centred on the
                    // wall midpoint. It is perpendicular to the wall, since (−0.5, 0.866)·(0.866,
                    // 0.5) = 0.
                    els["pipe horizontal / rotated wall"] = MkPipe(doc, ground, p - across * (1000.0 * MM), p + across * (1000.0 * MM), 150.0);
                    // This pipe rises 600 mm over 2000 mm while crossing the straight wall, so
                    // Expect marks it as sloped and only a minimum size is checked.
                    els["pipe sloped / wall"] = MkPipe(doc, ground, P(20000.0, 11000.0, 800.0), P(20000.0, 13000.0, 1400.0), 100.0);
                    t.Commit();
                }
                using (Transaction t = T(doc, "link"))
                {
                    // A failed load is turned into an exception, which the outer catch reports as
                    // ERROR together with the log so far.
                    LinkLoadResult load = RevitLinkType.Create(doc, ModelPathUtils.ConvertUserVisiblePathToModelPath(path), new RevitLinkOptions(false));
                    if (load.ElementId == ElementId.InvalidElementId)
                    {
                        throw new Exception("link failed: " + load.LoadResult.ToString());
                    }
                    li = RevitLinkInstance.Create(doc, load.ElementId);
                    // The link is first rotated by π/2 about the vertical axis through the origin
                    // and then moved 40000 mm in X. For example, the linked vertical pipe at
                    // (2000, 2000) goes to (−2000, 2000) and then to (38000, 2000).
                    ElementTransformUtils.RotateElement(doc, li.Id, Line.CreateBound(XYZ.Zero, XYZ.BasisZ), Math.PI / 2.0);
                    ElementTransformUtils.MoveElement(doc, li.Id, P(40000.0, 0.0, 0.0));
                    t.Commit();
                }
                // This transform carries linked coordinates into host coordinates. Expect applies
                // it to linked curves so that every expected centre is in host space.
                Transform linkTr = li.GetTotalTransform();
                log.AppendLine("Link transform origin " + Fmt(linkTr.Origin) + ", X axis " + linkTr.BasisX?.ToString());
                List<Exp> exps = new List<Exp>();
                foreach (KeyValuePair<string, Element> kv in els)
                {
                    // The order of the tests matters. "sloped floor" must be tested before the
                    // plain floor default, and "rotated wall" before "wall", because the later
                    // tests also match those keys. Any key containing "ceiling", including the
                    // "stops above ceiling" pipe, is measured against the ceiling.
                    Element host = kv.Key.Contains("sloped floor") ? slopedFloor
                        : kv.Key.Contains("ceiling") ? ceiling
                        : kv.Key.Contains("rotated wall") ? rotatedWall
                        : kv.Key.Contains("wall") ? straightWall
                        : flatFloor;
                    exps.Add(Expect(kv.Key, kv.Value, null, host));
                }
                // GetLinkDocument returns the loaded linked document, in which the stored
                // UniqueIds resolve to the elements created before the source was closed.
                Document linkDocument = li.GetLinkDocument();
                foreach (KeyValuePair<string, string> kv in linkedUids)
                {
                    exps.Add(Expect(kv.Key, linkDocument.GetElement(kv.Value), linkTr, linkHostFloor));
                }
                foreach (Exp exp in exps)
                {
                    // The expected values are logged in millimetres, with a round size as "Ø" and
                    // a diameter, or otherwise width × height.
                    log.AppendLine("expected " + exp.Name + ": " + (exp.None ? "no opening" : (Fmt(exp.C) + (exp.Round ? (" Ø" + R(exp.D)) : (" " + R(exp.W) + "x" + R(exp.H))))));
                }
                JObject cats = new JObject();
                // Each of the three MEP categories gets an identical settings object.
                foreach (string cat in new[] { "OST_PipeCurves", "OST_DuctCurves", "OST_FlexDuctCurves" })
                {
                    cats[cat] = new JObject { ["m"] = "p", ["s"] = "auto", ["off"] = 0 };
                }
                // Builds the tool's run configuration. The only part that changes between calls is
                // the cut flag, so runs 1 and 2 ask for cutting and run 3 asks for placement only.
                Func<bool, JObject> config = cut => new JObject
                {
                    ["cats"] = cats,
                    ["hosts"] = new JArray("OST_Walls", "OST_Floors", "OST_Ceilings"),
                    ["links"] = new JArray(li.UniqueId),
                    ["self"] = true,
                    ["scope"] = "model",
                    ["del"] = true,
                    ["opt"] = new JObject { ["cut"] = cut, ["ins"] = true, ["extra"] = 0 }
                };
                // fails adds up failures from the three Check passes and the final status list;
                // zero means PASS.
                int fails = 0;
                string rep;
                JToken data;
                bool ok = Openings.RunAll(app, doc, null, config(true), out rep, out data);
                log.AppendLine("\n== Run 1 (cut now): " + ok.ToString() + " - " + rep);
                // Check reads the voids currently in the document, so each pass sees the result of
                // the RunAll just before it.
                fails += Check(doc, exps, log, cut: true);
                using (Transaction t = T(doc, "move"))
                {
                    MEPCurve pipe = (MEPCurve)els["pipe vertical / floor"];
                    ElementTransformUtils.MoveElement(doc, pipe.Id, P(300.0, 0.0, 0.0));
                    pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(150.0 * MM);
                    // diameter 100 → 150 mm
                    t.Commit();
                }
                // Exp is a reference type, so editing moved changes the entry inside exps that run
                // 2's Check reads.
                Exp moved = exps.First(x => x.Name == "pipe vertical / floor");
                // The X move applied above is 300 mm. Y and Z stay as measured before the
                // move.
                moved.C = new XYZ(moved.C.X + 300.0 * MM, moved.C.Y, moved.C.Z);
                // The expected diameter is read back from the resized pipe rather than hard-coded,
                // so it follows whatever outer size Revit reports for 150 mm.
                moved.D = OuterD(els["pipe vertical / floor"]);
                ok = Openings.RunAll(app, doc, null, config(true), out rep, out data);
                log.AppendLine("\n== Run 2 (after moving / resizing a pipe): " + ok.ToString() + " - " + rep);
                fails += Check(doc, exps, log, cut: true);
                using (Transaction t = T(doc, "clear"))
                {
                    // Remove the voids so that run 3 places them anew without cutting.
                    doc.Delete(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(f => f.Symbol.FamilyName.StartsWith("RALRETEC Void")).Select(f => f.Id).ToList());
                    t.Commit();
                }
                ok = Openings.RunAll(app, doc, null, config(false), out rep, out data);
                log.AppendLine("\n== Run 3 (place only, no cut): " + ok.ToString() + " - " + rep);
                fails += Check(doc, exps, log, cut: false);
                // The status list is fetched after run 3. Each row whose "now" field is anything
                // other than "ok" counts as one more failure and is listed with its "ref".
                JArray rows = (JArray)Openings.List(doc, true);
                List<JToken> bad = rows.Where(r => (string)r["now"] != "ok").ToList();
                log.AppendLine("\n== Check status: " + rows.Count + " opening(s), " + bad.Count + " not ok"
                    + string.Concat(bad.Select(r => "\n   " + r["ref"]?.ToString() + " -> " + r["now"]?.ToString())));
                fails += bad.Count;
                // The verdict is inserted at the front so that it heads the report above all
                // logged detail.
                log.Insert(0, ((fails == 0) ? "PASS" : ("FAIL (" + fails + ")")) + " - RALRETEC openings self-test\n");
                return log.ToString();
            }
            catch (Exception ex)
            {
                // Whatever was logged before the exception is appended after the exception text,
                // which shows how far the test got.
                return "ERROR " + ex.ToString() + "\n" + log.ToString();
            }
            finally
            {
                // The source document was already closed and set to null after SaveAs, so on a
                // normal run only the host is closed here. Errors while closing are ignored so
                // that they cannot hide the report.
                try { doc?.Close(false); } catch { }
                try { src?.Close(false); } catch { }
            }
        }

        /// <summary>
        /// Converts feet to millimetres rounded to 0.1 mm, so 0.5 ft gives "152.4". ToString uses
        /// the current culture's decimal separator.
        /// </summary>
        static string R(double ft)
        {
            return Math.Round(ft / MM, 1).ToString();
        }

        static string Fmt(XYZ p)
        {
            return "(" + R(p.X) + ", " + R(p.Y) + ", " + R(p.Z) + ")";
        }

        /// <summary>
        /// Existing levels within 1E-06 ft of each target elevation are reused, and a level is
        /// created only when none matches. The template's levels are therefore not duplicated.
        /// </summary>
        static void MkLevels(Document d, out Level l0, out Level l1)
        {
            List<Level> levels = new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            l0 = levels.FirstOrDefault(l => Math.Abs(l.Elevation) < 1E-06) ?? Level.Create(d, 0.0);
            l1 = levels.FirstOrDefault(l => Math.Abs(l.Elevation - 3000.0 * MM) < 1E-06) ?? Level.Create(d, 3000.0 * MM);
        }

        /// <summary>
        /// dn is a nominal size in millimetres. The first piping system type and the first pipe
        /// type in the document are used, and First throws if the template has neither.
        /// </summary>
        static Element MkPipe(Document d, Level l, XYZ a, XYZ b, double dn)
        {
            ElementId systemTypeId = new FilteredElementCollector(d).OfClass(typeof(PipingSystemType)).First().Id;
            ElementId typeId = new FilteredElementCollector(d).OfClass(typeof(PipeType)).First().Id;
            Pipe pipe = Pipe.Create(d, systemTypeId, typeId, l.Id, a, b);
            pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(dn * MM);
            return pipe;
        }

        /// <summary>
        /// A round duct uses only dia, and a rectangular duct uses only w and h; all are in
        /// millimetres. The duct type is the first whose profile shape matches round.
        /// </summary>
        static Element MkDuct(Document d, Level l, XYZ a, XYZ b, bool round, double dia, double w = 0.0, double h = 0.0)
        {
            ElementId systemTypeId = new FilteredElementCollector(d).OfClass(typeof(MechanicalSystemType)).First().Id;
            ElementId ductTypeId = new FilteredElementCollector(d).OfClass(typeof(DuctType)).Cast<DuctType>().First(x => x.Shape == (round ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular)).Id;
            Duct duct = Duct.Create(d, systemTypeId, ductTypeId, l.Id, a, b);
            if (round)
            {
                duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(dia * MM);
            }
            else
            {
                duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(w * MM);
                duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(h * MM);
            }
            return duct;
        }

        /// <summary>
        /// pts is the route of the flex duct in model coordinates, and dia is in millimetres. The
        /// first round flex duct type is used.
        /// </summary>
        static Element MkFlex(Document d, Level l, IList<XYZ> pts, double dia)
        {
            ElementId systemTypeId = new FilteredElementCollector(d).OfClass(typeof(MechanicalSystemType)).First().Id;
            ElementId flexTypeId = new FilteredElementCollector(d).OfClass(typeof(FlexDuctType)).Cast<FlexDuctType>().First(x => x.Shape == ConnectorProfileType.Round).Id;
            FlexDuct flexDuct = FlexDuct.Create(d, systemTypeId, flexTypeId, l.Id, pts);
            flexDuct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(dia * MM);
            return flexDuct;
        }

        /// <summary>
        /// The first parameter is preferred when it exists and is positive. Otherwise the second is
        /// used, and 0 is returned when neither is present.
        /// </summary>
        static double OuterD(Element e)
        {
            Parameter parameter = e.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
            if (parameter != null && parameter.HasValue && parameter.AsDouble() > 0.0)
            {
                return parameter.AsDouble();
            }
            return e.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)?.AsDouble() ?? 0.0;
        }

        /// <summary>
        /// Collects the host's solids at fine detail, both top-level solids and those inside
        /// geometry instances. GetInstanceGeometry returns the latter already placed in model
        /// coordinates. Empty solids with volume up to 1E-09 are skipped.
        /// </summary>
        static List<Solid> HostSolids(Element h)
        {
            List<Solid> list = new List<Solid>();
            Options opt = new Options();
            opt.DetailLevel = ViewDetailLevel.Fine;
            foreach (GeometryObject item in h.get_Geometry(opt))
            {
                Solid solid = item as Solid;
                if ((object)solid != null && solid.Volume > 1E-09)
                {
                    list.Add(solid);
                }
                GeometryInstance gi = item as GeometryInstance;
                if ((object)gi != null)
                {
                    foreach (GeometryObject item2 in gi.GetInstanceGeometry())
                    {
                        Solid solid2 = item2 as Solid;
                        if ((object)solid2 != null && solid2.Volume > 1E-09)
                        {
                            list.Add(solid2);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the ends of the first inside segment of the first solid that the segment a–b
        /// enters, or null when no solid is hit. Expect treats null as "no opening expected". Later
        /// re-entries and other solids are ignored.
        /// </summary>
        static Tuple<XYZ, XYZ> Chord(List<Solid> hs, XYZ a, XYZ b)
        {
            foreach (Solid item in hs)
            {
                SolidCurveIntersection hit = item.IntersectWithCurve(Line.CreateBound(a, b), new SolidCurveIntersectionOptions
                {
                    ResultType = SolidCurveIntersectionMode.CurveSegmentsInside
                });
                if (hit.SegmentCount > 0)
                {
                    Curve curveSegment = hit.GetCurveSegment(0);
                    return Tuple.Create(curveSegment.GetEndPoint(0), curveSegment.GetEndPoint(1));
                }
            }
            return null;
        }

        /// <summary>
        /// Derives the expected void from the element and its host. The centre is the middle of the
        /// element's path through the host, moved to the host's mid-depth, and the size is the
        /// element's own section. tr maps linked coordinates into the host; it is null for host
        /// elements.
        /// </summary>
        static Exp Expect(string name, Element e, Transform tr, Element host)
        {
            Exp exp = new Exp
            {
                Name = name,
                Uid = e.UniqueId,
                Host = host.UniqueId
            };
            tr = tr ?? Transform.Identity;
            List<Solid> solids = HostSolids(host);
            Curve curve = ((LocationCurve)e.Location).Curve;
            // Every host that is not a wall, including the ceiling, counts as floor-like, which
            // means a horizontal layer crossed vertically.
            bool floor = !(host is Wall);
            exp.Floor = floor;
            // An element is treated as round when it has no value for the width parameter. Pipes
            // and flex ducts therefore count as round, and only rectangular ducts read W and H.
            bool round = e.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM) == null || !e.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).HasValue;
            exp.D = OuterD(e);
            exp.Round = round;
            if (!round)
            {
                exp.W = e.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).AsDouble();
                exp.H = e.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).AsDouble();
            }
            XYZ chord;
            XYZ direction;
            // For a straight element the expected centre starts as the midpoint of its chord
            // through the host. For example, a vertical pipe crossing a slab that spans 2800–3000
            // mm gives z = 2900.
            if (curve is Line)
            {
                XYZ a = tr.OfPoint(curve.GetEndPoint(0));
                XYZ b = tr.OfPoint(curve.GetEndPoint(1));
                Tuple<XYZ, XYZ> hit = Chord(solids, a, b);
                if (hit == null)
                {
                    exp.None = true;
                    return exp;
                }
                chord = (hit.Item1 + hit.Item2) / 2.0;
                direction = (b - a).Normalize();
            }
            else
            {
                // Curved element (flex duct): find by bisection where the curve crosses the host's mid-height.
                XYZ at = tr.OfPoint(curve.Evaluate(1.0, true));
                Tuple<XYZ, XYZ> probe = Chord(solids, at + XYZ.BasisZ * 30.0, at - XYZ.BasisZ * 30.0);
                if (probe == null)
                {
                    exp.None = true;
                    return exp;
                }
                double zm = (probe.Item1.Z + probe.Item2.Z) / 2.0;
                double lo = 0.0;
                double hi = 1.0;
                Func<double, double> f = delegate (double u)
                {
                    return tr.OfPoint(curve.Evaluate(u, true)).Z - zm;
                };
                // The bisection needs a sign change of f between u = 0 and u = 1. With no sign
                // change the curve never reaches mid-height, and no opening is expected.
                if (f(lo) * f(hi) > 0.0)
                {
                    exp.None = true;
                    return exp;
                }
                // Each of the 80 steps halves the bracket, which keeps the half containing the
                // sign change. The final width is 2^-80, far below model precision.
                for (int i = 0; i < 80; i++)
                {
                    double mid = (lo + hi) / 2.0;
                    if (f(lo) * f(mid) <= 0.0)
                    {
                        hi = mid;
                    }
                    else
                    {
                        lo = mid;
                    }
                }
                chord = tr.OfPoint(curve.Evaluate((lo + hi) / 2.0, true));
                // The flow direction is the curve tangent at the crossing, carried through tr like
                // the point itself.
                direction = tr.OfVector(curve.ComputeDerivatives((lo + hi) / 2.0, true).BasisX).Normalize();
            }
            if (floor)
            {
                // For floor-like hosts a vertical probe re-centres Z at the slab's mid-depth under
                // the chord point. This matters where a sloped element's chord midpoint differs
                // from the vertical mid-depth.
                Tuple<XYZ, XYZ> depth = Chord(solids, chord + XYZ.BasisZ * 30.0, chord - XYZ.BasisZ * 30.0);
                if (depth != null)
                {
                    chord = new XYZ(chord.X, chord.Y, (depth.Item1.Z + depth.Item2.Z) / 2.0);
                }
                // Any direction that is not within a small angle of vertical is marked as sloped,
                // so Check relaxes its size test for it.
                exp.Sloped = Math.Abs(direction.Z) < 0.9986;
            }
            else
            {
                Wall wall = (Wall)host;
                // The wall normal is flattened to horizontal before probing. A ±30 ft line along
                // it finds the wall faces at the chord point.
                XYZ normal = new XYZ(wall.Orientation.X, wall.Orientation.Y, 0.0).Normalize();
                Tuple<XYZ, XYZ> faces = Chord(solids, chord + normal * 30.0, chord - normal * 30.0);
                if (faces != null)
                {
                    XYZ mid = (faces.Item1 + faces.Item2) / 2.0;
                    // Only the component along the normal is corrected, so the centre moves onto
                    // the wall's mid-plane without sliding along the wall or in height.
                    chord += normal * (mid - chord).DotProduct(normal);
                }
                // An element counts as sloped when it is not nearly parallel to the wall normal,
                // whether it is tilted in height or angled in plan.
                exp.Sloped = Math.Abs(Math.Abs(direction.DotProduct(normal)) - 1.0) > 0.0014;
            }
            exp.C = chord;
            return exp;
        }

        /// <summary>
        /// Returns the number of expectations that failed and writes one ok/FAIL line for each.
        /// Voids are matched to elements only through their "MatchKey" text, compared with the
        /// element's UniqueId.
        /// </summary>
        static int Check(Document doc, List<Exp> exps, StringBuilder log, bool cut)
        {
            int fails = 0;
            List<FamilyInstance> voids = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(f => f.Symbol.FamilyName.StartsWith("RALRETEC Void")).ToList();
            // S and d read instance parameters by name. A missing parameter gives "" or 0, which
            // then fails the matching or the tolerance tests instead of throwing.
            Func<Element, string, string> S = (Element e, string n) => e.LookupParameter(n)?.AsString() ?? "";
            Func<Element, string, double> d = (Element e, string n) => e.LookupParameter(n)?.AsDouble() ?? 0.0;
            foreach (Exp x in exps)
            {
                List<FamilyInstance> found = voids.Where(o => S(o, "MatchKey") == x.Uid).ToList();
                if (x.None)
                {
                    bool ok = found.Count == 0;
                    if (!ok) fails++;
                    log.AppendLine((ok ? "  ok   " : "  FAIL ") + x.Name + ": " + found.Count.ToString() + " opening(s), expected none");
                    continue;
                }
                // Anything other than exactly one matching void fails, which covers both missing
                // and duplicate placement.
                if (found.Count != 1)
                {
                    fails++;
                    log.AppendLine("  FAIL " + x.Name + ": " + found.Count.ToString() + " opening(s), expected 1");
                    continue;
                }
                FamilyInstance voidFi = found[0];
                string name = voidFi.Symbol.FamilyName;
                // The kind of void is taken from the family name. "Wall" marks a wall void and
                // "Round" marks a round one.
                bool wallHold = name.Contains("Wall");
                bool round = name.Contains("Round");
                XYZ origin = ((LocationPoint)voidFi.Location).Point;
                // Only round wall voids run along the instance's Y axis. All other voids are
                // measured along vertical Z.
                XYZ axis = (wallHold ? round ? voidFi.GetTransform().BasisY : XYZ.BasisZ : XYZ.BasisZ);
                double thickness = ((wallHold && !round) ? d(voidFi, "Total Height") : d(voidFi, "Total Depth"));
                // The insertion point is treated as lying on one face, so the centre is half the
                // thickness further along the axis. For example, an origin at z = 2800 mm with a
                // depth of 200 mm gives a centre at 2900.
                XYZ centre = origin + axis * (thickness / 2.0);
                double off = centre.DistanceTo(x.C);
                List<string> errs = new List<string>();
                // The tolerance is 1 mm, because MM is one millimetre expressed in feet.
                if (off > MM)
                {
                    errs.Add("centre off by " + R(off) + " mm (" + Fmt(centre) + ")");
                }
                {
                    // The family is wrong when a wall void lands on a floor-like host, or a floor
                    // void on a wall.
                    if (wallHold == x.Floor)
                    {
                        errs.Add("wrong family " + name);
                    }
                    if (!x.Sloped)
                    {
                        if (x.Round && !round)
                        {
                            errs.Add("expected round");
                        }
                        if (x.Round && Math.Abs(d(voidFi, "Diameter") - x.D) > MM)
                        {
                            errs.Add("diameter " + R(d(voidFi, "Diameter")) + " <> " + R(x.D));
                        }
                        if (!x.Round)
                        {
                            double w = d(voidFi, "Width");
                            double h = d(voidFi, wallHold ? "Height" : "Length");
                            // The size is accepted in either orientation, so a 400×200 duct passes
                            // with a 400×200 or a 200×400 void.
                            if (!((Math.Abs(w - x.W) < MM && Math.Abs(h - x.H) < MM) || (Math.Abs(w - x.H) < MM && Math.Abs(h - x.W) < MM)))
                            {
                                errs.Add("size " + R(w) + "x" + R(h) + " <> " + R(x.W) + "x" + R(x.H));
                            }
                        }
                    }
                    else
                    {
                        double a = d(voidFi, round ? "Diameter" : "Width");
                        double b = d(voidFi, round ? "Diameter" : (wallHold ? "Height" : "Length"));
                        // For a sloped element the void's smaller side must be at least the
                        // element's diameter or smaller side, minus 1 mm. The exact size is not
                        // checked.
                        double min = (x.Round ? x.D : Math.Min(x.W, x.H));
                        if (Math.Min(a, b) + MM < min)
                        {
                            errs.Add("too small for the sloped element " + R(a) + "x" + R(b));
                        }
                    }
                    // In cut mode the void must cut at least one element, and in place-only mode
                    // it must cut none.
                    if ((InstanceVoidCutUtils.GetElementsBeingCut(voidFi).Count > 0) != cut)
                    {
                        errs.Add(cut ? "host not cut" : "host cut although 'place only'");
                    }
                    if (errs.Count > 0) fails++;
                    // The log line shortens the family name by dropping the "RALRETEC Void " prefix
                    // and shows the measured centre with its deviation.
                    log.AppendLine((errs.Count == 0 ? "  ok   " : "  FAIL ") + x.Name + ": " + name.Replace("RALRETEC Void ", "") + " at " + Fmt(centre) + " (Δ " + R(off) + " mm)" + ((errs.Count > 0) ? " - " + string.Join("; ", errs) : ""));
                }
            }
            return fails;
        }

        /// <summary>
        /// Expectation record for one MEP element. C is in host coordinates in feet, and D, W and H
        /// are in feet.
        /// </summary>
        class Exp
        {
            public string Name;

            /// <summary>
            /// UniqueId of the element, compared with each void's "MatchKey".
            /// </summary>
            public string Uid;

            public string Host;

            public XYZ C;

            /// <summary>
            /// Outer diameter from OuterD; it is used in the test only when Round is set.
            /// </summary>
            public double D;

            /// <summary>
            /// W and H are filled only for rectangular sections.
            /// </summary>
            public double W;

            public double H;

            public bool Round;

            /// <summary>
            /// True for every host that is not a wall, the ceiling included.
            /// </summary>
            public bool Floor;

            /// <summary>
            /// When set, Check only requires the void to be large enough and does not compare its
            /// exact dimensions.
            /// </summary>
            public bool Sloped;

            /// <summary>
            /// True when the element does not cross the host's solids, so no void may exist for it.
            /// </summary>
            public bool None;
        }

        /// <summary>
        /// Failure preprocessor attached by T. It lets building steps continue past warnings and
        /// past errors that Revit can resolve.
        /// </summary>
        class Fail : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (FailureMessageAccessor item in a.GetFailureMessages())
                {
                    // Warnings are deleted, and errors that offer resolutions get their default
                    // resolution. Errors without a resolution are left as they are.
                    if (item.GetSeverity() == FailureSeverity.Warning)
                    {
                        a.DeleteWarning(item);
                    }
                    else if (item.HasResolutions())
                    {
                        a.ResolveFailure(item);
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }

    }
}
