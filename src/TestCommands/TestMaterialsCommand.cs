using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using RevitDebug;

using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using RevitElement = Autodesk.Revit.DB.Element;
using RevitDocument = Autodesk.Revit.DB.Document;


namespace RevLink.TestCommands {
    /// <summary>
    /// Manual transaction mode means the command must open and commit its own Transaction before
    /// any element is created or changed.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class TestMaterialsCommand : RevlinkBaseCommand {
        const double scale = 3.2808399;
        public const bool xTrace = true;

        protected override Result OnRunCommand(ExternalCommandData commandData, ref string message, ElementSet elements) {
            Result result = Result.Failed;

            try {
                Document doc = GetActiveDocument(commandData);
                if (doc == null) {
                    Log("ErrorFail, no document!");
                    return Result.Failed;
                }
                using (Transaction trx = new Transaction(doc, "Test Materials")) {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    trx.Start();
                    // Duplication, appearance edits and dumps all run inside this one transaction;
                    // an exception skips Commit, and disposing the uncommitted transaction rolls
                    // every change back.
                    result = testAddMaterials(commandData, doc, sw);
                    trx.Commit();
                    // The stopwatch starts before the transaction opens, so the logged time
                    // includes the material work and the commit.
                    TimeSpan elapsed = sw.Elapsed; string et = "materials took: " + elapsed.ToString(); Log("timer" + et);
                }
            }
            catch (Exception e) {
                Log("ErrorUnhandled error: \n" + e.ToString());
                return Result.Failed;
            }
            return result;
        }

        protected override string LogID {
            get {
                return "TestMaterialsCommand";
            }
        }

        /*
         * Stupid tesing code here.
         */
        protected Result testAddMaterials(ExternalCommandData commandData, Document doc, Stopwatch sw) {
            // Only the duplicating path runs; AddByCreating is kept but never called from here.
            AddByDuplicating(commandData, doc, sw);
            return Result.Succeeded;
        }


        /// <summary>
        /// Builds a material from the first appearance asset in the application library and then
        /// applies the sample properties. FirstOrDefault gives null when the library holds no
        /// appearance assets.
        /// </summary>
        protected void AddByCreating(ExternalCommandData commandData, Document doc, Stopwatch sw) {
            Dictionary<string, Tuple<Type, object>> sampleProperties = GenerateSampleMaterialProperties();
            // Throws if the library holds no appearance assets, since a is then null.
            Asset a = doc.Application.GetAssets(AssetType.Appearance).Cast<Asset>().FirstOrDefault();
            AppearanceAssetElement aae = AppearanceAssetElement.Create(doc, sampleProperties["materialRoot.name"].Item2.ToString(), a);
            ElementId matId = Material.Create(doc, sampleProperties["materialRoot.name"].Item2.ToString());
            Material mat = doc.GetElement(matId) as Material;
            mat.AppearanceAssetId = aae.Id;
            mat.Color = sampleProperties["generic_diffuse"].Item2 as Color;
            ModifyMat(mat, sampleProperties);
            DumpMaterialFields(mat);
            return;
        }   // AddByCreating,

