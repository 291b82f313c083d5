// Stand-in for Revit's API (Autodesk.Revit.DB.Visual): appearance assets as named, typed
// properties, written for this project; it is not Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance }

    public class AssetProperty
    {
        private Asset connected;
        internal AssetProperty(string name) { Name = name; }
        public string Name { get; }
        internal bool Editable { get; set; }
        public bool IsEditable() => Editable;
        public Asset GetSingleConnectedAsset() => connected;

        public void AddConnectedAsset(string schemaId)
        {
            RequireEditable();
            // This stub knows only the UnifiedBitmap schema and throws for any other, while Revit
            // also connects other texture schemas.
            if (schemaId != "UnifiedBitmap") throw new Exceptions.ArgumentException("Unknown asset schema " + schemaId);
            connected = new Asset(schemaId, UnifiedBitmapProperties()) ;
            connected.SetEditable(true);
        }

        protected void RequireEditable()
        {
            if (!Editable) throw new Exceptions.InvalidOperationException(Name + " can only be changed in an AppearanceAssetEditScope.");
        }

        internal virtual AssetProperty Copy(bool editable)
        {
            var copy = (AssetProperty)MemberwiseClone();
            copy.connected = (Asset)connected?.Copy(editable);
            copy.Editable = editable;
            return copy;
        }

        private static List<AssetProperty> UnifiedBitmapProperties() => new List<AssetProperty>
        {
            new AssetPropertyString("unifiedbitmap_Bitmap", string.Empty),
            new AssetPropertyDouble("unifiedbitmap_RGBAmount", 1),
            new AssetPropertyDouble("texture_WAngle", 0),
            new AssetPropertyDistance("texture_RealWorldScaleX", 1),
            new AssetPropertyDistance("texture_RealWorldScaleY", 1),
            new AssetPropertyDistance("texture_RealWorldOffsetX", 0),
            new AssetPropertyDistance("texture_RealWorldOffsetY", 0),
        };
    }

    public class AssetProperties : AssetProperty
    {
        private List<AssetProperty> properties;
        internal AssetProperties(string name, List<AssetProperty> properties) : base(name) { this.properties = properties; }
        public int Size => properties.Count;
        public AssetProperty Get(int index) => properties[index];
        public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);

        internal void SetEditable(bool editable)
        {
            Editable = editable;
            properties.ForEach(p => p.Editable = editable);
        }

        internal override AssetProperty Copy(bool editable)
        {
            var copy = (AssetProperties)base.Copy(editable);
            copy.properties = properties.Select(p => p.Copy(editable)).ToList();
            return copy;
        }
    }

    public class Asset : AssetProperties
    {
        internal Asset(string name, List<AssetProperty> properties) : base(name, properties) { }

        /// <summary>The properties of a generic appearance asset.</summary>
        internal static Asset Generic() => new Asset("Generic", new List<AssetProperty>
        {
            new AssetPropertyString("description", string.Empty),
            new AssetPropertyString("keyword", string.Empty),
            new AssetPropertyDoubleArray4d("generic_diffuse"),
            new AssetPropertyDouble("generic_diffuse_image_fade", 1),
            new AssetPropertyDouble("generic_glossiness", 0),
            new AssetPropertyBoolean("generic_is_metal"),
            new AssetPropertyDouble("generic_reflectivity_at_0deg", 0.05),
            new AssetPropertyDouble("generic_reflectivity_at_90deg", 0.5),
            new AssetPropertyDouble("generic_transparency", 0),
            new AssetPropertyDouble("generic_transparency_image_fade", 1),
            new AssetPropertyDouble("generic_refraction_index", 1),
            new AssetPropertyDouble("generic_refraction_translucency_weight", 0),
            new AssetPropertyDouble("generic_bump_amount", 0),
            new AssetPropertyReference("generic_bump_map"),
        });
    }

    public class AssetPropertyReference : AssetProperty
    {
        internal AssetPropertyReference(string name) : base(name) { }
    }

    public class AssetPropertyString : AssetProperty
    {
        private string value;
        internal AssetPropertyString(string name, string value) : base(name) { this.value = value; }
        public string Value { get => value; set { RequireEditable(); this.value = value; } }
        public bool IsValidValue(string candidate) => candidate != null;
    }

    public class AssetPropertyDouble : AssetProperty
    {
        private double value;
        internal AssetPropertyDouble(string name, double value) : base(name) { this.value = value; }
        public double Value { get => value; set { RequireEditable(); this.value = value; } }
        public bool IsValidValue(double candidate) => double.IsFinite(candidate);
    }

    public class AssetPropertyDistance : AssetProperty
    {
        private double value;
        internal AssetPropertyDistance(string name, double value) : base(name) { this.value = value; }
        public double Value { get => value; set { RequireEditable(); this.value = value; } }
        public bool IsValidValue(double candidate) => double.IsFinite(candidate);
    }

    public class AssetPropertyFloat : AssetProperty
    {
        private float value;
        internal AssetPropertyFloat(string name) : base(name) { }
        public float Value { get => value; set { RequireEditable(); this.value = value; } }
        public bool IsValidValue(float candidate) => float.IsFinite(candidate);
    }

    public class AssetPropertyInteger : AssetProperty
    {
        private int value;
        internal AssetPropertyInteger(string name) : base(name) { }
        public int Value { get => value; set { RequireEditable(); this.value = value; } }
        public bool IsValidValue(int candidate) => true;
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        private bool value;
        internal AssetPropertyBoolean(string name) : base(name) { }
        public bool Value { get => value; set { RequireEditable(); this.value = value; } }
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        private double[] values = { 0.5, 0.5, 0.5, 1 };
        internal AssetPropertyDoubleArray4d(string name) : base(name) { }
        public bool IsValidValue(Color color) => color != null;

        public void SetValueAsColor(Color color)
        {
            RequireEditable();
            if (color == null) throw new Exceptions.ArgumentNullException(nameof(color));
            values = new[] { color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0, 1 };
        }

        internal override AssetProperty Copy(bool editable)
        {
            var copy = (AssetPropertyDoubleArray4d)base.Copy(editable);
            copy.values = (double[])values.Clone();
            return copy;
        }
    }

    /// <summary>Edits a copy of an appearance asset; Commit writes the copy back to the element.</summary>
    public class AppearanceAssetEditScope : IDisposable
    {
        private readonly Document document;
        private AppearanceAssetElement element;
        private Asset editable;

        public AppearanceAssetEditScope(Document document) { this.document = document; }

        public Asset Start(ElementId assetElementId)
        {
            if (document.AssetEditing) throw new Exceptions.InvalidOperationException("Another asset edit scope is open.");
            element = document.GetElement(assetElementId) as AppearanceAssetElement
                      ?? throw new Exceptions.ArgumentException("The id is not an appearance asset element.");
            document.AssetEditing = true;
            editable = (Asset)element.Asset.Copy(true);
            return editable;
        }

        /// <summary>
        /// updateOpenViews is ignored in this stub; in Revit it decides whether open views are
        /// refreshed with the committed asset.
        /// </summary>
        public void Commit(bool updateOpenViews)
        {
            if (editable == null) throw new Exceptions.InvalidOperationException("The edit scope has not been started.");
            element.Asset = (Asset)editable.Copy(false);
            editable = null;
            document.AssetEditing = false;
        }

        public void Dispose()
        {
            if (editable != null) { editable = null; document.AssetEditing = false; }
        }
    }
}
