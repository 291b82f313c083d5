// Stand-in for Revit's API (Autodesk.Revit.Creation, .DB.Structure, and placing and turning
// instances), written for this project; it is not Revit.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public Creation.Document Create => new Creation.Document(this);
    }

    public class Curve
    {
        private readonly XYZ[] ends;
        internal Curve(XYZ start, XYZ end) { ends = new[] { start, end }; }
        internal XYZ GetEndPoint(int index) => ends[index];
    }

    public class Line : Curve
    {
        private Line(XYZ start, XYZ end) : base(start, end) { }
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line(endpoint1, endpoint2);
    }

    public static class ElementTransformUtils
    {
        /// <summary>Turns a point-placed element by angle radians about a vertical axis.</summary>
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            document.RequireTransaction();
            var location = (LocationPoint)document.GetElement(elementId).Location;
            var center = axis.GetEndPoint(0);
            double dx = location.Point.X - center.X, dy = location.Point.Y - center.Y;
            location.Point = new XYZ(center.X + dx * Math.Cos(angle) - dy * Math.Sin(angle), center.Y + dx * Math.Sin(angle) + dy * Math.Cos(angle), location.Point.Z);
            location.Rotation += angle;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly DB.Document document;
        internal Document(DB.Document document) { this.document = document; }

        /// <summary>Places an active type on a level; the instance gets the family's instance parameters and Comments.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            document.RequireTransaction();
            if (!symbol.IsActive) throw new Exceptions.ArgumentException("The symbol is not active.");
            var instance = document.AddElement(new FamilyInstance
            {
                Name = symbol.Name, Symbol = symbol, Category = symbol.Category, LevelId = level.Id,
                Location = new LocationPoint { Point = location },
            });
            instance.AddParameter("Comments", SpecTypeId.String.Text, string.Empty, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            foreach (var definition in symbol.Family.InstanceParameters)
                instance.AddParameter(definition.Name, definition.GetDataType(), symbol.InstanceDefaults.GetValueOrDefault(definition.Name));
            return instance;
        }
    }
}