        protected void AddByDuplicating(ExternalCommandData commandData, Document doc, Stopwatch sw) {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            // Uses the first material that the collector yields with an appearance asset as the
            // template, so the source material depends on the document.
            Material srmat = collector.WherePasses(new ElementClassFilter(typeof(Material))).Cast<Material>().FirstOrDefault<Material>(m => doc.GetElement(m.AppearanceAssetId) is AppearanceAssetElement);
            // srmat is dereferenced here and in DumpMaterialFields before the null check below, so
            // a document with no such material throws and the whole transaction rolls back.
            Log(srmat.Name);
            DumpMaterialFields(srmat);
            string[] materialIds = { "samplematerial1" };
            if (srmat != null) {
                foreach (string matid in materialIds ) {
                    Dictionary<string, Tuple<Type, object>> sampleProperties = GenerateSampleMaterialProperties();

                    string numbers = (new Random()).Next().ToString();
                    string name = "ABC_TMP " + numbers;
                    // Every run uses the fixed sample name while the document doesn't hold it yet;
                    // a later run adds the random number to it.
                    name = sampleProperties["materialRoot.name"].Item2.ToString();  // overriding name here.
                    if (!Material.IsNameUnique(doc, name))
                        name += " " + numbers;

                    // The copy gets its own appearance asset, so editing it leaves the source
                    // material's appearance untouched.
                    Material matc2 = DuplicateMat(srmat, name);
                    // Sets the material's shaded colour separately from the appearance asset's
                    // generic_diffuse, which ApplyProperties writes later.
                    matc2.Color = sampleProperties["generic_diffuse"].Item2 as Color;
                    ModifyMat(matc2, sampleProperties);
                    DumpMaterialFields(matc2);
                }
            }

            return;
        }   // AddByDuplicating,

        // duplicate a material in its document (implemented for doc, but should be the same)
        protected Material DuplicateMat( Material mat , string id) {
            ElementId aaeid = mat.AppearanceAssetId;
            // The result is null when the material has no appearance asset, and the next line then
            // throws.
            AppearanceAssetElement aae = ( mat.Document.GetElement( aaeid) as AppearanceAssetElement);
            AppearanceAssetElement ae2 = aae.Duplicate(id);
            Material mat2 = mat.Duplicate(id);
            mat2.AppearanceAssetId = ae2.Id;
            return mat2;
        }   // DuplicateMat,

        /// <summary>
        /// Edits the material's appearance asset in place. AppearanceAssetEditScope needs an open
        /// transaction, and Commit(true) writes the edited asset back to the element.
        /// </summary>
        protected void ModifyMat(Material mat, Dictionary<string, Tuple<Type, object>> props) {
            ElementId aaeid = mat.AppearanceAssetId;
            AppearanceAssetElement aae = (mat.Document.GetElement(aaeid) as AppearanceAssetElement);
            Asset asset = aae.GetRenderingAsset();
            using (AppearanceAssetEditScope editScope = new AppearanceAssetEditScope(mat.Document)) {
                // Only the asset returned by Start is editable; the rendering asset read above is
                // not used for writing.
                Asset editAssAsset = editScope.Start(aaeid);
                Log("STARTED EDIT SCOPE");
                ApplyProperties(editAssAsset, props);
                Log("ENDED EDIT SCOPE");
                editScope.Commit(true);
            }
        }   // ModifyMat,

