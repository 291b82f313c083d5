using System.Windows.Forms;

namespace RevLink
{
    /// <summary>
    /// Tells the user that the family template was not found, so the layout can't be imported.
    /// </summary>
    public class FamilyTemplateMissingDialog : Form
    {
        public FamilyTemplateMissingDialog()
        {
            Text = "Import Layout";
            Width = 420;
            Height = 160;
            StartPosition = FormStartPosition.CenterScreen;

            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Controls.Add(new Label
            {
                Text = "\"Metric Furniture.rft\" was not found in Revit's family template folder, so the layout can't be imported.",
                Dock = DockStyle.Fill,
            });
            Controls.Add(okButton);
            AcceptButton = okButton;
        }
    }
}
