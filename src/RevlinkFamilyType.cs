/*
 * Reads one family type from a FamilyType XML element: its name, the DWG file path resolved
 * against a root folder, an optional bounding box, descriptive parameters and the instances placed
 * with it. ImportFromXml has to run first, because it fills every imported property, while
 * RevitSymbol, RevitFamilyType and ParentFamily are set by outside callers. Each imported instance
 * points back to this type through ParentType. HasAnyNonNativeInstance then reports over the
 * instance list that the import built.
 */
using Autodesk.Revit.DB;
using System;
using System.IO;
using System.Windows;
using System.Xml.Linq;

namespace RevLink
{
    public class RevlinkFamilyType : RevlinkBase
    {
        public RevlinkFamilyType()
        {
            FamilyInstances = new System.Collections.Generic.List<RevlinkFamilyInstance>();
        }

        public System.Collections.Generic.List<RevlinkFamilyInstance> FamilyInstances { get; protected set; }
        public string Name { get; set; } // Equivalent to revit family type
        public string DwgPath { get; protected set; }
        public Bound DwgBound { get; protected set; }
        public string ModelText { get; protected set; }
        public string ManufacturerText { get; protected set; }
        public string DescriptionText { get; protected set; }
        public double CostValue { get; protected set; }
        public string PartListText { get; protected set; }
        public string UrlText { get; protected set; }
        protected override string LogID { get { return "RevlinkFamilyType"; } }
        public FamilySymbol RevitSymbol { get; set; }
        public FamilyType RevitFamilyType { get; set; }
        public RevlinkFamily ParentFamily { get; set; }

        public virtual bool ImportFromXml(XElement element, string dwgRootPath, System.Collections.Generic.ICollection<RevlinkFamilyInstance> instances = null)
        {
            // An element with another name is skipped rather than failed: the method returns true
            // and sets nothing.
            if(element.Name != XName.Get("FamilyType")) return true;

            Name = (string)element.Element("Name");
            if(Name != null) Name = Name.Trim();

            var dwgElement = element.Element("Dwg");
            if(dwgElement == null) { LogError("Unable to locate dwg element"); return false; }

            DwgPath = (string)dwgElement.Element("Path");
            if(string.IsNullOrEmpty(DwgPath)) { LogError("Unable to locate dwg path"); return false; }
            // The XML path is taken as relative and joined to dwgRootPath with the platform
            // separator, so Validate checks the joined path.
            DwgPath = dwgRootPath + Path.DirectorySeparatorChar + DwgPath;
            
            var dwgBoundElement = dwgElement.Element("Bound");
            if(dwgBoundElement != null)
            {
                try
                {
                    var p0 = FamilyUtilities.ImportPosition(dwgBoundElement.Element("P0"), GetCulture(), GetNumberStyles());
                    var p1 = FamilyUtilities.ImportPosition(dwgBoundElement.Element("P1"), GetCulture(), GetNumberStyles());

                    DwgBound = new Bound(p0, p1);
                }
                catch(Exception ex)
                {
                    // A bad or missing corner only logs here. DwgBound stays unset and the import
                    // goes on.
                    Log("ImportFromXml() - Exception: " + ex.ToString());
                }

                if(DwgBound != null)
                {
                    Log(DwgBound.ToString());
                }
            }

            // This runs after the path is built, so a type whose DWG file is absent on disk is
            // rejected before its parameters or instances are read.
            if(Validate() == false)
            {
                Log("Family type not validated");
                return false;
            }

            var parameterNode = element.Element("FamilyParameters");
            if(parameterNode != null)
            {
                ModelText = (string)parameterNode.Element("Model");
                ManufacturerText = (string)parameterNode.Element("Manufacturer");
                DescriptionText = (string)parameterNode.Element("Description");
                string costString = (string)parameterNode.Element("Cost");
                if(!string.IsNullOrEmpty(costString))
                {
                    double c = 0.0;
                    // The cost is parsed with the same culture and number styles as the bound
                    // positions. An unparsable cost keeps CostValue unchanged, which is 0 on a new
                    // object.
                    if(double.TryParse(costString, GetNumberStyles(), GetCulture(), out c))
                    {
                        CostValue = c;
                    }
                    else
                    {
                        Log(string.Format("Unable to parse cost parameter for {0}", Name));
                    }
                }
                PartListText = (string)parameterNode.Element("PartId");
                UrlText = (string)parameterNode.Element("Url");
            }

            var instanceNodes = element.Elements("FamilyInstance");
            if(instanceNodes != null)
            {
                foreach(var instanceNode in instanceNodes)
                {
                    var instance = new RevlinkFamilyInstance();

                    // An instance whose own import fails is dropped with no log here.
                    if(instance.ImportFromXml(instanceNode))
                    {
                        // Every instance read from XML starts as not native-loaded, which is what
                        // HasAnyNonNativeInstance checks.
                        instance.IsNativeLoaded = false;

                        // The caller's shared collection gets only instances that have a
                        // NativeType, while this type's own list keeps them all.
                        if(instance.NativeType != null && instances != null) instances.Add(instance);
                        FamilyInstances.Add(instance);

                        instance.ParentType = this;
                    }
                }
            }

            return true;
        }

        public bool HasAnyNonNativeInstance()
        {
            // True when at least one instance still has IsNativeLoaded false. An empty list gives
            // false.
            return FamilyInstances.Exists(x => { return x.IsNativeLoaded == false; });
        }

        private bool Validate()
        {
            // The name check comes first, so a missing name is reported even when the path is
            // fine.
            if(string.IsNullOrEmpty(Name)) { Log("Family type name is empty"); return false; }
            if(string.IsNullOrEmpty(DwgPath)) { Log("No dwg path for family type " + Name); return false; }
            if(System.IO.File.Exists(DwgPath) == false) { Log(string.Format("Unable to read Dwg file {0}", DwgPath)); return false; }
          
            return true;
        }
    }
}