        /// <summary>
        /// Each key names an asset property. A dotted key "channel.prop" addresses a property
        /// inside the UnifiedBitmap connected to that channel. Item1 selects which AssetProperty
        /// subtype applyProperty converts the value to. Example: "generic_diffuse.texture_WAngle"
        /// sets WAngle on the diffuse bitmap to 70.0.
        /// </summary>
        protected Dictionary<string, Tuple<Type, object>> GenerateSampleMaterialProperties() {
            return new Dictionary<string, Tuple<Type, object>> {
                // name is the Material name to be created. It's not stored in the rendering attributes.
                { "materialRoot.name", Tuple.Create(typeof(string), (object)"AB_BROWNBRICK") },
                // description is the Appearance Asset description. It is stored in the rendering attributes.
                { "description", Tuple.Create(typeof(AssetPropertyString), (object)"Brown Brick with Green Accent") },
                // "keyword" cannot be changed via API because it is generated from name.display. It's shown greyed out in the UI.
                // it also cannot be changed from the UI either by a regular user.
                { "keyword", Tuple.Create(typeof(AssetPropertyString), (object)"BBBBBBB1, brick, bb, bbx") },
                // RGB diffuse color selector. Used to change The Material Browswer colour swatch for the material.
                { "generic_diffuse", Tuple.Create( typeof( AssetPropertyDoubleArray4d ) , (object)new Color(100,214,79)) },
                // Diffuse image used. 
                { "generic_diffuse.unifiedbitmap_Bitmap", Tuple.Create( typeof( AssetPropertyString), (object)"C:\\dwg\\brick.jpg") },
                // Rotation of the diffuse image.
                { "generic_diffuse.texture_WAngle", Tuple.Create( typeof( AssetPropertyDouble) , (object)70.0 ) },
                // Vertical tiling of the diffuse image
                { "generic_diffuse.texture_RealWorldScaleX", Tuple.Create( typeof( AssetPropertyDistance) , (object)3.0 ) },
                // Horizontal tiling of the diffuse image
                { "generic_diffuse.texture_RealWorldScaleY", Tuple.Create( typeof( AssetPropertyDistance) , (object)21.0 ) },
                // vertical offset of the diffuse image
                { "generic_diffuse.texture_RealWorldOffsetX", Tuple.Create( typeof( AssetPropertyDistance) , (object)12.0 ) },
                // horizontal offset of the diffuse image
                { "generic_diffuse.texture_RealWorldOffsetY", Tuple.Create( typeof( AssetPropertyDistance) , (object)16.0 ) },
                // colour image RGB 'amount'
                { "generic_diffuse.unifiedbitmap_RGBAmount", Tuple.Create( typeof( AssetPropertyDouble) , (object)0.77 ) },
                // glossiness amount
                { "generic_glossiness", Tuple.Create( typeof( AssetPropertyDouble ) , (object)0.8 ) },
                // Is metal 
                { "generic_is_metal", Tuple.Create( typeof( AssetPropertyBoolean) , (object)true ) },
                // Reflectivity at 0 degrees (typically the min value)
                { "generic_reflectivity_at_0deg", Tuple.Create( typeof( AssetPropertyDouble) , (object)0.8 ) },
                // Reflectivity at 90 degrees (typically the max value)
                { "generic_reflectivity_at_90deg", Tuple.Create( typeof( AssetPropertyDouble) , (object)0.64 ) },
                // Transparency amount value
                { "generic_transparency", Tuple.Create( typeof( AssetPropertyDouble) , (object)0.811 ) },
                // Refraction index of the material (diamond has a typically high value, 2.43)
                { "generic_refraction_index", Tuple.Create( typeof( AssetPropertyDouble) , (object)2.45 ) },
                // transparency image (fading from point to point)
                { "generic_transparency.unifiedbitmap_Bitmap", Tuple.Create( typeof( AssetPropertyString), (object)"C:\\dwg\\bb.jpg") },
                // rotation of the transparency image 
                { "generic_transparency.texture_WAngle", Tuple.Create( typeof( AssetPropertyDouble) , (object)70.0 ) },
                // vertical tiling of the transparency image 
                { "generic_transparency.texture_RealWorldScaleX", Tuple.Create( typeof( AssetPropertyDistance) , (object)5.0 ) },
                // horizontal tiling of the transparency image 
                { "generic_transparency.texture_RealWorldScaleY", Tuple.Create( typeof( AssetPropertyDistance) , (object)25.0 ) },
                // vertical offset of the transparency image 
                { "generic_transparency.texture_RealWorldOffsetX", Tuple.Create( typeof( AssetPropertyDistance) , (object)11.0 ) },
                // horizontal offset of the transparency image 
                { "generic_transparency.texture_RealWorldOffsetY", Tuple.Create( typeof( AssetPropertyDistance) , (object)14.0 ) },
                // colour image RGB 'amount'
                { "generic_transparency.unifiedbitmap_RGBAmount", Tuple.Create( typeof( AssetPropertyDouble) , (object)0.72 ) },
                // bump amount value
                { "generic_bump_amount", Tuple.Create( typeof( AssetPropertyDouble) , (object)4.45 ) },
                // bump image used
                { "generic_bump_map.unifiedbitmap_Bitmap", Tuple.Create( typeof( AssetPropertyString), (object)"C:\\dwg\\brick.jpg") },
                // rotation of the bump image 
                { "generic_bump_map.texture_WAngle", Tuple.Create( typeof( AssetPropertyDouble) , (object)70.0 ) },
                // vertical tiling of the bump image 
                { "generic_bump_map.texture_RealWorldScaleX", Tuple.Create( typeof( AssetPropertyDistance) , (object)44.0 ) },
                // horizontal tiling of the bump image 
                { "generic_bump_map.texture_RealWorldScaleY", Tuple.Create( typeof( AssetPropertyDistance) , (object)5.0 ) },
                // vertical offset of the bump image 
                { "generic_bump_map.texture_RealWorldOffsetX", Tuple.Create( typeof( AssetPropertyDistance) , (object)16.0 ) },
                // horizontal offset of the bump image 
                { "generic_bump_map.texture_RealWorldOffsetY", Tuple.Create( typeof( AssetPropertyDistance) , (object)24.0 ) },
                // colour image RGB 'amount'
                { "generic_bump_map.unifiedbitmap_RGBAmount", Tuple.Create( typeof( AssetPropertyDouble) , (object)0.71 ) },
                // fading top/bottom 
                { "generic_diffuse_image_fade", Tuple.Create( typeof( AssetPropertyDouble) , (object)0.48 ) },
                // fading top/bottom
                { "generic_transparency_image_fade", Tuple.Create( typeof( AssetPropertyDouble) , (object)0.78 ) },
                // translucency weight of refracting/transparent materials
                { "generic_refraction_translucency_weight", Tuple.Create( typeof( AssetPropertyDouble) , (object)0.88 ) }
            };
        }   // GenerateSampleMaterialProperties,

