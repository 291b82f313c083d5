using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace RevLink
{
    /// <summary>
    /// Parsed form of one Family XML node: its name and the types that could be read; the names of
    /// the types that could not are kept in UnloadedTypeNames.
    /// </summary>
    public class RevlinkFamily : RevlinkBase
    {
        // Above this many bytes of drawings, importing gets slow.
        const long DWG_SIZE_LIMIT = 10 * 1024 * 1024;

        public RevlinkFamily()
        {
            FamilyTypes = new List<RevlinkFamilyType>();
            UnloadedTypeNames = new string[0];
        }

        public string Name { get; set; }
        public List<RevlinkFamilyType> FamilyTypes { get; protected set; }
        public string[] UnloadedTypeNames { get; protected set; }
        public bool IsOverLimit { get; protected set; }
        protected override string LogID { get { return "RevlinkFamily"; } }

        /// <summary>
        /// Fails only when the family has no name; each type that can't be read is listed instead.
        /// </summary>
        public virtual bool ImportFromXml(XElement element, string dwgRootPath, ICollection<RevlinkFamilyInstance> instances)
        {
            Name = ((string)element.Element("Name"))?.Trim();
            if(string.IsNullOrEmpty(Name)) { LogError("Unable to locate family name"); return false; }

            var unloadedTypeNames = new List<string>();
            long dwgSize = 0;
            foreach(var typeNode in element.Elements("FamilyType"))
            {
                var familyType = new RevlinkFamilyType();
                if(familyType.ImportFromXml(typeNode, dwgRootPath, instances))
                {
                    familyType.ParentFamily = this;
                    FamilyTypes.Add(familyType);
                    dwgSize += new FileInfo(familyType.DwgPath).Length;
                }
                else
                {
                    Log(string.Format("Unable to read type {0} of family {1}", familyType.Name, Name));
                    unloadedTypeNames.Add(familyType.Name);
                }
            }

            UnloadedTypeNames = unloadedTypeNames.ToArray();
            IsOverLimit = dwgSize > DWG_SIZE_LIMIT;
            return true;
        }
    }
}
