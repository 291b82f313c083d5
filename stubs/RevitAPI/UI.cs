// Stand-in for Revit's API (Autodesk.Revit.UI, .UI.Selection): commands, documents in the UI and
// the ribbon, which keeps what an add-in adds; written for this project, it is not Revit.
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; internal set; }
    }

    public class UIDocument
    {
        internal UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public View ActiveView { get; internal set; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
        /// <summary>
        /// Empty in this stub, unlike Revit, which redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();
        /// <summary>
        /// This stub takes any name, even one already used; Revit's CreateRibbonPanel throws an
        /// ArgumentException when the add-in already has a panel with that name.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
        /// <summary>Host helper, not in Revit's API: the panels that add-ins made.</summary>
        public IList<RibbonPanel> GetRibbonPanels() => panels;
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public IList<RibbonItem> GetItems() => items;
        public RibbonItem AddItem(RibbonItemData itemData) => Add(itemData);
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) =>
            new List<RibbonItem> { Add(item1), Add(item2), Add(item3) };

        private RibbonItem Add(RibbonItemData data)
        {
            // Any data that is not PushButtonData becomes a PulldownButton in this stub, whereas
            // Revit creates the kind of item that matches the data, such as a split button or a
            // text box.
            RibbonItem item = data is PushButtonData push ? new PushButton(push) : new PulldownButton(data);
            items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
    }

    public class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        internal string AssemblyName { get; }
        public string ClassName { get; }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData data) { Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data) { AssemblyName = data.AssemblyName; ClassName = data.ClassName; }
        internal string AssemblyName { get; }
        public string ClassName { get; }
        public ImageSource LargeImage { get; set; }
    }

    public class PulldownButton : RibbonItem
    {
        private readonly List<PushButton> buttons = new List<PushButton>();
        internal PulldownButton(RibbonItemData data) : base(data) { }
        public ImageSource LargeImage { get; set; }
        public IList<PushButton> GetItems() => buttons;
        /// <summary>
        /// Adds nothing in this stub, unlike Revit, which puts a separator between the pulldown's
        /// buttons.
        /// </summary>
        public void AddSeparator() { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            buttons.Add(button);
            return button;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private ICollection<ElementId> ids = new List<ElementId>();
        internal ICollection<ElementId> GetElementIds() => ids;
        public void SetElementIds(ICollection<ElementId> elementIds) { ids = new List<ElementId>(elementIds); }
    }
}
