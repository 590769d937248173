/*
 * Walks the Revit export traversal of a view and keeps model elements from the host and,
 * optionally, from linked documents. It packs their triangles into four growing little-endian
 * streams (positions, normals, UVs, indices) and adds one JSON record per element. Start pushes
 * the host onto parallel stacks of document, transform, key prefix and source number, and the link
 * and instance callbacks push and pop those stacks so each mesh lands in world space and each key
 * is scoped to its link. OnMaterial picks the current material index, OnPolymesh collects vertices
 * into the current element's per-material part, and OnElementEnd flushes those parts into the
 * streams. The Session is passed in from outside and keeps the material list, texture mapping and
 * coordinate origin, so it can be shared by several walks; BuildBinary, Elements and NewMaterials
 * read the results afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Newtonsoft.Json.Linq;

// A live IExportContext walker that emits GLB-shaped geometry straight into the viewer,
// reading each polymesh exactly once during the single live-document pass.
//
//   * math goes straight from Revit's double-feet transforms to float little-endian bytes, via
//     BinaryWriter on a MemoryStream, with no JToken and no string;
//   * it skips non-model categories, analytical/tag/centerline categories and element types,
//     and asks for a fine tessellation of each material patch (LOD 6);
//   * materials are resolved to cad.js's flat shape once per distinct (material, colour).
//
// Links are expanded into this pass when requested; their geometry is transformed by the
// link's transform.

namespace RalreTec
{
	internal class LiveExportContext : IExportContext
	{
		/// <summary>
		/// Example: 10 ft times 0.3048 gives 3.048 m; every position goes through this factor in
		/// AddV.
		/// </summary>
		private const double M = 0.3048; // internal length is feet; everything downstream is metres

		private readonly Document mainDoc;
		private readonly LiveExportContext.Session ses;
		/// <summary>
		/// When non-null, only host elements whose id is in the set are kept, and the constructor
		/// also turns link expansion off.
		/// </summary>
		private readonly HashSet<long> only;   // null = whole model, the spec's emitted-id set
		private readonly bool links;
		private readonly Action<int> progress;
		/// <summary>
		/// Set when a host link instance is met in OnElementBegin and read by the following
		/// OnLinkBegin to name that source, which then clears it.
		/// </summary>
		private RevitLinkInstance pendingLink;

		/// <summary>
		/// These three stacks and srcStack are pushed together in Start and OnLinkBegin and popped
		/// together in OnLinkEnd; xf is also pushed and popped per instance.
		/// </summary>
		private readonly Stack<Document> docs = new Stack<Document>();
		private readonly Stack<Transform> xf = new Stack<Transform>();
		private readonly Stack<string> linkPrefix = new Stack<string>();

		// link node -> its id (e.source), so materials and elements can be attributed per level
		private readonly Stack<int> srcStack = new Stack<int>();

		// one entry per source: the host first, then each expanded link
		public readonly JArray Sources = new JArray();
		/// <summary>
		/// Records every host link instance met, even when links are not expanded.
		/// </summary>
		public readonly HashSet<long> LinkInstanceIds = new HashSet<long>();

		/// <summary>
		/// Numbers links from 1 in the order OnLinkBegin sees them; source 0 is the host.
		/// </summary>
		private int linkCount;
		/// <summary>
		/// Stays -1 until the first OnMaterial; OnPolymesh then falls back to the default material.
		/// </summary>
		private int curMat = -1;
		private int newMatsFrom;                 // materials added since the last flush
		private int elemCount;
		/// <summary>
		/// Null while an element is skipped, which makes OnPolymesh drop that geometry.
		/// </summary>
		private LiveExportContext.Elem cur;

		/// <summary>
		/// Holds elements still being collected; OnElementEnd removes the entry, so a later visit
		/// to the same key starts a fresh Elem.
		/// </summary>
		private readonly Dictionary<string, LiveExportContext.Elem> byKey = new Dictionary<string, LiveExportContext.Elem>();
		/// <summary>
		/// Keys of flushed elements that produced at least one non-empty part.
		/// </summary>
		public readonly List<string> Seen = new List<string>();

		/// <summary>
		/// Per vertex, pos and nrm get three floats and uvs gets two; idx gets one uint per index.
		/// </summary>
		private readonly MemoryStream pos = new MemoryStream();
		private readonly MemoryStream nrm = new MemoryStream();
		private readonly MemoryStream uvs = new MemoryStream();
		private readonly MemoryStream idx = new MemoryStream();
		private readonly BinaryWriter wp;
		private readonly BinaryWriter wn;
		private readonly BinaryWriter wu;
		private readonly BinaryWriter wi;
		/// <summary>
		/// Running totals of vertices and indices already written, used as offsets in each part
		/// record.
		/// </summary>
		private int vTotal = 0;
		private int iTotal = 0;

		private readonly JArray elems = new JArray();

		public LiveExportContext(Document doc, LiveExportContext.Session session, HashSet<long> onlyIds, bool includeLinks, Action<int> onProgress)
		{
			this.mainDoc = doc;
			this.ses = session;
			this.only = onlyIds;
			// Example: includeLinks true with an id set still gives links false.
			this.links = includeLinks && onlyIds == null; // id-subset walks are host-only by definition
			this.progress = onProgress;
			this.wp = new BinaryWriter(pos); this.wn = new BinaryWriter(nrm); this.wu = new BinaryWriter(uvs); this.wi = new BinaryWriter(idx);
			// Materials already in the shared session are not reported again by NewMaterials.
			this.newMatsFrom = ses.Mats.Count;
		}

		public int VertexCount { get { return vTotal; } }  // vertices accumulated this buffer
		/// <summary>
		/// Example: 36 indices written gives 12 triangles.
		/// </summary>
		public int TriangleCount { get { return iTotal / 3; } }

		// ---------- IExportContext ----------

		public bool Start()
		{
			// The host sits at the bottom of every stack; its empty prefix is what marks an
			// element as host, and its source number is 0.
			docs.Push(mainDoc);
			xf.Push(Transform.Identity);
			linkPrefix.Push("");
			srcStack.Push(0);
			Sources.Add(new JObject { ["s"] = 0, ["name"] = mainDoc.Title, ["kind"] = "host" });
			return true;
		}

		public void Finish() {}

		public bool IsCanceled() { return false; }

		public RenderNodeAction OnViewBegin(ViewNode node)
		{
			// fine tessellation: this is the model itself, not a picture of it
			try { node.LevelOfDetail = 6; } catch { }
			return RenderNodeAction.Proceed;
		}

		public void OnViewEnd(ElementId elementId) {}

		public RenderNodeAction OnElementBegin(ElementId id)
		{
			cur = null;
			Document d = docs.Peek();
			bool host = linkPrefix.Peek().Length == 0;

			// The id filter applies only to host elements; link elements are never filtered by id.
			if (host && only != null && !only.Contains(id.Value)) return RenderNodeAction.Skip;

			Element e;
			try { e = d.GetElement(id); }
			catch { return RenderNodeAction.Skip; }

			if (e is RevitLinkInstance)
			{
				// Link instances inside a link are skipped, so only one level of links is
				// expanded.
				if (!host) return RenderNodeAction.Skip;
				LinkInstanceIds.Add(id.Value);
				this.pendingLink = (RevitLinkInstance)e;
				// With links off the instance id is still recorded above, but its geometry is not
				// walked.
				if (!links) return RenderNodeAction.Skip;
				return RenderNodeAction.Proceed; // its geometry arrives as a link begin/end
			}

			if (e == null || !IsWanted(e)) return RenderNodeAction.Skip;

			// Example: element 12345 gives key "12345" in the host and "L2:12345" in the second
			// link, so equal ids from different documents do not collide.
			string key = linkPrefix.Peek() + id.Value.ToString();
			if (!byKey.TryGetValue(key, out cur))
			{
				// Door is decided by category id, not by the category name.
				cur = new Elem
				{
					Key = key,
					Cat = e.Category != null ? e.Category.Name : "",
					Door = e.Category != null && e.Category.Id.Value == (long)BuiltInCategory.OST_Doors,
					Src = srcStack.Peek(),
				};
				byKey[key] = cur;
			}
			elemCount++;
			// Reports every 256 elements, since the low eight bits are zero at 256, 512 and so on.
			if (progress != null && (elemCount & 0xff) == 0) progress(elemCount);
			return RenderNodeAction.Proceed;
		}

		public void OnElementEnd(ElementId id)
		{
			// Skipped elements leave cur null and produce no output.
			if (cur == null) return;
			Flush(cur);
			byKey.Remove(cur.Key);
			cur = null;
		}

		public RenderNodeAction OnInstanceBegin(InstanceNode node)
		{
			// The instance transform is composed onto its parent and popped in OnInstanceEnd, so
			// sibling instances do not inherit it.
			xf.Push(xf.Peek().Multiply(node.GetTransform()));
			return RenderNodeAction.Proceed;
		}

		public void OnInstanceEnd(InstanceNode node)
		{
			xf.Pop();
		}

		public RenderNodeAction OnLinkBegin(LinkNode node)
		{
			// Returning Skip here leaves the link's geometry out entirely.
			if (!links) return RenderNodeAction.Skip;
			Document ld = null;
			try { ld = node.GetDocument(); } catch { }
			if (ld == null) return RenderNodeAction.Skip;

			linkCount++;
			string instName = "", linkName = "";
			long instId = -1;
			try { linkName = ld.Title; } catch { }
			// Without a preceding link instance, the source keeps an empty instance name and id
			// -1.
			try { if (pendingLink != null) { instName = pendingLink.Name; instId = pendingLink.Id.Value; } } catch { }
			pendingLink = null;

			Sources.Add(new JObject { ["s"] = linkCount, ["name"] = linkName, ["inst"] = instName, ["id"] = instId.ToString(), ["kind"] = "link" });

			docs.Push(ld);
			xf.Push(xf.Peek().Multiply(node.GetTransform()));
			// This prefix scopes element keys and material keys inside the link.
			linkPrefix.Push("L" + linkCount.ToString() + ":");
			srcStack.Push(linkCount);
			return RenderNodeAction.Proceed;
		}

		public void OnLinkEnd(LinkNode node)
		{
			// Undoes exactly the four pushes made in OnLinkBegin.
			docs.Pop(); xf.Pop(); linkPrefix.Pop(); srcStack.Pop();
		}

		public RenderNodeAction OnFaceBegin(FaceNode node) { return RenderNodeAction.Proceed; }
		public void OnFaceEnd(FaceNode node) {}
		public void OnRPC(RPCNode node) {}
		public void OnLight(LightNode node) {}

		public void OnMaterial(MaterialNode node)
		{
			// If reading the material fails, geometry still gets the shared default material.
			try { curMat = MaterialFor(node); }
			catch { curMat = DefaultMat(); }
		}

		public void OnPolymesh(PolymeshTopology poly)
		{
			if (cur == null) return;
			if (curMat < 0) curMat = DefaultMat();

			Part part;
			// One part per material per element, so an element drawn with two materials yields two
			// parts.
			if (!cur.Parts.TryGetValue(curMat, out part)) { part = new Part(); cur.Parts[curMat] = part; }

			Transform t = xf.Peek();
			// A negative determinant means a mirroring transform; the second and third indices are
			// then swapped.
			bool flip = t.Determinant < 0; // winding flips under a mirrored instance; keep front faces
			var pts = poly.GetPoints();
			var nrms = poly.GetNormals();
			var uvl = poly.GetUVs();
			var facets = poly.GetFacets();
			var dist = poly.DistributionOfNormals;

			if (pts.Count == 0 || facets.Count == 0) return;

			if (dist == DistributionOfNormals.OnEachFacet)
			{
				// One normal per facet, shared by its three vertices. Duplicating vertices here is
				// correct: the normal differs per triangle, and a shared vertex would smear it.
				for (int f = 0; f < facets.Count; f++)
				{
					var fc = facets[f];
					// Uses the supplied facet normal when present; otherwise it derives one from
					// the triangle's corners.
					XYZ n = (f < nrms.Count) ? t.OfVector(nrms[f]) : FacetNormal(t, pts[fc.V1], pts[fc.V2], pts[fc.V3]);
					// Vertex count of the part before this triangle, so the three new vertices are
					// first, first+1 and first+2.
					int first = part.P.Count / 3;
					AddV(part, t, pts[fc.V1], n, fc.V1 < uvl.Count ? uvl[fc.V1] : null);
					AddV(part, t, pts[fc.V2], n, fc.V2 < uvl.Count ? uvl[fc.V2] : null);
					AddV(part, t, pts[fc.V3], n, fc.V3 < uvl.Count ? uvl[fc.V3] : null);
					if (flip) { part.I.Add(first); part.I.Add(first + 2); part.I.Add(first + 1); }
					else { part.I.Add(first); part.I.Add(first + 1); part.I.Add(first + 2); }
				}
				return;
			}

			// Shared vertices: reuse the mesh's own vertex array and index it.
			int baseV = part.P.Count / 3;
			// For OnePerFace the first normal is used for all vertices; otherwise each vertex
			// takes its own normal, or +Z when one is missing.
			XYZ single = (dist == DistributionOfNormals.OnePerFace && nrms.Count > 0) ? t.OfVector(nrms[0]) : null;
			for (int i = 0; i < pts.Count; i++)
			{
				XYZ n = single != null ? single : (i < nrms.Count ? t.OfVector(nrms[i]) : XYZ.BasisZ);
				AddV(part, t, pts[i], n, i < uvl.Count ? uvl[i] : null);
			}
			for (int f = 0; f < facets.Count; f++)
			{
				var fc = facets[f];
				if (flip) { part.I.Add(baseV + fc.V1); part.I.Add(baseV + fc.V3); part.I.Add(baseV + fc.V2); }
				else { part.I.Add(baseV + fc.V1); part.I.Add(baseV + fc.V2); part.I.Add(baseV + fc.V3); }
			}
		}

		private static XYZ FacetNormal(Transform t, XYZ a, XYZ b, XYZ c)
		{
			// The cross product is taken in local space and then transformed; a degenerate
			// triangle with near-zero length gets +Z.
			XYZ n = (b - a).CrossProduct(c - a);
			return n.GetLength() > 1e-12 ? t.OfVector(n.Normalize()) : XYZ.BasisZ;
		}

		// Revit z-up feet -> cad.js y-up metres, with float32 RTC so a site-coordinate
		// model keeps sub-millimetre precision as it enters GPU float range.
		private void AddV(Part part, Transform t, XYZ p, XYZ n, UV uv)
		{
			// The first vertex of the session fixes the origin, rounded to whole metres. Example:
			// a world point at (1000, 2000, 30) ft is (304.8, 609.6, 9.144) m, giving origin (305,
			// 610, 9), and that point is stored as (-0.2, 0.144, 0.4).
			XYZ w = t.OfPoint(p);
			if (!ses.HasOrigin)
			{
				ses.Ox = Math.Round(w.X * M); ses.Oy = Math.Round(w.Y * M); ses.Oz = Math.Round(w.Z * M);
				ses.HasOrigin = true;
			}
			// Rebase in DOUBLE, then let float32 keep the remaining metre-scale coordinates.
			part.P.Add((float)(w.X * M - ses.Ox));
			// Output axes are (x, z, -y), which turns z-up into y-up while keeping the handedness.
			part.P.Add((float)(w.Z * M - ses.Oz));
			part.P.Add((float)(-(w.Y * M - ses.Oy)));

			double nm = n.GetLength();
			// A zero-length normal is written as zero instead of dividing by zero.
			if (nm < 1e-9) nm = 1;
			part.N.Add((float)(n.X / nm));
			part.N.Add((float)(n.Z / nm));
			part.N.Add((float)(-n.Y / nm));

			// A missing UV still writes (0,0), so every vertex has exactly two UV floats and the
			// streams stay aligned.
			if (uv != null) { part.U.Add((float)uv.U); part.U.Add((float)uv.V); }
			else { part.U.Add(0f); part.U.Add(0f); }
		}

		private void Flush(Elem e)
		{
			if (e.Parts.Count == 0) return;

			var pl = new JArray();
			// The bounds are taken over the rebased metre positions of all non-empty parts.
			double bx0 = double.MaxValue, by0 = double.MaxValue, bz0 = double.MaxValue;
			double bx1 = double.MinValue, by1 = double.MinValue, bz1 = double.MinValue;

			foreach (var kv in e.Parts)
			{
				Part part = kv.Value;
				int nv = part.P.Count / 3;
				if (nv == 0 || part.I.Count == 0) continue;

				// Part indices stay local to the part; the record stores vertex offset, vertex
				// count, index offset and index count so a reader can place them.
				int vo = vTotal, io = iTotal;
				for (int i = 0; i < part.P.Count; i += 3)
				{
					float x = part.P[i], y = part.P[i + 1], z = part.P[i + 2];
					wp.Write(x); wp.Write(y); wp.Write(z);
					if (x < bx0) bx0 = x; if (x > bx1) bx1 = x;
					if (y < by0) by0 = y; if (y > by1) by1 = y;
					if (z < bz0) bz0 = z; if (z > bz1) bz1 = z;
				}
				for (int i = 0; i < part.N.Count; i++) wn.Write(part.N[i]);
				for (int i = 0; i < part.U.Count; i++) wu.Write(part.U[i]);
				// Indices are written as 32-bit unsigned values.
				for (int i = 0; i < part.I.Count; i++) wi.Write((uint)part.I[i]);

				vTotal += nv; iTotal += part.I.Count;
				pl.Add(new JArray { kv.Key, vo, nv, io, part.I.Count });
			}

			// An element whose parts are all empty emits no record and is not added to Seen.
			if (pl.Count == 0) return;
			Seen.Add(e.Key);
			var o = new JObject
			{
				["k"] = e.Key,
				["c"] = e.Cat,
				["b"] = new JArray { R(bx0), R(by0), R(bz0), R(bx1), R(by1), R(bz1) },
				["p"] = pl,
			};
			// The source number is written only for link elements, and the door flag only for
			// doors.
			if (e.Src > 0) o["s"] = e.Src;
			if (e.Door) o["d"] = 1;
			elems.Add(o);
		}

		/// <summary>
		/// Three decimals of metres is millimetre resolution.
		/// </summary>
		private static double R(double v) { return Math.Round(v, 3); }

		// ----- result -----

		public byte[] BuildBinary()
		{
			// The writers are flushed so that the streams hold every byte before they are copied.
			wp.Flush(); wn.Flush(); wu.Flush(); wi.Flush();
			// Capacity is the 16-byte header plus the four streams.
			var ms = new MemoryStream(16 + (int)(pos.Length + nrm.Length + uvs.Length + idx.Length));
			var wr = new BinaryWriter(ms);
			// The header is four uint32 values: a fixed tag word, format number 1, vertex count
			// and index count; after it come positions, normals, UVs and indices, in that order.
			wr.Write((uint)0x564C5141); // "AQLV"
			wr.Write((uint)1);
			wr.Write((uint)vTotal);
			wr.Write((uint)iTotal);
			pos.WriteTo(ms); nrm.WriteTo(ms); uvs.WriteTo(ms); idx.WriteTo(ms);
			wr.Flush();
			return ms.ToArray();
		}

		public JArray Elements { get { return elems; } }

		public JArray NewMaterials()
		{
			var arr = new JArray();
			// Only materials added since this context was built, in index order.
			for (int i = newMatsFrom; i < ses.Mats.Count; i++) arr.Add(ses.Mats[i]);
			return arr;
		}

		// ---------- materials ----------

		private int DefaultMat()
		{
			int idx;
			// The default material is created once per session under the key "default".
			if (ses.MatIndex.TryGetValue("default", out idx)) return idx;
			return AddMat("default", new JObject { ["n"] = "Default", ["c"] = new JArray { 200, 200, 200 }, ["o"] = 1.0, ["r"] = 0.8, ["mt"] = 0.0 });
		}

		private int AddMat(string key, JObject m)
		{
			// A material's index is its position in ses.Mats and is also stored as its "i" field.
			int i = ses.Mats.Count;
			m["i"] = i;
			ses.Mats.Add(m);
			ses.MatIndex[key] = i;
			return i;
		}

		private int MaterialFor(MaterialNode node)
		{
			Document doc = docs.Peek();
			ElementId id = node.MaterialId;
			Color c = node.Color;
			int r0 = 200, g0 = 200, b0 = 200;
			if (c != null && c.IsValid) { r0 = c.Red; g0 = c.Green; b0 = c.Blue; }

			// links share ids with the host and with each other, so the link scope is part of
			// the key; otherwise a link material would silently take the host's name and look
			string res = (id == null || id == ElementId.InvalidElementId) ? "c" + r0 + "," + g0 + "," + b0 : linkPrefix.Peek() + "m" + id.Value;
			string key = res + "|" + Math.Round(node.Transparency, 2) + (node.HasOverriddenAppearance ? "|ov" : "");

			int existing;
			if (ses.MatIndex.TryGetValue(key, out existing)) return existing;

			string name = "Material";
			Material mat = null;
			if (id != null && id != ElementId.InvalidElementId)
			{
				try { mat = doc.GetElement(id) as Material; } catch { }
			}
			if (mat != null) name = mat.Name;

			// effective appearance: the instance override wins wherever it sets an asset
			Asset ap = null;
			// If reading the asset throws, the node's own colour, transparency and smoothness are
			// used.
			try { ap = node.HasOverriddenAppearance ? node.GetAppearanceOverride() : node.GetAppearance(); } catch { }

			double tr = Math.Max(0, Math.Min(1, node.Transparency));
			// Opacity is 1 minus transparency; smoothness 0..100 maps roughness from 1 down to
			// 0.1, for example 50 gives 0.55.
			double op = 1.0 - tr, rough = 1.0 - Math.Max(0, Math.Min(100, node.Smoothness)) / 100.0 * 0.9;
			double metal = 0;
			bool glass = op < 0.95;

			JObject tex = null;
			if (ap != null)
			{
				try
				{
					// The schema prefix picks the refinements below: glass kinds force glass with
					// opacity at most 0.25, metal (but not metallic paint) and mirror set
					// metalness, and ceramic caps roughness.
					string schema = Schema(ap);
					string[] colourFields = { "generic_diffuse", "ceramic_color", "concrete_color", "wood_color", "hardwood_color",
						"masonrycmu_color", "stone_color", "metal_color", "metallicpaint_base_color", "wallpaint_color",
						"plasticvinyl_color", "glazing_transmittance_map", "solidglass_transmittance_custom_color", "mirror_tintcolor", "water_tint_color" };
					// The first listed field that exists wins; its connected texture and colour
					// are taken and the loop stops even if it carried neither.
					foreach (string f in colourFields)
					{
						var p = ap.FindByName(f);
						if (p == null) continue;
						var conn = Connected(p);
						if (conn != null && tex == null) tex = Texture(conn);

						var ad4 = p as AssetPropertyDoubleArray4d;
						if (ad4 != null)
						{
							var col = ad4.GetValueAsColor();
							if (col != null && col.IsValid) { r0 = col.Red; g0 = col.Green; b0 = col.Blue; }
						}
						break;
					}

					double gl;
					// Example: glossiness 0.8 gives roughness 0.2, clamped to the range 0.04 to 1.
					if (TryDouble(ap, "generic_glossiness", out gl)) rough = Clamp(1.0 - gl, 0.04, 1.0);

					bool isMetal;
					if (TryBool(ap, "generic_is_metal", out isMetal) && isMetal) metal = 0.9;

					double transm;
					// Asset transparency only lowers opacity, and only above 0.02.
					if (TryDouble(ap, "generic_transparency", out transm) && transm > 0.02)
					{
						op = Math.Min(op, 1.0 - transm);
					}

					// per-schema refinements
					if (schema.StartsWith("glazing") || schema.StartsWith("solidglass") || ap.FindByName("glazing_transmittance_color") != null) { glass = true; op = Math.Min(op, 0.25); rough = 0.03; }
					else if (schema.StartsWith("metal") && !schema.StartsWith("metallicpaint")) { metal = 0.9; rough = Math.Min(rough, 0.45); }
					else if (schema.StartsWith("mirror")) { metal = 1.0; rough = 0.02; }
					else if (schema.StartsWith("ceramic")) { rough = Math.Min(rough, 0.30); }
				}
				catch { }
			}
			// Checked again because the appearance steps may have lowered opacity.
			if (op < 0.95) glass = true;

			var m = new JObject { ["n"] = name, ["c"] = new JArray { r0, g0, b0 }, ["o"] = Math.Round(op, 3), ["r"] = Math.Round(rough, 3), ["mt"] = metal };
			if (glass) m["g"] = true;
			if (tex != null) m["t"] = tex;
			return AddMat(key, m);
		}

		private static double Clamp(double v, double a, double b) { return v < a ? a : (v > b ? b : v); }

		// schema prefix is the text before the first '_' (ANSI_A0812_*, RST_*, SOM_*, ...)
		private static string Schema(Asset a)
		{
			try
			{
				// Example: "generic_diffuse" gives "generic"; names starting with common,
				// BaseSchema, Exposure or Hidden are passed over, and "" is returned when nothing
				// matches.
				for (int i = 0; i < a.Size; i++)
				{
					var p = a.Get(i);
					string n = p.Name ?? "";
					int u = n.IndexOf('_');
					if (u > 0 && n != "common_Tint_toggle" && !n.StartsWith("common") && !n.StartsWith("BaseSchema") && !n.StartsWith("Exposure") && !n.StartsWith("Hidden"))
						return n.Substring(0, u).ToLowerInvariant();
				}
			}
			catch { }
			return "";
		}

		private static Asset Connected(AssetProperty p)
		{
			// Only the single connected asset is returned; any failure gives null.
			try { if (p.NumberOfConnectedProperties > 0) return p.GetSingleConnectedAsset(); }
			catch { }
			return null;
		}

		private static bool TryDouble(Asset a, string n, out double v)
		{
			v = 0;
			var p = a.FindByName(n);
			// Accepts either a double or a float property; anything else returns false with v set
			// to 0.
			var d = p as AssetPropertyDouble; if (d != null) { v = d.Value; return true; }
			var f = p as AssetPropertyFloat; if (f != null) { v = f.Value; return true; }
			return false;
		}

		private static bool TryBool(Asset a, string n, out bool v)
		{
			v = false;
			var b = a.FindByName(n) as AssetPropertyBoolean;
			if (b == null) return false;
			v = b.Value; return true;
		}

		// texture offsets/scales come in display units; converted to internal units (feet)
		private static double Feet(Asset a, string n, double def)
		{
			var p = a.FindByName(n);
			try
			{
				var d = p as AssetPropertyDistance;
				// A distance is converted from its own unit to feet, a plain double is returned as
				// it is, and anything else gives the default.
				if (d != null) return UnitUtils.ConvertToInternalUnits(d.Value, d.GetUnitTypeId());
				var dv = p as AssetPropertyDouble;
				if (dv != null) return dv.Value;
			}
			catch { }
			return def;
		}

		private JObject Texture(Asset bm)
		{
			var ap = bm.FindByName("unifiedbitmap_Bitmap") as AssetPropertyString;
			if (ap == null || string.IsNullOrWhiteSpace(ap.Value)) return null;

			// Paths are resolved against the main document's path, link materials included.
			string resolved = TexturePaths.Resolve(ap.Value, mainDoc.PathName);
			if (resolved == null) return null;

			string id;
			// The session's texture maps are only touched under a lock on the session.
			lock (ses)
			{
				if (!ses.TexByPath.TryGetValue(resolved, out id))
				{
					// Ids are numbered by how many paths are known; example: a third distinct path
					// "wood.JPG" gets "t2.jpg", and a ".bmp" path gets "t2.png".
					id = "t" + ses.TexByPath.Count.ToString() + Path.GetExtension(resolved).ToLowerInvariant();
					string ext = Path.GetExtension(resolved).ToLowerInvariant();
					if (ext != ".jpg" && ext != ".jpeg" && ext != ".png") id = Path.ChangeExtension(id, ".png");
					ses.TexByPath[resolved] = id;
					ses.TexById[id] = resolved;
				}
			}

			// Y scale defaults to the X scale; any scale at or below 1e-6 is reset to 1.
			double sx = Feet(bm, "texture_RealWorldScaleX", 1), sy = Feet(bm, "texture_RealWorldScaleY", sx);
			double ox = Feet(bm, "texture_RealWorldOffsetX", 0), oy = Feet(bm, "texture_RealWorldOffsetY", 0);
			// Rotation is copied unchanged and is 0 when absent.
			double rot = 0; TryDouble(bm, "texture_WAngle", out rot);
			if (sx <= 1e-6) sx = 1; if (sy <= 1e-6) sy = 1;

			return new JObject { ["u"] = id, ["sx"] = Math.Round(sx, 5), ["sy"] = Math.Round(sy, 5),
				["ox"] = Math.Round(ox, 5), ["oy"] = Math.Round(oy, 5), ["rot"] = Math.Round(rot, 3) };
		}
		// ---------- filtering ----------

		private static readonly HashSet<BuiltInCategory> Skip = new HashSet<BuiltInCategory>
		{
			BuiltInCategory.OST_Rooms, BuiltInCategory.OST_Areas, BuiltInCategory.OST_MEPSpaces, BuiltInCategory.OST_Cameras, BuiltInCategory.OST_Lines,
			BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids, BuiltInCategory.OST_SectionBox, BuiltInCategory.OST_RoomSeparationLines, BuiltInCategory.OST_AreaSchemeLines,
			BuiltInCategory.OST_CLines, (BuiltInCategory)(-2000278), BuiltInCategory.OST_ProjectBasePoint, (BuiltInCategory)(-2001272), BuiltInCategory.OST_Mass,
			BuiltInCategory.OST_MassForm, (BuiltInCategory)(-2001121), (BuiltInCategory)(-2010001), (BuiltInCategory)(-2000045), (BuiltInCategory)(-2000831),
			(BuiltInCategory)(-2000198), (BuiltInCategory)(-2000111), (BuiltInCategory)(-2006000), (BuiltInCategory)(-2003225), (BuiltInCategory)(-2008107),
			(BuiltInCategory)(-2009645), (BuiltInCategory)(-2008190),
		};

		public static bool IsWanted(Element e)
		{
			// Types, views, elements without a category and non-model categories are rejected
			// before the category checks.
			if (e is ElementType || e is View) return false;
			Category c = e.Category;
			if (c == null || c.CategoryType != CategoryType.Model) return false;
			BuiltInCategory b;
			try { b = (BuiltInCategory)c.Id.Value; } catch { return true; }
			// The listed categories are rejected first, then the category name is checked by its
			// prefix and suffix.
			if (Skip.Contains(b)) return false;
			string nm = b.ToString();
			if (nm.StartsWith("OST_Analytical")) return false;
			if (nm.EndsWith("Tags") || nm.EndsWith("CenterLine") || nm.EndsWith("Centerlines")) return false;
			return true;
		}

		// ---------- state ----------

		public class Session
		{
			/// <summary>
			/// Maps each material key to its index in Mats; the two are filled together in AddMat.
			/// </summary>
			public readonly Dictionary<string, int> MatIndex = new Dictionary<string, int>();
			public readonly List<JObject> Mats = new List<JObject>();
			/// <summary>
			/// Both texture maps compare case-insensitively, so paths or ids differing only in case
			/// share an entry.
			/// </summary>
			public readonly Dictionary<string, string> TexById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			public readonly Dictionary<string, string> TexByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			/// <summary>
			/// The rebase origin in metres, valid only once HasOrigin is true.
			/// </summary>
			public double Ox, Oy, Oz;
			public bool HasOrigin = false;

			/// <summary>
			/// Clears only materials; texture mappings and the origin are kept.
			/// </summary>
			public void ResetMaterials() { MatIndex.Clear(); Mats.Clear(); }
		}

		/// <summary>
		/// Parallel per-vertex lists holding three position floats, three normal floats and two UV
		/// floats, plus indices local to the part.
		/// </summary>
		private class Part { public readonly List<float> P = new List<float>(), N = new List<float>(), U = new List<float>(); public readonly List<int> I = new List<int>(); }
		/// <summary>
		/// Parts are keyed by material index; Src is the source number taken when the element
		/// began.
		/// </summary>
		private class Elem { public string Key, Cat; public bool Door; public int Src; public readonly Dictionary<int, Part> Parts = new Dictionary<int, Part>(); }
	}
}
