/*
 * Base for versioned XML readers. It parses a Version element and classifies the file against the
 * importer's own version, and it parses a list of custom parameter entries. ParseFileVersion sets
 * FileVersion and then calls UpdateVersionState, so VersionState is only refreshed when a version
 * was actually parsed. Both parsers log through the base class and return false on the first
 * problem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RevLink
{

    public abstract class RevlinkVersionedXmlBase : RevlinkBase
    {
        /// <summary>
        /// Must be a string System.Version can parse, such as "2.3"; otherwise the constructor in
        /// UpdateVersionState throws.
        /// </summary>
        protected abstract string ImporterVersionString {get;}

        public System.Version FileVersion { get; protected set; }
        public FileVersionState VersionState { get; protected set; }
        public RevlinkCustomParameter[] CustomParameters { get; protected set; }
        /// <summary>
        /// Only major and minor are compared. With importer 2.3, file 3.0 is Incompatible and 2.5
        /// is Higher; 2.3, 2.1 and 1.9 are Compatible; 0.0 and a missing version are Unknown.
        /// </summary>
        public virtual FileVersionState UpdateVersionState()
        {
            var importerVersion = new System.Version(ImporterVersionString);
            VersionState = FileVersionState.Unknown;
            if(FileVersion == null)
            {
                //Old files don't have a version number
                VersionState = FileVersionState.Unknown;
            }
            else if(FileVersion.Major == 0 && FileVersion.Minor == 0)
            {
                //If the file does have a version, but it hasn't been set, allow the import
                //If this extension is not backwards compatible, set this to incompatible
                VersionState = FileVersionState.Unknown;
            }
            else if(FileVersion.Major > importerVersion.Major)
            {
                VersionState = FileVersionState.Incompatible;
            }
            else if(FileVersion.Major == importerVersion.Major && FileVersion.Minor > importerVersion.Minor)
            {
                VersionState = FileVersionState.Higher;
            }
            else
            {
                VersionState = FileVersionState.Compatible;
            }

            // Every state except Compatible is logged together with both versions.
            if(VersionState != FileVersionState.Compatible)
            {
                if (FileVersion == null)
                {
                    Log(string.Format("File version: none Importer Version: {0}", ImporterVersionString));
                }
                else
                {
                    Log(string.Format("File version: {0}.{1} Importer Version: {2}", FileVersion.Major, FileVersion.Minor, ImporterVersionString));
                }
            }

            return VersionState;
        }
        protected virtual bool ParseFileVersion(XElement parentElement)
        {
            // Cleared first so every failure path below leaves FileVersion null. VersionState is
            // not updated on those paths and keeps its earlier value.
            FileVersion = null;
            if (parentElement == null)
            {
                LogError("Parsing empty element for version info");
                return false;
            }

            string strVersion = (string)parentElement.Element("Version");
            if (strVersion == null)
            {
                LogError("Unable to locate version element");
                return false;
            }

            System.Version ver;
            // Version.TryParse needs at least major.minor, so "2" fails here while "2.3" and
            // "2.3.1" parse.
            if (!System.Version.TryParse(strVersion, out ver))
            {
                LogError("Unable to parse version info");
                return false;
            }

            FileVersion = ver;
            UpdateVersionState();

            return true;
        }

        protected bool ParseCustomParameters(XElement parentElement)
        {
            // A null parent returns before CustomParameters is reset, so any earlier value is
            // kept.
            if(parentElement == null) { LogError("Parsing empty element for custom parameters"); return false; }
            CustomParameters = null;
            List<RevlinkCustomParameter> parameters = new List<RevlinkCustomParameter>();
            var parameterNodes = parentElement.Elements("Parameter");
            foreach(var paramNode in parameterNodes)
            {
                string key = (string)paramNode.Element("Key");
                // The first bad entry stops parsing and returns false with CustomParameters null,
                // dropping any entries already read.
                if(string.IsNullOrEmpty(key)) { LogError("Unable to parse key string for custom parameters"); return false; }
                string value = (string)paramNode.Element("Value");
                if(string.IsNullOrEmpty(value)) { LogError("Unable to parse value string for custom parameters"); return false; }
                string typeString = (string)paramNode.Element("Type");
                if(string.IsNullOrEmpty(typeString)) { LogError("Unable to parse type string for custom parameters"); return false; }

                CustomParameterType type;
                // Enum.TryParse is case-sensitive here and also accepts numeric strings.
                if(Enum.TryParse(typeString, out type) == false)
                {
                    LogError("Unable to parse type data for custom parameters"); return false;
                }

                var p = new RevlinkCustomParameter(type, key, value);
                parameters.Add(p);
            }

            // With no Parameter children, the method returns true but CustomParameters stays null
            // rather than becoming an empty array.
            if(parameters.Any()) { CustomParameters = parameters.ToArray(); }
            return true;
        }
    }
}
