// Stand-in for the Revit API (Revit is a CAD host that can't be had here): the custom export walk.
// A renderer is not rebuilt: each element of the model is handed to the context as the box it
// fills, in the material of its type's first layer.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public enum DistributionOfNormals { AtEachPoint, OnePerFace, OnEachFacet }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public class RenderNode { }
    public class ViewNode : RenderNode { public int LevelOfDetail { get; set; } }
    public class InstanceNode : RenderNode { internal Transform T = Transform.Identity; public Transform GetTransform() => T; }
    public class LinkNode : InstanceNode { internal Document Doc; public Document GetDocument() => Doc; }
    public class FaceNode : RenderNode { }
    public class RPCNode : RenderNode { }
    public class LightNode : RenderNode { }
    public class MaterialNode : RenderNode
    {
        internal Asset Appearance;
        public ElementId MaterialId { get; internal set; } = ElementId.InvalidElementId;
        public Color Color { get; internal set; } = new Color(128, 128, 128);
        public double Transparency { get; internal set; }
        public int Smoothness { get; internal set; }
        public bool HasOverriddenAppearance => false;
        public Asset GetAppearance() => Appearance;
        public Asset GetAppearanceOverride() => null;
    }

    public struct PolymeshFacet { public int V1, V2, V3; public PolymeshFacet(int a, int b, int c) { V1 = a; V2 = b; V3 = c; } }

    public class PolymeshTopology
    {
        readonly List<XYZ> pts; readonly List<PolymeshFacet> facets;
        internal PolymeshTopology(List<XYZ> p, List<PolymeshFacet> f) { pts = p; facets = f; }
        public IList<XYZ> GetPoints() => pts;
        public IList<XYZ> GetNormals() => new List<XYZ>();
        public IList<UV> GetUVs() => new List<UV>();
        public IList<PolymeshFacet> GetFacets() => facets;
        public DistributionOfNormals DistributionOfNormals => DistributionOfNormals.AtEachPoint;
    }

    public class CustomExporter : System.IDisposable
    {
        readonly Document doc; readonly IExportContext ctx;
        public CustomExporter(Document d, IExportContext c) { doc = d; ctx = c; }
        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; } = true;
        public void Dispose() { }

        public void Export(View view)
        {
            if (!ctx.Start()) return;
            ctx.OnViewBegin(new ViewNode());
            foreach (var e in doc.Elements.ToList())
            {
                if (ctx.IsCanceled()) break;
                var b = e is View || e is ElementType ? null : e.get_BoundingBox(view);
                if (b == null || ctx.OnElementBegin(e.Id) == RenderNodeAction.Skip) continue;
                var m = doc.GetElement((doc.GetElement(e.GetTypeId()) as HostObjAttributes)?.GetCompoundStructure()?.GetLayers().FirstOrDefault()?.MaterialId) as Material;
                ctx.OnMaterial(new MaterialNode { MaterialId = m?.Id ?? ElementId.InvalidElementId, Color = m?.Color ?? new Color(128, 128, 128), Transparency = (m?.Transparency ?? 0) / 100.0, Smoothness = m?.Smoothness ?? 0 });
                ctx.OnPolymesh(Box(b.Min, b.Max));
                ctx.OnElementEnd(e.Id);
            }
            ctx.OnViewEnd(view?.Id ?? ElementId.InvalidElementId);
            ctx.Finish();
        }

        static PolymeshTopology Box(XYZ a, XYZ b)
        {
            var p = new List<XYZ>();
            for (var i = 0; i < 8; i++) p.Add(new XYZ((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z));
            var q = new[] { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
            var f = new List<PolymeshFacet>();
            for (var i = 0; i < 24; i += 4) { f.Add(new PolymeshFacet(q[i], q[i + 1], q[i + 2])); f.Add(new PolymeshFacet(q[i], q[i + 2], q[i + 3])); }
            return new PolymeshTopology(p, f);
        }
    }
}