        /// <summary>
        /// Splits on every dot, so "a.b.c" yields three tokens; ApplyProperties reads only the
        /// first two.
        /// </summary>
        protected string[] tokenizeS(string source) {
            string[] delimiters = { "." };
            return source.Split(delimiters, StringSplitOptions.None);
        }   // tokenizeS,

        /// <summary>
        /// Applies every entry in order. Keys with a dot are routed to the channel's connected
        /// bitmap, which is created first if it is missing. Entries with a null property, a null
        /// value or a non-editable property are logged and skipped.
        /// </summary>
        protected void ApplyProperties(Asset asset, Dictionary<string, Tuple<Type, object>> props) {
            // generic_diffuse.unifiedbitmap_Bitmap
            var keys = props.Keys;
            foreach (var key in keys) {
                Log("KEY: " + key + "; " + props[key].Item2);
                AssetProperty ap = asset.FindByName(key);
                Type ptype = props[key].Item1;  object val = props[key].Item2;
                Asset connectedUnifiedBitmap = null;
                string[] toks = tokenizeS(key);
                if (toks.Count() > 1) {
                    // materialRoot keys are not asset properties; they name the material itself,
                    // so they are skipped.
                    if (toks[0].StartsWith("materialRoot"))
                        // THE 'materialRoot.xyz' properties are only there to make sure we are cycling through the material (not the bitmap!) properties
                        continue;
                    // An asset with no property named after the channel leaves ap null, and the
                    // entry is skipped below.
                    ap = asset.FindByName(toks[0]);
                    connectedUnifiedBitmap = ap?.GetSingleConnectedAsset();
                    if (ap != null && connectedUnifiedBitmap == null) {
                        // if the bitmap for that channel/element/asset is missing ... ADD it.
                        ap.AddConnectedAsset("UnifiedBitmap");

                        // and get it. 
                        connectedUnifiedBitmap = ap.GetSingleConnectedAsset();
                    }
                    if (connectedUnifiedBitmap != null) {
                        // If no bitmap could be connected, ap stays the channel property itself,
                        // and the value is then written to the channel rather than to a bitmap
                        // property.
                        ap = connectedUnifiedBitmap.FindByName(toks[1]);
                    }
                }
                if (ap == null || val == null || !ap.IsEditable()) {
                    Log("Property or value null, or Property is not editable.");
                    continue;
                }
                applyProperty(ap, ptype, val);
            }
        }   // ApplyProperties,

