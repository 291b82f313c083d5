/*
 * Exports views of a project opened through StandInHost with FloorPlanExporter, unzips each .cmrfp
 * with ZipUnzip and reads floorPlan.xml next to the view's floorPlan-<name>.dwg drawing. The first
 * test checks the XML fields for the active floor plan and for an added 3D view. The second checks
 * that a failing export or zip returns false.
 */
using System.IO;
using System.Xml.Linq;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Xunit;

namespace RevLink.Tests
{
    public class FloorPlanExporterTests
    {
        /// <summary>
        /// Names the archive and the unpack folder after the view, so the plan and the 3D view
        /// unpack side by side in one test folder.
        /// </summary>
        private static XElement ExportAndUnpack(View view, string folder)
        {
            var target = Path.Combine(folder, view.Name + ".cmrfp");
            Assert.True(new FloorPlanExporter().Export(target, view));
            var unpacked = Path.Combine(folder, "unpacked-" + view.Name);
            Assert.True(ZipUnzip.Unzip(target, unpacked));
            Assert.True(File.Exists(Path.Combine(unpacked, $"floorPlan-{view.Name}.dwg")));
            return XElement.Load(Path.Combine(unpacked, "floorPlan.xml"));
        }

        [Fact]
        public void ExportPacksTheDrawingAndTheXmlOfAFloorPlanAndOfA3DView()
        {
            var folder = TestFolder.Create();
            var uiApp = StandInHost.StartWithProject("Office", folder);
            var plan = uiApp.ActiveUIDocument.ActiveView;

            var xml = ExportAndUnpack(plan, folder);
            Assert.Equal("1.0", (string)xml.Element("Version"));
            Assert.Equal("Office", (string)xml.Element("Project").Element("Title"));
            var view = xml.Element("View");
            Assert.Equal(plan.Id.Value, (long)view.Element("Id"));
            Assert.Equal("Level 1", (string)view.Element("Name"));
            Assert.Equal(plan.GenLevel.Id.Value, (long)view.Element("LevelId"));
            Assert.Equal("floorPlan-Level 1.dwg", (string)xml.Element("Dwg").Element("Path"));

            // The box spans z -2 to 4 around an origin moved up by 10; the expected elevation 8.0
            // is 10 + (-2), the box's lowest point in model space.
            var box = new BoundingBoxXYZ { Min = new XYZ(0, 0, -2), Max = new XYZ(20, 20, 4), Transform = Transform.CreateTranslation(new XYZ(0, 0, 10)) };
            var view3D = StandInHost.AddView3D(plan.Document, "Section", box);
            view = ExportAndUnpack(view3D, folder).Element("View");
            // The 3D view's LevelId is expected as 0, where the plan wrote its level's id.
            Assert.Equal(0, (int)view.Element("LevelId"));
            Assert.True((bool)view.Element("Is3DView"));
            Assert.Equal(8.0, (double)view.Element("Elevation"));
        }

        [Fact]
        public void AFailedExportOrZipIsReportedAndAFailedZipKeepsTheExportedFiles()
        {
            var folder = TestFolder.Create();
            var plan = StandInHost.StartWithProject("Office", folder).ActiveUIDocument.ActiveView;
            // The slash makes the drawing's file name a path into a folder that isn't there.
            plan.Name = "Level 1/Mezzanine";
            var target = Path.Combine(folder, "plan.cmrfp");
            // Export returns false and leaves no archive behind.
            Assert.False(new FloorPlanExporter().Export(target, plan));
            Assert.False(File.Exists(target));

            // 7-Zip can't write an archive over a folder.
            var content = Directory.CreateDirectory(Path.Combine(folder, "content")).FullName;
            File.WriteAllText(Path.Combine(content, "floorPlan.xml"), "<FloorPlan/>");
            // The target is an existing folder named like an archive, so Zip returns false; the
            // content folder's file is still there afterwards.
            Assert.False(ZipUnzip.Zip(content, Directory.CreateDirectory(Path.Combine(folder, "folder.cmrfp")).FullName));
            Assert.True(File.Exists(Path.Combine(content, "floorPlan.xml")));
        }
    }
}
