/*
 * Defines error records that each carry a display message, a fixed group label and, for some
 * kinds, a manufacturer code and URL. Each concrete class builds its message in the constructor
 * and returns it from GetMessage, which ToString also returns. Equality defaults to comparing
 * messages, while the family-file and material errors compare only the path or material name, with
 * a matching hash. RevlinkErrorComparer also requires the same runtime type, so a hash set or
 * Distinct using it keeps different error kinds apart even when their messages match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitDebug;

namespace RevLink
{
    public class RevlinkAddInstanceError : RevlinkError
    {
        string instanceMessage;

        public RevlinkAddInstanceError(RevlinkFamilyInstance instance)
        {
            // The instance text is captured once here, so later changes to the instance do not
            // change the message, and a null instance throws at construction.
            instanceMessage = instance.ToString();
        }

        /// <summary>
        /// The label is the same for every instance of a class, so errors can be grouped by kind.
        /// </summary>
        public override string GroupKey
        {
            get { return "Unable to add instance"; }
        }

        public override string GetMessage()
        {
            return instanceMessage;
        }
    }

    public abstract class RevlinkError
    {
        public RevlinkError()
        {

        }

        public abstract string GroupKey { get; }

        /// <summary>
        /// Only the subclasses that receive a manufacturer code set this; the others leave it null.
        /// </summary>
        public string ManufacturerCode { get; protected set; }

        public override string ToString()
        {
            return GetMessage();
        }

        public abstract String GetMessage();

        /// <summary>
        /// This is a new virtual overload, not an override of Equals(object), so callers that use
        /// the object overload without RevlinkErrorComparer compare by reference.
        /// </summary>
        public virtual bool Equals(RevlinkError x)
        {
            return (x != null) && (x.GetMessage() == this.GetMessage());
        }

        public override int GetHashCode()
        {
            // The hash follows the message to stay consistent with the message-based Equals; a
            // null message throws here.
            return this.GetMessage().GetHashCode();
        }
    }

    public class RevlinkErrorComparer : IEqualityComparer<RevlinkError>
    {
        public bool Equals(RevlinkError x, RevlinkError y)
        {
            // The type check separates kinds whose messages coincide: a
            // RevlinkParameterUndefinedValueError and a RevlinkParameterNotFoundError built from
            // the same three arguments have identical text but are unequal here. A null x or y
            // throws.
            return (x.GetType() == y.GetType() && x.Equals(y));
        }

        public int GetHashCode(RevlinkError obj)
        {
            return obj.GetHashCode();
        }
    }

    public class RevlinkFamilyFileVersionError : RevlinkError
    {
        string familyFilePath;

        /// <summary>
        /// The URL plays no part in the message or in equality.
        /// </summary>
        public string FamilyUrl { get; protected set; }

        public override string GroupKey
        {
            get { return "Family Files from newer version of Revit"; }
        }

        public override string GetMessage()
        {
            return familyFilePath;
        }

        public RevlinkFamilyFileVersionError(string path, string familyUrl, string manufacturerCode)
        {
            familyFilePath = path;
            this.FamilyUrl = familyUrl;
            this.ManufacturerCode = manufacturerCode;
        }

        /// <summary>
        /// Only the path counts, so two errors for one path with different URLs or manufacturer
        /// codes are treated as duplicates.
        /// </summary>
        public override bool Equals(RevlinkError x)
        {
            var rmfe = x as RevlinkFamilyFileVersionError;

            return (rmfe != null) && (this.familyFilePath == rmfe.familyFilePath);
        }

        public override int GetHashCode()
        {
            return this.familyFilePath.GetHashCode();
        }
    }

    public class RevlinkMissingFamilyFileError : RevlinkError
    {
        string familyFilePath;

        public string FamilyUrl { get; protected set; }

        public RevlinkMissingFamilyFileError(string path, string familyUrl, string manufacturerCode)
        {
            familyFilePath = path;
            this.FamilyUrl = familyUrl;
            this.ManufacturerCode = manufacturerCode;
        }

        public override string GroupKey
        {
            get { return "Missing Family Files"; }
        }

        public override string GetMessage()
        {
            return familyFilePath;
        }

        public override bool Equals(RevlinkError x)
        {
            var rmfe = x as RevlinkMissingFamilyFileError;

            return (rmfe != null) && (this.familyFilePath == rmfe.familyFilePath);
        }

        public override int GetHashCode()
        {
            return this.familyFilePath.GetHashCode();
        }
    }

    public class RevlinkMissingFamilyTypeError : RevlinkError
    {
        string errorMessage;

        public RevlinkMissingFamilyTypeError(string familyName, string familyType, string manufacturerCode)
        {
            // For family "Desk" and type "1200x600" the message is "Family: Desk - Type:
            // 1200x600".
            errorMessage = String.Format("Family: {0} - Type: {1}", familyName, familyType);
            ManufacturerCode = manufacturerCode;
        }

        public override string GroupKey
        {
            get { return "Missing Family Type"; }
        }

        public override string GetMessage()
        {
            return errorMessage;
        }
    }

    public class RevlinkMissingMaterialError : RevlinkError
    {
        string materialName;

        /// <summary>
        /// Holds the material URL passed to the constructor.
        /// </summary>
        public string FamilyUrl { get; protected set; }

        public RevlinkMissingMaterialError(string materialName, string materialUrl, string manufacturerCode)
        {            
            this.materialName = materialName;
            this.FamilyUrl = materialUrl;
            this.ManufacturerCode = manufacturerCode;
        }

        public override string GroupKey
        {
            get { return "Missing materials"; }
        }

        public override string GetMessage()
        {
            return materialName;
        }

        public override bool Equals(RevlinkError x)
        {
            var rmme = x as RevlinkMissingMaterialError;

            // Equality uses only the material name, matching GetHashCode below.
            return (rmme != null) && (this.materialName == rmme.materialName);
        }

        public override int GetHashCode()
        {
            return this.materialName.GetHashCode();
        }

    }


    public class RevlinkParameterNotFoundError : RevlinkError
    {
        string errorMessage;

        public RevlinkParameterNotFoundError(string familyName, string familyType, string parameterName)
        {
            // No manufacturer code is set, so ManufacturerCode stays null for this kind and its
            // subclass.
            errorMessage = string.Format("Family: {0} Type: {1} Parameter Name: {2}", familyName, familyType, parameterName);
        }

        public override string GroupKey
        {
            get { return "Parameter not found"; }
        }

        public override string GetMessage()
        {
            return errorMessage;
        }
    }

    /// <summary>
    /// The message, equality and hash all come from the parent; only GroupKey differs, so the
    /// comparer's type check is what tells the two kinds apart.
    /// </summary>
    public class RevlinkParameterUndefinedValueError : RevlinkParameterNotFoundError
    {
        public RevlinkParameterUndefinedValueError(string familyName, string familyType, string parameterName)
            : base(familyName, familyType, parameterName)
        {
        }

        public override string GroupKey
        {
            get { return "Parameter Value is undefined"; }
        }

    }

    

    public class RevlinkSetParameterError : RevlinkError
    {
        string errorMessage;

        public RevlinkSetParameterError(string familyName, string familyType, string parameterName, string parameterValue)
        {
            errorMessage = string.Format("Family: {0} Type: {1} Parameter Name: {2} Value: {3}", familyName, familyType, parameterName, parameterValue);
        }

        public override string GroupKey
        {
            get { return "Unable to set family parameter"; }
        }

        public override string GetMessage()
        {
            return errorMessage;
        }

    }
}
