/*
 * Runs the CET layout import as a chain of steps that each return a Revit Result. The steps are:
 * prepare the family template and the temporary family folder, let the user pick a .cmrfl file,
 * extract it to a temp folder beside that file, read the layout XML, choose the target document
 * and floor, then import. Each later step runs only while the result is still Succeeded, so a
 * cancel or failure skips the remaining work and that result is returned. The steps share one
 * options object held in a field. Each step fills it in for the next, and OnCleanUp uses its temp
 * folder path to delete the extracted files.
 */
using System;
using System.IO;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace RevLink
{
    /// <summary>
    /// Command entry point for importing a layout. With manual transaction mode Revit opens no
    /// transaction for the command, so any model changes must happen in transactions started by the
    /// import code.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class ImportFurnitureLayoutCommand : RevlinkBaseCommand
    {
        /// <summary>
        /// Preferred name of the layout XML inside the archive. FindXmlPath falls back to an XML
        /// named after the import file when this one is absent.
        /// </summary>
        private const string layoutXmlFileName = "layout.xml";
        /// <summary>
        /// Size threshold in bytes: 10 × 1024 × 1024, which is 10 MiB. A chosen file larger than
        /// this triggers the slow-import warning in ChooseImportFile.
        /// </summary>
        private const int fileSizeLimit = 10485760;
        /// <summary>
        /// Shared between OnRunCommand's steps and OnCleanUp. It stays null until a run begins,
        /// which is why OnCleanUp checks it before use.
        /// </summary>
        private ImportFurnitureLayoutOptions importOptions;

        /// <summary>
        /// Each timed section restarts the stopwatch and logs its elapsed milliseconds, so the log
        /// shows per-step durations. A Cancelled or Failed result from any step passes through the
        /// remaining if-checks untouched and is returned at the end. After setup, the only early
        /// return is a Failed floor lookup, which also shows an error box.
        /// </summary>
        protected override Autodesk.Revit.UI.Result OnRunCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            System.Diagnostics.Stopwatch st = new System.Diagnostics.Stopwatch();
            st.Start();

            FurnitureLayoutImporter importer = null;
            this.importOptions = new ImportFurnitureLayoutOptions();
            LogTime("Initializing", st.ElapsedMilliseconds);

            st.Restart();
            // A false here means the family template or the CET Families folder is unavailable;
            // SetupDefaultFolders has already told the user why.
            if (!SetupDefaultFolders(commandData, this.importOptions))
                return Autodesk.Revit.UI.Result.Failed;
            LogTime("Setup Default Folders", st.ElapsedMilliseconds);

            st.Restart();
            // Unzipping happens only once a file was chosen; cancelling the dialog leaves res as
            // Cancelled.
            Autodesk.Revit.UI.Result res = ChooseImportFile(this.importOptions);
            if (res == Autodesk.Revit.UI.Result.Succeeded)
            {
                res = UnzipImportFile(this.importOptions);
            }
            LogTime("Unzip Import File", st.ElapsedMilliseconds);

            st.Restart();
            if (res == Autodesk.Revit.UI.Result.Succeeded)
            {
                // The importer holds the options object, so ReadLayout reaches ImportXmlPath and
                // IsOverLimitOk through importer.ImportOptions.
                importer = new FurnitureLayoutImporter(this.importOptions);

                res = this.ReadLayout(importer);
            }
            LogTime("Read Layout", st.ElapsedMilliseconds);

            st.Restart();
            if (res == Autodesk.Revit.UI.Result.Succeeded && importer != null)
            {
                // The active document is only a fallback for GetImportFloor, used when no open
                // document has the layout's project title.
                Autodesk.Revit.DB.Document doc = null;
                if (commandData.Application.ActiveUIDocument != null)
                    doc = commandData.Application.ActiveUIDocument.Document;
                res = GetImportFloor(importer, commandData.Application.Application, this.importOptions, doc);
                // Only Failed gets this message. Cancelled, from closing the floor dialog, falls
                // through silently and skips the import.
                if (res == Autodesk.Revit.UI.Result.Failed)
                {
                    System.Windows.MessageBox.Show($"Unable to determine floor and project information. Please re-export the layout in CET and try again.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return res;
                }

            }
            LogTime("Get Floor and Document", st.ElapsedMilliseconds);

            st.Restart();
            // This second stopwatch spans the family-path setup and the import itself and is never
            // restarted, so its total feeds the summary line written after the import.
            var st1 = new System.Diagnostics.Stopwatch();
            st1.Start();
            string customisedFamilyPath = RevlinkSettings.CustomisedFamilyLocation;
            
            // The customised family location from the settings overrides NativeRevitFamilyPath
            // only when the layout has at least one instance. An empty setting leaves the option
            // as it was. The importer is non-null here because res can only be Succeeded after
            // ReadLayout ran.
            if (res == Autodesk.Revit.UI.Result.Succeeded && importer.Layout.InstanceList.Count > 0
                && !string.IsNullOrEmpty(customisedFamilyPath))
            {
                this.importOptions.NativeRevitFamilyPath = customisedFamilyPath;
            }

            if (res == Autodesk.Revit.UI.Result.Succeeded && importer != null)
            {
              res = importer.ImportLayoutInto(commandData.Application, this.importOptions);
            }
            LogTime("Import Layout Into Doc", st.ElapsedMilliseconds);
          
            st.Restart();
            st1.Stop();
            // ImportFilePath is set only once a file has been chosen, so the summary line is
            // written only for an actual import attempt.
            if (this.importOptions.ImportFilePath != null)
            {
                RevitDebug.FileLogger.Log("Importing " + this.importOptions.ImportFilePath + " took: " + st1.Elapsed.ToString() + "\n");
            }
            return res;
        }

        /// <summary>
        /// Deletes the extracted temp folder and everything in it, after the base cleanup has run.
        /// The null, empty and existence checks keep a run that never reached the unzip step away
        /// from the file system. A folder that vanishes between the check and the delete is logged
        /// with diagnostic values. Any other exception is not caught here.
        /// </summary>
        protected override void OnCleanUp()
        {
            base.OnCleanUp();

            if (this.importOptions != null && !string.IsNullOrEmpty(this.importOptions.ImportTempFolder)
              && Directory.Exists(this.importOptions.ImportTempFolder))
            {
                try
                {
                    Log("Trying to cleanup...");
                    Log("ImportTempFolder: " + this.importOptions.ImportTempFolder);
                    System.IO.Directory.Delete(this.importOptions.ImportTempFolder, true);
                    Log("Cleanup complete.");
                }
                catch (DirectoryNotFoundException e)
                {
                    Log(e.Message);
                    Log("5134: Directory not found for some reason.");
                    Log("ImportTempFolder: " + this.importOptions.ImportTempFolder);
                    Log("Directory.Exists: " + Directory.Exists(this.importOptions.ImportTempFolder));
                    Log("IsNullOrEmpty: " + String.IsNullOrEmpty(this.importOptions.ImportTempFolder));
                }
            }
        }

        protected override string LogID => "ImportFurnitureLayoutCommand";

        /// <summary>
        /// Runs the read, then a series of checks. A hard error shows a message and returns Failed.
        /// Each warning lets the user either cancel, which returns Cancelled, or continue to the
        /// next check. Succeeded comes back only when every check passes.
        /// </summary>
        private Autodesk.Revit.UI.Result ReadLayout(FurnitureLayoutImporter importer)
        {
            bool isReadSucceeded = importer.Read(importer.ImportOptions.ImportXmlPath);

            if (!isReadSucceeded)
            {
                string errorMsg = string.Format("Unable to read floor layout information from {0}.", importer.ImportOptions.ImportXmlPath);
                // Layout may be null after a failed read. When it exists, its version state
                // selects a more specific message than the generic one naming the XML path.
                if (importer.Layout != null)
                {
                    if (importer.Layout.VersionState == FileVersionState.Unknown)
                        errorMsg = "Unknown file version. This file may have been created with an outdated Revlink extension.";
                    else if (importer.Layout.VersionState == FileVersionState.Incompatible)
                        errorMsg = "The imported file was created with an incompatible version of Revlink extension.";
                }
                System.Windows.MessageBox.Show(errorMsg, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return Autodesk.Revit.UI.Result.Failed;
            }

            // A file from a newer version was still read successfully, so the user may choose to
            // go on.
            if (importer.Layout.VersionState == FileVersionState.Higher)
            {
                var res2 = System.Windows.MessageBox.Show("The imported file was created with a newer version of Revlink extension. Would you like to continue importing?", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (res2 == MessageBoxResult.Cancel)
                    return Autodesk.Revit.UI.Result.Cancelled;
            }

            // IsOverLimitOk is set when the user already accepted the size warning in
            // ChooseImportFile, so the same question is not asked twice in one import.
            if (importer.Layout.IsOverLimit && !importer.ImportOptions.IsOverLimitOk)
            {
                var res2 = System.Windows.MessageBox.Show("Importing might be slow due to file size. Would you like to continue?", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (res2 == MessageBoxResult.Cancel)
                    return Autodesk.Revit.UI.Result.Cancelled;
            }

            // A layout that parsed but has neither families nor instances has nothing to import
            // and is treated as unreadable. This message names the chosen .cmrfl path, not the
            // extracted XML.
            if (importer.Layout.FamilyList.Count == 0 && importer.Layout.InstanceList.Count == 0)
            {
                string errorMsg = string.Format("Unable to read floor layout information from {0}.", importer.ImportOptions.ImportFilePath);
                System.Windows.MessageBox.Show(errorMsg, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return Autodesk.Revit.UI.Result.Failed;
            }

            // Unloaded families are listed for the user and then skipped; answering No cancels the
            // whole import.
            if (importer.Layout.UnloadedFamilyNames != null && importer.Layout.UnloadedFamilyNames.Count > 0)
            {
                var res2 = System.Windows.MessageBox.Show("We encountered a problem loading the following family and family types:\n\n"
                    + importer.Layout.GetUnloadedFamilyNames()
                    + "\nThese families will not be loaded. Would you like to continue?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (res2 == MessageBoxResult.No)
                    return Autodesk.Revit.UI.Result.Cancelled;
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Creates a unique temp folder next to the chosen file, extracts the archive into it, then
        /// locates the layout XML. The folder path is stored in options before extraction, so
        /// OnCleanUp can remove the folder even if extraction or the XML lookup fails.
        /// </summary>
        private Autodesk.Revit.UI.Result UnzipImportFile(ImportFurnitureLayoutOptions options)
        {
            RevitDebug.FileLogger.Log($"Importing file: {options.ImportFilePath}");

            string tempFolder;
            if (ZipUnzip.MakeTempFolder(options.ImportFilePath, out tempFolder) == false)
            {
                System.Windows.MessageBox.Show("Failed to import layout. Please copy your file to a writable location and try again.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return Autodesk.Revit.UI.Result.Failed;
            }
            options.ImportTempFolder = tempFolder;

            string importXmlFilePath = string.Empty;
            // ImportXmlPath is set only when extraction succeeds. FindXmlPath always yields a path
            // but does not check that its fallback exists, hence the File.Exists test below.
            if (ZipUnzip.Unzip(options.ImportFilePath, options.ImportTempFolder))
            { 
                ZipUnzip.FindXmlPath(tempFolder, options.ImportFilePath, layoutXmlFileName, out importXmlFilePath);
                options.ImportXmlPath = importXmlFilePath;
            }
            else
            {
                System.Windows.MessageBox.Show("This file is damaged and cannot be opened. Please export the layout from CET and try again.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return Autodesk.Revit.UI.Result.Failed;
            }

            if (File.Exists(options.ImportXmlPath) == false)
            {
                RevitDebug.FileLogger.Log($"File {importXmlFilePath} not found");
                System.Windows.MessageBox.Show("This file is damaged and cannot be opened. Please export the layout from CET and try again.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return Autodesk.Revit.UI.Result.Failed;
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Preselects two things: the open document whose title matches the layout's project title
        /// (or else the given default), and the view with the layout's view id.
        /// ChooseImportFloorDialog then lets the user confirm or change both. On OK, the dialog's
        /// choices replace the preselection and the default category is resolved in the chosen
        /// document. Any other dialog result returns Cancelled. Failed comes back when the chosen
        /// document or floor is null.
        /// </summary>
        private Autodesk.Revit.UI.Result GetImportFloor(FurnitureLayoutImporter importer,
          Autodesk.Revit.ApplicationServices.Application app,
          ImportFurnitureLayoutOptions importOptions, Autodesk.Revit.DB.Document defaultDocument = null)
        {
            importOptions.ImportDoc = this.GetDocument(app, importer.Layout.ProjectTitle);

            if (importOptions.ImportDoc == null)
                importOptions.ImportDoc = defaultDocument;

            importOptions.ImportFloor = GetViewFromId(importOptions.ImportDoc, importer.Layout.ViewId);
            // Removing existing instances is the default; the dialog's checkbox value overwrites
            // this when the user presses OK.
            importOptions.RemoveAllInstances = true;

            ChooseImportFloorDialog dlg = new ChooseImportFloorDialog();

            dlg.Init(importer.Layout, app.Documents,
                importOptions.ImportDoc, importOptions.ImportFloor);

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                importOptions.ImportDoc = dlg.SelectedDocument;
                importOptions.ImportFloor = dlg.SelectedFloor;
                importOptions.RemoveAllInstances = dlg.RemoveAllInstances;

                string categoryName = RevlinkSettings.DefaultCategoryName;
                // Without a document there is no category to look up, and the import fails.
                if (importOptions.ImportDoc == null)
                    return Autodesk.Revit.UI.Result.Failed;

                // The category named in the settings is used when the document has it. Otherwise
                // the built-in Furniture category is taken, so DefaultCategory is still set.
                if (importOptions.ImportDoc.Settings.Categories.Contains(categoryName))
                {
                    importOptions.DefaultCategory = importOptions.ImportDoc.Settings.Categories.get_Item(categoryName);
                }
                else
                {
                    Log($"Unable to find category {categoryName} in {importOptions.ImportDoc.Title}");
                    //Default to Furniture
                    importOptions.DefaultCategory = importOptions.ImportDoc.Settings.Categories.get_Item(BuiltInCategory.OST_Furniture);
                }
                    
            }
            else
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            if (importOptions.ImportDoc == null || importOptions.ImportFloor == null)
            {
                return Autodesk.Revit.UI.Result.Failed;
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Asks for a .cmrfl file and stores its path in options. Closing the dialog gives
        /// Cancelled and an empty file name gives Failed. A file over fileSizeLimit prompts the
        /// user; accepting sets IsOverLimitOk so ReadLayout skips its own size prompt. For example,
        /// a 12,000,000-byte file exceeds 10,485,760 and triggers the question.
        /// </summary>
        private Autodesk.Revit.UI.Result ChooseImportFile(ImportFurnitureLayoutOptions options)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".cmrfl";
            openFileDialog.Filter = "Revlink Layout (.cmrfl)|*.cmrfl";
            openFileDialog.Title = "Import Layout";

            if (openFileDialog.ShowDialog() == false)
                return Autodesk.Revit.UI.Result.Cancelled;

            if (string.IsNullOrEmpty(openFileDialog.FileName))
            {
                System.Windows.MessageBox.Show("Unable to choose import file", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return Autodesk.Revit.UI.Result.Failed;
            }

            options.ImportFilePath = openFileDialog.FileName;
            FileInfo info = new FileInfo(options.ImportFilePath);
            if (info.Length > fileSizeLimit)
            {
                var res = System.Windows.MessageBox.Show("Importing might be slow due to file size. Would you like to continue?", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (res == MessageBoxResult.Cancel)
                    return Autodesk.Revit.UI.Result.Cancelled;

                options.IsOverLimitOk = true;
            }
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        // returns the loaded document with the specified title
        private Autodesk.Revit.DB.Document GetDocument(Autodesk.Revit.ApplicationServices.Application app, string title)
        {
            // Returns the first open document, in enumeration order, whose title equals the given
            // one, so the earlier of two same-titled documents wins. Returns null when none match.
            foreach (var doc in app.Documents)
            {
                var document = doc as Autodesk.Revit.DB.Document;
                if (document != null && document.Title == title)
                    return document;
            }

            return null;
        }

        /// <summary>
        /// Returns null for a null document, for a view id of zero or less, or for an id whose
        /// element is not a View. The int id is widened to long for the ElementId constructor.
        /// </summary>
        private Autodesk.Revit.DB.View GetViewFromId(Autodesk.Revit.DB.Document doc, int viewid)
        {
            if (doc == null)
                return null;

            Autodesk.Revit.DB.View retview = null;

            if (viewid > 0)
            {
                retview = doc.GetElement(new Autodesk.Revit.DB.ElementId(Convert.ToInt64(viewid))) as Autodesk.Revit.DB.View;
            }

            return retview;
        }

        /// <summary>
        /// Stores two paths in options: the family template path, and a CET Families folder under
        /// Revit's family template path. Returns true only when both are available. A missing
        /// template shows FamilyTemplateMissingDialog and returns false at once. A folder that
        /// cannot be created for lack of permission shows an error and also yields false.
        /// </summary>
        private bool SetupDefaultFolders(Autodesk.Revit.UI.ExternalCommandData commandData, ImportFurnitureLayoutOptions options)
        {
            bool foundFamilyTemplate = false;
            bool foundTemporaryFamilyPath = false;

            var app = commandData.Application;
            string familyTemplatePathName = this.GetFamilyTemplateFilePath(commandData);

            //Use Metric furniutre.rft from Revit
            if (!string.IsNullOrEmpty(familyTemplatePathName))
            {
                options.FamilyTemplateFilePath = familyTemplatePathName;
                foundFamilyTemplate = true;
            }
            else
            {
                Log($"Unable to find Metric Furniture.rft at {app.Application.FamilyTemplatePath}.");
                using(FamilyTemplateMissingDialog dialog = new FamilyTemplateMissingDialog())
                {
                    dialog.ShowDialog();
                }
                return false;
            }

            // For example, a FamilyTemplatePath of C:\Templates gives C:\Templates\CET Families\
            // as the temporary family folder.
            options.FamilyTemporaryPath = app.Application.FamilyTemplatePath + "\\CET Families\\";
            foundTemporaryFamilyPath = Directory.Exists(options.FamilyTemporaryPath);

            if (!foundTemporaryFamilyPath)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(options.FamilyTemporaryPath);
                    foundTemporaryFamilyPath = true;
                }
                catch (UnauthorizedAccessException uae)
                {
                    System.Windows.Forms.MessageBox.Show("Unable to create temporary family folder at: \n\n"
                      + options.FamilyTemporaryPath + "\n\nCheck that you have the required permission to modify the folder.", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    RevitDebug.FileLogger.Log("Cannot create directory: " + options.FamilyTemporaryPath);
                    RevitDebug.FileLogger.Log(uae.ToString());
                }
            }

            return foundFamilyTemplate && foundTemporaryFamilyPath;
        }
    }
}
