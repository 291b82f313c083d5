/*
 * Builds the add-in's ribbon UI when Revit starts. A RevLink panel holds a pulldown with the
 * export, layout import and family import commands, plus a vertical stack of Select All, Delete
 * All and Settings buttons. Each button refers to a command class in this assembly by its full
 * type name. Icons come from embedded resources, and a missing resource leaves that button's
 * default image. Two test commands join the pulldown only when debug mode is on.
 */
using System.Reflection;
using System.Windows.Media.Imaging;
using RevLinkDebug;
using Autodesk.Revit.UI;

namespace RevLink
{
    public class RevLinkPlugin : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            RibbonPanel ribbonPanel = application.CreateRibbonPanel("RevLink");

            PulldownButtonData pulldownData = new PulldownButtonData("RevLink", "RevLink");

            PulldownButton pulldown = ribbonPanel.AddItem(pulldownData) as PulldownButton;
            // The tooltip shows the add-in version as read at startup.
            pulldown.ToolTip = $"Version {VersionNotifier.GetAddinVersion()}";

            BitmapImage cetLogoSmall = GetImage(@"RevLink.Resources.cetLogo32T.png");
            BitmapImage exportIcon32 = GetImage(@"RevLink.Resources.exportFloorPlan.png");
            BitmapImage importIcon32 = GetImage(@"RevLink.Resources.importFurnitureLayout.png");
            BitmapImage importFamilyFilesIcon = GetImage(@"RevLink.Resources.importFamilyFiles.png");

            // set image for pulldown button
            if(cetLogoSmall != null)
                pulldown.LargeImage = cetLogoSmall;

            // add a push button to pulldown list
            PushButton exportFloorPlanCommand = pulldown.AddPushButton(new PushButtonData("ExportFloorPlan", "Export Floor Plan", Assembly.GetExecutingAssembly().Location, "RevLink.ExportFloorPlanCommand"));
            exportFloorPlanCommand.ToolTip = "Export floor plans from the Revit project to a CET supported file.";

            if (exportIcon32 != null)
                exportFloorPlanCommand.LargeImage = exportIcon32;

            // The class name string must match the command's full type name, or Revit cannot start
            // the command when the button is pressed.
            PushButton importFurnitureLayoutCommand = pulldown.AddPushButton(new PushButtonData("ImportFurnitureLayout", "Import Layout", Assembly.GetExecutingAssembly().Location, "RevLink.ImportFurnitureLayoutCommand"));
            importFurnitureLayoutCommand.ToolTip = "Imports symbols layout from CET to the Revit project.";

            if (importIcon32 != null)
                importFurnitureLayoutCommand.LargeImage = importIcon32;

            pulldown.AddSeparator();

            PushButton importFamilyFilesCommand = pulldown.AddPushButton(new PushButtonData("ImportFamilyFiles", "Import Family Files", Assembly.GetExecutingAssembly().Location, "RevLink.ImportFamilyFilesCommand"));
            importFamilyFilesCommand.ToolTip = "Converts the CET file (*.cmrf) into Revit family files (*.rfa) and imports them into the current project";
            if (importFamilyFilesIcon != null)
                importFamilyFilesCommand.LargeImage = importFamilyFilesIcon;

            // These three button definitions are not added to the pulldown; AddStackedItems below
            // places them as one vertical stack on the panel.
            var deleteCommandData = new PushButtonData("DeleteCETFamilies", "Delete All",
              Assembly.GetExecutingAssembly().Location, "RevLink.DeleteCETFamiliesCommand");
            deleteCommandData.ToolTip = "Deletes all families and instances imported from CET, from all floors in the active project.";

            var selectCommandData = new PushButtonData("SelectAllInstances", "Select All",
              Assembly.GetExecutingAssembly().Location, "RevLink.SelectAllInstancesCommand");
            selectCommandData.ToolTip = "Selects all objects imported from CET in the active floor plan. ";

            PushButtonData settingCommandData = new PushButtonData("Settings", "Settings",
                 Assembly.GetExecutingAssembly().Location, "RevLink.SettingsCommand");

            // Test commands are appended to the pulldown, after a separator, only when debug mode
            // is on.
            if (RevLinkDebug.Debug.On())
            {
                pulldown.AddSeparator();

                PushButton layoutTestCommand = pulldown.AddPushButton(new PushButtonData("TestInsert", "Test Insert", Assembly.GetExecutingAssembly().Location, "RevLink.TestInsertCommand"));
                PushButton layoutListTestCommand = pulldown.AddPushButton(new PushButtonData("TestList", "Test List", Assembly.GetExecutingAssembly().Location, "RevLink.TestListCommand"));
            }

            // The stack shows Select All, Delete All and Settings from top to bottom, in argument
            // order.
            ribbonPanel.AddStackedItems(selectCommandData, deleteCommandData, settingCommandData);

            return Result.Succeeded;
        }

        /// <summary>
        /// Nothing is released at shutdown, and Succeeded is always returned.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// Reads an embedded resource by its manifest name into a bitmap. Returns null when the
        /// assembly has no resource of that name, which callers treat as keeping the default image.
        /// </summary>
        private BitmapImage GetImage(string location)
        {
            var img = Assembly.GetExecutingAssembly().GetManifestResourceStream(location);
            if (img != null)
            {
                var source = new BitmapImage();
                source.BeginInit();
                source.StreamSource = img;
                source.EndInit();
                return source;
            }
            return null;
        }

        /// <summary>
        /// Prefixes messages with [RevLink] before writing them to the file log.
        /// </summary>
        private void Log(string message)
        {
            RevitDebug.FileLogger.Log("[RevLink] " + message);
        }
    }
}
