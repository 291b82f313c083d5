/*
 * Exports one user-chosen floor plan view of the active document to a .cmrfp file. It checks for
 * an open document, warns about an unsaved project, asks for the view through
 * ChooseExportFloorDialog, and then asks for a target path. Both are handed to FloorPlanExporter.
 * A cancelled prompt gives Result.Cancelled, and Succeeded comes back only when Export reports
 * true.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using Microsoft.Win32;

namespace RevLink
{
    [TransactionAttribute(TransactionMode.Manual)]
    public class ExportFloorPlanCommand : RevlinkBaseCommand
    {
        protected override string LogID
        {
            get { return "ExportFloorPlanCommand"; }
        }

        protected override Result OnRunCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Stays Failed unless the exporter succeeds, so a false from Export reaches the caller
            // as Failed with no message box.
            Result retValue = Result.Failed;
            var activeDoc = GetActiveDocument(commandData);
            if(activeDoc == null)
            {
                MessageBox.Show("Unable to find the current project.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Failed;
            }

            // An unsaved document has an empty PathName, and the user may still choose to
            // continue.
            if (string.IsNullOrEmpty(activeDoc.PathName))
            {
                var messResult = MessageBox.Show("You have not saved your project. Would you like to export anyway?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if(messResult == MessageBoxResult.No)
                {
                    return Result.Cancelled;
                }
            }

            View floorPlan = null;
            var chooseExportFloor = new ChooseExportFloorDialog();
            chooseExportFloor.Init(activeDoc);
            // The view chooser is a WinForms dialog checked against DialogResult.OK. The save
            // dialog below is the Microsoft.Win32 one, which returns bool?.
            if(chooseExportFloor.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                floorPlan = chooseExportFloor.SelectedFloor;
            }
            else
            {
                return Result.Cancelled;
            }
            var saveFileDialog = new SaveFileDialog
            {
                DefaultExt = ".cmrfp",
                Filter = "Revlink Floor Plan (.cmrfp)|*.cmrfp",
                Title = "Export Floor Plan"
            };
            bool? result = saveFileDialog.ShowDialog();

            // GetValueOrDefault turns a null result into false, so a dismissed dialog counts as a
            // cancel.
            if (result.GetValueOrDefault())
            {
                Log(String.Format("Exporting {1} to {0}", saveFileDialog.FileName, floorPlan.Name));
                var exporter = new FloorPlanExporter();
                if ((floorPlan != null) && exporter.Export(saveFileDialog.FileName, floorPlan))
                {
                    retValue = Result.Succeeded;
                }
            }
            else
            {
                return Result.Cancelled;
            }

            return retValue;
        }

    }

}
