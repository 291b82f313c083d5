using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;

namespace RevLink
{
    /// <summary>
    /// Shared family helpers, and the marks that tell what came from the layout program.
    /// </summary>
    public static class FamilyUtilities
    {
        /// <summary>The text type parameter that every generated family carries.</summary>
        public const string ExportedFromParameterName = "Exported From";
        public const string ExportedFromParameterValue = "CET";
        /// <summary>The Comments text of every native instance that the layout import places.</summary>
        public const string NativeInstanceMarker = "Imported from CET";

        /// <summary>
        /// Reads an element with X, Y and Z children; throws when the element or a coordinate is
        /// missing or does not parse.
        /// </summary>
        public static XYZ ImportPosition(XElement element, CultureInfo culture, NumberStyles styles)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            double Coordinate(string name)
            {
                string text = (string)element.Element(name);
                if (!double.TryParse(text, styles, culture, out double value))
                    throw new FormatException($"Unable to parse {name} of {element.Name}");
                return value;
            }
            return new XYZ(Coordinate("X"), Coordinate("Y"), Coordinate("Z"));
        }

        public static string CleanStringForFilename(string text)
        {
            if (text == null) return null;
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' });
            return new string(text.Where(c => !invalid.Contains(c)).ToArray());
        }

        public static bool HasFamilyName(Document doc, string name)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Family)).Any(f => f.Name == name);
        }

        public static IEnumerable<ImportInstance> GetImportInstances(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>();
        }

        public static bool HasExportedFromParameter(FamilySymbol symbol)
        {
            return symbol.LookupParameter(ExportedFromParameterName) != null;
        }

        public static bool IsNativeInstanceFromCET(FamilyInstance instance)
        {
            return instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() == NativeInstanceMarker;
        }

        public static bool IsImportedFromCET(FamilyInstance instance, ElementId levelId)
        {
            return instance.LevelId == levelId && (HasExportedFromParameter(instance.Symbol) || IsNativeInstanceFromCET(instance));
        }
    }
}
