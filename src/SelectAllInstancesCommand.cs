/*
 * Selects, in the active document, each family instance that FamilyUtilities.IsImportedFromCET
 * reports as imported from CET on the active level. A missing document or level shows an error and
 * returns Failed.
 */
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevLink
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class SelectAllInstancesCommand : RevlinkBaseCommand
    {
        protected override Result OnRunCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = GetActiveDocument(commandData);
            ElementId currentLevelId = GetActiveLevelId(commandData);

            if (doc == null)
            {
                System.Windows.MessageBox.Show("No active project found", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Failed;
            }

            if (currentLevelId == null)
            {
                System.Windows.MessageBox.Show("No active floor plan found", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Failed;
            }

            // Every family instance in the document is collected and tested against the active
            // level id; only the ids of the matches are kept for the selection.
            var instancesIds = new FilteredElementCollector(doc)
                               .WherePasses(new ElementClassFilter(typeof(FamilyInstance)))
                               .Cast<FamilyInstance>()
                               .Where(x => FamilyUtilities.IsImportedFromCET(x, currentLevelId))
                               .Select(x => x.Id)
                               .ToArray();

            // The selection is replaced only when the document is not modifiable. Otherwise
            // nothing is selected, yet the command still returns Succeeded.
            if (!doc.IsModifiable)
            {
                commandData.Application.ActiveUIDocument.Selection.SetElementIds(instancesIds);
                commandData.Application.ActiveUIDocument.RefreshActiveView();
            }

            return Result.Succeeded;
        }

        protected override string LogID => "SelectAllInstancesCommand";
    }
}