        protected void applyProperty(AssetProperty ap, Type type, object val) {
            // Attempts to set materials properties resulted in Autodesk's weird handling of "strings" and "not strings".
            // specified values had to be wrapped in a assetProperty of the right TYPE.
            if (type == typeof(AssetPropertyString)) {
                AssetPropertyString apvar = ap as AssetPropertyString;
                string strval = val as string;
                if (apvar != null && strval != null && apvar.IsValidValue(strval)) {
                    apvar.Value = strval;                                    // Autodesk API weirdness
                    Log("Valid. Value written.");
                } else { Log("Invalid value."); }
            } else if (type== typeof( AssetPropertyDoubleArray4d)) {
                AssetPropertyDoubleArray4d apvar = ap as AssetPropertyDoubleArray4d;
                // Colour glitch, back to color instead of a better custom argb comination >> ARGB argb = val as ARGB
                Color aa = val as Color;
                if (apvar != null && aa != null && apvar.IsValidValue(aa)) {
                    // Autodesk's weird handling of Colors.
                    // It assaults my sense of "class" inheritance that a type (AssetPropertyDoubleArray4d) exists that cannot
                    // be initalised from a constructor argument available in its base class AssetProperty's known/subtyped child classes.
                    // After all ... a Color ARGB is exactly the same as being an expanded DoubleArray4d ... and it like me MUST know this!
                    apvar.SetValueAsColor(aa);                             // Autodesk API weirdness fix. (Ugly to use)
                    Log("Valid. Value written.");
                } else { Log("Invalid value."); }
            } else if (type == typeof(AssetPropertyDouble)) {
                AssetPropertyDouble apvar = ap as AssetPropertyDouble;
                double dval = System.Convert.ToDouble(val);
                if (apvar != null && apvar.IsValidValue(dval)) {
                    apvar.Value = dval;
                    Log("Valid. Value written.");
                } else { Log("Invalid value."); }
            } else if (type == typeof( AssetPropertyDistance)) {
                AssetPropertyDistance apvar = ap as AssetPropertyDistance;
                double dval = System.Convert.ToDouble(val);
                if (apvar != null && apvar.IsValidValue(dval)) {
                    apvar.Value = dval;                             // Autodesk API weirdness.  (Because the Asset's "asset property" code has to check that only doubles and long can be written here! LOL).
                    Log("Valid. Value written.");
                } else { Log("Invalid value."); }
            }
            else if (type == typeof(AssetPropertyBoolean)) {
                AssetPropertyBoolean apvar = ap as AssetPropertyBoolean;
                bool dval = System.Convert.ToBoolean(val);
                // Booleans are written without an IsValidValue check.
                if (apvar != null) {
                    apvar.Value = dval;
                    Log("Valid. Value written.");
                } else { Log("Invalid value."); }
            } else if (type == typeof(AssetPropertyInteger)) {
                AssetPropertyInteger apvar = ap as AssetPropertyInteger;
                int dval = System.Convert.ToInt32(val);
                if (apvar != null && apvar.IsValidValue(dval)) {
                    apvar.Value = dval;
                    Log("Valid. Value written.");
                } else { Log("Invalid value."); }
            } else if (type == typeof(AssetPropertyFloat)) {
                AssetPropertyFloat apvar = ap as AssetPropertyFloat;
                float dval = System.Convert.ToSingle(val);
                if (apvar != null && apvar.IsValidValue(dval)) {
                    apvar.Value = dval;
                    Log("Valid. Value written.");
                } else { Log("Invalid value."); }
            } else {
                Log("Unsupported type! Ignored.");
            }
        }   // applyProperty,

