// Stand-in for Revit's API (Autodesk.Revit.DB): families, their types and instances, and typed
// parameters, written for this project; it is not Revit.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId
    {
        internal ForgeTypeId(string typeId, StorageType storageType) { TypeId = typeId; StorageType = storageType; }
        internal string TypeId { get; }
        internal StorageType StorageType { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        internal static ForgeTypeId Find(string typeId) =>
            new[] { SpecTypeId.Length, SpecTypeId.Currency, SpecTypeId.Reference.Material, SpecTypeId.Boolean.YesNo, SpecTypeId.String.Text }
            .First(s => s.TypeId == typeId);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length", StorageType.Double);
        internal static ForgeTypeId Currency { get; } = new ForgeTypeId("autodesk.spec.aec:currency", StorageType.Double);
        public static class Reference { public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material", StorageType.ElementId); }
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool", StorageType.Integer); }
        public static class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string", StorageType.String); }
    }

    internal enum StorageType { None, Integer, Double, String, ElementId }

    public enum BuiltInParameter
    {
        ALL_MODEL_INSTANCE_COMMENTS,
        ALL_MODEL_MODEL,
        ALL_MODEL_MANUFACTURER,
        ALL_MODEL_DESCRIPTION,
        ALL_MODEL_COST,
        ALL_MODEL_URL,
        ALL_MODEL_TYPE_MARK,
        IS_VISIBLE_PARAM,
    }

    internal class Definition
    {
        private readonly ForgeTypeId spec;
        internal Definition(string name, ForgeTypeId spec) { Name = name; this.spec = spec; }
        public string Name { get; }
        internal ForgeTypeId GetDataType() => spec;
    }

    /// <summary>A typed value on an element; setting it needs an open transaction.</summary>
    public class Parameter
    {
        internal Parameter(Element element, Definition definition, object value) { Element = element; Definition = definition; Value = value; }
        public Element Element { get; }
        internal Definition Definition { get; }
        internal StorageType StorageType => Definition.GetDataType().StorageType;
        internal BuiltInParameter? BuiltIn { get; set; }
        internal object Value { get; set; }

        public string AsString() => Value as string;
        public int AsInteger() => Value is int i ? i : 0;
        public double AsDouble() => Value is double d ? d : 0;
        public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;

        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

        private bool SetValue(StorageType storageType, object value)
        {
            Element.Document.RequireTransaction();
            if (storageType != StorageType) return false;
            Value = value;
            return true;
        }
    }

    public partial class Family : Element
    {
        public Category FamilyCategory { get; set; }
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(new FilteredElementCollector(Document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public partial class FamilySymbol : Element
    {
        public Family Family { get; internal set; }
        public bool IsActive { get; private set; }

        public void Activate()
        {
            Document.RequireTransaction();
            IsActive = true;
        }
    }

    /// <summary>A type in a family document, with its parameter values.</summary>
    public partial class FamilyType
    {
        internal FamilyType(string name) { Name = name; }
        public string Name { get; }
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; internal set; }
    }
}
