/*
 * Imports a layout package onto a project floor. Read must come first, since ImportLayoutInto
 * works on Layout and on the package path that Read records. ImportLayoutInto runs in one
 * transaction to remove earlier imports on the level, load material families and try every
 * instance as a native family. Between transactions it generates, saves and loads a family for
 * each family whose types have non-native instances. A final transaction places the instances not
 * placed natively from the loaded symbols. Problems with single instances are added to Layout's
 * errors and reported together at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace RevLink
{
    /// <summary>
    /// Places a layout on a floor: native instances from family files, and the rest from families
    /// that it generates from the layout's drawings.
    /// </summary>
    public class FurnitureLayoutImporter : FamilyImporterBase
    {
        public FurnitureLayoutImporter(ImportFurnitureLayoutOptions options)
            : base(options.FamilyTemplateFilePath, options.FamilyTemporaryPath)
        {
            ImportOptions = options;
        }

        public ImportFurnitureLayoutOptions ImportOptions { get; protected set; }
        public RevlinkFurnitureLayout Layout { get; protected set; }

        protected override string LogID
        {
            get { return "FurnitureLayoutImporter"; }
        }

        /// <summary>
        /// Layout is kept even when the read fails, since its version state tells why.
        /// </summary>
        public override bool Read(string filePath)
        {
            this.Log(string.Format("Begin reading {0}", filePath));
            // Each call creates a fresh layout, so errors and data from an earlier read do not
            // carry over.
            this.Layout = new RevlinkFurnitureLayout();
            var result = false;
            try
            {
                if (this.Layout.ImportFromXml(filePath))
                {
                    // This is set only on success, so after a failed read currentFilePath still
                    // names the earlier package.
                    currentFilePath = filePath;
                    this.Log("File successfully read");
                    result = true;
                }
                else
                {
                    this.Log("Unable to parse file");
                }
            }
            catch (XmlException e)
            {
                this.Log("Exception occured while reading layout file");
                this.Log(e);
            }
            // Materials are read even when the layout failed to parse. Only XmlException is caught
            // above; other exceptions from the layout read propagate and skip this line.
            this.materialsImporter.Read(filePath);
            return result;
        }

        protected override void ImportFamilyMaterials(Document doc, RevlinkFamily family)
        {
            using (Transaction trans = new Transaction(doc, "Applying family materials"))
            {
                trans.Start();
                // Every drawing instance in the family document has its layers matched to
                // materials in one transaction.
                foreach (var importInstance in FamilyUtilities.GetImportInstances(doc))
                {
                    this.ApplyMaterialToLayers(doc, importInstance.get_Geometry(new Options()));
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Fails when the import document or floor is missing or a family can't be generated; the
        /// problems with single instances are gathered in the layout's errors and shown at the end.
        /// </summary>
        public Result ImportLayoutInto(UIApplication uiApp, ImportFurnitureLayoutOptions options)
        {
            Document doc = options.ImportDoc;
            // GenLevel is null for views without an associated level, such as 3D views, so such a
            // floor fails here like a missing one.
            Level level = options.ImportFloor?.GenLevel;
            if (doc == null || level == null)
            {
                LogError("No project or floor to import into");
                return Result.Failed;
            }

            using (Transaction trans = new Transaction(doc, "Importing layout"))
            {
                trans.Start();
                // Removal shares the transaction with native placement, so an exception before
                // Commit rolls back both together.
                if (options.RemoveAllInstances)
                {
                    RemoveImportedInstances(doc, level.Id);
                }
                LoadMaterialFamilies(doc);
                // Native family files are looked for in NativeRevitFamilyPath, or in the temporary
                // import folder when that path is null or empty.
                string nativeFolder = string.IsNullOrEmpty(options.NativeRevitFamilyPath) ? options.ImportTempFolder : options.NativeRevitFamilyPath;
                foreach (var instance in Layout.InstanceList)
                {
                    PlaceNativeInstance(doc, level, instance, nativeFolder);
                }
                trans.Commit();
            }

            // This loop runs between the transactions because GenerateFamily starts its own
            // transaction on doc to load each family.
            foreach (var family in Layout.FamilyList.Where(f => f.FamilyTypes.Any(t => t.HasAnyNonNativeInstance())))
            {
                // One failed family stops the import with Failed. Native instances stay placed,
                // because their transaction is already committed.
                if (!GenerateFamily(uiApp, doc, family, options.DefaultCategory))
                {
                    return Result.Failed;
                }
            }

            using (Transaction trans = new Transaction(doc, "Placing layout instances"))
            {
                trans.Start();
                foreach (var familyType in Layout.FamilyList.SelectMany(f => f.FamilyTypes))
                {
                    // Instances already placed natively are skipped here and are not placed a
                    // second time from a generated family.
                    foreach (var instance in familyType.FamilyInstances.Where(i => !i.IsNativeLoaded))
                    {
                        PlaceGeneratedInstance(doc, level, familyType, instance);
                    }
                }
                trans.Commit();
            }

            // Errors don't change the result, so a layout with problems still returns Succeeded
            // after the message.
            if (Layout.HasErrors())
            {
                ShowErrors();
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// The layout's errors grouped under their headings, each with its manufacturer's title
        /// where the layout names it.
        /// </summary>
        public string GetErrorReport()
        {
            var report = new StringBuilder();
            // Errors with the same GroupKey share one heading, and headings appear in the order
            // their first error was added.
            foreach (var group in Layout.GetErrors().GroupBy(e => e.GroupKey))
            {
                report.AppendLine(group.Key + ":");
                foreach (var error in group)
                {
                    RevlinkManufacturerInfo manufacturer;
                    // The manufacturer's title is added only when the error has a code and
                    // ManufacturerCodeMap contains that code.
                    if (error.ManufacturerCode != null && Layout.ManufacturerCodeMap.TryGetValue(error.ManufacturerCode, out manufacturer))
                    {
                        report.AppendLine(string.Format("- {0} ({1})", error.GetMessage(), manufacturer.Title));
                    }
                    else
                    {
                        report.AppendLine("- " + error.GetMessage());
                    }
                }
            }
            return report.ToString();
        }

        /// <summary>
        /// Overriding this replaces the message box, for example to collect GetErrorReport without
        /// showing a window.
        /// </summary>
        protected virtual void ShowErrors()
        {
            MessageBox.Show("The layout was imported with these problems:\n\n" + GetErrorReport(), "Import Layout", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void RemoveImportedInstances(Document doc, ElementId levelId)
        {
            // Instances on this level that carry the exported-from type parameter or the native
            // marker comment are selected. The ids are gathered into an array before any deletion.
            var instanceIds = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(x => FamilyUtilities.IsImportedFromCET(x, levelId))
                .Select(x => x.Id)
                .ToArray();
            foreach (var id in instanceIds)
            {
                doc.Delete(id);
            }
            Log(string.Format("Removed {0} earlier imported instances", instanceIds.Length));
        }

        private void LoadMaterialFamilies(Document doc)
        {
            // Material family file names are taken relative to the folder of the package that Read
            // accepted.
            string packageFolder = Path.GetDirectoryName(currentFilePath);
            foreach (var fileName in (Layout.MaterialFamilies ?? new List<string>()).Where(f => !string.IsNullOrEmpty(f)))
            {
                Family family;
                // A failed load is only logged, and the import goes on without that material
                // family.
                if (!doc.LoadFamily(Path.Combine(packageFolder, fileName), new OverrideFamilyCreateOption(), out family))
                {
                    Log(string.Format("Unable to load material family {0}", fileName));
                }
            }
        }

        private void PlaceNativeInstance(Document doc, Level level, RevlinkFamilyInstance instance, string nativeFolder)
        {
            RevlinkNativeFamilyData native = instance.NativeType;
            string familyUrl = instance.ParentType?.UrlText;

            // A family already in the project is found by name and reused, so its file is not
            // loaded again.
            Family family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == native.FamilyName);
            if (family != null)
            {
                native.ImportStatus = NativeImportState.FamilyExists;
            }
            else
            {
                string familyPath = Path.Combine(nativeFolder, native.FamilyName + ".rfa");
                // A missing file or a failed load records an error and returns before
                // IsNativeLoaded is set. The placing loop later treats such an instance as a
                // generated one.
                if (!File.Exists(familyPath))
                {
                    Layout.AddError(new RevlinkMissingFamilyFileError(familyPath, familyUrl, native.ManufacturerCode));
                    return;
                }
                if (!doc.LoadFamily(familyPath, out family))
                {
                    // A load that returns false is reported as a file version error.
                    Layout.AddError(new RevlinkFamilyFileVersionError(familyPath, familyUrl, native.ManufacturerCode));
                    return;
                }
                native.ImportStatus = NativeImportState.Loaded;
            }

            // The type is matched by its exact name among the family's types. A missing type marks
            // the family Unloaded.
            FamilySymbol symbol = family.GetFamilySymbolIds().Select(id => doc.GetElement(id)).OfType<FamilySymbol>().FirstOrDefault(s => s.Name == native.FamilyType);
            if (symbol == null)
            {
                native.ImportStatus = NativeImportState.Unloaded;
                Layout.AddError(new RevlinkMissingFamilyTypeError(native.FamilyName, native.FamilyType, native.ManufacturerCode));
                return;
            }

            // A symbol must be active before instances of it can be placed.
            if (!symbol.IsActive)
            {
                symbol.Activate();
            }
            // The native family's offsets are added to the layout's values. For example, a
            // rotation of 90 with an offset of -90 places the instance unrotated.
            FamilyInstance placed = doc.Create.NewFamilyInstance(instance.Position + native.PositionOffset, symbol, level, StructuralType.NonStructural);
            Rotate(doc, placed, instance.Rotation + native.RotationOffset);
            // This marker is what RemoveImportedInstances finds, so a later import on the same
            // level can delete this instance.
            placed.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set(FamilyUtilities.NativeInstanceMarker);
            instance.IsNativeLoaded = true;
            // The parameter outcome replaces Loaded or FamilyExists. When several parameters fail,
            // the state of the last failure is kept.
            native.ImportStatus = SetNativeParameters(doc, placed, symbol, native, familyUrl);
        }

        /// <summary>
        /// Sets each parameter on the instance, or on its type where the instance lacks it, and
        /// tells how it went.
        /// </summary>
        private NativeImportState SetNativeParameters(Document doc, FamilyInstance placed, FamilySymbol symbol, RevlinkNativeFamilyData native, string familyUrl)
        {
            var state = NativeImportState.NoErrors;
            foreach (var parameter in native.Parameters)
            {
                // An instance parameter wins over a type parameter of the same name. A type
                // parameter set here changes every instance of that type.
                Parameter target = placed.LookupParameter(parameter.Name) ?? symbol.LookupParameter(parameter.Name);
                if (target == null)
                {
                    Layout.AddError(new RevlinkParameterNotFoundError(native.FamilyName, native.FamilyType, parameter.Name));
                    state = NativeImportState.ParameterError;
                    continue;
                }

                bool isSet;
                string valueText;
                // Material values are names, so they are resolved to a document material and set
                // by its id.
                if (parameter.ParameterType == SpecTypeId.Reference.Material)
                {
                    valueText = parameter.GetValueAsString();
                    Material material = FindMaterial(doc, valueText);
                    if (material == null)
                    {
                        Layout.AddError(new RevlinkMissingMaterialError(valueText, familyUrl, native.ManufacturerCode));
                        state = NativeImportState.MissingMaterials;
                        continue;
                    }
                    isSet = target.Set(material.Id);
                }
                else if (parameter.ParameterType == SpecTypeId.Boolean.YesNo || parameter.ParameterType == SpecTypeId.Length)
                {
                    bool isYesNo = parameter.ParameterType == SpecTypeId.Boolean.YesNo;
                    // int.MaxValue or double.MaxValue mark an undefined value, which is reported
                    // as an error instead of set.
                    if (isYesNo ? parameter.GetValueAsInt() == int.MaxValue : parameter.GetValueAsDouble() == double.MaxValue)
                    {
                        Layout.AddError(new RevlinkParameterUndefinedValueError(native.FamilyName, native.FamilyType, parameter.Name));
                        state = NativeImportState.ParameterError;
                        continue;
                    }
                    // The text serves only the error message. The value itself is set as an int or
                    // a double.
                    valueText = isYesNo ? parameter.GetValueAsInt().ToString() : parameter.GetValueAsDouble().ToString(GetCulture());
                    isSet = isYesNo ? target.Set(parameter.GetValueAsInt()) : target.Set(parameter.GetValueAsDouble());
                }
                else
                {
                    // All other parameter types are set from their text.
                    valueText = parameter.GetValueAsString();
                    isSet = target.Set(valueText);
                }

                if (!isSet)
                {
                    Layout.AddError(new RevlinkSetParameterError(native.FamilyName, native.FamilyType, parameter.Name, valueText));
                    state = NativeImportState.ParameterError;
                }
            }
            return state;
        }

        private bool GenerateFamily(UIApplication uiApp, Document doc, RevlinkFamily family, Category defaultCategory)
        {
            // The value true makes the layout's custom parameters instance parameters in generated
            // families.
            Document familyDoc = CreateFamilyDocument(uiApp, family, defaultCategory, Layout.CustomParameters, true);
            if (familyDoc == null)
            {
                LogError(string.Format("Failed while creating family document for {0}", family.Name));
                return false;
            }
            ImportFamilyMaterials(familyDoc, family);

            string familyFilePath = GetFamilyFilePath(family.Name);
            // Any earlier generated file of the same name is overwritten. Backups beside it are
            // deleted once the document is closed.
            familyDoc.SaveAs(familyFilePath, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
            familyDoc.Close();
            DeleteFamilyBackupFiles(family.Name);

            Family loadedFamily;
            using (Transaction trans = new Transaction(doc, "Loading family " + family.Name))
            {
                trans.Start();
                // The return value is not checked; a null loadedFamily is what signals the failure
                // below.
                doc.LoadFamily(familyFilePath, new OverrideFamilyCreateOption(), out loadedFamily);
                trans.Commit();
            }
            if (loadedFamily == null)
            {
                LogError(string.Format("Unable to load family {0}", familyFilePath));
                return false;
            }

            var symbols = loadedFamily.GetFamilySymbolIds().Select(id => doc.GetElement(id)).OfType<FamilySymbol>().ToList();
            foreach (var familyType in family.FamilyTypes)
            {
                // Types without a symbol of the same name get null. Placing their instances then
                // throws, and each one is recorded as an add-instance error.
                familyType.RevitSymbol = symbols.FirstOrDefault(s => s.Name == familyType.Name);
            }
            return true;
        }

        private void PlaceGeneratedInstance(Document doc, Level level, RevlinkFamilyType familyType, RevlinkFamilyInstance instance)
        {
            try
            {
                FamilySymbol symbol = familyType.RevitSymbol;
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                }
                FamilyInstance placed = doc.Create.NewFamilyInstance(instance.Position, symbol, level, StructuralType.NonStructural);
                Rotate(doc, placed, instance.Rotation);
            }
            catch (Exception e)
            {
                // Any failure is recorded against this instance and logged, and placing goes on
                // with the next instance.
                Layout.AddError(new RevlinkAddInstanceError(instance));
                Log(e);
            }
        }

        private static void Rotate(Document doc, FamilyInstance placed, double degrees)
        {
            XYZ point = ((LocationPoint)placed.Location).Point;
            // The instance rotates about a vertical line through its placement point. Degrees are
            // converted to radians, so 90 becomes π/2, about 1.5708.
            ElementTransformUtils.RotateElement(doc, placed.Id, Line.CreateBound(point, point + XYZ.BasisZ), degrees * Math.PI / 180.0);
        }
    }
}
