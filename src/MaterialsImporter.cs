using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Autodesk.Revit.DB;

namespace RevLink
{
    /// <summary>
    /// Reads the Materials of a package's XML into RevlinkMaterial objects, by code.
    /// </summary>
    public class MaterialsImporter : RevlinkBase
    {
        // Each bump field of the package and the appearance key that it sets.
        private static readonly (string Field, string Key, bool IsText)[] bumpFields =
        {
            (RevlinkConstants.cet_bump_map_path, RevitConstants.rvt_bump_map, true),
            (RevlinkConstants.cet_bump_map_rotation, RevitConstants.rvt_bump_map_rotation, false),
            (RevlinkConstants.cet_bump_amount, RevitConstants.rvt_bump_amount, false),
        };

        public Dictionary<string, RevlinkMaterial> Materials { get; } = new Dictionary<string, RevlinkMaterial>();
        protected override string LogID { get { return "MaterialsImporter"; } }

        /// <summary>
        /// Logs rather than throws on a file that can't be read, which then leaves no materials.
        /// </summary>
        public void Read(string filePath)
        {
            Materials.Clear();
            try
            {
                var materialsElement = XElement.Load(filePath).Element("Materials");
                if (materialsElement == null) return;
                foreach (var materialNode in materialsElement.Elements("Material"))
                {
                    var material = new RevlinkMaterial { code = (string)materialNode.Element("Code") };
                    if (string.IsNullOrEmpty(material.code)) { Log("Material without a code skipped"); continue; }

                    var colorNode = materialNode.Element("Color");
                    if (colorNode != null)
                    {
                        material.SetProperty("generic_diffuse", new Color((byte)(int)colorNode.Element("R"), (byte)(int)colorNode.Element("G"), (byte)(int)colorNode.Element("B")));
                    }
                    foreach (var bump in bumpFields)
                    {
                        string text = (string)materialNode.Element(bump.Field);
                        if (string.IsNullOrEmpty(text)) continue;
                        if (bump.IsText)
                        {
                            material.SetProperty(bump.Key, text);
                        }
                        else if (double.TryParse(text, GetNumberStyles(), GetCulture(), out double value))
                        {
                            material.SetProperty(bump.Key, value);
                        }
                    }
                    Materials[material.code] = material;
                }
            }
            catch (Exception ex)
            {
                LogError("Unable to read materials from " + filePath);
                Log(ex);
            }
        }
    }
}
