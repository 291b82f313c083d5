// Stand-in for Revit's API (Autodesk.Revit.DB): materials and their appearance assets, written
// for this project; it is not Revit.
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        public ElementId AppearanceAssetId { get; set; }
        public Color Color { get; set; }
        public bool UseRenderAppearanceForShading { get; set; }

        /// <summary>Refuses a name that the document already holds.</summary>
        public Material Duplicate(string name)
        {
            var copy = (Material)MemberwiseClone();
            copy.Name = name;
            return Add(Document, copy);
        }

        public static bool IsNameUnique(Document document, string name) =>
            !new FilteredElementCollector(document).OfClass(typeof(Material)).Any(m => m.Name == name);

        public static ElementId Create(Document document, string name) => Add(document, new Material { Name = name, Color = new Color(128, 128, 128) }).Id;

        private static Material Add(Document document, Material material)
        {
            document.RequireTransaction();
            if (!IsNameUnique(document, material.Name))
                throw new Exceptions.ArgumentException($"The name {material.Name} is already in use.");
            return document.AddElement(material);
        }
    }

    public class AppearanceAssetElement : Element
    {
        internal AppearanceAssetElement(Asset asset) { Asset = asset; }
        internal Asset Asset { get; set; }
        public Asset GetRenderingAsset() => (Asset)Asset.Copy(false);

        public AppearanceAssetElement Duplicate(string name) => Create(Document, name, Asset);

        public static AppearanceAssetElement Create(Document document, string name, Asset asset)
        {
            document.RequireTransaction();
            return document.AddElement(new AppearanceAssetElement((Asset)asset.Copy(false)) { Name = name });
        }
    }
}
