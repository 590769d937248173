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
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using MechSA = Autodesk.Revit.DB.Mechanical.MechanicalSystemType;
using PipeSA = Autodesk.Revit.DB.Plumbing.PipingSystemType;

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
            return new XYZ(x * OpeningsSelfTest.MM, y * OpeningsSelfTest.MM, z * OpeningsSelfTest.MM);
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
            XYZ p = OpeningsSelfTest.P(x0, y0, z);
            XYZ p2 = OpeningsSelfTest.P(x1, y0, z);
            XYZ p3 = OpeningsSelfTest.P(x1, y1, z);
            XYZ p4 = OpeningsSelfTest.P(x0, y1, z);
            cl.Append((Curve)Line.CreateBound(p, p2));
            cl.Append((Curve)Line.CreateBound(p2, p3));
            cl.Append((Curve)Line.CreateBound(p3, p4));
            cl.Append((Curve)Line.CreateBound(p4, p));
            return cl;
        }

        /// <summary>
        /// Builds both projects, runs the tool three times and returns the report text, with PASS
        /// or FAIL and the failure count prepended. Exceptions are caught and turned into an
        /// "ERROR" report, and both documents are closed without saving on every path.
        /// </summary>
        public static string Run(Autodesk.Revit.ApplicationServices.Application app, string template)
        {
            StringBuilder stringBuilder = new StringBuilder();
            // The folder name uses only the time of day, so two runs in the same second share a
            // folder; the SaveAs below overwrites the existing file in that case.
            string text = Path.Combine(Path.GetTempPath(), "RALRETEC_selftest_" + DateTime.Now.ToString("HHmmss"));
            Directory.CreateDirectory(text);
            Document document = null;
            Document document2 = null;
            try
            {
                RevitLinkInstance li;
                document = app.NewProjectDocument(template);
                Level l2;
                Level l;
                using (Transaction transaction = T(document, "levels"))
                {
                    // Both documents get the same two levels: l2 and l4 at elevation zero and l
                    // and l3 at the upper elevation.
                    OpeningsSelfTest.MkLevels(document, out l2, out l);
                    transaction.Commit();
                }
                Dictionary<string, Element> dictionary = new Dictionary<string, Element>();
                using (Transaction transaction2 = T(document, "mep"))
                {
                    // These three elements live only in the link source. The "L-" prefix keeps
                    // their keys apart from the host elements' keys in the report.
                    dictionary["L-pipe vertical"] = MkPipe(document, l2, P(2000.0, 2000.0, 2000.0), P(2000.0, 2000.0, 4500.0), 100.0);
                    dictionary["L-pipe sloped"] = MkPipe(document, l2, P(4000.0, 1500.0, 2000.0), P(4000.0, 2500.0, 4500.0), 80.0);
                    dictionary["L-duct rect vertical"] = MkDuct(document, l2, P(6000.0, 3000.0, 2000.0), P(6000.0, 3000.0, 4500.0), round: false, 0.0, 400.0, 200.0);
                    transaction2.Commit();
                }
                string path = Path.Combine(text, "aq_link_src.rvt");
                document.SaveAs(path, new SaveAsOptions
                {
                    OverwriteExistingFile = true
                });
                // Only UniqueIds are kept for the linked elements, because the Element objects
                // belong to the document that is closed next. They are resolved again through the
                // loaded link document after linking.
                Dictionary<string, string> dictionary2 = dictionary.ToDictionary((KeyValuePair<string, Element> k) => k.Key, (KeyValuePair<string, Element> k) => k.Value.UniqueId);
                document.Close(false);
                document = null;
                document2 = app.NewProjectDocument(template);
                Dictionary<string, Element> dictionary3 = new Dictionary<string, Element>();
                Level l4;
                Level l3;
                Floor flatFloor;
                Floor slopedFloor;
                Floor linkHostFloor;
                Element ceiling;
                Element straightWall;
                Element rotatedWall;
                using (Transaction transaction3 = T(document2, "hosts"))
                {
                    OpeningsSelfTest.MkLevels(document2, out l4, out l3);
                    // The floor type is the non-foundation type that sorts highest by the queried
                    // parameter; a type lacking the parameter counts as 0. First throws if the
                    // template has no such type.
                    FloorType floorType = Enumerable.OrderByDescending<FloorType, double>(Enumerable.Where<FloorType>(Enumerable.Cast<FloorType>(new FilteredElementCollector(document2).OfClass(typeof(FloorType))), (FloorType x) => !x.IsFoundationSlab), (FloorType x) => ((Element)x).get_Parameter((BuiltInParameter)(-1001902))?.AsDouble() ?? 0.0).First<FloorType>();
                    // The flat floor sits on the upper level and spans 0–10000 mm in X and Y, so
                    // every host element keyed only with "/ floor" must cross it.
                    flatFloor = Floor.Create(document2, (IList<CurveLoop>)new List<CurveLoop> { OpeningsSelfTest.Rect(0.0, 0.0, 10000.0, 10000.0, 3000.0) }, ((Element)floorType).Id, ((Element)l3).Id);
                    // Same floor type, but with a slope arrow along y = 4000 mm from x = 12000 to
                    // 20000 and a slope of 0.12, so the slab is tilted where the vertical pipe at
                    // (15000, 3000) passes.
                    slopedFloor = Floor.Create(document2, (IList<CurveLoop>)new List<CurveLoop> { OpeningsSelfTest.Rect(12000.0, 0.0, 20000.0, 8000.0, 3000.0) }, ((Element)floorType).Id, ((Element)l3).Id, false, Line.CreateBound(OpeningsSelfTest.P(12000.0, 4000.0, 3000.0), OpeningsSelfTest.P(20000.0, 4000.0, 3000.0)), 0.12);
                    // Receives the three linked elements. After the link transform they land at X
                    // 37000–38500 mm, which lies inside this 30000–45000 by −2000–10000 mm
                    // outline.
                    linkHostFloor = Floor.Create(document2, (IList<CurveLoop>)new List<CurveLoop> { OpeningsSelfTest.Rect(30000.0, -2000.0, 45000.0, 10000.0, 3000.0) }, ((Element)floorType).Id, ((Element)l3).Id);
                    // The ceiling type with the widest compound structure is chosen. Types without
                    // a structure, or whose structure query throws, count as 0.
                    CeilingType ceilingType = Enumerable.OrderByDescending<CeilingType, double>(Enumerable.Cast<CeilingType>(new FilteredElementCollector(document2).OfClass(typeof(CeilingType))), delegate (CeilingType x)
                    {
                        try
                        {
                            return ((HostObjAttributes)x).GetCompoundStructure()?.GetWidth() ?? 0.0;
                        }
                        catch
                        {
                            return 0.0;
                        }
                    }).First();
                    // The ceiling is placed on the lower level, and the parameter set on the next
                    // line moves it up to its final height.
                    ceiling = Ceiling.Create(document2, (IList<CurveLoop>)new List<CurveLoop> { OpeningsSelfTest.Rect(0.0, 11000.0, 10000.0, 20000.0, 0.0) }, ((Element)ceilingType).Id, ((Element)l4).Id);
                    ceiling.get_Parameter((BuiltInParameter)(-1002300)).Set(8.858267716535433);
                    // The widest basic wall type is used. Curtain and stacked types are excluded
                    // by the Kind filter.
                    WallType wt = Enumerable.OrderByDescending<WallType, double>(Enumerable.Where<WallType>(Enumerable.Cast<WallType>(new FilteredElementCollector(document2).OfClass(typeof(WallType))), (WallType x) => x.Kind == WallKind.Basic), (WallType x) => x.Width).First();
                    // Two walls, the second one rotated by 30°, so that the rotation is covered as well.
                    straightWall = Wall.Create(document2, (Curve)Line.CreateBound(OpeningsSelfTest.P(12000.0, 12000.0, 0.0), OpeningsSelfTest.P(22000.0, 12000.0, 0.0)), wt.Id, ((Element)l4).Id, 9.84251968503937, 0.0, false, false);
                    // The run is (8660, 5000) mm, which is about 10000 mm long at 30° to X, with
                    // its midpoint at (16330, 17500). The rotated-wall pipe below is centred on
                    // that point.
                    rotatedWall = Wall.Create(document2, (Curve)Line.CreateBound(OpeningsSelfTest.P(12000.0, 15000.0, 0.0), OpeningsSelfTest.P(20660.0, 20000.0, 0.0)), wt.Id, ((Element)l4).Id, 9.84251968503937, 0.0, false, false);
                    transaction3.Commit();
                }
                using (Transaction transaction4 = T(document2, "mep"))
                {
                    // Host-side elements. Each key decides the host in the expectation loop
                    // further down, so a new key must contain the right host word.
                    dictionary3["pipe vertical / floor"] = MkPipe(document2, l4, P(2000.0, 2000.0, 2000.0), P(2000.0, 2000.0, 4500.0), 100.0);
                    dictionary3["duct round vertical / floor"] = MkDuct(document2, l4, P(4000.0, 2000.0, 2000.0), P(4000.0, 2000.0, 4500.0), round: true, 250.0);
                    dictionary3["duct rect vertical / floor"] = MkDuct(document2, l4, P(6000.0, 2000.0, 2000.0), P(6000.0, 2000.0, 4500.0), round: false, 0.0, 400.0, 200.0);
                    dictionary3["pipe sloped / floor"] = MkPipe(document2, l4, P(1500.0, 6000.0, 2000.0), P(2500.0, 6000.0, 4500.0), 80.0);
                    dictionary3["pipe vertical / sloped floor"] = MkPipe(document2, l4, P(15000.0, 3000.0, 1000.0), P(15000.0, 3000.0, 6000.0), 100.0);
                    dictionary3["pipe vertical / ceiling"] = MkPipe(document2, l4, P(2000.0, 13000.0, 2000.0), P(2000.0, 13000.0, 3400.0), 50.0);
                    // Whether an opening is expected here is not taken from the name. Expect
                    // reports none only when the pipe's line never enters the host's solids.
                    dictionary3["pipe stops above ceiling (no opening)"] = MkPipe(document2, l4, P(8000.0, 13000.0, 2900.0), P(8000.0, 13000.0, 2980.0), 50.0);
                    // The five points drop from 2950 to 2450 mm, so the curved flex duct descends
                    // through the ceiling zone. Expect handles it with the bisection branch.
                    dictionary3["flex duct / ceiling"] = MkFlex(document2, l4, new XYZ[5]
                    {
                        P(4000.0, 16000.0, 2950.0),
                        P(4800.0, 16000.0, 2930.0),
                        P(5500.0, 16000.0, 2850.0),
                        P(5900.0, 16000.0, 2650.0),
                        P(6000.0, 16000.0, 2450.0)
                    }, 200.0);
                    // Runs in Y from 11000 to 13000 mm at height 1500, which crosses the straight
                    // wall lying on y = 12000.
                    dictionary3["duct round horizontal / wall"] = MkDuct(document2, l4, P(15000.0, 11000.0, 1500.0), P(15000.0, 13000.0, 1500.0), round: true, 300.0);
                    dictionary3["duct rect horizontal / wall"] = MkDuct(document2, l4, P(18000.0, 11000.0, 2000.0), P(18000.0, 13000.0, 2000.0), round: false, 0.0, 500.0, 300.0);
                    // rotated wall: direction (0.866, 0.5), midpoint (16330, 17500); the pipe runs along (-0.5, 0.866), 2000 mm long
                    XYZ val3 = new XYZ(-0.5, 0.8660254, 0.0);
                    XYZ p = P(16330.0, 17500.0, 1200.0);
                    // Stepping 1000 mm each way along val3 gives a 2000 mm pipe centred on the
                    // wall midpoint. It is perpendicular to the wall, since (−0.5, 0.866)·(0.866,
                    // 0.5) = 0.
                    dictionary3["pipe horizontal / rotated wall"] = MkPipe(document2, l4, p - val3 * 3.2808398950131235, p + val3 * 3.2808398950131235, 150.0);
                    // This pipe rises 600 mm over 2000 mm while crossing the straight wall, so
                    // Expect marks it as sloped and only a minimum size is checked.
                    dictionary3["pipe sloped / wall"] = MkPipe(document2, l4, P(20000.0, 11000.0, 800.0), P(20000.0, 13000.0, 1400.0), 100.0);
                    transaction4.Commit();
                }
                using (Transaction transaction5 = T(document2, "link"))
                {
                    // A failed load is turned into an exception, which the outer catch reports as
                    // ERROR together with the log so far.
                    LinkLoadResult val4 = RevitLinkType.Create(document2, ModelPathUtils.ConvertUserVisiblePathToModelPath(path), new RevitLinkOptions(false));
                    if (val4.ElementId == ElementId.InvalidElementId)
                    {
                        throw new Exception("link failed: " + val4.LoadResult.ToString());
                    }
                    li = RevitLinkInstance.Create(document2, val4.ElementId);
                    // The link is first rotated by π/2 about the vertical axis through the origin
                    // and then moved 40000 mm in X. For example, the linked vertical pipe at
                    // (2000, 2000) goes to (−2000, 2000) and then to (38000, 2000).
                    ElementTransformUtils.RotateElement(document2, ((Element)li).Id, Line.CreateBound(XYZ.Zero, XYZ.BasisZ), 1.5707963267948966);
                    ElementTransformUtils.MoveElement(document2, ((Element)li).Id, P(40000.0, 0.0, 0.0));
                    transaction5.Commit();
                }
                // This transform carries linked coordinates into host coordinates. Expect applies
                // it to linked curves so that every expected centre is in host space.
                Transform val5 = ((Instance)li).GetTotalTransform();
                stringBuilder.AppendLine("Link transform origin " + OpeningsSelfTest.Fmt(val5.Origin) + ", X axis " + ((object)val5.BasisX)?.ToString());
                List<Exp> exps = new List<Exp>();
                foreach (KeyValuePair<string, Element> item2 in dictionary3)
                {
                    // The order of the tests matters. "sloped floor" must be tested before the
                    // plain floor default, and "rotated wall" before "wall", because the later
                    // tests also match those keys. Any key containing "ceiling", including the
                    // "stops above ceiling" pipe, is measured against the ceiling.
                    Element host = item2.Key.Contains("sloped floor") ? slopedFloor
                        : item2.Key.Contains("ceiling") ? ceiling
                        : item2.Key.Contains("rotated wall") ? rotatedWall
                        : item2.Key.Contains("wall") ? straightWall
                        : (Element)flatFloor;
                    exps.Add(Expect(item2.Key, item2.Value, null, host));
                }
                // GetLinkDocument returns the loaded linked document, in which the stored
                // UniqueIds resolve to the elements created before the source was closed.
                Document linkDocument = li.GetLinkDocument();
                foreach (KeyValuePair<string, string> item3 in dictionary2)
                {
                    exps.Add(Expect(item3.Key, linkDocument.GetElement(item3.Value), val5, linkHostFloor));
                }
                foreach (Exp exp in exps)
                {
                    // The expected values are logged in millimetres, with a round size as "Ø" and
                    // a diameter, or otherwise width × height.
                    stringBuilder.AppendLine("expected " + exp.Name + ": " + (exp.None ? "no opening" : (OpeningsSelfTest.Fmt(exp.C) + (exp.Round ? (" Ø" + OpeningsSelfTest.R(exp.D)) : (" " + OpeningsSelfTest.R(exp.W) + "x" + OpeningsSelfTest.R(exp.H))))));
                }
                JObject cats = new JObject();
                string[] array = new string[3] { "OST_PipeCurves", "OST_DuctCurves", "OST_FlexDuctCurves" };
                int num;
                // Each of the three MEP categories gets an identical settings object.
                foreach (string text2 in array)
                {
                    cats[text2] = (JToken)new JObject { ["m"] = (JToken)"p", ["s"] = (JToken)"auto", ["off"] = (JToken)0 };
                }
                // Builds the tool's run configuration. The only part that changes between calls is
                // the cut flag, so runs 1 and 2 ask for cutting and run 3 asks for placement only.
                System.Func<bool, JObject> func = (bool cut) => new JObject
                {
                    ["cats"] = (JToken)cats,
                    ["hosts"] = (JToken)new JArray("OST_Walls", "OST_Floors", "OST_Ceilings"),
                    ["links"] = (JToken)new JArray(((Element)li).UniqueId),
                    ["self"] = (JToken)true,
                    ["scope"] = (JToken)"model",
                    ["del"] = (JToken)true,
                    ["opt"] = (JToken)new JObject { ["cut"] = (JToken)cut, ["ins"] = (JToken)true, ["extra"] = (JToken)0 }
                };
                // num2 adds up failures from the three Check passes and the final status list;
                // zero means PASS.
                int num2 = 0;
                string rep;
                JToken val6;
                bool flag2 = Openings.RunAll(app, document2, (UIDocument)null, func(true), out rep, out val6);
                stringBuilder.AppendLine("\n== Run 1 (cut now): " + flag2.ToString() + " - " + rep);
                // Check reads the voids currently in the document, so each pass sees the result of
                // the RunAll just before it.
                num2 += Check(document2, exps, stringBuilder, cut: true);
                using (Transaction transaction6 = T(document2, "move"))
                {
                    MEPCurve mEPCurve = (MEPCurve)dictionary3["pipe vertical / floor"];
                    ElementTransformUtils.MoveElement(document2, ((Element)mEPCurve).Id, P(300.0, 0.0, 0.0));
                    ((Element)mEPCurve).get_Parameter((BuiltInParameter)(-1140225)).Set(0.4921259842519685);
                    // diameter 100 → 150 mm
                    transaction6.Commit();
                }
                // Exp is a reference type, so editing exp2 changes the entry inside exps that run
                // 2's Check reads.
                Exp exp2 = Enumerable.First<Exp>(exps, (Exp x) => x.Name == "pipe vertical / floor");
                // 0.984251968503937 ft is the 300 mm X move applied above. Y and Z stay as
                // measured before the move.
                exp2.C = new XYZ(exp2.C.X + 0.984251968503937, exp2.C.Y, exp2.C.Z);
                // The expected diameter is read back from the resized pipe rather than hard-coded,
                // so it follows whatever outer size Revit reports for 150 mm.
                exp2.D = OpeningsSelfTest.OuterD(dictionary3["pipe vertical / floor"]);
                flag2 = Openings.RunAll(app, document2, (UIDocument)null, func(true), out rep, out val6);
                stringBuilder.AppendLine("\n== Run 2 (after moving / resizing a pipe): " + flag2.ToString() + " - " + rep);
                num2 += Check(document2, exps, stringBuilder, cut: true);
                using (Transaction transaction7 = T(document2, "clear"))
                {
                    // Remove the voids so that run 3 places them anew without cutting.
                    document2.Delete((ICollection<ElementId>)Enumerable.ToList<ElementId>(Enumerable.Select<FamilyInstance, ElementId>(Enumerable.Where<FamilyInstance>(Enumerable.Cast<FamilyInstance>(new FilteredElementCollector(document2).OfClass(typeof(FamilyInstance))), (FamilyInstance f) => f.Symbol.FamilyName.StartsWith("RALRETEC Void")), (FamilyInstance f) => ((Element)f).Id)));
                    transaction7.Commit();
                }
                flag2 = Openings.RunAll(app, document2, (UIDocument)null, func(false), out rep, out val6);
                stringBuilder.AppendLine("\n== Run 3 (place only, no cut): " + flag2.ToString() + " - " + rep);
                num2 += Check(document2, exps, stringBuilder, cut: false);
                // The status list is fetched after run 3. Each row whose "now" field is anything
                // other than "ok" counts as one more failure and is listed with its "ref".
                JArray val7 = (JArray)(object)Openings.List(document2, true);
                List<JToken> list = Enumerable.ToList<JToken>(Enumerable.Where<JToken>((IEnumerable<JToken>)val7, (JToken r) => ((string)r["now"]) != "ok"));
                StringBuilder stringBuilder2 = stringBuilder;
                string[] array2 = new string[6] { "\n== Check status: ", null, null, null, null, null };
                int num3 = 1;
                num = val7.Count;
                array2[num3] = num.ToString();
                array2[2] = " opening(s), ";
                array2[3] = list.Count.ToString();
                array2[4] = " not ok";
                array2[5] = string.Concat(Enumerable.Select<JToken, string>((IEnumerable<JToken>)list, (JToken r) => "\n   " + ((object)r["ref"])?.ToString() + " -> " + ((object)r["now"])?.ToString()));
                stringBuilder2.AppendLine(string.Concat(array2));
                num2 += list.Count;
                // The verdict is inserted at the front so that it heads the report above all
                // logged detail.
                stringBuilder.Insert(0, ((num2 == 0) ? "PASS" : ("FAIL (" + num2 + ")")) + " - RALRETEC openings self-test\n");
                return stringBuilder.ToString();
            }
            catch (Exception ex)
            {
                // Whatever was logged before the exception is appended after the exception text,
                // which shows how far the test got.
                return "ERROR " + ex.ToString() + "\n" + stringBuilder.ToString();
            }
            finally
            {
                // The source document was already closed and set to null after SaveAs, so on a
                // normal run only the host is closed here. Errors while closing are ignored so
                // that they cannot hide the report.
                try { document2?.Close(false); } catch { }
                try { document?.Close(false); } catch { }
            }
        }

        /// <summary>
        /// Converts feet to millimetres rounded to 0.1 mm, so 0.5 ft gives "152.4". ToString uses
        /// the current culture's decimal separator.
        /// </summary>
        static string R(double ft)
        {
            return Math.Round(ft / OpeningsSelfTest.MM, 1).ToString();
        }

        static string Fmt(XYZ p)
        {
            return (("(" + OpeningsSelfTest.R(p.X) + ", " + OpeningsSelfTest.R(p.Y)) + ", " + OpeningsSelfTest.R(p.Z)) + ")";
        }

        /// <summary>
        /// Existing levels within 1E-06 ft of each target elevation are reused, and a level is
        /// created only when none matches. The template's levels are therefore not duplicated.
        /// </summary>
        static void MkLevels(Document d, out Level l0, out Level l1)
        {
            List<Level> levels = Enumerable.ToList<Level>(Enumerable.OrderBy<Level, double>(Enumerable.Cast<Level>(new FilteredElementCollector(d).OfClass(typeof(Level))), (Level l) => l.Elevation));
            l0 = Enumerable.FirstOrDefault<Level>(levels, (Level l) => Math.Abs(l.Elevation) < 1E-06) ?? Level.Create(d, 0.0);
            l1 = Enumerable.FirstOrDefault<Level>(levels, (Level l) => Math.Abs(l.Elevation - 9.84251968503937) < 1E-06) ?? Level.Create(d, 9.84251968503937);
        }

        /// <summary>
        /// dn is a nominal size in millimetres. The first piping system type and the first pipe
        /// type in the document are used, and First throws if the template has neither.
        /// </summary>
        static Element MkPipe(Document d, Level l, XYZ a, XYZ b, double dn)
        {
            ElementId systemTypeId = Enumerable.First<Element>((System.Collections.Generic.IEnumerable<Element>)new FilteredElementCollector(d).OfClass(typeof(PipeSA))).Id;
            ElementId typeId = Enumerable.First<Element>((System.Collections.Generic.IEnumerable<Element>)new FilteredElementCollector(d).OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipeType))).Id;
            Autodesk.Revit.DB.Plumbing.Pipe pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(d, systemTypeId, typeId, ((Element)l).Id, a, b);
            ((Element)pipe).get_Parameter((BuiltInParameter)(-1140225)).Set(dn * OpeningsSelfTest.MM);
            return pipe;
        }

        /// <summary>
        /// A round duct uses only dia, and a rectangular duct uses only w and h; all are in
        /// millimetres. The duct type is the first whose profile shape matches round.
        /// </summary>
        static Element MkDuct(Document d, Level l, XYZ a, XYZ b, bool round, double dia, double w = 0.0, double h = 0.0)
        {
            ElementId systemTypeId = Enumerable.First<Element>((System.Collections.Generic.IEnumerable<Element>)new FilteredElementCollector(d).OfClass(typeof(MechSA))).Id;
            ElementId ductTypeId = ((Element)Enumerable.First<DuctType>(Enumerable.Cast<DuctType>(new FilteredElementCollector(d).OfClass(typeof(DuctType))), (DuctType x) => x.Shape == (round ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular))).Id;
            Duct duct = Duct.Create(d, systemTypeId, ductTypeId, ((Element)l).Id, a, b);
            if (round)
            {
                ((Element)duct).get_Parameter((BuiltInParameter)(-1114103)).Set(dia * OpeningsSelfTest.MM);
            }
            else
            {
                ((Element)duct).get_Parameter((BuiltInParameter)(-1114101)).Set(w * OpeningsSelfTest.MM);
                ((Element)duct).get_Parameter((BuiltInParameter)(-1114102)).Set(h * OpeningsSelfTest.MM);
            }
            return duct;
        }

        /// <summary>
        /// pts is the route of the flex duct in model coordinates, and dia is in millimetres. The
        /// first round flex duct type is used.
        /// </summary>
        static Element MkFlex(Document d, Level l, IList<XYZ> pts, double dia)
        {
            ElementId systemTypeId = Enumerable.First<Element>((System.Collections.Generic.IEnumerable<Element>)new FilteredElementCollector(d).OfClass(typeof(MechSA))).Id;
            ElementId flexTypeId = ((Element)Enumerable.First<FlexDuctType>(Enumerable.Cast<FlexDuctType>(new FilteredElementCollector(d).OfClass(typeof(FlexDuctType))), (FlexDuctType x) => x.Shape == ConnectorProfileType.Round)).Id;
            FlexDuct flexDuct = FlexDuct.Create(d, systemTypeId, flexTypeId, ((Element)l).Id, pts);
            ((Element)flexDuct).get_Parameter((BuiltInParameter)(-1114103)).Set(dia * OpeningsSelfTest.MM);
            return flexDuct;
        }

        /// <summary>
        /// The first parameter is preferred when it exists and is positive. Otherwise the second is
        /// used, and 0 is returned when neither is present.
        /// </summary>
        static double OuterD(Element e)
        {
            Parameter parameter = e.get_Parameter((BuiltInParameter)(-1140238));
            if (parameter != null && parameter.HasValue && parameter.AsDouble() > 0.0)
            {
                return parameter.AsDouble();
            }
            return e.get_Parameter((BuiltInParameter)(-1114103))?.AsDouble() ?? 0.0;
        }

        /// <summary>
        /// Collects the host's solids at fine detail, both top-level solids and those inside
        /// geometry instances. GetInstanceGeometry returns the latter already placed in model
        /// coordinates. Empty solids with volume up to 1E-09 are skipped.
        /// </summary>
        static List<Solid> HostSolids(Element h)
        {
            List<Solid> list = new List<Solid>();
            Element obj = h;
            Autodesk.Revit.DB.Options val = new Options();
            val.DetailLevel = ViewDetailLevel.Fine;
            foreach (GeometryObject item in obj.get_Geometry(val))
            {
                Solid solid = item as Solid;
                if ((object)solid != null && solid.Volume > 1E-09)
                {
                    list.Add(solid);
                }
                GeometryInstance val2 = item as GeometryInstance;
                if ((object)val2 != null)
                {
                    foreach (GeometryObject item2 in val2.GetInstanceGeometry())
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
                SolidCurveIntersection val = item.IntersectWithCurve((Curve)Line.CreateBound(a, b), new SolidCurveIntersectionOptions
                {
                    ResultType = SolidCurveIntersectionMode.CurveSegmentsInside
                });
                if (val.SegmentCount > 0)
                {
                    Curve curveSegment = val.GetCurveSegment(0);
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
        static Exp Expect(string name, Element e, Autodesk.Revit.DB.Transform tr, Element host)
        {
            Exp exp = new Exp
            {
                Name = name,
                Uid = e.UniqueId,
                Host = host.UniqueId
            };
            tr = tr ?? Autodesk.Revit.DB.Transform.Identity;
            List<Solid> list = OpeningsSelfTest.HostSolids(host);
            Curve curve = ((LocationCurve)e.Location).Curve;
            // Every host that is not a wall, including the ceiling, counts as floor-like, which
            // means a horizontal layer crossed vertically.
            bool floor = !(host is Wall);
            exp.Floor = floor;
            // An element is treated as round when it has no value for the width parameter. Pipes
            // and flex ducts therefore count as round, and only rectangular ducts read W and H.
            bool round = e.get_Parameter((BuiltInParameter)(-1114101)) == null || !e.get_Parameter((BuiltInParameter)(-1114101)).HasValue;
            exp.D = OpeningsSelfTest.OuterD(e);
            exp.Round = round;
            if (!round)
            {
                exp.W = e.get_Parameter((BuiltInParameter)(-1114101)).AsDouble();
                exp.H = e.get_Parameter((BuiltInParameter)(-1114102)).AsDouble();
            }
            XYZ chord;
            XYZ direction;
            // For a straight element the expected centre starts as the midpoint of its chord
            // through the host. For example, a vertical pipe crossing a slab that spans 2800–3000
            // mm gives z = 2900.
            if (curve is Line)
            {
                XYZ xYZ = tr.OfPoint(curve.GetEndPoint(0));
                XYZ xYZ2 = tr.OfPoint(curve.GetEndPoint(1));
                Tuple<XYZ, XYZ> tuple = OpeningsSelfTest.Chord(list, xYZ, xYZ2);
                if (tuple == null)
                {
                    exp.None = true;
                    return exp;
                }
                chord = (tuple.Item1 + tuple.Item2) / 2.0;
                direction = (xYZ2 - xYZ).Normalize();
            }
            else
            {
                // Curved element (flex duct): find by bisection where the curve crosses the host's mid-height.
                XYZ at = tr.OfPoint(curve.Evaluate(1.0, true));
                Tuple<XYZ, XYZ> tuple2 = OpeningsSelfTest.Chord(list, at + XYZ.BasisZ * 30.0, at - XYZ.BasisZ * 30.0);
                if (tuple2 == null)
                {
                    exp.None = true;
                    return exp;
                }
                double zm = (tuple2.Item1.Z + tuple2.Item2.Z) / 2.0;
                double num = 0.0;
                double n2 = 1.0;
                Func<double, double> f = delegate (double u)
                {
                    return tr.OfPoint(curve.Evaluate(u, true)).Z - zm;
                };
                // The bisection needs a sign change of f between u = 0 and u = 1. With no sign
                // change the curve never reaches mid-height, and no opening is expected.
                if (f.Invoke(num) * f.Invoke(n2) > 0.0)
                {
                    exp.None = true;
                    return exp;
                }
                // Each of the 80 steps halves the bracket, which keeps the half containing the
                // sign change. The final width is 2^-80, far below model precision.
                for (int i = 0; i < 80; i++)
                {
                    double num2 = (num + n2) / 2.0;
                    if (f.Invoke(num) * f.Invoke(num2) <= 0.0)
                    {
                        n2 = num2;
                    }
                    else
                    {
                        num = num2;
                    }
                }
                chord = tr.OfPoint(curve.Evaluate((num + n2) / 2.0, true));
                // The flow direction is the curve tangent at the crossing, carried through tr like
                // the point itself.
                direction = tr.OfVector(curve.ComputeDerivatives((num + n2) / 2.0, true).BasisX).Normalize();
            }
            if (floor)
            {
                // For floor-like hosts a vertical probe re-centres Z at the slab's mid-depth under
                // the chord point. This matters where a sloped element's chord midpoint differs
                // from the vertical mid-depth.
                Tuple<XYZ, XYZ> tuple3 = OpeningsSelfTest.Chord(list, chord + XYZ.BasisZ * 30.0, chord - XYZ.BasisZ * 30.0);
                if (tuple3 != null)
                {
                    chord = new XYZ(chord.X, chord.Y, (tuple3.Item1.Z + tuple3.Item2.Z) / 2.0);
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
                XYZ xYZ3 = new XYZ(wall.Orientation.X, wall.Orientation.Y, 0.0).Normalize();
                Tuple<XYZ, XYZ> tuple4 = OpeningsSelfTest.Chord(list, chord + xYZ3 * 30.0, chord - xYZ3 * 30.0);
                if (tuple4 != null)
                {
                    XYZ xYZ4 = (tuple4.Item1 + tuple4.Item2) / 2.0;
                    // Only the component along the normal is corrected, so the centre moves onto
                    // the wall's mid-plane without sliding along the wall or in height.
                    chord += xYZ3 * (xYZ4 - chord).DotProduct(xYZ3);
                }
                // An element counts as sloped when it is not nearly parallel to the wall normal,
                // whether it is tilted in height or angled in plan.
                exp.Sloped = Math.Abs(Math.Abs(direction.DotProduct(xYZ3)) - 1.0) > 0.0014;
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
            int num = 0;
            List<FamilyInstance> voids = Enumerable.ToList<FamilyInstance>(Enumerable.Where<FamilyInstance>(Enumerable.Cast<FamilyInstance>(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))), (FamilyInstance f) => f.Symbol.FamilyName.StartsWith("RALRETEC Void")));
            // S and d read instance parameters by name. A missing parameter gives "" or 0, which
            // then fails the matching or the tolerance tests instead of throwing.
            Func<Element, string, string> S = (Element e, string n) => e.LookupParameter(n)?.AsString() ?? "";
            Func<Element, string, double> d = (Element e, string n) => e.LookupParameter(n)?.AsDouble() ?? 0.0;
            foreach (Exp x in exps)
            {
                List<FamilyInstance> list = Enumerable.ToList<FamilyInstance>(Enumerable.Where<FamilyInstance>((IEnumerable<FamilyInstance>)voids, (FamilyInstance o) => S(o, "MatchKey") == x.Uid));
                if (x.None)
                {
                    bool flag = list.Count == 0;
                    if (!flag) num++;
                    log.AppendLine((flag ? "  ok   " : "  FAIL ") + x.Name + ": " + list.Count.ToString() + " opening(s), expected none");
                    continue;
                }
                // Anything other than exactly one matching void fails, which covers both missing
                // and duplicate placement.
                if (list.Count != 1)
                {
                    num++;
                    log.AppendLine("  FAIL " + x.Name + ": " + list.Count.ToString() + " opening(s), expected 1");
                    continue;
                }
                FamilyInstance voidFi = list[0];
                string name = ((ElementType)voidFi.Symbol).FamilyName;
                // The kind of void is taken from the family name. "Wall" marks a wall void and
                // "Round" marks a round one.
                bool wallHold = name.Contains("Wall");
                bool round = name.Contains("Round");
                XYZ origin = ((LocationPoint)((Element)voidFi).Location).Point;
                // Only round wall voids run along the instance's Y axis. All other voids are
                // measured along vertical Z.
                XYZ axis = (wallHold ? round ? voidFi.GetTransform().BasisY : XYZ.BasisZ : XYZ.BasisZ);
                double thickness = ((wallHold && !round) ? d(voidFi, "Total Height") : d(voidFi, "Total Depth"));
                // The insertion point is treated as lying on one face, so the centre is half the
                // thickness further along the axis. For example, an origin at z = 2800 mm with a
                // depth of 200 mm gives a centre at 2900.
                XYZ xYZ = origin + axis * (thickness / 2.0);
                double num2 = xYZ.DistanceTo(x.C);
                List<string> list2 = new List<string>();
                // The tolerance is 1 mm, because MM is one millimetre expressed in feet.
                if (num2 > OpeningsSelfTest.MM)
                {
                    list2.Add("centre off by " + OpeningsSelfTest.R(num2) + " mm (" + OpeningsSelfTest.Fmt(xYZ) + ")");
                }
                {
                    // The family is wrong when a wall void lands on a floor-like host, or a floor
                    // void on a wall.
                    if (wallHold == x.Floor)
                    {
                        list2.Add("wrong family " + name);
                    }
                    if (!x.Sloped)
                    {
                        if (x.Round && !round)
                        {
                            list2.Add("expected round");
                        }
                        if (x.Round && Math.Abs(d(voidFi, "Diameter") - x.D) > OpeningsSelfTest.MM)
                        {
                            list2.Add("diameter " + OpeningsSelfTest.R(d(voidFi, "Diameter")) + " <> " + OpeningsSelfTest.R(x.D));
                        }
                        if (!x.Round)
                        {
                            double num3 = d(voidFi, "Width");
                            double num4 = d(voidFi, wallHold ? "Height" : "Length");
                            // The size is accepted in either orientation, so a 400×200 duct passes
                            // with a 400×200 or a 200×400 void.
                            if (!((Math.Abs(num3 - x.W) < OpeningsSelfTest.MM && Math.Abs(num4 - x.H) < OpeningsSelfTest.MM) || (Math.Abs(num3 - x.H) < OpeningsSelfTest.MM && Math.Abs(num4 - x.W) < OpeningsSelfTest.MM)))
                            {
                                list2.Add("size " + OpeningsSelfTest.R(num3) + "x" + OpeningsSelfTest.R(num4) + " <> " + OpeningsSelfTest.R(x.W) + "x" + OpeningsSelfTest.R(x.H));
                            }
                        }
                    }
                    else
                    {
                        double num5 = d(voidFi, round ? "Diameter" : "Width");
                        double num6 = d(voidFi, round ? "Diameter" : (wallHold ? "Height" : "Length"));
                        // For a sloped element the void's smaller side must be at least the
                        // element's diameter or smaller side, minus 1 mm. The exact size is not
                        // checked.
                        double num7 = (x.Round ? x.D : Math.Min(x.W, x.H));
                        if (Math.Min(num5, num6) + OpeningsSelfTest.MM < num7)
                        {
                            list2.Add("too small for the sloped element " + OpeningsSelfTest.R(num5) + "x" + OpeningsSelfTest.R(num6));
                        }
                    }
                    // In cut mode the void must cut at least one element, and in place-only mode
                    // it must cut none.
                    if ((InstanceVoidCutUtils.GetElementsBeingCut((Element)voidFi).Count > 0) != cut)
                    {
                        list2.Add(cut ? "host not cut" : "host cut although 'place only'");
                    }
                    if (list2.Count > 0) num++;
                    // The log line shortens the family name by dropping the "RALRETEC Void " prefix
                    // and shows the measured centre with its deviation.
                    log.AppendLine((list2.Count == 0 ? "  ok   " : "  FAIL ") + x.Name + ": " + name.Replace("RALRETEC Void ", "") + " at " + OpeningsSelfTest.Fmt(xYZ) + " (Δ " + OpeningsSelfTest.R(num2) + " mm)" + ((list2.Count > 0) ? " - " + string.Join("; ", (IEnumerable<string>)list2) : ""));
                }
            }
            return num;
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
