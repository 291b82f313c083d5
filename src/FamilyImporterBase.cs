/*
 * Builds Revit family documents from a package's families, using the family template path and
 * output folder fixed at construction. A subclass implements Read to load the package and
 * ImportFamilyMaterials to dress each generated document. CreateFamilyDocument makes a document
 * with one type per family type, where each type's drawing is shown only in that type. The
 * document is then saved under GetFamilyFilePath. ApplyMaterialToLayers matches drawing layers to
 * materialsImporter's materials by name. DeleteFamilyBackupFiles removes the numbered backups that
 * saving leaves beside a family file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevLink
{
    /// <summary>
    /// Makes family documents from the families of a package, from the family template, and names
    /// their files in the output folder.
    /// </summary>
    public abstract class FamilyImporterBase : RevlinkBase
    {
        private readonly string familyTemplatePath;
        private readonly string outFamilyPath;
        /// <summary>
        /// This holds the path of the package last read. Subclasses set it, and the base class
        /// never does.
        /// </summary>
        protected string currentFilePath;
        /// <summary>
        /// ApplyMaterialToLayers looks up its Materials map by layer name. The map has content only
        /// after a subclass reads into it.
        /// </summary>
        protected MaterialsImporter materialsImporter = new MaterialsImporter();

        protected FamilyImporterBase(string templatePath, string outFamilyPath)
        {
            this.familyTemplatePath = templatePath;
            this.outFamilyPath = outFamilyPath;
        }

        public abstract bool Read(string filePath);

        protected abstract void ImportFamilyMaterials(Document doc, RevlinkFamily family);

        protected string GetFamilyFilePath(string familyName)
        {
            // The parts are plainly concatenated, so outFamilyPath must end with a directory
            // separator; a folder path ending in a separator plus "Desk" gives that folder's
            // "Desk.rfa".
            return outFamilyPath + familyName + ".rfa";
        }

        /// <summary>
        /// The path of "name N" for the first N from startIndex whose file does not exist; empty
        /// when none is free.
        /// </summary>
        protected string GetNextAvailableFamilyFilePath(string familyName, int startIndex, out int index)
        {
            // The out parameter itself is the loop counter, so on return it holds the number used.
            // For example, starting at 1 with "Desk 1.rfa" and "Desk 2.rfa" present, this returns
            // the path of "Desk 3.rfa" and index 3.
            for (index = startIndex; index < int.MaxValue; index++)
            {
                var path = GetFamilyFilePath(string.Format("{0} {1}", familyName, index));
                if (!File.Exists(path)) return path;
            }
            // This is reached only when every number from startIndex up to int.MaxValue is taken,
            // and index then equals int.MaxValue.
            return string.Empty;
        }

        /// <summary>
        /// Makes a family document with a type for each family type: the type's drawing, shown in
        /// that type only, its parameters, the exported-from mark and the custom parameters (as
        /// instance parameters when isInstanceParameter is true).
        /// Returns null when the document can't be made.
        /// </summary>
        protected Document CreateFamilyDocument(UIApplication uiApp, RevlinkFamily family, Category defaultCategory,
            RevlinkCustomParameter[] customParameters, bool isInstanceParameter)
        {
            // The document is declared outside the try so that the catch can close a document made
            // before the failure.
            Document familyDoc = null;
            try
            {
                familyDoc = uiApp.Application.NewFamilyDocument(familyTemplatePath);
                using (Transaction trans = new Transaction(familyDoc, "Creating family " + family.Name))
                {
                    trans.Start();
                    // The category is looked up by name among the family document's own
                    // categories. When the category is absent or null, the template's category
                    // stays.
                    if (defaultCategory != null && familyDoc.Settings.Categories.Contains(defaultCategory.Name))
                    {
                        familyDoc.OwnerFamily.FamilyCategory = familyDoc.Settings.Categories.get_Item(defaultCategory.Name);
                    }

                    FamilyManager manager = familyDoc.FamilyManager;
                    // The text values are collected here, keyed by their family parameter, and are
                    // set in the second loop. FamilyManager.Set acts only on the current type, and
                    // the types don't exist yet.
                    var textParameters = new Dictionary<FamilyParameter, string>();
                    // The mark is a type parameter, which FamilyUtilities.HasExportedFromParameter finds on the symbol.
                    textParameters.Add(manager.AddParameter(FamilyUtilities.ExportedFromParameterName, GroupTypeId.IdentityData, SpecTypeId.String.Text, false),
                                       FamilyUtilities.ExportedFromParameterValue);
                    // A null array counts as no custom parameters. A key repeated among them makes
                    // AddParameter or Dictionary.Add throw, which ends in the catch with a null
                    // result.
                    foreach (var customParameter in customParameters ?? new RevlinkCustomParameter[0])
                    {
                        textParameters.Add(manager.AddParameter(customParameter.Key, GroupTypeId.IdentityData, SpecTypeId.String.Text, isInstanceParameter),
                                           customParameter.Value);
                    }

                    // All drawings go into the template's first non-template plan view. If the
                    // template has no such view, First throws and the method returns null.
                    View planView = new FilteredElementCollector(familyDoc).OfClass(typeof(ViewPlan)).Cast<View>().First(v => !v.IsTemplate);
                    var typeVisibility = new Dictionary<RevlinkFamilyType, FamilyParameter>();
                    // The first pass creates, for each family type, a Revit type, its imported
                    // drawing, and a "Show" Yes/No parameter bound to that drawing's visibility.
                    foreach (var familyType in family.FamilyTypes)
                    {
                        familyType.RevitFamilyType = manager.NewType(familyType.Name);
                        ElementId importId;
                        familyDoc.Import(familyType.DwgPath, new DWGImportOptions(), planView, out importId);
                        var visibility = manager.AddParameter("Show " + familyType.Name, GroupTypeId.Graphics, SpecTypeId.Boolean.YesNo, false);
                        manager.AssociateElementParameterToFamilyParameter(familyDoc.GetElement(importId).get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), visibility);
                        typeVisibility.Add(familyType, visibility);
                    }

                    // The second pass switches the current type and sets the type's values. Each
                    // Show parameter gets 1 only for its own type, so with types A and B, type A
                    // shows A's drawing and hides B's.
                    foreach (var familyType in family.FamilyTypes)
                    {
                        manager.CurrentType = familyType.RevitFamilyType;
                        foreach (var textParameter in textParameters)
                        {
                            manager.Set(textParameter.Key, textParameter.Value);
                        }
                        SetText(manager, BuiltInParameter.ALL_MODEL_MODEL, familyType.ModelText);
                        SetText(manager, BuiltInParameter.ALL_MODEL_MANUFACTURER, familyType.ManufacturerText);
                        SetText(manager, BuiltInParameter.ALL_MODEL_DESCRIPTION, familyType.DescriptionText);
                        SetText(manager, BuiltInParameter.ALL_MODEL_URL, familyType.UrlText);
                        SetText(manager, BuiltInParameter.ALL_MODEL_TYPE_MARK, familyType.PartListText);
                        manager.Set(manager.get_Parameter(BuiltInParameter.ALL_MODEL_COST), familyType.CostValue);
                        foreach (var visibility in typeVisibility)
                        {
                            manager.Set(visibility.Value, visibility.Key == familyType ? 1 : 0);
                        }
                    }

                    trans.Commit();
                }
                return familyDoc;
            }
            catch (Exception e)
            {
                // Any failure is logged, the half-made document is closed unsaved, and the method
                // returns null.
                LogError(string.Format("Unable to create the family document for {0}", family.Name));
                Log(e);
                familyDoc?.Close();
                return null;
            }
        }

        private static void SetText(FamilyManager manager, BuiltInParameter parameterId, string value)
        {
            // A null value leaves the template's value in place.
            if (value != null)
            {
                manager.Set(manager.get_Parameter(parameterId), value);
            }
        }

        /// <summary>
        /// Puts on each layer of the drawing the material whose code is the layer's name, making the
        /// material when the document does not hold it yet.
        /// </summary>
        protected void ApplyMaterialToLayers(Document doc, GeometryElement geometry)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                // An object's layer is the category of its graphics style. Objects without a style
                // give null and are skipped.
                var layer = (doc.GetElement(geometryObject.GraphicsStyleId) as GraphicsStyle)?.GraphicsStyleCategory;
                RevlinkMaterial material;
                // Layers whose name is not a material code known to materialsImporter are left as
                // they are.
                if (layer == null || !materialsImporter.Materials.TryGetValue(layer.Name, out material)) continue;

                Material docMaterial = FindMaterial(doc, material.code);
                // A document material with the code as its name is reused. Otherwise the material
                // imports itself, and the new material is fetched through its elementId.
                if (docMaterial == null && material.ImportIntoDoc(doc))
                {
                    docMaterial = doc.GetElement(material.elementId) as Material;
                }
                if (docMaterial != null)
                {
                    layer.Material = docMaterial;
                }
            }
        }

        protected static Material FindMaterial(Document doc, string name)
        {
            // The name must match exactly. If several materials share the name, the first one
            // collected is returned.
            return new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == name);
        }

        /// <summary>
        /// Removes the backups that saving leaves beside the family file, such as "name.0001.rfa".
        /// </summary>
        protected void DeleteFamilyBackupFiles(string familyName)
        {
            var familyFilePath = GetFamilyFilePath(familyName);
            // This matches backups with a four-character number, such as "Desk.0001.rfa". The
            // family file "Desk.rfa" itself does not match the pattern and is kept.
            foreach (var backup in Directory.GetFiles(Path.GetDirectoryName(familyFilePath), Path.GetFileNameWithoutExtension(familyFilePath) + ".????.rfa"))
            {
                File.Delete(backup);
            }
        }
    }
}
