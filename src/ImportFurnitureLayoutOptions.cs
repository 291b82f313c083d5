using Autodesk.Revit.DB;

namespace RevLink
{
    /// <summary>
    /// What the Import Layout command gathers before the importer places the layout.
    /// </summary>
    public class ImportFurnitureLayoutOptions
    {
        public string FamilyTemplateFilePath { get; set; }
        public string FamilyTemporaryPath { get; set; }
        /// <summary>A folder of native family files set from the settings; else they are looked up in ImportTempFolder.</summary>
        public string NativeRevitFamilyPath { get; set; }
        public string ImportFilePath { get; set; }
        public string ImportTempFolder { get; set; }
        public string ImportXmlPath { get; set; }
        public bool IsOverLimitOk { get; set; }
        public Document ImportDoc { get; set; }
        public View ImportFloor { get; set; }
        public bool RemoveAllInstances { get; set; }
        public Category DefaultCategory { get; set; }
    }
}
