/*
 * Loads a furniture layout XML file into memory: version, project and view data, material family
 * files, optional custom parameters and manufacturers, and then every family with its types and
 * instances. ImportFromXml(string) loads the file and passes the root element and the file's
 * folder on; that folder is the root for each family type's DWG path. Families are renamed so that
 * their names are unique. Families without usable types are recorded in UnloadedFamilyNames, and
 * all instances gather in one shared InstanceList. Errors added from outside collect in a set, and
 * Bound gives the XY centre of a DWG extent.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RevLink
{
    /// <summary>
    /// Holds two opposite corners as given, with no ordering of their coordinates.
    /// </summary>
    public class Bound
    {
        private XYZ p0;
        private XYZ p1;
        public Bound(XYZ p0, XYZ p1)
        {
            this.p0 = p0;
            this.p1 = p1;
        }
        public XYZ centerXY()
        {
            // Averages X and Y of the two corners and drops the height. For example, corners
            // (0,0,5) and (2,4,9) give (1,2,0).
            return new XYZ((p0.X + p1.X) / 2, (p0.Y + p1.Y) / 2, 0);
        }
        public override string ToString()
        {
            return p0.ToString() + " " + p1.ToString();
        }
    }

    public class RevlinkFurnitureLayout : RevlinkVersionedXmlBase
    {
        const int FAMILY_FILES_COUNT_LIMIT = 150; // after 150 family files, Revit can no longer handle it.

        public RevlinkFurnitureLayout()
        {
            FamilyList = new List<RevlinkFamily>();
            InstanceList = new List<RevlinkFamilyInstance>();
            ManufacturerCodeMap = new Dictionary<string, RevlinkManufacturerInfo>();
        }
        public string ProjectTitle { get; protected set; }
        public int ViewId { get; protected set; }
        public string ViewName { get; protected set; }
        public int LevelId { get; protected set; }
        public List<string> MaterialFamilies { get; protected set; }
        public Dictionary<string, string> Materials { get; protected set; }
        public List<RevlinkFamily> FamilyList { get; protected set; }
        public List<RevlinkFamilyInstance> InstanceList { get; protected set; }
        public Dictionary<string, RevlinkManufacturerInfo> ManufacturerCodeMap { get; protected set; }
        public bool IsOverLimit { get; protected set; }
        public Dictionary<string, string[]> UnloadedFamilyNames { get; protected set; }
        /// <summary>
        /// The comparer decides which errors count as equal, so an equal error added again is kept
        /// only once.
        /// </summary>
        HashSet<RevlinkError> errorList = new HashSet<RevlinkError>(new RevlinkErrorComparer());

        protected override string LogID { get { return "RevlinkFurnitureLayout"; } }
        protected override string ImporterVersionString { get { return "1.1"; } }

        public virtual bool ImportFromXml(string fileName)
        {
            XElement e = XElement.Load(fileName);
            if(e == null) { LogError("Unable to parse: " + fileName); return false; }
          
            // The folder of the layout file becomes the root for every relative DWG path in it.
            return ImportFromXml(e, Path.GetDirectoryName(fileName));
        }

        /// <summary>
        /// Lists each unloaded family name on its own line, followed by its unloaded type names,
        /// each prefixed with "- ". For example, Table with types A and B, and Lamp with null, give
        /// the lines "Table", "- A", "- B", "Lamp" and "- No types found". The dictionary is filled
        /// by ImportFromXml.
        /// </summary>
        public string GetUnloadedFamilyNames()
        {
            StringBuilder sb = new StringBuilder();
            foreach(var keyValue in UnloadedFamilyNames)
            {
                sb.AppendLine(keyValue.Key);
                if(keyValue.Value != null)
                {
                    foreach(var s in keyValue.Value)
                    {
                        sb.Append("- ");
                        sb.AppendLine(s);
                    }
                }
                else
                {
                    sb.AppendLine("- No types found");
                }
            }
            return sb.ToString();
        }

        public RevlinkError[] GetErrors()
        {
            return errorList.ToArray();
        }

        public void AddError(RevlinkError error)
        {
            errorList.Add(error);
        }

        public bool HasErrors()
        {
            return errorList.Count > 0;
        }

        protected virtual bool ParseProjectInfo(XElement parentElement)
        {
            if(parentElement == null) { LogError("Parsing empty element for project info"); return false; }
            var projectElement = parentElement.Element("Project");
            if(projectElement == null) { LogError("Unable to locate Project element"); return false; }
            ProjectTitle = (string)projectElement.Element("Title");
            // A missing title is logged but does not fail the import.
            if(string.IsNullOrEmpty(ProjectTitle)) { LogError("Can't find project title"); }

            return true;
        }

        protected virtual bool ParseViewInfo(XElement parentElement)
        {
            if(parentElement == null) { LogError("Parsing empty element for view info"); return false; }
            var viewElement = parentElement.Element("View");
            if(viewElement == null) { LogError("Unable to locate view element"); return false; }
            string idString = (string)viewElement.Element("Id");
            if(string.IsNullOrEmpty(idString)) { LogError("Unable to locate view id element"); return false; }

            int vid = 0;
            if(int.TryParse(idString, GetNumberStyles(), GetCulture(), out vid))
            {
                ViewId = vid;
            }
            else
            {
                // int.MaxValue marks an id that could not be parsed. The import stops anyway,
                // because false is returned.
                ViewId = int.MaxValue;
                LogError("Unable to parse view id"); return false;
            }

            // The name goes through CleanStringForFilename. An empty result is logged but still
            // accepted.
            ViewName = FamilyUtilities.CleanStringForFilename((string)viewElement.Element("Name"));
            if(string.IsNullOrEmpty(ViewName)) { LogError("Unable to parse view name"); }

            string levelIdString = (string)viewElement.Element("LevelId");
            if(string.IsNullOrEmpty(levelIdString)) { LogError("Unable to locate level id element"); return false; }

            int lid = 0;
            if(int.TryParse(levelIdString, GetNumberStyles(), GetCulture(), out lid))
            {
                LevelId = lid;
            }
            else
            {
                LevelId = int.MaxValue;
                LogError("Unable to parse level id"); return false;
            }

            return true;
        }

        protected virtual bool ParseMaterialFamilyInfo(XElement parentElement)
        {
            if(parentElement == null) { LogError("Parsing empty element for material families info"); return false; }
            var materialsElement = parentElement.Element("MaterialFamilies");
            // This failure is not fatal: ImportFromXml logs it and continues, and MaterialFamilies
            // is not replaced.
            if(materialsElement == null) { LogError("Unable to locate material families"); return false; }
            MaterialFamilies = new List<string>();
            var materialFamilyNodes = materialsElement.Elements("MaterialFamily");
            foreach(var materialFamilyNode in materialFamilyNodes)
            {
                // A MaterialFamily element without a File child adds a null entry.
                string fileName = (string)materialFamilyNode.Element("File");
                MaterialFamilies.Add(fileName);
            }
            return true;
        }

        private void ParseManufacturerInfo(XElement parentElement)
        {
            if(parentElement == null) { LogError("Parsing empty element for manufacturer info"); return;}
            var mfrNodes = parentElement.Elements("Manufacturer");
            foreach(var mfrNode in mfrNodes)
            {
                string code = (string)mfrNode.Element("Code");
                string title = (string)mfrNode.Element("Title");
                string desc = (string)mfrNode.Element("Description");
                // An entry missing any of the three values is skipped. A repeated code replaces
                // the earlier entry.
                if(!string.IsNullOrEmpty(code) &&
                   !string.IsNullOrEmpty(title) &&
                   !string.IsNullOrEmpty(desc))
                   {
                        ManufacturerCodeMap[code] = new RevlinkManufacturerInfo(code, title, desc);
                   }
            }
        }

        protected virtual bool ImportFromXml(XElement element, string dwgRootPath)
        {
            // Reset first, so a repeated import on this object does not keep an earlier over-limit
            // flag.
            IsOverLimit = false;

            if(element.Name != XName.Get("FurnitureLayout")) { LogError(string.Format("Unknown xml element: {0}", element.Name)); return false; }

            // Order matters here. The version must be compatible before anything else is read.
            // Project and view data are required, while material, custom parameter and
            // manufacturer data may be missing.
            if(ParseFileVersion(element) == false) { LogError("Unable to parse version info"); return false; }
            if(VersionState == FileVersionState.Incompatible || VersionState == FileVersionState.Unknown) { LogError("Incompatible file versions"); return false; }

            if(ParseProjectInfo(element) == false) { LogError("Unable to parse project info"); return false; }
            if(ParseViewInfo(element) == false) { LogError("Unable to parse view info"); return false; }

            var materialInfoFlag = ParseMaterialFamilyInfo(element);
            if(materialInfoFlag == false) 
            { 
                LogError("Could not find any material family info"); 
            }

            var customParametersElement = element.Element("CustomParameters");
            if(customParametersElement != null)
            {
                // Custom parameters are optional, but when they are present and fail to parse, the
                // whole import fails.
                if(ParseCustomParameters(customParametersElement) == false) { return false; }
            }

            var manufacturerParentElement = element.Element("Manufacturers");
            if(manufacturerParentElement != null) { ParseManufacturerInfo(manufacturerParentElement); }

            // A fresh dictionary is made on each import. Its keys are the renamed family names,
            // which are unique, so Add never meets a duplicate.
            UnloadedFamilyNames = new Dictionary<string, string[]>();
            // Both lists are cleared, so a second import on the same object keeps nothing of the
            // first.
            InstanceList.Clear();
            FamilyList.Clear();
            var familyNodes = element.Elements("Family");
            // Maps each name in use to the last number suffix tried for it as a base, so a later
            // duplicate of that base starts counting after that number.
            var familyNameMap = new Dictionary<string, uint>();
            foreach(var familyNode in familyNodes)
            {
                RevlinkFamily family = new RevlinkFamily();

                // InstanceList is passed to every family, so the instances of all families end up
                // in one list.
                if(family.ImportFromXml(familyNode, dwgRootPath, InstanceList))
                {
                    // family instance naming convention
                    // naming the same family - family file name is change by adding instance count to the end
                    // for example, family name "Table" is being used 3 times. for the 2nd and 3rd time that the family is being imported, the family name used becomes "Table 2" and "Table 3"

                    uint familyInstCount = 0;
                    // Renames repeated family names so each one is unique. The first "Table" keeps
                    // its name, and later ones become "Table 2", "Table 3" and so on, passing over
                    // names that are already taken, such as another family's own "Table 2".
                    if(familyNameMap.TryGetValue(family.Name, out familyInstCount))
                    {
                        var familyName = family.Name;
                        while(familyNameMap.ContainsKey(familyName))
                        {
                            // For example, with "Table" stored as 1, the second "Table" tries
                            // "Table 2". If that name is free, the map gets Table=2 and "Table
                            // 2"=1. A third "Table" then starts from 2 and gets "Table 3".
                            familyInstCount += 1;
                            familyName = string.Format("{0} {1}", family.Name, familyInstCount);
                        }
                        // Stores the suffix just used, so the next duplicate of this base name
                        // does not retry the same names.
                        familyNameMap[family.Name] = familyInstCount;
                        familyNameMap.Add(familyName, 1);
                        family.Name = familyName;
                    }
                    else
                    {
                        familyNameMap.Add(family.Name, 1);
                    }


                    // A family with some unloaded types is listed with those type names. A family
                    // with no types at all is listed with null, which GetUnloadedFamilyNames shows
                    // as "No types found".
                    if(family.UnloadedTypeNames.Length > 0)
                    {
                        UnloadedFamilyNames.Add(family.Name, family.UnloadedTypeNames);
                    }
                    else if(family.FamilyTypes.Count == 0)
                    {
                        UnloadedFamilyNames.Add(family.Name, null);
                    }

                    // Only families with at least one type go into FamilyList, so a family can
                    // appear both here and among the unloaded names.
                    if(family.FamilyTypes.Count > 0)
                    {
                        FamilyList.Add(family);
                    }
                }
                else
                {
                    LogError("Unable to read family nodes.");
                    // One unreadable family stops the whole import, and families read before it
                    // stay in FamilyList.
                    return false;
                }

                // Once any family reports over limit, the flag stays true.
                if(!IsOverLimit) 
                    IsOverLimit = family.IsOverLimit;
            }

            // The layout is also over limit when more families than FAMILY_FILES_COUNT_LIMIT were
            // kept: 151 families set the flag, 150 do not.
            if(!IsOverLimit)
                IsOverLimit = FamilyList.Count > FAMILY_FILES_COUNT_LIMIT;

            // Should there be at least a single object for import?
            if(FamilyList.Count == 0 && UnloadedFamilyNames.Count == 0 && InstanceList.Count == 0)
            {
                // The import fails here only when nothing at all was found: no families, no
                // unloaded names and no instances.
                LogError("Project does not contain any families");
                return false;
            }

            return true;
        }
    }

    public class RevlinkManufacturerInfo
    {
        public RevlinkManufacturerInfo(string code, string title, string desc)
        {
            Code = code;
            Title = title;
            Description = desc;
        }
        public string Code { get; set;}
        public string Title { get; set;}
        public string Description { get; set;}
    }
}
