/*
 * Opens the settings dialog for the active document and waits for it to close; the command returns
 * Succeeded whatever the user does in the dialog.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace RevLink
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class SettingsCommand : RevlinkBaseCommand
    {
        protected override Result OnRunCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (SettingsDialog dialog = new SettingsDialog())
            {
                dialog.Initialise(commandData.Application.ActiveUIDocument.Document);
                dialog.ShowDialog();
            }

            return Result.Succeeded;
        }

        protected override string LogID => "SettingsCommand";
    }
}
