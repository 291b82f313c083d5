/*
 * A dialog that Init fills with the open projects and the floor plans of one of them. The user
 * picks a project, a floor and whether earlier imported instances are removed. Choosing another
 * project lists that project's floors again, with the first floor selected. Clicking OK copies the
 * three choices into the read-only properties. Cancel leaves the properties as they were, so
 * callers check the dialog result before reading them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using View = Autodesk.Revit.DB.View;

namespace RevLink
{
    /// <summary>
    /// Shows which layout is imported and lets the user pick the project and floor it goes to, and
    /// whether earlier imported instances are removed.
    /// </summary>
    public class ChooseImportFloorDialog : Form
    {
        private readonly Label layoutLabel = new Label { Dock = DockStyle.Top, Height = 40 };
        private readonly ComboBox documentList = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Title" };
        private readonly ListBox floorList = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Name" };
        private readonly CheckBox removeAllBox = new CheckBox { Dock = DockStyle.Bottom, Text = "Remove all previously imported instances from the floor", Checked = true };

        /// <summary>
        /// These are set only in the OK click handler, so they hold null and false until OK is
        /// clicked.
        /// </summary>
        public Document SelectedDocument { get; private set; }
        public View SelectedFloor { get; private set; }
        public bool RemoveAllInstances { get; private set; }

        public ChooseImportFloorDialog()
        {
            Text = "Import Layout";
            Width = 420;
            Height = 460;
            StartPosition = FormStartPosition.CenterScreen;

            // Docked controls are laid out from the last added, so the rows are added bottom up.
            Controls.Add(floorList);
            Controls.Add(new Label { Text = "Floor:", Dock = DockStyle.Top });
            Controls.Add(documentList);
            Controls.Add(new Label { Text = "Project:", Dock = DockStyle.Top });
            Controls.Add(layoutLabel);
            Controls.Add(removeAllBox);
            var okButton = DialogButtons.AddOkCancel(this);

            // Setting SelectedItem in Init can raise this event as well, which lists the floors
            // once without a preselected floor before Init lists them again.
            documentList.SelectedIndexChanged += (sender, e) => ListFloors(documentList.SelectedItem as Document, null);
            okButton.Click += (sender, e) =>
            {
                SelectedDocument = documentList.SelectedItem as Document;
                SelectedFloor = floorList.SelectedItem as View;
                RemoveAllInstances = removeAllBox.Checked;
            };
        }

        public void Init(RevlinkFurnitureLayout layout, DocumentSet documents, Document doc, View floor)
        {
            layoutLabel.Text = string.Format("Layout of project {0}, view {1}", layout.ProjectTitle, layout.ViewName);
            documentList.Items.Clear();
            // Family documents are left out, so the list holds only projects that can receive the
            // layout.
            documentList.Items.AddRange(documents.Cast<Document>().Where(d => !d.IsFamilyDocument).ToArray());
            documentList.SelectedItem = doc;
            // This is called directly so that the floor passed in is preselected, whatever the
            // event listing above selected.
            ListFloors(doc, floor);
        }

        private void ListFloors(Document doc, View floor)
        {
            floorList.Items.Clear();
            // When no project is chosen, the floor list stays empty.
            if (doc == null) return;
            List<View> floors = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan)
                .ToList();
            floors.Sort(new FloorNameComparer());
            floorList.Items.AddRange(floors.ToArray());
            // A given floor takes precedence. The first entry is selected only when no floor is
            // passed, as after a change of project.
            if (floor != null) floorList.SelectedItem = floor;
            else if (floorList.Items.Count > 0) floorList.SelectedIndex = 0;
        }
    }
}
