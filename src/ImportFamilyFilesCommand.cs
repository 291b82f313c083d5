/*
 * Imports a zipped .cmrf package of family definitions. After a file prompt and a size warning,
 * the archive is unpacked into a temp folder and its families.xml is located and read by
 * FamilyFilesImporter. ExportFamilies then writes the families into a user-chosen folder, with the
 * project's default category when the document has one. Each prompt can end the run as Cancelled,
 * while read and version problems end it as Failed. The tempFolder field links the run to
 * OnCleanUp, which deletes that folder.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.IO;
using System.Windows;
using System;
using Microsoft.Win32;

namespace RevLink
{
    [TransactionAttribute(TransactionMode.Manual)]
    public class ImportFamilyFilesCommand : RevlinkBaseCommand
    {
        // limit the file size
        const int fileSizeLimit = 10 * 1024 * 1024;
        /// <summary>
        /// Set by MakeTempFolder during the run and read by OnCleanUp. It stays empty until a
        /// folder is made, which turns cleanup into a no-op.
        /// </summary>
        private string tempFolder = string.Empty;
        /// <summary>
        /// Name of the XML entry that FindXmlPath looks for inside the unpacked archive.
        /// </summary>
        private const string familiesXmlFileName = "families.xml";

        public ImportFamilyFilesCommand() : base()
        {
        }

        protected override string LogID
        {
            get { return "ImportFamilyFilesCommand"; }
        }

        protected override Result OnRunCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            string importFile = string.Empty;
            var result = ChooseImportFile(out importFile);
            if (result != Result.Succeeded)
            {
                return result;
            }

            // FileInfo.Length is in bytes and the limit is 10 * 1024 * 1024 = 10,485,760. An 11 MB
            // file triggers the prompt; a file of exactly that size does not.
            var file = new FileInfo(importFile);
            // check the file size, inform the user that may have a slow importing if the file size is too big (greater than 10MB)
            if (file.Length > fileSizeLimit)
            {
                var messResult = MessageBox.Show("Importing might be slow due to file size. Would you like to continue?", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (messResult == MessageBoxResult.Cancel)
                {
                    return Result.Cancelled;
                }
            }

            // import the selected file
            if(!ZipUnzip.MakeTempFolder(importFile, out tempFolder))
            {
                MessageBox.Show("Failed to read family files. Please copy your file to a writable location and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Failed;
            }

            string unzippedFilePath = string.Empty;
            // The archive is unpacked into the temp folder made just above. A failed unzip is
            // reported as a damaged file.
            if (ZipUnzip.Unzip(importFile,tempFolder))
            {
                ZipUnzip.FindXmlPath(tempFolder, importFile, familiesXmlFileName, out unzippedFilePath);
            }
            else
            {
                MessageBox.Show("This file is damaged and cannot be opened. Please export the family files from CET and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Failed;
            }

            // File.Exists is false for an empty path, so an XML path that was never found fails
            // here the same way as a missing file.
            if (!File.Exists(unzippedFilePath))
            {
                RevitDebug.FileLogger.Log(string.Format("File {0} not found", unzippedFilePath), -1);
                MessageBox.Show("This file is damaged and cannot be opened. Please export the family files from CET and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Failed;
            }

            string familyTemplateFilePath;
            // Declining to browse for a missing template ends the run as Cancelled, not Failed.
            if (!SetupDefaultFolders(commandData, out familyTemplateFilePath))
            {
                return Result.Cancelled;
            }

            // Stays null when there is no active UI document or when its categories lack the name
            // from RevlinkSettings.DefaultCategoryName. That null is passed on to ExportFamilies.
            Category defaultCategory = null;
            Document uiDocument = null;
            string categoryName = RevlinkSettings.DefaultCategoryName;
            if (commandData.Application.ActiveUIDocument != null)
            {
                uiDocument = commandData.Application.ActiveUIDocument.Document;
            }
            // Contains is checked first, so get_Item is only called for a name the document has.
            if (uiDocument != null && uiDocument.Settings.Categories.Contains(categoryName))
            {
                defaultCategory = uiDocument.Settings.Categories.get_Item(categoryName);
            }

            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Select the directory where the family files will be created";
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return Result.Cancelled;
            }

            var importer = new FamilyFilesImporter(familyTemplateFilePath, dialog.SelectedPath + "\\");
            // On a failed read, the message depends on VersionState when FamilyFiles exists.
            // Unknown and Incompatible each get their own text; any other state keeps the generic
            // text naming the file.
            if (!importer.Read(unzippedFilePath))
            {
                string strError = string.Format("Unable to read family file information from {0}.", importFile);
                if (importer.FamilyFiles != null)
                {
                    if (importer.FamilyFiles.VersionState == FileVersionState.Unknown)
                    {
                        strError = "Unknown file version. This file may have been created with an outdated Revlink extension.";
                    }
                    else if (importer.FamilyFiles.VersionState == FileVersionState.Incompatible)
                    {
                        strError = "The imported file was created with an incompatible version of Revlink extension.";
                    }
                }
                MessageBox.Show(strError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Failed;
            }

            // A file with a higher minor version can be read, but the user must confirm it.
            // Compatible and Unknown files pass straight on.
            if (importer.FamilyFiles.VersionState == FileVersionState.Higher)
            {
                var messResult = MessageBox.Show("The imported file was created with a newer version of Revlink extension. Would you like to continue importing?", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (messResult == MessageBoxResult.Cancel)
                {
                    return Result.Cancelled;
                }
            }

            //Also give a warning if the family files are over the limit for a non-back up file
            if (importer.FamilyFiles != null && importer.FamilyFiles.IsOverLimit)
            {
                // This check uses the importer's IsOverLimit on the parsed content. It is separate
                // from the byte-size check on the archive above.
                var messResult = MessageBox.Show("Importing might be slow due to file size. Would you like to continue?", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (messResult == MessageBoxResult.Cancel)
                {
                    return Result.Cancelled;
                }
            }
            
            //check if file with same path already exists. If so, ask user what to do - Replace or KeepBoth.
            bool replaceExisting = false;
            if (importer.isFamilyFilesExists())
            {
                MessageBoxResult familiesReplaceMsgResult = MessageBox.Show("There is one or more family files with the same name in the selected location.\nClick Yes to replace these files in the " +
                    "destination folder and in the project.\nClick No to keep all files. The new file(s) will have a number added to its name", "Replace Family Files", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (familiesReplaceMsgResult == MessageBoxResult.Cancel)
                {
                    return Result.Cancelled;
                }

                // Only Yes sets replace. No leaves it false so both copies are kept, and Cancel
                // has already returned before anything is written.
                replaceExisting = (familiesReplaceMsgResult == MessageBoxResult.Yes);
            }

            // Nothing from ExportFamilies is inspected here, so reaching this call means the
            // command reports Succeeded.
            importer.ExportFamilies(commandData.Application, defaultCategory, replaceExisting);

            return Result.Succeeded;
        }

        /// <summary>
        /// Runs the base cleanup first, then deletes the temp folder and everything under it. The
        /// empty and Exists checks make this a no-op when no folder was made or it is already gone.
        /// </summary>
        protected override void OnCleanUp()
        {
            base.OnCleanUp();
            if (!string.IsNullOrEmpty(tempFolder) && Directory.Exists(tempFolder))
            {
                Directory.Delete(tempFolder, true);
            }
        }

        #region Private Methods

        /// <summary>
        /// A user chooses a file to import
        /// </summary>
        /// <param name="fileName">It returns a selected file path</param>
        /// <returns>It tells whether the user selects a file</returns>
        private Result ChooseImportFile(out string fileName)
        {
            // Assigned first because an out parameter must be set on every return path. The caller
            // only uses it after Succeeded.
            fileName = string.Empty;

            // show the file dialog to choose a file
            var dialog = new OpenFileDialog()
            {
                DefaultExt = ".cmrf",
                Filter = "Revlink Family Familes (.cmrf)|*.cmrf",
                Title = "Import Family Files"
            };

            // ShowDialog returns bool?, and only false counts as a cancel here. A null result
            // falls through to the empty-name check and ends as Failed.
            if (dialog.ShowDialog() == false)
            {
                return Result.Cancelled;
            }

            if (string.IsNullOrEmpty(dialog.FileName))
            {
                MessageBox.Show("Unable to choose import file", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Failed;
            }

            fileName = dialog.FileName;
            return Result.Succeeded;
        }

        /// <summary>
        /// Returns true with the path from GetFamilyTemplateFilePath when that file exists.
        /// Otherwise it offers to browse for an .rft and returns true only if the user picks one.
        /// Declining either prompt returns false and leaves the out value as the missing default
        /// path.
        /// </summary>
        private bool SetupDefaultFolders(ExternalCommandData commandData, out string defaultFamilyTemplateFilePath)
        {
            bool retValue = false;
            defaultFamilyTemplateFilePath = GetFamilyTemplateFilePath(commandData);
            retValue = File.Exists(defaultFamilyTemplateFilePath);
            if (!retValue)
            {
                // This prompt and its file dialog are WinForms, while the command's other message
                // boxes are WPF.
                if (System.Windows.Forms.MessageBox.Show(string.Format("Unable to locate the default family template file: {0} \n\n" +
                    " Would you like to continue by finding it?", defaultFamilyTemplateFilePath),
                    "Error", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Error) == System.Windows.Forms.DialogResult.OK)
                {
                    var openFileDialog = new System.Windows.Forms.OpenFileDialog
                    {
                        Filter = "Family Template File (Detail Item.rft) | *.rft",
                        Title = "Load Family Template"
                    };

                    if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        retValue = true;
                        defaultFamilyTemplateFilePath = openFileDialog.FileName;
                    }
                }
            }
            return retValue;
        }

        #endregion
    }
}
