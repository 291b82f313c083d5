/*
 * Runs TestMaterialsCommand three times on one project and checks its results. The first run must
 * add AB_BROWNBRICK with a set colour and a diffuse bitmap in its own appearance asset, leaving
 * the first material's asset untouched. The second run must add another material of that name, and
 * the third must still succeed once the first material has no appearance asset.
 */
using System.Linq;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using RevLink.TestCommands;
using Xunit;

namespace RevLink.Tests
{
    public class TestMaterialsCommandTests
    {
        [Fact]
        public void ExecuteAddsTheSampleMaterialWithItsOwnAppearanceOnEveryRun()
        {
            var uiApp = StandInHost.StartWithProject("Office", TestFolder.Create());
            var doc = uiApp.ActiveUIDocument.Document;
            string message = null;

            Assert.Equal(Result.Succeeded, new TestMaterialsCommand().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet()));

            var materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
            var brick = materials.Single(m => m.Name == "AB_BROWNBRICK");
            Assert.Equal((100, 214, 79), (brick.Color.Red, brick.Color.Green, brick.Color.Blue));
            var asset = ((AppearanceAssetElement)doc.GetElement(brick.AppearanceAssetId)).GetRenderingAsset();
            var diffuse = (AssetPropertyDoubleArray4d)asset.FindByName("generic_diffuse");
            var bitmap = diffuse.GetSingleConnectedAsset();
            Assert.Equal(@"C:\dwg\brick.jpg", ((AssetPropertyString)bitmap.FindByName("unifiedbitmap_Bitmap")).Value);
            Assert.Equal(70.0, ((AssetPropertyDouble)bitmap.FindByName("texture_WAngle")).Value);
            Assert.Equal(0.77, ((AssetPropertyDouble)bitmap.FindByName("unifiedbitmap_RGBAmount")).Value);
            // The source material keeps its own appearance.
            var source = materials.First();
            var sourceAsset = ((AppearanceAssetElement)doc.GetElement(source.AppearanceAssetId)).GetRenderingAsset();
            Assert.Null(sourceAsset.FindByName("generic_diffuse").GetSingleConnectedAsset());

            // A second run adds another sample material beside the first.
            Assert.Equal(Result.Succeeded, new TestMaterialsCommand().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet()));
            // StartsWith is used because the second material's name need not equal the first.
            Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().Count(m => m.Name.StartsWith("AB_BROWNBRICK")));

            // A first material without an appearance asset is passed over as the template.
            source.AppearanceAssetId = ElementId.InvalidElementId;
            // Only the command's result is checked for this run.
            Assert.Equal(Result.Succeeded, new TestMaterialsCommand().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet()));
        }
    }
}
