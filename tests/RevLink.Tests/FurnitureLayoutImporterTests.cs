/*
 * Integration tests for FurnitureLayoutImporter, run against a project started through
 * StandInHost. The constructor makes a temp folder, an empty family template and two saved
 * families that the layouts name: a desk family with four parameters and one type, and a material
 * family holding WALNUT. Import builds a layout with one material family, one manufacturer and one
 * material, and runs it through an Importer subclass that counts error displays instead of showing
 * them. The tests then read back the placed instances, keeping only those the importer marked on
 * the active view's level.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static RevLink.Tests.Packages;

namespace RevLink.Tests
{
    public class FurnitureLayoutImporterTests
    {
        // The error display is a message box, which can't run here.
        private class Importer : FurnitureLayoutImporter
        {
            public Importer(ImportFurnitureLayoutOptions options) : base(options) { }
            public int ErrorDisplays { get; private set; }
            /// <summary>
            /// Counting calls lets the tests check that errors are shown once for a faulty layout
            /// and never for a clean one.
            /// </summary>
            protected override void ShowErrors() => ErrorDisplays++;
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, template
        /// and project.
        /// </summary>
        private readonly string folder = TestFolder.Create();
        private readonly string template;
        private readonly UIApplication uiApp;
        private readonly Document project;

        public FurnitureLayoutImporterTests()
        {
            template = Path.Combine(folder, "Metric Furniture.rft");
            // The template exists only as an empty file, and its path serves both for building the
            // families below and as FamilyTemplateFilePath in Import.
            File.WriteAllText(template, string.Empty);
            uiApp = StandInHost.StartWithProject("Office", folder);
            project = uiApp.ActiveUIDocument.Document;

            // The package's native family and material family, made as the layout program's files would be.
            var content = Directory.CreateDirectory(Path.Combine(folder, "content")).FullName;
            SaveFamily(Path.Combine(content, "Acme Desk.rfa"), doc =>
            {
                var manager = doc.FamilyManager;
                // The last argument marks instance parameters: Top Material, Has Drawer and Finish
                // are per instance, Top Height is a type parameter, so the first test reads Top
                // Height from the symbol and the rest from the instance.
                manager.AddParameter("Top Material", GroupTypeId.IdentityData, SpecTypeId.Reference.Material, true);
                manager.AddParameter("Has Drawer", GroupTypeId.IdentityData, SpecTypeId.Boolean.YesNo, true);
                manager.AddParameter("Top Height", GroupTypeId.IdentityData, SpecTypeId.Length, false);
                manager.AddParameter("Finish", GroupTypeId.IdentityData, SpecTypeId.String.Text, true);
                manager.NewType("1600 x 800");
            });
            SaveFamily(Path.Combine(content, "materials.rfa"), doc => Autodesk.Revit.DB.Material.Create(doc, "WALNUT"));
        }

        private void SaveFamily(string path, Action<Document> build)
        {
            var doc = uiApp.Application.NewFamilyDocument(template);
            // Revit allows document changes only inside an open transaction, so build runs between
            // Start and Commit; if build throws, the using block disposes the transaction
            // uncommitted.
            using (var transaction = new Transaction(doc, "Build"))
            {
                transaction.Start();
                build(doc);
                transaction.Commit();
            }
            doc.SaveAs(path, new SaveAsOptions());
            doc.Close();
        }

        /// <summary>Packs, unpacks, reads and imports the layout as the command does, on Level 1.</summary>
        private Importer Import(params XElement[] families)
        {
            // The folder of the returned XML becomes ImportTempFolder and is deleted after the
            // import, so a second Import in the same test unpacks afresh.
            var xmlPath = FamilyFilesImporterTests.PackAndUnpack(folder, "office.cmrfl", "layout.xml", Layout("1.1",
                new XElement("MaterialFamilies", new XElement("MaterialFamily", new XElement("File", "materials.rfa"))),
                new XElement("Manufacturers", new XElement("Manufacturer", new XElement("Code", "ACME"), new XElement("Title", "Acme"), new XElement("Description", "Acme desks"))),
                Material("OAK", 181, 140, 90), families), "desk.dwg", "chair.dwg");
            var options = new ImportFurnitureLayoutOptions
            {
                FamilyTemplateFilePath = template,
                FamilyTemporaryPath = Directory.CreateDirectory(Path.Combine(folder, "CET Families")).FullName + Path.DirectorySeparatorChar,
                ImportTempFolder = Path.GetDirectoryName(xmlPath),
                ImportXmlPath = xmlPath,
                ImportDoc = project,
                ImportFloor = uiApp.ActiveUIDocument.ActiveView,
                RemoveAllInstances = true,
                DefaultCategory = project.Settings.Categories.get_Item("Furniture"),
            };
            var importer = new Importer(options);
            Assert.True(importer.Read(options.ImportXmlPath));
            Assert.Equal(Result.Succeeded, importer.ImportLayoutInto(uiApp, options));
            Directory.Delete(options.ImportTempFolder, true);
            return importer;
        }

        /// <summary>
        /// Filtering through FamilyUtilities keeps elements already in the project out of the
        /// counts.
        /// </summary>
        private FamilyInstance[] ImportedInstances() =>
            new FilteredElementCollector(project).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(i => FamilyUtilities.IsImportedFromCET(i, uiApp.ActiveUIDocument.ActiveView.GenLevel.Id)).ToArray();

        private static (double X, double Y, double Degrees) Placement(FamilyInstance instance)
        {
            var location = (LocationPoint)instance.Location;
            // Rotation is stored in radians; converting to degrees and rounding to six places lets
            // exact tuples compare, so a 90° instance read back as π/2 gives 90.0.
            return (Math.Round(location.Point.X, 6), Math.Round(location.Point.Y, 6), Math.Round(location.Rotation * 180 / Math.PI, 6));
        }

        [Fact]
        public void ALayoutIsPlacedFromGeneratedAndNativeFamiliesAndReplacesTheEarlierImport()
        {
            var native = Native("Acme Desk", "1600 x 800", 15, ("Top Material", "material", "WALNUT"), ("Has Drawer", "yesno", "1"), ("Top Height", "length", "2.4"), ("Finish", "3", "Matt"));
            XElement[] families =
            {
                Family("Desk", Type("160x80", "desk.dwg", Instance(10, 4, 90), Instance(20, 4, 0, native))),
                Family("Chair", Type("Basic", "chair.dwg", Instance(3, 3, 45))),
            };

            var importer = Import(families);

            Assert.Empty(importer.Layout.GetErrors().Select(e => e.GroupKey + ": " + e.GetMessage()));
            Assert.Equal(0, importer.ErrorDisplays);
            // ToDictionary throws on a repeated family name, so this also checks each family is
            // placed once: the Desk type's second instance carries native data and lands as Acme
            // Desk, leaving a single Desk.
            var instances = ImportedInstances().ToDictionary(i => i.Symbol.Family.Name);
            Assert.Equal(new[] { "Acme Desk", "Chair", "Desk" }, instances.Keys.OrderBy(k => k));
            Assert.Equal((10.0, 4.0, 90.0), Placement(instances["Desk"]));
            Assert.Equal((3.0, 3.0, 45.0), Placement(instances["Chair"]));
            Assert.True(FamilyUtilities.HasExportedFromParameter(instances["Chair"].Symbol));
            Assert.Equal("Furniture", instances["Chair"].Symbol.Family.FamilyCategory.Name);

            var desk = instances["Acme Desk"];
            // The layout gave this instance (20, 4) at 0°, yet the native placement, with 15
            // passed to Native, is expected at (21, 6) and 15°.
            Assert.Equal((21.0, 6.0, 15.0), Placement(desk));
            Assert.True(FamilyUtilities.IsNativeInstanceFromCET(desk));
            Assert.Equal("WALNUT", project.GetElement(desk.LookupParameter("Top Material").AsElementId()).Name);
            Assert.Equal((1, "Matt"), (desk.LookupParameter("Has Drawer").AsInteger(), desk.LookupParameter("Finish").AsString()));
            Assert.Equal(2.4, desk.Symbol.LookupParameter("Top Height").AsDouble());
            // Single fails unless the layout lists exactly one entry here, the native desk; in the
            // second test the list holds one entry per native instance, in layout order.
            var nativeData = importer.Layout.InstanceList.Single();
            Assert.True(nativeData.IsNativeLoaded);
            Assert.Equal(NativeImportState.NoErrors, nativeData.NativeType.ImportStatus);

            // Importing again removes the earlier instances first, and takes the native family from the project.
            importer = Import(families);
            Assert.Equal(3, ImportedInstances().Length);
            Assert.Equal(NativeImportState.NoErrors, importer.Layout.InstanceList.Single().NativeType.ImportStatus);
        }

        [Fact]
        public void NativeFamiliesThatCantBePlacedAsGivenAreReportedAndGeneratedInstead()
        {
            // Each native instance fails differently: Missing Sofa has no family, Acme Desk has no
            // No Such Type, and the third names an unknown parameter, gives maybe for a yes/no
            // value and asks for MARBLE, which the material family lacks.
            var importer = Import(Family("Desk", Type("160x80", "desk.dwg",
                Instance(1, 1, 0, Native("Missing Sofa", "Large", 0)),
                Instance(2, 2, 0, Native("Acme Desk", "No Such Type", 0)),
                Instance(3, 3, 0, Native("Acme Desk", "1600 x 800", 0, ("Colour", "3", "Red"), ("Has Drawer", "yesno", "maybe"), ("Top Material", "material", "MARBLE"))))));

            var errors = importer.Layout.GetErrors();
            // One error per problem, in instance order and then in the order of the third
            // instance's parameters.
            Assert.Equal(new[] { typeof(RevlinkMissingFamilyFileError), typeof(RevlinkMissingFamilyTypeError), typeof(RevlinkParameterNotFoundError), typeof(RevlinkParameterUndefinedValueError), typeof(RevlinkMissingMaterialError) },
                errors.Select(e => e.GetType()));
            Assert.Equal(1, importer.ErrorDisplays);
            Assert.Contains("Missing Family Type:" + Environment.NewLine + "- Family: Acme Desk - Type: No Such Type (Acme)", importer.GetErrorReport());
            // The instances whose family or type can't be had come from the generated family.
            Assert.Equal(2, ImportedInstances().Count(i => i.Symbol.Family.Name == "Desk"));
            // The third instance keeps its native family despite the bad values, so it is marked
            // MissingMaterials and is not one of the two generated Desk instances.
            Assert.Equal(new[] { NativeImportState.Unloaded, NativeImportState.Unloaded, NativeImportState.MissingMaterials },
                importer.Layout.InstanceList.Select(i => i.NativeType.ImportStatus));
        }
    }
}
