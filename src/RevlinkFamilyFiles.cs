using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace RevLink
{
    /// <summary>
    /// Root of a family files package: its families and custom parameters, read by the rules of
    /// the layout.
    /// </summary>
    public class RevlinkFamilyFiles : RevlinkVersionedXmlBase
    {
        const int FAMILY_FILES_COUNT_LIMIT = 150; // after 150 family files, Revit can no longer handle it.

        public RevlinkFamilyFiles()
        {
            FamilyList = new List<RevlinkFamily>();
        }

        public List<RevlinkFamily> FamilyList { get; protected set; }
        public bool IsOverLimit { get; protected set; }
        protected override string LogID { get { return "RevlinkFamilyFiles"; } }
        protected override string ImporterVersionString { get { return "1.0"; } }

        /// <summary>
        /// Keeps the families that have at least one type; a file with none is unreadable.
        /// </summary>
        public virtual bool ImportFromXml(string fileName)
        {
            XElement element = XElement.Load(fileName);
            IsOverLimit = false;
            FamilyList.Clear();

            if(element.Name != XName.Get("FamilyFiles")) { LogError(string.Format("Unknown xml element: {0}", element.Name)); return false; }
            if(ParseFileVersion(element) == false) { LogError("Unable to parse version info"); return false; }
            if(VersionState == FileVersionState.Incompatible || VersionState == FileVersionState.Unknown) { LogError("Incompatible file versions"); return false; }

            var customParametersElement = element.Element("CustomParameters");
            if(customParametersElement != null && ParseCustomParameters(customParametersElement) == false) { return false; }

            foreach(var familyNode in element.Elements("Family"))
            {
                var family = new RevlinkFamily();
                if(!family.ImportFromXml(familyNode, Path.GetDirectoryName(fileName), null))
                {
                    LogError("Unable to read family nodes.");
                    return false;
                }
                if(family.FamilyTypes.Count > 0) FamilyList.Add(family);
                if(!IsOverLimit) IsOverLimit = family.IsOverLimit;
            }

            if(!IsOverLimit) IsOverLimit = FamilyList.Count > FAMILY_FILES_COUNT_LIMIT;

            if(FamilyList.Count == 0) { LogError("File does not contain any families"); return false; }
            return true;
        }
    }
}
