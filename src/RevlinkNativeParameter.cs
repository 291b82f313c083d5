/*
 * Reads one native parameter definition from a Parameter XML element and keeps its name, its Revit
 * spec type and a value typed to match that spec. ImportFromXml fills these only for the four type
 * strings it knows. The typed getters return a sentinel (null, int.MaxValue or double.MaxValue)
 * when the stored value is not of the requested kind.
 */
using System.Globalization;
using System.Xml.Linq;
using Autodesk.Revit.DB;

namespace RevLink
{
    public class RevlinkNativeParameter
    {
        public string Name { get; set; }
        //A SpecTypeId.* value defines parameter type.
        /* SpecTypeId.Material = material  */
        /* SpecTypeId.Boolean.YesNo = YesNo*/
        /* SpecTypeId.Length = length*/
        /* SpecTypeId.String.Text = 3*/
        public ForgeTypeId ParameterType { get; set; }
        /// <summary>
        /// Holds a string for material and text, an int for yes/no, and a double for length. It
        /// stays null when the value fails to parse.
        /// </summary>
        private object value;

        public virtual bool ImportFromXml(XElement element)
        {
            // Returns false for any other element name, a missing or empty Key, Type or Value
            // child, or an unknown type string. Name is only set once all three children are
            // present.
            if (element.Name == "Parameter")
            {
                string strkey = (string)element.Element(XName.Get("Key"));
                string strType = (string)element.Element(XName.Get("Type"));
                string strValue = (string)element.Element("Value");
                if (!string.IsNullOrEmpty(strkey) && !string.IsNullOrEmpty(strType) && !string.IsNullOrEmpty(strValue))
                {
                    Name = strkey;
                    // Lowercasing makes the match case-insensitive, so "YesNo" and "LENGTH" are
                    // both accepted.
                    strType = strType.ToLower();

                    if (strType == "material")
                    {
                        ParameterType = SpecTypeId.Reference.Material;
                        value = strValue;
                        return true;
                    }
                    else if (strType == "yesno")
                    {
                        ParameterType = SpecTypeId.Boolean.YesNo;
                        int tempVal = 0;
                        //0-false,1-true
                        if (int.TryParse(strValue, out tempVal))
                        {
                            // Only 1 is stored as 1; "0", "2" and "-1" all store 0. Text such as
                            // "true" fails to parse, leaves value null and still returns true, so
                            // GetValueAsInt then gives int.MaxValue.
                            value = tempVal == 1 ? (int)1 : (int)0;
                        }
                        return true;
                    }
                    else if (strType == "length")
                    {
                        ParameterType = SpecTypeId.Length;
                        // Because AllowThousands is set, "1,250.5" parses to 1250.5.
                        double pipeDimensionLength = 0.0;
                        // Parsed with the invariant culture, as the family data is. A value that
                        // fails to parse leaves value null while the method still returns true.
                        if (double.TryParse(strValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out pipeDimensionLength))
                        {
                            value = pipeDimensionLength;
                        }
                        return true;
                    }
                    else if (strType == "3")
                    {
                        ParameterType = SpecTypeId.String.Text;
                        value = strValue;
                        return true;
                    }
                }
            }
            return false;
        }

        public string GetValueAsString()
        {
            // The as cast returns null when the stored value is an int or a double.
            return value as string;
        }
        public int GetValueAsInt()
        {
            if (value is int)
            {
                return (int)value;
            }
            // int.MaxValue is the sentinel for a value that is not an int, so callers must compare
            // against it.
            return int.MaxValue;
        }
        public double GetValueAsDouble()
        {
            if (value is double)
            {
                return (double)value;
            }
            // double.MaxValue is the sentinel for a value that is not a double.
            return double.MaxValue;
        }


    }
}
