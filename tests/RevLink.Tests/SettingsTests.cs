/*
 * Tests for RevlinkSettings and Globals.AcceptFamilyCategory. The first saves settings, changes
 * them in memory and reloads them from the file, restoring the user's values afterwards; the
 * second lists which project categories are accepted for families.
 */
using System.Linq;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Xunit;

namespace RevLink.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsAreReadBackFromTheFile()
        {
            // The current values are captured so the finally block can restore and save them
            // again, leaving the settings file as the test found it even when an assertion fails.
            var (category, location) = (RevlinkSettings.DefaultCategoryName, RevlinkSettings.CustomisedFamilyLocation);
            try
            {
                RevlinkSettings.DefaultCategoryName = "Casework";
                RevlinkSettings.CustomisedFamilyLocation = "/families/native";
                RevlinkSettings.Save();
                // Overwriting the in-memory values before Load means the assertions pass only if
                // Load really reads the file.
                RevlinkSettings.DefaultCategoryName = "Generic Models";
                RevlinkSettings.CustomisedFamilyLocation = string.Empty;

                RevlinkSettings.Load();

                Assert.Equal("Casework", RevlinkSettings.DefaultCategoryName);
                Assert.Equal("/families/native", RevlinkSettings.CustomisedFamilyLocation);
            }
            finally
            {
                RevlinkSettings.DefaultCategoryName = category;
                RevlinkSettings.CustomisedFamilyLocation = location;
                RevlinkSettings.Save();
            }
        }

        [Fact]
        public void FamilyCategoriesAreThoseThatTakeParametersAndMaterialsAndAreUncutOrFurniture()
        {
            var doc = StandInHost.StartWithProject("Office", TestFolder.Create()).ActiveUIDocument.Document;

            var accepted = doc.Settings.Categories.Where(c => Globals.AcceptFamilyCategory(doc, c)).Select(c => c.Name).OrderBy(n => n);

            // Walls are cuttable, Lines take no bound parameters, Levels are read-only.
            Assert.Equal(new[] { "Casework", "Furniture", "Furniture Systems", "Generic Models", "Specialty Equipment" }, accepted);
        }
    }
}
