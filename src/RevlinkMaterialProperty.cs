/*
 * Holds one material asset setting (key, value, target asset property type and optional parent
 * key) and applies it to a Revit AssetProperty. SetAssetProperty picks a branch by comparing the
 * stored type, casts the given property to that class and converts the value. It assigns the value
 * only when the cast works and, on every branch except boolean, IsValidValue accepts it. Otherwise
 * it logs the property name and value and returns false.
 */
using System;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.DB;

namespace RevLink
{
    public class RevlinkMaterialProperty : RevlinkBase
    {
        public string key;
        public object value;
        /// <summary>
        /// Compared by exact equality against the asset property classes below. Any other type
        /// matches no branch, so SetAssetProperty returns false.
        /// </summary>
        public Type type;
        /// <summary>
        /// Null when no parent key is given, which is the constructor default.
        /// </summary>
        public string parentKey;

        protected override string LogID
        {
            get { return "RevlinkMaterialProperty"; }
        }

        /// <summary>
        /// For subclasses only; it leaves every field at its default.
        /// </summary>
        protected RevlinkMaterialProperty()
        {
        }

        public RevlinkMaterialProperty(string key, object value, Type type, string parentKey = null)
        {
            this.key = key;
            this.value = value;
            this.type = type;
            this.parentKey = parentKey;
        }

        public virtual bool SetAssetProperty(AssetProperty ap)
        {
            bool retVal = false;
            if (type == typeof(AssetPropertyString))
            {
                var apStr = ap as AssetPropertyString;
                // The pattern match needs the value to already be a string; no conversion is
                // tried.
                if (value is string valueStr && apStr != null && apStr.IsValidValue(valueStr))
                {
                    apStr.Value = valueStr;
                    retVal = true;
                }
            }
            else if(type == typeof(AssetPropertyDoubleArray4d))
            {
                var apVector = ap as AssetPropertyDoubleArray4d;
                // Needs a Revit DB Color, which is written into the 4d array through
                // SetValueAsColor.
                if (value is Color valueColor && apVector != null && apVector.IsValidValue(valueColor))
                {
                    apVector.SetValueAsColor(valueColor);
                    retVal = true;
                }
            }
            else if(type == typeof(AssetPropertyDouble))
            {
                var prop = ap as AssetPropertyDouble;
                var propValue = Convert.ToDouble(value);
                if (prop != null && prop.IsValidValue(propValue))
                {
                    prop.Value = propValue;
                    retVal = true;
                }
            }
            else if(type == typeof(AssetPropertyDistance))
            {
                var prop = ap as AssetPropertyDistance;
                var propValue = Convert.ToDouble(value);
                if (prop != null && prop.IsValidValue(propValue))
                {
                    prop.Value = propValue;
                    retVal = true;
                }
            }
            else if(type == typeof(AssetPropertyBoolean))
            {
                var prop = ap as AssetPropertyBoolean;
                // This branch has no IsValidValue check, so any convertible value is assigned; for
                // example, 1 becomes true.
                var propValue = Convert.ToBoolean(value);
                if(prop != null)
                {
                    prop.Value = propValue;
                    retVal = true;
                }
            }
            else if(type == typeof(AssetPropertyInteger))
            {
                var prop = ap as AssetPropertyInteger;
                var propValue = Convert.ToInt32(value);
                if (prop != null && prop.IsValidValue(propValue))
                {
                    prop.Value = propValue;
                    retVal = true;
                }
            }
            else if (type == typeof(AssetPropertyFloat))
            {
                var prop = ap as AssetPropertyFloat;
                // Convert.ToSingle narrows the value, so a double 0.1 becomes the nearest float
                // before validation.
                var propValue = Convert.ToSingle(value);
                if (prop != null && prop.IsValidValue(propValue))
                {
                    prop.Value = propValue;
                    retVal = true;
                }
            }
            if(!retVal)
            {
                // A null value or ap is logged as an empty text.
                Log(string.Format("Invalid property. Asset name: {0}, Value: {1}", ap?.Name, value));
            }
            return retVal;
        }

    }
}
