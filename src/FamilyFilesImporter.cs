/*
 * Reads a family-definition XML file, turns each family it lists into a Revit family file on disk,
 * and loads those files into the active project. Read must run first: it fills FamilyFiles and
 * passes the same path to materialsImporter, and the later steps read FamilyFiles. The public
 * ExportFamilies runs two steps in order. The protected ExportFamilies builds, saves and closes
 * one family document per entry, and may rename entries. ImportFamiliesIntoDoc then resolves each
 * file path from those possibly renamed names and loads all of them in one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Windows;

namespace RevLink
{
    public class FamilyFilesImporter : FamilyImporterBase
    {
        public FamilyFilesImporter(string templatePath, string outFamilyPath)
            : base(templatePath, outFamilyPath)
        {
        }
        /// <summary>
        /// Stays null until Read reaches its assignment, so isFamilyFilesExists and ExportFamilies
        /// need a prior Read that did not throw.
        /// </summary>
        public RevlinkFamilyFiles FamilyFiles { get; protected set; }

        protected override string LogID
        {
            get { return "FamilyFilesImporter"; }
        }

        /// <summary>
        /// Returns true only when ImportFromXml succeeds; an XmlException is logged and swallowed,
        /// and any other exception propagates to the caller.
        /// </summary>
        public override bool Read(string filePath)
        {
            this.Log(string.Format("Begin reading {0}", filePath));

            RevlinkFamilyFiles familyFiles = new RevlinkFamilyFiles();
            var result = false;

            try
            {
                if (familyFiles.ImportFromXml(filePath))
                {
                    // The path is recorded only after a successful parse.
                    currentFilePath = filePath;
                    this.Log("File successfully read");
                    result = true;
                }
                else
                {
                    this.Log("Unable to parse file");
                }

                // Assigned even when parsing returned false, so a later export works on whatever
                // the failed parse left in the object and replaces any earlier list.
                this.FamilyFiles = familyFiles;
            }
            catch (XmlException e)
            {
                this.Log("Exception occured while reading family file");
                this.Log(e);
            }
            // Runs whatever the parse outcome, including after an XmlException.
            this.materialsImporter.Read(filePath);
            return result;
        }

        /// <summary>
        /// Stops at the first family whose default file path already exists; returns false for an
        /// empty list.
        /// </summary>
        public bool isFamilyFilesExists()
        {
            bool strFamilyNameAlreadyExists = false;
            foreach (var family in this.FamilyFiles.FamilyList)
            {
                string familyName = family.Name;
                var strFilePath = this.GetFamilyFilePath(familyName); // the original,default file path for family family, this is where the file will be saved if its new and doesn't exist.  Otherwise, its overwritten.
                if (File.Exists(strFilePath))
                {
                    strFamilyNameAlreadyExists = true;
                    break;
                }
            }

            return strFamilyNameAlreadyExists;
        }

        /// <summary>
        /// replaceAllFiles drives both steps: on disk it allows overwriting existing files, and in
        /// the project it replaces existing families without asking.
        /// </summary>
        public bool ExportFamilies(Autodesk.Revit.UI.UIApplication uiApp, Category defaultCategory,
                                   bool replaceAllFiles = false)
        {
            // Export runs before the load and may rename families to "Name N". The load below
            // therefore resolves paths from the renamed names. The load runs only when the export
            // succeeded.
            var exportResult = this.ExportFamilies(uiApp, this.FamilyFiles.FamilyList, defaultCategory,
                                                   this.FamilyFiles.CustomParameters, replaceAllFiles);
            var importResult = exportResult && this.ImportFamiliesIntoDoc(uiApp.ActiveUIDocument.Document, this.FamilyFiles.FamilyList, replaceAllFiles);
            return (exportResult && importResult);
        }

        /// <summary>
        /// Runs every load inside one transaction, so any return false or caught exception leaves
        /// the transaction uncommitted and no family from this call stays loaded; exceptions other
        /// than the three caught ones propagate.
        /// </summary>
        protected bool ImportFamiliesIntoDoc(Document doc, List<RevlinkFamily> familyList, bool replaceAll)
        {
            try
            {
                this.Log(string.Format("Import families into {0}", doc.Title));

                using (Transaction trans = new Transaction(doc, "Importing families"))
                {
                    trans.Start();

                    IFamilyLoadOptions familyLoadOption = new OverrideFamilyCreateOption();
                    // The prompt appears at most once, and only when replaceAll starts false; the
                    // first family already present in the document triggers it.
                    var askOnce = !replaceAll;

                    foreach (var item in familyList)
                    {
                        var existedFamily = FamilyUtilities.HasFamilyName(doc, item.Name);
                        if (askOnce && existedFamily)
                        {
                            var dialogResult = MessageBox.Show(
                                "Some families already exists in the project. Would you like to replace them all?",
                                "Replace Project Families", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                            // Example: with families A (new), B and C (both present) and
                            // replaceAll false, A loads plainly; at B the dialog shows, and Yes
                            // loads B and C with the override option, while No loads them without
                            // it.
                            replaceAll = (dialogResult == MessageBoxResult.Yes);

                            if (dialogResult == MessageBoxResult.Cancel)
                            {
                                this.Log("Import families canceled after asking to replace files");
                                // Returning here skips the Commit, so families loaded earlier in
                                // this loop are discarded with the transaction.
                                return false;
                            }

                            askOnce = false;
                        }

                        // Uses item.Name after the export step, so a renamed entry such as "Door
                        // 2" resolves to the renamed file.
                        var familyPath = this.GetFamilyFilePath(item.Name);

                        Family family;
                        if (replaceAll)
                        {
                            doc.LoadFamily(familyPath, familyLoadOption, out family);
                        }
                        else
                        {
                            doc.LoadFamily(familyPath, out family);
                        }
                    }

                    trans.Commit();
                    this.Log("Import family files completed");
                }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentNullException e)
            {
                this.LogError("ArgumentNullException occured while loading family into document");
                this.LogError(string.Format("Parameter name: {0}", e.ParamName));
                this.LogError(string.Format("Source: {0}", e.Source));
                this.Log(e);
                return false;
            }
            catch (ForbiddenForDynamicUpdateException e)
            {
                this.LogError("ForbiddenForDynamicUpdateException occured while loading family into document");
                this.Log(e);
                return false;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
            {
                this.LogError("InvalidOperationException occured while loading family into document");
                this.Log(e);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Processes families in list order and stops at the first failure with false; files
        /// already saved for earlier families stay on disk.
        /// </summary>
        protected bool ExportFamilies(Autodesk.Revit.UI.UIApplication uiApp, List<RevlinkFamily> familyList, Category defaultCategory,
            RevlinkCustomParameter[] customParameters = null, bool replaceAllFiles = false)
        {
            try
            {
                this.Log("Begin converting family files");

                IFamilyLoadOptions familyLoadOption = new OverrideFamilyCreateOption();
                SaveAsOptions saveAsOption = new SaveAsOptions();
                // Backups from SaveAs are limited to one and then removed per family by
                // DeleteFamilyBackupFiles.
                saveAsOption.MaximumBackups = 1;

                // index is passed into GetNextAvailableFamilyFilePath and read back from it, so
                // each later name clash resumes from the value the previous clash returned instead
                // of from 1.
                int index = 1;
                // When false, SaveAs does not overwrite, which is why a clashing path is replaced
                // by a free one below first.
                saveAsOption.OverwriteExistingFile = replaceAllFiles;

                foreach (var item in familyList)
                {
                    var familyFilePath = this.GetFamilyFilePath(item.Name); // the original,default file path for family family, this is where the file will be saved if its new and doesn't exist.  Otherwise, its overwritten.

                    // Example: "Door" with an existing file and replaceAllFiles false; if the
                    // helper returns index 2, the file goes to the returned path and the entry
                    // becomes "Door 2".
                    if (File.Exists(familyFilePath) && !replaceAllFiles)
                    {
                        familyFilePath = this.GetNextAvailableFamilyFilePath(item.Name, index, out index);

                        // A null or empty path aborts the whole export, not just this family.
                        if (string.IsNullOrEmpty(familyFilePath))
                        {
                            this.Log(string.Format("Unable to get next available file name for family {0}", item.Name));
                            return false;
                        }

                        // Mutates the shared list entry, which is how the load step and backup
                        // cleanup find the renamed file.
                        item.Name = string.Format("{0} {1}", item.Name, index.ToString());
                    }

                    // create family file in location 
                    Document newDoc = this.CreateFamilyDocument(uiApp, item, defaultCategory, customParameters, false);

                    // A null document aborts the remaining families.
                    if (newDoc == null)
                    {
                        this.LogError(string.Format("Failed while creating family document for {0}", item.Name));
                        return false;
                    }

                    // Materials are applied before SaveAs so they are stored in the saved file.
                    this.ImportFamilyMaterials(newDoc, item);

                    newDoc.SaveAs(familyFilePath, saveAsOption);
                    this.Log(string.Format("Family {0} saved to {1}", item.Name, familyFilePath));
                    newDoc.Close();

                    // Called with the possibly renamed name, matching the file just saved.
                    this.DeleteFamilyBackupFiles(item.Name);
                }

                this.Log("Conversion done.");
            }
            catch (Autodesk.Revit.Exceptions.ArgumentNullException e)
            {
                this.LogError("ArgumentNullException occured while loading family into document");
                this.LogError(string.Format("Parameter name: {0}", e.ParamName));
                this.LogError(string.Format("Source: {0}", e.Source));
                this.Log(e);
                return false;
            }
            catch (ForbiddenForDynamicUpdateException e)
            {
                this.LogError("ForbiddenForDynamicUpdateException occured while loading family into document");
                this.Log(e);
                return false;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
            {
                this.LogError("InvalidOperationException occured while loading family into document");
                this.Log(e);
                return false;
            }
            catch (FileAccessException e)
            {
                this.LogError("FileAccessException occured while loading family into document");
                this.Log(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Commits one transaction on the family document. Every import instance is re-fetched and
        /// given materials once per family type, so two types mean two passes over the same
        /// instances and zero types apply nothing.
        /// </summary>
        protected override void ImportFamilyMaterials(Document doc, RevlinkFamily family)
        {
            using (Transaction trans = new Transaction(doc, "Applying family materials"))
            {
                trans.Start();

                foreach (var type in family.FamilyTypes)
                {
                    var importInstances = FamilyUtilities.GetImportInstances(doc);
                    foreach (var importInstance in importInstances)
                    {
                        if (importInstance != null)
                        {
                            // Geometry is read with default Options.
                            this.ApplyMaterialToLayers(doc, importInstance.get_Geometry(new Options()));
                        }
                    }
                }

                trans.Commit();

            }
        }
    }
}
