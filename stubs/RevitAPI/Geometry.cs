// Stand-in for Revit's API (Autodesk.Revit.DB): imported drawings and their geometry, one object
// a layer, written for this project; it is not Revit.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Options { }

    public class GeometryObject
    {
        internal GeometryObject(ElementId graphicsStyleId) { GraphicsStyleId = graphicsStyleId; }
        public ElementId GraphicsStyleId { get; }
    }

    public class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;
        internal GeometryElement(List<GeometryObject> objects) { this.objects = objects; }
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The style of a layer: its category is the layer's subcategory.</summary>
    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; internal set; }
    }

    public class ImportInstance : Element
    {
        internal List<GeometryObject> Objects { get; } = new List<GeometryObject>();
        public GeometryElement get_Geometry(Options options) => new GeometryElement(Objects);
    }
}
