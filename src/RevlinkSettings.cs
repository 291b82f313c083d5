using System;
using System.IO;
using System.Xml.Linq;

namespace RevLink
{
    /// <summary>
    /// The user's settings, kept in a small file in the RevLink folder under local application
    /// data; read on first use and written when the settings dialog saves.
    /// </summary>
    public static class RevlinkSettings
    {
        private static bool isLoaded;
        private static string defaultCategoryName;
        private static string customisedFamilyLocation;

        /// <summary>The category that imported families get.</summary>
        public static string DefaultCategoryName
        {
            get { EnsureLoaded(); return defaultCategoryName; }
            set { EnsureLoaded(); defaultCategoryName = value; }
        }

        /// <summary>A folder of native family files that replaces the package's own; empty when unset.</summary>
        public static string CustomisedFamilyLocation
        {
            get { EnsureLoaded(); return customisedFamilyLocation; }
            set { EnsureLoaded(); customisedFamilyLocation = value; }
        }

        private static string SettingsFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevLink", "settings.xml");

        private static void EnsureLoaded()
        {
            if (!isLoaded) Load();
        }

        /// <summary>Reads the settings file; what it lacks keeps its default.</summary>
        public static void Load()
        {
            isLoaded = true;
            defaultCategoryName = "Furniture";
            customisedFamilyLocation = string.Empty;
            try
            {
                if (!File.Exists(SettingsFilePath)) return;
                var root = XElement.Load(SettingsFilePath);
                defaultCategoryName = (string)root.Element("DefaultCategoryName") ?? defaultCategoryName;
                customisedFamilyLocation = (string)root.Element("CustomisedFamilyLocation") ?? customisedFamilyLocation;
            }
            catch (Exception ex)
            {
                RevitDebug.FileLogger.Log("Unable to read settings: " + ex.Message);
            }
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
            new XElement("Settings",
                new XElement("DefaultCategoryName", DefaultCategoryName),
                new XElement("CustomisedFamilyLocation", CustomisedFamilyLocation)).Save(SettingsFilePath);
        }
    }
}