        /// <summary>
        /// Logs each property of an asset with its value read by reflection. Properties with no
        /// Value member, or whose getter throws, log a placeholder or the exception text, so one
        /// bad property never stops the dump.
        /// </summary>
        protected void DumpAssetFields(Asset a) {
            Asset asset = a;
            long size = asset.Size;
            Log(" ");
            Log("DUMP START for " + a.Name);
            for (int assetIdx = 0; assetIdx < size; assetIdx++) {
                AssetProperty ap = asset.Get(assetIdx);
                Type type = ap.GetType();
                object aval = null;
                try {
                    // get the "Value" property which is objecty.
                    System.Reflection.PropertyInfo valueProperty = type.GetProperty("Value");
                    // Skips indexer properties named Value, which GetValue could not read without
                    // an index.
                    if (valueProperty != null && valueProperty.GetIndexParameters().Length == 0) {
                        aval = valueProperty.GetValue(ap);
                    }
                    else {
                        aval = "<No Value Property>";
                    }
                }
                catch (Exception ex) {
                    aval = ex.GetType().Name + "-" + ex.Message;
                }
                Log(ap.Name + ": " + aval + " ;; Type: " + ap.GetType().ToString() + " ;; Editable: " + ap.IsEditable().ToString());
            }
            Log("DUMP ENDS");
            Log(" ");
        }   // DumpAssetFields,

        /// <summary>
        /// Dumps through an edit scope because it reads the editable copy. Committing that scope
        /// with no changes still ends it; leaving it open while another scope starts would fail.
        /// </summary>
        protected void DumpMaterialFields(Material mat) {
            using (AppearanceAssetEditScope editScope = new AppearanceAssetEditScope(mat.Document)) {
                ElementId aaeid = mat.AppearanceAssetId;
                AppearanceAssetElement aae = (mat.Document.GetElement(aaeid) as AppearanceAssetElement);
                Asset asset = aae.GetRenderingAsset();
                Asset editAssAsset = editScope.Start(mat.AppearanceAssetId);
                long size = editAssAsset.Size;
                Log(" ");
                Log("DUMP START for " + mat.Name);

                for (int assetIdx = 0; assetIdx < size; assetIdx++) {
                    AssetProperty ap = editAssAsset.Get(assetIdx);
                    Type type = ap.GetType();
                    object aval = null;
                    try {
                        // get the "Value" property which is objecty.
                        System.Reflection.PropertyInfo valueProperty = type.GetProperty("Value");
                        if (valueProperty != null && valueProperty.GetIndexParameters().Length == 0) {
                            aval = valueProperty.GetValue(ap);
                        }
                        else {
                            aval = "<No Value Property>";
                        }
                    }
                    catch (Exception ex) {
                        aval = ex.GetType().Name + "-" + ex.Message;
                    }
                    Log(ap.Name + ": " + aval + " ;; Type: " + ap.GetType().ToString() + " ;; Editable: " + ap.IsEditable().ToString());
                }
                Log("DUMP ENDS");
                Log(" ");
                editScope.Commit(true);
            }

        }   // DumpMaterialFields,

        // This function just lists out the Material names. Its not until you ...
        // find the Asset that is its child by its AssetNode Id ... that you can properly get the the Asset and move around from there.
        public static void ListOutRevitMaterials(RevitDocument doc) {
            // The HashSet drops duplicate names before they are joined.
            HashSet<string> materials = new HashSet<string>();
            // what if the document has no materials ... ok so we're going to be iterating zilch.
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            // A document with no materials logs an empty list.
            foreach ( Material mat in collector.WherePasses(new ElementClassFilter(typeof(Material))).Cast<Material>() ) {
                FileLogger.Log(mat.Name);
                string matname = mat.Name;
                materials.Add(matname);
            }

            string matCollate = "";
            foreach (string mname in materials) {
                matCollate = matCollate + mname + "\n";
            }
            // The joined list is logged twice: once with the header, once on its own.
            FileLogger.Log("Revit materials!" + matCollate);
            FileLogger.Log(matCollate);
            return;
        }   // ListOutRevitMaterials,

        private double DegreeToRadian(double degree) {
            // Example: 180 degrees gives π, about 3.14159.
            return degree * Math.PI / 180.0;
        }   // DegreeToRadian,
    }   // class TestMaterialsCommand
}   // namespace RevLink.TestCommands
