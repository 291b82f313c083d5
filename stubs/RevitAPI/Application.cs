// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices, .Attributes, .Exceptions),
// written for this project; it is not Revit.
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        internal Application(string familyTemplatePath) { FamilyTemplatePath = familyTemplatePath; }
        public string VersionName => "Autodesk Revit stand-in";
        public string VersionBuild => "0.1";
        public string FamilyTemplatePath { get; }
        public DocumentSet Documents { get; } = new DocumentSet();
        public IList<Asset> GetAssets(AssetType assetType) => new List<Asset> { Asset.Generic() };
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class TransactionAttribute : System.Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        internal TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException : System.ArgumentException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException(string paramName) : base(paramName + " is null") { ParamName = paramName; }
        public new string ParamName { get; }
    }

    public class InvalidOperationException : System.InvalidOperationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }

    public class ForbiddenForDynamicUpdateException : InvalidOperationException
    {
        public ForbiddenForDynamicUpdateException(string message) : base(message) { }
    }

    public class FileAccessException : System.IO.IOException
    {
        public FileAccessException(string message) : base(message) { }
    }
}
