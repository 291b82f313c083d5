/*
 * Asks for confirmation, then removes what a CET import put into the active Revit document, using
 * two separate transactions. The first deletes each Family that owns a type carrying the
 * exported-from parameter. The second deletes each family instance that FamilyUtilities flags as a
 * native CET instance. Families are gathered and de-duplicated by name before anything is deleted.
 * Both deletions run only when no transaction is already open on the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using Autodesk.Revit.Exceptions;

namespace RevLink
{
    [TransactionAttribute(TransactionMode.Manual)]
    public class DeleteCETFamiliesCommand : RevlinkBaseCommand
    {
        protected override string LogID
        {
            get { return "DeleteCETFamiliesCommand"; }
        }

        protected override Result OnRunCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (MessageBox.Show(string.Format("Are you sure you want to delete all families and instances that were" +
                " imported into the current project from CET?"), "Delete All", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
            {
                return Result.Cancelled;
            }
            Log("Begin deleting CET Families");
            var doc = GetActiveDocument(commandData);

            // This query is lazy and is read once by the loop below. A family can have several
            // types, so the same Family can turn up here through more than one symbol.
            IEnumerable<FamilySymbol> rootFamilySymbols = (from FamilySymbol x in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                                where FamilyUtilities.HasExportedFromParameter(x)
                                select x);

            // only remove one instance of the family
            Dictionary<string, Family> exportedFamilies = new Dictionary<string, Family>();
            foreach (FamilySymbol symbol in rootFamilySymbols)
            {
                Family unused;
                // Keyed by family name, so a family reached through types A and B is added on A
                // and skipped on B. The first symbol seen for a name decides which Family is
                // stored, and Delete is then called once per name.
                if (!exportedFamilies.TryGetValue(symbol.Family.Name, out unused))
                {
                    exportedFamilies.Add(symbol.Family.Name, symbol.Family);
                }
            }

            // A Transaction can only be started when the document is not already modifiable. If it
            // is modifiable, this pass is skipped without a log entry and only the native-instance
            // pass runs.
            if (doc.IsModifiable == false)
            {
                using (Transaction transaction = new Transaction(doc, "Delete RevLink Instances"))
                {
                    transaction.Start();
                    foreach (Family currentFamily in exportedFamilies.Values)
                    {
                        Log(string.Format("Deleting {0}",currentFamily.Name));
                        doc.Delete(currentFamily.Id);
                    }
                    transaction.Commit();
                }
            }

            // Runs whether or not the family pass above ran, and opens its own transaction.
            RemoveNativeInstances(doc);

            Log("Deleting CET Families done.");

            return Result.Succeeded;
        }

        private void RemoveNativeInstances(Document doc)
        {
           // ToArray collects the matches before the transaction starts, so the collector is not
           // being read while elements are deleted.
           var nativeSymbols =
                (from FamilyInstance x in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                 where FamilyUtilities.IsNativeInstanceFromCET(x)
                 select x).ToArray();

            try
            {
                if (doc.IsModifiable == false)
                {
                    using (Transaction transaction = new Transaction(doc, "Delete RevLink Native Instances"))
                    {
                        transaction.Start();
                        foreach (FamilyInstance instance in nativeSymbols)
                        {
                            doc.Delete(instance.Id);
                        }
                        transaction.Commit();
                    }
                }
                else
                {
                    Log("Document is in modifiable state when attempting to remove CET instances");
                }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException argEx)
            {
                // Only Revit's ArgumentException is caught. When it is thrown, the transaction is
                // disposed without reaching Commit.
                LogError("ArgumentNullException occured while deleting family instances");
                Log(argEx);
            }
        }
    }
}
