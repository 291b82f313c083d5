// Not part of Revit's API: the host's side of the stand-in (Revit's own start-up and an open
// project), for the tests and the example.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.Revit
{
    public static class StandInHost
    {
        /// <summary>An application whose active project has the level "Level 1" and its floor plan.</summary>
        public static UIApplication StartWithProject(string projectTitle, string familyTemplatePath)
        {
            var application = new ApplicationServices.Application(familyTemplatePath);
            var project = new Document(application, projectTitle, false);
            var level = project.AddElement(new Level { Name = "Level 1" });
            var plan = project.AddElement(new ViewPlan { Name = "Level 1", ViewType = ViewType.FloorPlan, GenLevel = level });
            return new UIApplication(application) { ActiveUIDocument = new UIDocument(project) { ActiveView = plan } };
        }

        public static View3D AddView3D(Document document, string name, BoundingBoxXYZ sectionBox) =>
            document.AddElement(new View3D { Name = name, ViewType = ViewType.ThreeD, SectionBox = sectionBox });
    }
}
