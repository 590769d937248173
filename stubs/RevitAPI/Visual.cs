// Stand-in for the Revit API (Revit is a CAD host that can't be had here): appearance assets and
// their properties, the asset edit scope and the application's installed asset library (one
// Generic asset). Assets are property bags; nothing is rendered.
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB.Visual
{
    public static class Generic
    {
        public const string GenericDiffuse = "generic_diffuse";
        public const string GenericDiffuseImageFade = "generic_diffuse_image_fade";
        public const string GenericBumpMap = "generic_bump_map";
        public const string GenericBumpAmount = "generic_bump_amount";
        public const string GenericGlossiness = "generic_glossiness";
    }
    public static class UnifiedBitmap
    {
        public const string UnifiedbitmapBitmap = "unifiedbitmap_Bitmap";
        public const string TextureRealWorldScaleX = "texture_RealWorldScaleX";
        public const string TextureRealWorldScaleY = "texture_RealWorldScaleY";
        public const string TextureRealWorldOffsetX = "texture_RealWorldOffsetX";
        public const string TextureRealWorldOffsetY = "texture_RealWorldOffsetY";
    }

    public class AssetProperty
    {
        internal AssetProperty(string name) { Name = name; }
        public string Name { get; }
        internal readonly List<Asset> Connected = new List<Asset>();
        public int NumberOfConnectedProperties => Connected.Count;
        public void AddConnectedAsset(string schema) => Connected.Add(Asset.OfSchema(schema));
        public Asset GetSingleConnectedAsset() => Connected.FirstOrDefault();
        internal virtual AssetProperty Copy() { var c = (AssetProperty)MemberwiseClone(); c.Connected.Clear(); return c; }
    }
    public class AssetPropertyDouble : AssetProperty
    {
        internal AssetPropertyDouble(string n, double v, double lo = 0, double hi = 1) : base(n) { val = v; this.lo = lo; this.hi = hi; }
        double val; readonly double lo, hi;
        public double Value { get => val; set { if (!IsValidValue(value)) throw new Exceptions.ArgumentOutOfRangeException("value"); val = value; } }
        public bool IsValidValue(double v) => v >= lo && v <= hi;
        internal override AssetProperty Copy() { var c = new AssetPropertyDouble(Name, val, lo, hi); foreach (var a in Connected) c.Connected.Add(a.Copy()); return c; }
    }
    public class AssetPropertyFloat : AssetProperty { internal AssetPropertyFloat(string n, float v) : base(n) { Value = v; } public float Value { get; set; } }
    public class AssetPropertyBoolean : AssetProperty { internal AssetPropertyBoolean(string n, bool v) : base(n) { Value = v; } public bool Value { get; set; } }
    public class AssetPropertyString : AssetProperty { internal AssetPropertyString(string n, string v) : base(n) { Value = v; } public string Value { get; set; } }
    public class AssetPropertyInteger : AssetProperty { internal AssetPropertyInteger(string n, int v) : base(n) { Value = v; } public int Value { get; set; } }
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        internal AssetPropertyDoubleArray4d(string n, double[] v) : base(n) { values = v; }
        readonly double[] values;
        public Color GetValueAsColor() => new Color((byte)(values[0] * 255), (byte)(values[1] * 255), (byte)(values[2] * 255));
        internal override AssetProperty Copy() { var c = new AssetPropertyDoubleArray4d(Name, values.ToArray()); foreach (var a in Connected) c.Connected.Add(a.Copy()); return c; }
    }
    public class AssetPropertyDistance : AssetProperty
    {
        internal AssetPropertyDistance(string n, double v) : base(n) { Value = v; }
        public double Value { get; set; }
        /// <summary>
        /// The unit is fixed at millimetres in this stub, whereas Revit reports the unit the
        /// distance property is actually stored in, so any conversion tested here only ever sees
        /// millimetres.
        /// </summary>
        public ForgeTypeId GetUnitTypeId() => UnitTypeId.Millimeters;
        public bool IsValidValue(double v) => v >= 0;
    }

    public class Asset : AssetProperty
    {
        internal Asset(string name) : base(name) { }
        internal readonly List<AssetProperty> Props = new List<AssetProperty>();
        public int Size => Props.Count;
        public string LibraryName { get; internal set; } = "";
        public string Title { get; internal set; } = "";
        /// <summary>
        /// Every asset, including the connected bitmap assets, reports Appearance in this stub; in
        /// Revit the asset type follows the asset and may also be structural, thermal or another
        /// kind.
        /// </summary>
        public AssetType AssetType => AssetType.Appearance;
        public AssetProperty FindByName(string n) => Props.FirstOrDefault(p => p.Name == n);
        public AssetProperty Get(int i) => Props[i];
        public AssetProperty this[int i] => Props[i];
        internal Asset Copy()
        {
            var a = new Asset(Name) { LibraryName = LibraryName, Title = Title };
            foreach (var p in Props) a.Props.Add(p is Asset s ? s.Copy() : p.Copy());
            return a;
        }
        internal static Asset OfSchema(string schema)
        {
            if (schema != "UnifiedBitmapSchema") throw new Exceptions.ArgumentException("Unknown schema " + schema);
            var a = new Asset("UnifiedBitmap");
            a.Props.Add(new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap, ""));
            foreach (var n in new[] { UnifiedBitmap.TextureRealWorldScaleX, UnifiedBitmap.TextureRealWorldScaleY, UnifiedBitmap.TextureRealWorldOffsetX, UnifiedBitmap.TextureRealWorldOffsetY })
                a.Props.Add(new AssetPropertyDistance(n, 0));
            return a;
        }
        /// <summary>The installed Generic appearance asset.</summary>
        internal static Asset NewGeneric()
        {
            var a = new Asset("Generic") { Title = "Generic", LibraryName = "Autodesk Appearance Library" };
            a.Props.Add(new AssetPropertyString("BaseSchema", "GenericSchema"));
            a.Props.Add(new AssetPropertyDoubleArray4d(Generic.GenericDiffuse, new[] { 0.8, 0.8, 0.8, 1.0 }));
            a.Props.Add(new AssetPropertyDouble(Generic.GenericDiffuseImageFade, 1));
            a.Props.Add(new AssetPropertyDoubleArray4d(Generic.GenericBumpMap, new[] { 0.0, 0.0, 0.0, 1.0 }));
            a.Props.Add(new AssetPropertyDouble(Generic.GenericBumpAmount, 0.3, -1000, 1000));
            a.Props.Add(new AssetPropertyDouble(Generic.GenericGlossiness, 0.5));
            return a;
        }
    }

    public class AppearanceAssetEditScope : IDisposable
    {
        readonly Document doc; AppearanceAssetElement el; Asset editable;
        public AppearanceAssetEditScope(Document d) { doc = d; }
        public Asset Start(ElementId id)
        {
            el = doc.GetElement(id) as AppearanceAssetElement ?? throw new Exceptions.ArgumentException("Not an appearance asset element.");
            return editable = el.Asset.Copy();
        }
        /// <summary>
        /// The update argument is ignored in this stub; in Revit it chooses whether the views
        /// affected by the edited asset are refreshed when the edit is committed.
        /// </summary>
        public void Commit(bool update) { if (el == null) throw new Exceptions.InvalidOperationException("The scope was not started."); el.Asset = editable; doc.Touch(el); el = null; }
        public void Cancel() => el = null;
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.DB
{
    public class AppearanceAssetElement : Element
    {
        internal Asset Asset;
        public Asset GetRenderingAsset() => Asset;
        public AppearanceAssetElement Duplicate(string name)
        {
            if (Document.Elements.OfType<AppearanceAssetElement>().Any(e => e.Name == name)) throw new Exceptions.ArgumentException("The name is in use.");
            var c = (AppearanceAssetElement)Document.Clone(this); c.Name = name; c.Asset = Asset.Copy();
            return c;
        }
        public static AppearanceAssetElement Create(Document d, string name, Asset a)
        {
            if (d.Elements.OfType<AppearanceAssetElement>().Any(e => e.Name == name)) throw new Exceptions.ArgumentException("The name is in use.");
            var e = d.Add(new AppearanceAssetElement { Asset = a.Copy() }); e.Name = name;
            return e;
        }
    }
}
