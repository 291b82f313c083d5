// Stand-in for Revit's API (Autodesk.Revit.DB): a small in-memory model with the members that
// RevLink calls, written for this project; it is not Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long value) { Value = value; }
        public long Value { get; }
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class XYZ
    {
        internal static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class Transform
    {
        internal static Transform Identity => new Transform { Origin = XYZ.Zero };
        public static Transform CreateTranslation(XYZ offset) => new Transform { Origin = offset };
        internal XYZ Origin { get; set; }
        public XYZ OfPoint(XYZ point) => point + Origin;
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public enum BuiltInCategory
    {
        OST_Furniture = -2000080,
        OST_FurnitureSystems = -2001100,
        OST_SpecialityEquipment = -2001350,
    }

    public class Category
    {
        internal Category(string name, long id, bool boundParameters, bool materialQuantities, bool readOnly, bool cuttable)
        {
            Name = name; Id = new ElementId(id);
            AllowsBoundParameters = boundParameters; HasMaterialQuantities = materialQuantities;
            IsReadOnly = readOnly; IsCuttable = cuttable;
        }
        public string Name { get; }
        public ElementId Id { get; }
        public bool AllowsBoundParameters { get; }
        public bool HasMaterialQuantities { get; }
        public bool IsReadOnly { get; }
        public bool IsCuttable { get; }
        internal Category Parent { get; set; }
        public Material Material { get; set; }
        internal List<Category> SubCategories { get; } = new List<Category>();
    }

    public class Categories : IEnumerable<Category>
    {
        private readonly List<Category> items = new List<Category>
        {
            // name, id, bound parameters, material quantities, read-only, cuttable
            new Category("Furniture", (long)BuiltInCategory.OST_Furniture, true, true, false, true),
            new Category("Furniture Systems", (long)BuiltInCategory.OST_FurnitureSystems, true, true, false, true),
            new Category("Specialty Equipment", (long)BuiltInCategory.OST_SpecialityEquipment, true, true, false, true),
            new Category("Casework", -2001000, true, true, false, false),
            new Category("Generic Models", -2000151, true, true, false, false),
            new Category("Walls", -2000011, true, true, false, true),
            new Category("Lines", -2000051, false, false, false, false),
            new Category("Levels", -2000240, true, false, true, false),
        };
        public Category get_Item(string name) => items.FirstOrDefault(c => c.Name == name);
        public Category get_Item(BuiltInCategory category) => items.FirstOrDefault(c => c.Id.Value == (long)category);
        public bool Contains(string name) => get_Item(name) != null;
        internal void Add(Category category) => items.Add(category);
        public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Element
    {
        internal readonly List<Parameter> parameters = new List<Parameter>();
        public ElementId Id { get; internal set; }
        public Document Document { get; internal set; }
        public virtual string Name { get; set; }
        public Category Category { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public Location Location { get; internal set; }
        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameterId) => parameters.FirstOrDefault(p => p.BuiltIn == parameterId);
        internal Parameter AddParameter(string name, ForgeTypeId spec, object value, BuiltInParameter? builtIn = null)
        {
            var parameter = new Parameter(this, new Definition(name, spec), value) { BuiltIn = builtIn };
            parameters.Add(parameter);
            return parameter;
        }
    }

    public class Location { }

    public class LocationPoint : Location
    {
        public XYZ Point { get; internal set; }
        /// <summary>Radians about the vertical axis.</summary>
        public double Rotation { get; internal set; }
    }

    public class Level : Element
    {
        public double Elevation { get; internal set; }
    }

    public enum ViewType { FloorPlan, ThreeD }

    public class View : Element
    {
        public ViewType ViewType { get; internal set; }
        public Level GenLevel { get; internal set; }
        public bool IsTemplate { get; internal set; }
    }

    public class ViewPlan : View { }

    public class View3D : View
    {
        internal BoundingBoxXYZ SectionBox { get; set; }
        public BoundingBoxXYZ GetSectionBox() => SectionBox;
    }

    public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

    /// <summary>Makes its document modifiable from Start to Commit; changes are not undone on roll-back.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document document;
        public Transaction(Document document, string name) { this.document = document; }
        private TransactionStatus Status { get; set; }
        public TransactionStatus Start()
        {
            if (document.IsModifiable) throw new Exceptions.InvalidOperationException("A transaction is already open.");
            document.IsModifiable = true;
            return Status = TransactionStatus.Started;
        }
        public TransactionStatus Commit()
        {
            if (Status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            document.IsModifiable = false;
            return Status = TransactionStatus.Committed;
        }
        public void Dispose()
        {
            if (Status == TransactionStatus.Started) { document.IsModifiable = false; Status = TransactionStatus.RolledBack; }
        }
    }

    public class ElementSet { }

    public class ElementClassFilter
    {
        public ElementClassFilter(Type type) { Type = type; }
        internal Type Type { get; }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;
        public FilteredElementCollector(Document document) { elements = document.Elements; }
        public FilteredElementCollector OfClass(Type type) { elements = elements.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector WherePasses(ElementClassFilter filter) => OfClass(filter.Type);
        public IEnumerator<Element> GetEnumerator() => elements.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum SolidGeometry { Polymesh, ACIS }
    public enum ACADVersion { R2018 }
    public enum LineScaling { ModelSpace }
    public enum PropOverrideMode { ByEntity }
    public enum ExportUnit { Millimeter }
    public enum ExportColorMode { TrueColorPerView }

    public class DWGExportOptions : IDisposable
    {
        public bool ExportingAreas { get; set; }
        public SolidGeometry ExportOfSolids { get; set; }
        public ACADVersion FileVersion { get; set; }
        public LineScaling LineScaling { get; set; }
        public bool MergedViews { get; set; }
        public PropOverrideMode PropOverrides { get; set; }
        public bool SharedCoords { get; set; }
        public ExportUnit TargetUnit { get; set; }
        public ExportColorMode Colors { get; set; }
        public string LayerMapping { get; set; }
        public void Dispose() { }
    }

    public class DocumentSet : IEnumerable
    {
        internal readonly List<Document> documents = new List<Document>();
        public int Size => documents.Count;
        public IEnumerator GetEnumerator() => documents.GetEnumerator();
    }

    public partial class Document
    {
        private readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        private long nextId = 100;

        internal Document(Application application, string title, bool isFamilyDocument)
        {
            Application = application;
            Title = title;
            IsFamilyDocument = isFamilyDocument;
            PathName = string.Empty;
            application.Documents.documents.Add(this);
            var appearance = AddElement(new AppearanceAssetElement(Visual.Asset.Generic()) { Name = "Generic" });
            AddElement(new Material { Name = "Default", AppearanceAssetId = appearance.Id, Color = new Color(128, 128, 128) });
        }

        public Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; }
        public bool IsFamilyDocument { get; }
        public bool IsModifiable { get; internal set; }
        internal bool AssetEditing { get; set; }
        public Settings Settings { get; } = new Settings();
        internal IEnumerable<Element> Elements => elements.Values;

        internal T AddElement<T>(T element) where T : Element
        {
            element.Id = new ElementId(nextId++);
            element.Document = this;
            elements.Add(element.Id.Value, element);
            return element;
        }

        internal void RequireTransaction()
        {
            if (!IsModifiable) throw new Exceptions.ModificationOutsideTransactionException("The document is not in a transaction.");
        }

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out var element) ? element : null;

        /// <summary>Deleting a family deletes its types, and deleting a type deletes its instances.</summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            RequireTransaction();
            var element = GetElement(id);
            if (element == null) throw new Exceptions.ArgumentException("The element does not exist in the document.");
            var deleted = new List<ElementId>();
            var dependents = element is Family ? Elements.OfType<FamilySymbol>().Where(s => s.Family == element).Cast<Element>()
                : element is FamilySymbol ? Elements.OfType<FamilyInstance>().Where(i => i.Symbol == element) : Enumerable.Empty<Element>();
            foreach (var dependent in dependents.ToList()) deleted.AddRange(Delete(dependent.Id));
            elements.Remove(id.Value);
            deleted.Add(id);
            return deleted;
        }

        /// <summary>Writes a plain text drawing: the category names of the elements on the view's level, one a line.</summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            var lines = new List<string>();
            foreach (var view in views.Select(GetElement).OfType<View>())
            {
                var onView = Elements.Where(e => e.Category != null && (view.GenLevel == null || e.LevelId == view.GenLevel.Id));
                lines.AddRange(onView.Select(e => e.Category.Name));
            }
            File.WriteAllLines(Path.Combine(folder, name), lines.Distinct());
            return true;
        }
    }
}
