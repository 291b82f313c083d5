using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevLink
{
    public static class MaterialUtilities
    {
        private static readonly Random random = new Random();

        /// <summary>One of the document's materials that have an appearance asset, or null.</summary>
        public static Material GetRandomMaterial(Document doc)
        {
            var materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .Where(m => doc.GetElement(m.AppearanceAssetId) is AppearanceAssetElement).ToList();
            return materials.Count == 0 ? null : materials[random.Next(materials.Count)];
        }
    }
}
