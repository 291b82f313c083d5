/*
 * Runs FamilyFilesImporter end to end over a package built on disk. PackAndUnpack writes an XML
 * tree and drawings, zips them with ZipUnzip, unzips them into a temporary folder and returns the
 * XML path for Read. The nested Importer calls ExportFamilies directly with the family list and
 * custom parameters that Read filled in, so Read has to succeed before Export. The main test
 * exports into a families folder of a project started by StandInHost. It then loads the written
 * Desk.rfa and checks its category, types, parameters, material colour and how later exports name
 * clashing files. The second test shows that XML cut off mid-document makes Read return false.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Xunit;
using static RevLink.Tests.Packages;

namespace RevLink.Tests
{
    public class FamilyFilesImporterTests
    {
        // ExportFamilies(uiApp, category, replace) ends in a message box, so the tests stop before it.
        private class Importer : FamilyFilesImporter
        {
            public Importer(string templatePath, string outFamilyPath) : base(templatePath, outFamilyPath) { }
            /// <summary>
            /// Passes the importer's own FamilyFiles list and custom parameters, which Read fills
            /// from the XML, so every Export in these tests follows a successful Read.
            /// </summary>
            public bool Export(UIApplication uiApp, Category category, bool replace) =>
                ExportFamilies(uiApp, FamilyFiles.FamilyList, category, FamilyFiles.CustomParameters, replace);
        }

        /// <summary>Zips the package with 7za, then unzips and reads it as the command does.</summary>
        internal static string PackAndUnpack(string folder, string packageName, string xmlName, object root, params string[] drawings)
        {
            var content = Path.Combine(folder, "content");
            Directory.CreateDirectory(content);
            Write(content, xmlName, root, drawings);
            var package = Path.Combine(folder, packageName);
            // Each ZipUnzip step returns a bool that is asserted, so a failing zip, temp folder or
            // unzip stops the test at that step instead of showing up later as a missing XML.
            Assert.True(ZipUnzip.Zip(content, package));
            Assert.True(ZipUnzip.MakeTempFolder(package, out string tempFolder));
            Assert.True(ZipUnzip.Unzip(package, tempFolder));
            // Looks for xmlName among the unzipped files; the path it gives out is what the tests
            // hand to Read.
            ZipUnzip.FindXmlPath(tempFolder, package, xmlName, out string xmlPath);
            return xmlPath;
        }

        [Fact]
        public void APackageBecomesFamilyFilesThatLoadWithTheirTypesParametersAndMaterials()
        {
            var folder = TestFolder.Create();
            var template = Path.Combine(folder, "Metric Furniture.rft");
            File.WriteAllText(template, string.Empty);
            // The trailing separator lets the test build file paths by plain concatenation, as in
            // output + "Desk.rfa".
            var output = Directory.CreateDirectory(Path.Combine(folder, "families")).FullName + Path.DirectorySeparatorChar;
            // One package-wide parameter, one material OAK at RGB 181, 140, 90, and a family Desk
            // with two types that both use desk.dwg; only 160x80 has its own Model and PartId
            // values.
            var xmlPath = PackAndUnpack(folder, "desks.cmrf", "families.xml", new XElement("FamilyFiles", new XElement("Version", "1.0"),
                CustomParameter("Project Code", "A-12"), Material("OAK", 181, 140, 90),
                Family("Desk", Type("160x80", "desk.dwg", new XElement("FamilyParameters", new XElement("Model", "D-160"), new XElement("PartId", "4711"))),
                               Type("180x80", "desk.dwg"))), "desk.dwg");
            var uiApp = StandInHost.StartWithProject("Office", folder);
            var project = uiApp.ActiveUIDocument.Document;
            var importer = new Importer(template, output);

            Assert.True(importer.Read(xmlPath));
            Assert.False(importer.isFamilyFilesExists());
            // Furniture is looked up among the project's categories, and the loaded family is
            // checked against it further down.
            Assert.True(importer.Export(uiApp, project.Settings.Categories.get_Item("Furniture"), false));

            Assert.True(importer.isFamilyFilesExists());
            Family desk;
            using (var transaction = new Transaction(project, "Load"))
            {
                transaction.Start();
                Assert.True(project.LoadFamily(output + "Desk.rfa", out desk));
                // As ImportFamiliesIntoDoc loads: a loaded family is only replaced with the override option.
                Assert.False(project.LoadFamily(output + "Desk.rfa", out _));
                Assert.True(project.LoadFamily(output + "Desk.rfa", new OverrideFamilyCreateOption(), out _));
                transaction.Commit();
            }
            Assert.Equal("Furniture", desk.FamilyCategory.Name);
            // Sorting by name puts 160x80 at index 0 and 180x80 at index 1, which the indexed
            // checks below rely on.
            var symbols = desk.GetFamilySymbolIds().Select(id => (FamilySymbol)project.GetElement(id)).OrderBy(s => s.Name).ToList();
            Assert.Equal(new[] { "160x80", "180x80" }, symbols.Select(s => s.Name));
            Assert.All(symbols, s => Assert.True(FamilyUtilities.HasExportedFromParameter(s)));
            // Project Code comes from the package-wide custom parameter, so it reaches 180x80 as
            // well, which has no FamilyParameters of its own.
            Assert.Equal("A-12", symbols[1].LookupParameter("Project Code").AsString());
            // Model keeps its own name on the type, while the PartId value 4711 is expected in the
            // built-in type mark parameter.
            Assert.Equal(("D-160", "4711"), (symbols[0].LookupParameter("Model").AsString(), symbols[0].get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK).AsString()));
            // Each type shows its own drawing only.
            Assert.Equal((1, 0), (symbols[0].LookupParameter("Show 160x80").AsInteger(), symbols[0].LookupParameter("Show 180x80").AsInteger()));
            var oak = new FilteredElementCollector(project).OfClass(typeof(Material)).Cast<Material>().Single(m => m.Name == "OAK");
            Assert.Equal((181, 140, 90), (oak.Color.Red, oak.Color.Green, oak.Color.Blue));
            // A material property without a value is refused, not written.
            var description = new FilteredElementCollector(project).OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>().First().GetRenderingAsset().FindByName("description");
            Assert.False(new RevlinkMaterialProperty("description", null, typeof(AssetPropertyString)).SetAssetProperty(description));

            // Without replacing, a clashing name takes the next number; replacing leaves no backups.
            Assert.True(importer.Export(uiApp, null, false));
            // The new name is written back into FamilyList, so the family now reads Desk 1 and its
            // file sits next to Desk.rfa.
            Assert.Equal("Desk 1", importer.FamilyFiles.FamilyList[0].Name);
            Assert.True(File.Exists(output + "Desk 1.rfa"));
            Assert.True(importer.Export(uiApp, null, true));
            // The replacing export runs on the same importer, whose family is already named Desk
            // 1, and afterwards exactly the two .rfa files remain, with no Desk 2.rfa.
            Assert.Equal(new[] { "Desk 1.rfa", "Desk.rfa" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void ADamagedPackageFailsToRead()
        {
            var folder = TestFolder.Create();
            // The root is raw text that stops after the Version start tag, so families.xml is not
            // well-formed.
            var xmlPath = PackAndUnpack(folder, "broken.cmrf", "families.xml", "<FamilyFiles><Version>1.0");

            // The template path names a file that was never created; only Read is called here, and
            // it returns false.
            Assert.False(new Importer(Path.Combine(folder, "none.rft"), folder).Read(xmlPath));
        }
    }
}
