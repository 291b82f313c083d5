/*
 * Creates a Revit material by duplicating one taken from the document and writing a set of
 * appearance values into a copy of its appearance asset. A dictionary of named properties, all
 * null at first, is filled by callers through SetProperty. ImportIntoDoc then duplicates the
 * material and its asset, sets the shading colour and header text from code, and writes each
 * property that has a value into the new asset. Properties with a parent key are written inside
 * the texture asset connected to that parent property, not at the asset's top level. elementId
 * records the created material, and IsAdded reports whether there is one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.Exceptions;

namespace RevLink
{
    public class RevlinkMaterial: RevlinkBase
    {
        /// <summary>
        /// Used as the name of the duplicated material and asset, and copied into the description
        /// and keyword properties.
        /// </summary>
        public string code;
        /// <summary>
        /// Keyed by property name, or by "parent.name" for texture properties, which keeps the
        /// repeated texture names under different parents apart.
        /// </summary>
        protected Dictionary<string, RevlinkMaterialProperty> properties;
        protected override string LogID { get { return "RevlinkMaterial"; } }
        /// <summary>
        /// Null until ImportIntoDoc creates a material, and IsAdded tests it.
        /// </summary>
        public ElementId elementId { get; protected set; }
        
        public RevlinkMaterial()
        {
            InitMaterialProperties();
        }

        /// <summary>
        /// Every value starts as null, so ApplyProperties writes nothing for an entry until
        /// SetProperty gives it a value.
        /// </summary>
        protected virtual void InitMaterialProperties()
        {
            properties = new Dictionary<string, RevlinkMaterialProperty>();

            // Header Properties
            CreateMaterialProperty("description", null, typeof(AssetPropertyString));
            CreateMaterialProperty("keyword", null, typeof(AssetPropertyString));

            // Color Information
            CreateMaterialProperty("generic_diffuse", null, typeof(AssetPropertyDoubleArray4d));
            // The children of generic_diffuse go into the texture connected to that property, not
            // onto the asset itself.
            CreateMaterialProperty("unifiedbitmap_RGBAmount", null, typeof(AssetPropertyDouble), "generic_diffuse");
            CreateMaterialProperty("unifiedbitmap_Bitmap", null, typeof(AssetPropertyString), "generic_diffuse");
            CreateMaterialProperty("texture_WAngle", null, typeof(AssetPropertyDouble), "generic_diffuse");
            CreateMaterialProperty("texture_RealWorldScaleX", null, typeof(AssetPropertyDistance), "generic_diffuse");
            CreateMaterialProperty("texture_RealWorldScaleY", null, typeof(AssetPropertyDistance), "generic_diffuse");
            CreateMaterialProperty("texture_RealWorldOffsetX", null, typeof(AssetPropertyDistance), "generic_diffuse");
            CreateMaterialProperty("texture_RealWorldOffsetY", null, typeof(AssetPropertyDistance), "generic_diffuse");

            // Transparency Information
            CreateMaterialProperty("generic_transparency", null, typeof(AssetPropertyDouble));
            CreateMaterialProperty("generic_refraction_index", null, typeof(AssetPropertyDouble));
            CreateMaterialProperty("unifiedbitmap_Bitmap", null, typeof(AssetPropertyString), "generic_transparency");
            CreateMaterialProperty("texture_WAngle", null, typeof(AssetPropertyDouble), "generic_transparency");
            CreateMaterialProperty("texture_RealWorldScaleX", null, typeof(AssetPropertyDistance), "generic_transparency");
            CreateMaterialProperty("texture_RealWorldScaleY", null, typeof(AssetPropertyDistance), "generic_transparency");
            CreateMaterialProperty("texture_RealWorldOffsetX", null, typeof(AssetPropertyDistance), "generic_transparency");
            CreateMaterialProperty("texture_RealWorldOffsetY", null, typeof(AssetPropertyDistance), "generic_transparency");

            // Reflectivity Information
            CreateMaterialProperty("generic_reflectivity_at_0deg", null, typeof(AssetPropertyDouble));
            CreateMaterialProperty("generic_reflectivity_at_90deg", null, typeof(AssetPropertyDouble));
            
            // Bump Information
            CreateMaterialProperty("generic_bump_amount", null, typeof(AssetPropertyDouble));
            CreateMaterialProperty("unifiedbitmap_Bitmap", null, typeof(AssetPropertyString), "generic_bump_map");
            CreateMaterialProperty("texture_WAngle", null, typeof(AssetPropertyDouble), "generic_bump_map");
            CreateMaterialProperty("texture_RealWorldScaleX", null, typeof(AssetPropertyDistance), "generic_bump_map");
            CreateMaterialProperty("texture_RealWorldScaleY", null, typeof(AssetPropertyDistance), "generic_bump_map");
            CreateMaterialProperty("texture_RealWorldOffsetX", null, typeof(AssetPropertyDistance), "generic_bump_map");
            CreateMaterialProperty("texture_RealWorldOffsetY", null, typeof(AssetPropertyDistance), "generic_bump_map");
        }

        /// <summary>
        /// The property object keeps the bare key and the parent, while the dictionary key gets the
        /// prefix. Add throws if the same key and parent are registered twice.
        /// </summary>
        protected void CreateMaterialProperty(string key, object value, Type type, string parent = null)
        {
            var matProperty = new RevlinkMaterialProperty(key, value, type, parent);
            if(parent != null)
            {
                key = parent + "." + key;    
            }
            properties.Add(key, matProperty);
        }
        
        public RevlinkMaterialProperty GetProperty(string target)
        {
            // An unknown key gives null, which SetProperty reports as not found.
            properties.TryGetValue(target, out var matProperty);
            return matProperty;
        }

        /// <summary>
        /// The target must be the full dictionary key, such as "generic_diffuse.texture_WAngle" for
        /// a child. False means the key is unknown and nothing changed.
        /// </summary>
        public bool SetProperty(string target, object value)
        {
            bool found = false;

            var matProperty = GetProperty(target);
            if(matProperty != null)
            {
                matProperty.value = value;
                found = true;
            }

            return found;
        }

        public bool ImportIntoDoc(Document importDoc)
        {
            // Cleared first, so a failed attempt leaves IsAdded false.
            elementId = null;
            bool ret = false;
            try
            {
                // Any exception thrown in the Revit calls is caught below and turned into a false
                // result with a log entry.
                ret = CreateMaterialByDuplicating(importDoc);

                if(ret) {
                    Log(string.Format("Imported material: {0}", code));
                } else {
                    Log(string.Format("Failed to create material: {0}", code));
                }

            }
            catch(Exception e)
            {
                Log(string.Format("Error: {0}", e.ToString()));
                ret = false;
            }
            return ret;
        }

        public bool IsAdded()
        {
            return elementId != null;
        }

        protected void SetHeaderData(Material material)
        {
            // Set header data
            SetProperty("description", code);
            // These two values are only stored here. ModifyMat writes them into the asset, so this
            // method must run before it.
            SetProperty("keyword", code);
            material.UseRenderAppearanceForShading = false;
            // The shading colour comes from the diffuse property. If that property is unset or is
            // not a Color, the material keeps the duplicated colour.
            var color = GetProperty("generic_diffuse").value as Color;
            if (color != null) material.Color = color;
        }

        protected bool CreateMaterialByDuplicating(Document doc)
        {
            // With no material to copy, nothing is created and false is returned.
            var dupeFrom = MaterialUtilities.GetRandomMaterial(doc);
            Material dupeTo = null;
            if (dupeFrom == null)
            {
                Log("No default material object to duplicate! Material not created.");
            }
            else
            {
                Log("   Creating Material: " + code);
                // The same diffuse colour is used twice: it goes into the copied asset here and
                // into the shading colour in SetHeaderData.
                Color c = GetProperty("generic_diffuse").value as Color;
                // The order matters: duplicate first, then store the header values, then write all
                // properties into the new asset, and only then record the id.
                dupeTo = DuplicateMat(dupeFrom, code, c);
                SetHeaderData(dupeTo);
                ModifyMat(dupeTo);
                elementId = dupeTo.Id;
            }
            return dupeTo != null;
        }

        /// <summary>
        /// Copies the asset and the material under the given name without changing any colour.
        /// </summary>
        protected Material DuplicateMat(Material mat, string id)
        {
            ElementId renderingAssetId = mat.AppearanceAssetId;
            
            // Duplicate appearance asset to new appearance asset to avoid changing asset for existing materials
            var renderAppearance = (mat.Document.GetElement(renderingAssetId) as AppearanceAssetElement).Duplicate(id);

            // Duplicate material to new material with a different color
            Material newMat = mat.Duplicate(id);

            // Set the new material to use the appearance asset
            newMat.AppearanceAssetId = renderAppearance.Id;

            return newMat;
        }

        protected Material DuplicateMat(Material mat, string id, Color color)
        {
            ElementId renderingAssetId = mat.AppearanceAssetId;
            
            // Duplicate appearance asset to new appearance asset to avoid changing asset for existing materials
            var renderAppearance = (mat.Document.GetElement(renderingAssetId) as AppearanceAssetElement).Duplicate(id);
            
            // The colour is written into the copied asset before the material itself is
            // duplicated, so the source material's asset is not edited.
            using (AppearanceAssetEditScope editScope = new AppearanceAssetEditScope(mat.Document))
            {
                AssetProperties properties = editScope.Start(renderAppearance.Id);
                AssetPropertyDoubleArray4d adp = properties.FindByName("generic_diffuse") as AssetPropertyDoubleArray4d;
                
                // Without a colour the duplicated asset keeps its own.
                if (adp != null && color != null)
                {
                    adp.SetValueAsColor(color);
                }
                editScope.Commit(true);
            }
            
            Material newMat = mat.Duplicate(id);
            newMat.AppearanceAssetId = renderAppearance.Id;
            
            return newMat;
        }

        protected void ModifyMat(Material mat)
        {
            ElementId renderingAssetId = mat.AppearanceAssetId;
            var appearanceElem = mat.Document.GetElement(renderingAssetId) as AppearanceAssetElement;

            var asset = appearanceElem.GetRenderingAsset();
            if(renderingAssetId == null || asset == null) return;

            using (AppearanceAssetEditScope editScope = new AppearanceAssetEditScope(mat.Document))
            {
                try
                {
                    // Edits go to the asset of the new material, which DuplicateMat made as a
                    // copy, so the material it was copied from keeps its appearance.
                    Asset editableAsset = editScope.Start(renderingAssetId);

                    ApplyProperties(editableAsset);

                    editScope.Commit(true);
                }

                catch(Autodesk.Revit.Exceptions.InvalidOperationException e)
                {
                    // Only Revit's InvalidOperationException is caught here. Other exceptions
                    // reach the handler in ImportIntoDoc.
                    Log(string.Format("Error: {0}", e.ToString()));
                }
            }
        }

        protected void ApplyProperties(Asset asset)
        {
            Asset parentAsset = null;

            // For each entry, a top-level property is looked up by its key. For a child, the
            // parent property is found and given a UnifiedBitmap connected asset if it has none,
            // and the child is then looked up inside that asset.
            foreach(var kv in properties)
            {
                // For child entries this lookup uses the prefixed key, and its result is replaced
                // below.
                var p = asset.FindByName(kv.Key);
                var matProperty = kv.Value;
                if(matProperty.parentKey != null)
                {
                    parentAsset = null;
                    p = asset.FindByName(matProperty.parentKey);
                    if(p != null)
                    {
                        parentAsset = p.GetSingleConnectedAsset();
                        if(parentAsset == null)
                        {
                            // A parent that has no texture gets a new UnifiedBitmap asset, so a
                            // child entry can add a texture to the material.
                            p.AddConnectedAsset("UnifiedBitmap");
                            parentAsset = p.GetSingleConnectedAsset();
                        }

                    }

                    // parentAsset is reset for each entry, so a parent that is missing leaves p
                    // null and the entry unwritten.
                    if(parentAsset != null)
                    {
                        p = parentAsset.FindByName(matProperty.key);
                    }
                }

                // Entries with a null value, and names that the asset does not have, are skipped
                // without a log.
                if(matProperty.value != null && p != null)
                {
                    matProperty.SetAssetProperty(p);
                }
            }
        }

        // only for debugging utility methods

        protected void DumpAssetFields(Asset a)
        {
            // Logs every property of the asset with its value, its type and whether it is
            // editable.
            Asset asset = a;
            Log(" ");
            Log("DUMP START for " + a.Name);
            for(int i = 0; i < asset.Size; i++)
            {
                var p = asset.Get(i);
                var type = p.GetType();
                object value = null;
                try
                {
                    // Value is read by reflection because each AssetProperty subclass has its own
                    // typed Value. The parameter check leaves out indexed properties.
                    PropertyInfo valueProp = type.GetProperty("Value");
                    if(valueProp != null && valueProp.GetIndexParameters().Length == 0)
                    {
                        value = valueProp.GetValue(p);
                    }
                    else
                    {
                        value = "<No Value Property>";
                    }
                }
                catch(Exception e)
                {
                    // A failed read is logged with the exception name and message instead of
                    // stopping the dump.
                    value = e.GetType().Name + "-" + e.Message;
                }
                Log(p.Name + ": " + value + " ;; Type: " + p.GetType() + " ;; Editable: " + p.IsEditable());
            }
            Log("DUMP ENDS");
            Log(" ");
        }

        protected void DumpMaterialFields(Material mat)
        {
            // Unlike DumpAssetFields, this opens an edit scope on the material's appearance asset
            // and commits it at the end without making any change.
            using (AppearanceAssetEditScope editScope = new AppearanceAssetEditScope(mat.Document))
            {
                ElementId id = mat.AppearanceAssetId;

                var renderAppAssetElem = mat.Document.GetElement(id) as AppearanceAssetElement;
                var tmpAsset = renderAppAssetElem.GetRenderingAsset();
                Asset asset = editScope.Start(mat.AppearanceAssetId);
                Log(" ");
                Log("DUMP START for " + mat.Name);
                for(int i = 0; i < asset.Size; i++)
                {
                    var p = asset.Get(i);
                    var type = p.GetType();
                    object value = null;
                    try
                    {
                        PropertyInfo valueProp = type.GetProperty("Value");
                        if(valueProp != null && valueProp.GetIndexParameters().Length == 0)
                        {
                            value = valueProp.GetValue(p);
                        }
                        else
                        {
                            value = "<No Value Property>";
                        }
                    }
                    catch(Exception e)
                    {
                        value = e.GetType().Name + "-" + e.Message;
                    }
                    Log(p.Name + ": " + value + " ;; Type: " + p.GetType() + " ;; Editable: " + p.IsEditable());
                }
                Log("DUMP ENDS");
                Log(" ");

                editScope.Commit(true);
            }
        }
    }
}
