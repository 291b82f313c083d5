using System;
using System.Xml.Linq;
using Autodesk.Revit.DB;

namespace RevLink
{
    /// <summary>
    /// One placed instance of a family type: its position, its rotation in degrees, and the native
    /// family that it may come from.
    /// </summary>
    public class RevlinkFamilyInstance : RevlinkBase
    {
        public XYZ Position { get; protected set; }
        public double Rotation { get; protected set; }
        public RevlinkNativeFamilyData NativeType { get; protected set; }
        public bool IsNativeLoaded { get; set; }
        public RevlinkFamilyType ParentType { get; set; }
        protected override string LogID { get { return "RevlinkFamilyInstance"; } }

        /// <summary>
        /// Needs a Position; a missing or unparsable Rotation is 0, and a Native element that can't
        /// be read leaves NativeType null.
        /// </summary>
        public virtual bool ImportFromXml(XElement element)
        {
            try
            {
                Position = FamilyUtilities.ImportPosition(element.Element("Position"), GetCulture(), GetNumberStyles());
            }
            catch(Exception ex)
            {
                LogError("Unable to read instance position: " + ex.Message);
                return false;
            }

            double rotation;
            Rotation = double.TryParse((string)element.Element("Rotation"), GetNumberStyles(), GetCulture(), out rotation) ? rotation : 0.0;

            var nativeElement = element.Element("Native");
            if(nativeElement != null)
            {
                var native = new RevlinkNativeFamilyData();
                try
                {
                    if(native.ImportFromXml(nativeElement)) NativeType = native;
                }
                catch(Exception ex)
                {
                    Log("Unable to read native family: " + ex.Message);
                }
            }
            return true;
        }

        public override string ToString()
        {
            return string.Format("Family: {0} Type: {1} Position: {2}", ParentType?.ParentFamily?.Name, ParentType?.Name, Position);
        }
    }
}
