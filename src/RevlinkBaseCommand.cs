using System.IO;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevLink
{
    /// <summary>
    /// Base of every command: starts a fresh log, checks the versions, runs the command and always
    /// cleans up afterwards.
    /// </summary>
    public abstract class RevlinkBaseCommand : RevlinkBase, IExternalCommand
    {
        private const string familyTemplateFileName = "Metric Furniture.rft";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            RevitDebug.FileLogger.ClearLog(LogID);
            try
            {
                VersionNotifier.LogVersions(commandData.Application);
                if (!VersionNotifier.IsRevitVersionOk(commandData.Application, out message))
                {
                    return Result.Failed;
                }

                if (VersionNotifier.HasRevlinkUpgrade())
                {
                    ShowUpgradeMessage();
                }

                return OnRunCommand(commandData, ref message, elements);
            }
            finally
            {
                OnCleanUp();
            }
        }

        // Kept apart from Execute, which runs where WPF can't be loaded.
        private void ShowUpgradeMessage()
        {
            MessageBox.Show($"A newer version of RevLink ({VersionNotifier.LatestVersion}) is available.", "RevLink", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        protected abstract Result OnRunCommand(ExternalCommandData commandData, ref string message, ElementSet elements);

        protected virtual void OnCleanUp()
        {
        }

        protected Document GetActiveDocument(ExternalCommandData commandData)
        {
            return commandData.Application.ActiveUIDocument?.Document;
        }

        protected ElementId GetActiveLevelId(ExternalCommandData commandData)
        {
            return commandData.Application.ActiveUIDocument?.ActiveView?.GenLevel?.Id;
        }

        protected string GetFamilyTemplateFilePath(ExternalCommandData commandData)
        {
            var path = Path.Combine(commandData.Application.Application.FamilyTemplatePath, familyTemplateFileName);
            return File.Exists(path) ? path : string.Empty;
        }
    }
}
