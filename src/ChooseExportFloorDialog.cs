using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using View = Autodesk.Revit.DB.View;

namespace RevLink
{
    /// <summary>
    /// Lets the user pick the floor plan or 3D view to export; the first one is selected.
    /// </summary>
    public class ChooseExportFloorDialog : Form
    {
        private readonly ListBox floorList = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Name" };

        public View SelectedFloor { get; private set; }

        public ChooseExportFloorDialog()
        {
            Text = "Export Floor Plan";
            Width = 360;
            Height = 420;
            StartPosition = FormStartPosition.CenterScreen;

            Controls.Add(floorList);
            Controls.Add(new Label { Text = "Choose the floor to export:", Dock = DockStyle.Top });
            var okButton = DialogButtons.AddOkCancel(this);

            okButton.Click += (sender, e) => SelectedFloor = floorList.SelectedItem as View;
        }

        /// <summary>
        /// Lists the document's floor plans and 3D views that are not view templates, in floor order.
        /// </summary>
        public void Init(Document doc)
        {
            List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.ThreeD))
                .ToList();
            views.Sort(new FloorNameComparer());

            floorList.Items.Clear();
            floorList.Items.AddRange(views.ToArray());
            if (floorList.Items.Count > 0)
            {
                floorList.SelectedIndex = 0;
            }
        }
    }
}
