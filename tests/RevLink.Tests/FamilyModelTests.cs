/*
 * Checks how RevlinkFurnitureLayout and RevlinkFamilyFiles read XML that the Packages helpers
 * write into a fresh test folder, together with the named drawing files. The layout test covers
 * renaming of repeated family names, types whose drawing is missing, custom parameters,
 * manufacturers and one instance with native-type data. It reads all of these under a culture that
 * uses a comma as decimal separator. Other tests check the version states, the drawing size limit,
 * refusal of an unknown custom parameter type, and that family files keep only families with a
 * loadable type.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Xunit;
using static RevLink.Tests.Packages;

namespace RevLink.Tests
{
    public class FamilyModelTests
    {
        [Fact]
        public void ALayoutReadsItsFamiliesInstancesAndParameters()
        {
            var folder = TestFolder.Create();
            // Native data: family name, type name, rotation offset 15 and four (name, type, value)
            // parameters, expected back in this order with the spec types checked below.
            var native = Native("Acme Desk", "1600 x 800", 15, ("Top Material", "material", "OAK"), ("Has Drawer", "yesno", "1"), ("Top Height", "length", "2.4"), ("Finish", "3", "Matt"));
            // Table is listed twice and Table 2 once; Desk has a second type, Broken, whose
            // missing.dwg is not among the drawings written next to the XML.
            var path = Write(folder, "layout.xml", Layout("1.1",
                CustomParameter("Project Code", "A-12"),
                new XElement("Manufacturers", new XElement("Manufacturer", new XElement("Code", "ACME"), new XElement("Title", "Acme"), new XElement("Description", "Acme desks"))),
                Family("Table", Type("Round", "table.dwg", Instance(1, 2, 0))),
                Family("Table", Type("Square", "table.dwg")),
                Family("Table 2", Type("Oval", "table.dwg")),
                Family("Desk", Type("160x80", "desk.dwg", Instance(10, 4, 90, native)), Type("Broken", "missing.dwg"))),
                "table.dwg", "desk.dwg");
            var layout = new RevlinkFurnitureLayout();

            // Read where a point groups digits: the file's numbers keep their decimal point.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The culture is restored in finally, so a failed read does not leave later tests
            // running under de-DE.
            try { Assert.True(layout.ImportFromXml(path)); }
            finally { CultureInfo.CurrentCulture = culture; }

            Assert.Equal(FileVersionState.Compatible, layout.VersionState);
            Assert.False(layout.IsOverLimit);
            // Clashing names take a number: the second Table becomes Table 2, which then clashes
            // with the real Table 2, so that one becomes Table 2 2.
            Assert.Equal(new[] { "Table", "Table 2", "Table 2 2", "Desk" }, layout.FamilyList.Select(f => f.Name));
            // Broken's drawing is missing, so the type is listed under its family instead of being
            // loaded; the text form puts the family on one line and each missing type on its own
            // line starting with a dash.
            Assert.Equal(new[] { "Broken" }, layout.UnloadedFamilyNames["Desk"]);
            Assert.Equal("Desk" + Environment.NewLine + "- Broken" + Environment.NewLine, layout.GetUnloadedFamilyNames());
            // A custom parameter given without a type is read as a string.
            Assert.Equal("A-12", layout.CustomParameters.Single(p => p.Key == "Project Code" && p.Type == CustomParameterType.String).Value);
            Assert.Equal("Acme", layout.ManufacturerCodeMap["ACME"].Title);

            // Only the Desk instance, the one carrying native data, is in InstanceList; the Round
            // table's instance is not.
            var instance = Assert.Single(layout.InstanceList);
            Assert.Equal("160x80", instance.ParentType.Name);
            Assert.Equal((10.0, 4.0, 90.0), (instance.Position.X, instance.Position.Y, instance.Rotation));
            Assert.Equal(("Acme Desk", "1600 x 800", 15.0, "ACME"), (instance.NativeType.FamilyName, instance.NativeType.FamilyType, instance.NativeType.RotationOffset, instance.NativeType.ManufacturerCode));
            Assert.Equal((1.0, 2.0), (instance.NativeType.PositionOffset.X, instance.NativeType.PositionOffset.Y));
            var parameters = instance.NativeType.Parameters;
            Assert.Equal(new[] { SpecTypeId.Reference.Material, SpecTypeId.Boolean.YesNo, SpecTypeId.Length, SpecTypeId.String.Text }, parameters.Select(p => p.ParameterType));
            // Each value comes back through the getter of its kind, so the yes/no value 1 is an
            // int and 2.4 is a double even under de-DE.
            Assert.Equal(("OAK", 1, 2.4, "Matt"), (parameters[0].GetValueAsString(), parameters[1].GetValueAsInt(), parameters[2].GetValueAsDouble(), parameters[3].GetValueAsString()));
            // Every read instance stays with its type, native or not.
            Assert.Single(layout.FamilyList[0].FamilyTypes[0].FamilyInstances);
        }

        /// <summary>
        /// The other layouts use version 1.1; a higher minor version is still read, while 2.0 and
        /// 0.0 are refused with different states.
        /// </summary>
        [Theory]
        [InlineData("1.2", true, FileVersionState.Higher)]
        [InlineData("2.0", false, FileVersionState.Incompatible)]
        [InlineData("0.0", false, FileVersionState.Unknown)]
        public void ALayoutIsReadUnlessItsVersionIsIncompatibleOrUnknown(string version, bool read, FileVersionState state)
        {
            var folder = TestFolder.Create();
            var path = Write(folder, "layout.xml", Layout(version, Family("Table", Type("Round", "table.dwg"))), "table.dwg");
            var layout = new RevlinkFurnitureLayout();

            Assert.Equal(read, layout.ImportFromXml(path));
            Assert.Equal(state, layout.VersionState);
        }

        [Fact]
        public void ALayoutWhoseDrawingsPassTenMebibytesIsOverTheLimit()
        {
            var folder = TestFolder.Create();
            var path = Write(folder, "layout.xml", Layout("1.1", Family("Sofa", Type("Large", "sofa.dwg"))));
            // The drawing is created after Write and grown to 10 MiB plus one byte, 10,485,761
            // bytes, just over the limit.
            using (var drawing = File.Create(Path.Combine(folder, "sofa.dwg"))) drawing.SetLength(10 * 1024 * 1024 + 1);
            var layout = new RevlinkFurnitureLayout();

            // Passing the limit does not refuse the layout; it is read and only flagged.
            Assert.True(layout.ImportFromXml(path));
            Assert.True(layout.IsOverLimit);
        }

        [Fact]
        public void ACustomParameterOfAnUnknownTypeRefusesTheLayout()
        {
            var folder = TestFolder.Create();
            // The third argument gives the parameter's type; Number is not one the reader accepts,
            // and the whole read fails.
            var path = Write(folder, "layout.xml", Layout("1.1", CustomParameter("Floor Area", "120", "Number"), Family("Table", Type("Round", "table.dwg"))), "table.dwg");

            Assert.False(new RevlinkFurnitureLayout().ImportFromXml(path));
        }

        [Fact]
        public void FamilyFilesKeepTheFamiliesThatHaveTypes()
        {
            var folder = TestFolder.Create();
            // Lamp's only type refers to missing.dwg, which is not written, so Lamp is dropped and
            // Desk is the single family left.
            var path = Write(folder, "families.xml", new XElement("FamilyFiles", new XElement("Version", "1.0"),
                CustomParameter("Project Code", "A-12"),
                Family("Desk", Type("160x80", "desk.dwg"), Type("180x80", "desk.dwg")),
                Family("Lamp", Type("Tall", "missing.dwg"))), "desk.dwg");
            var familyFiles = new RevlinkFamilyFiles();

            Assert.True(familyFiles.ImportFromXml(path));
            var desk = Assert.Single(familyFiles.FamilyList);
            Assert.Equal(new[] { "160x80", "180x80" }, desk.FamilyTypes.Select(t => t.Name));
            // Each type points back to the very family object that holds it.
            Assert.Same(desk, desk.FamilyTypes[1].ParentFamily);
            Assert.Equal("A-12", familyFiles.CustomParameters.Single().Value);

            // The file is rewritten with Lamp alone; when no family keeps a type, the import
            // returns false.
            path = Write(folder, "families.xml", new XElement("FamilyFiles", new XElement("Version", "1.0"), Family("Lamp", Type("Tall", "missing.dwg"))));
            Assert.False(new RevlinkFamilyFiles().ImportFromXml(path));
        }
    }
}
