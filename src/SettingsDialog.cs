using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace RevLink
{
    /// <summary>
    /// Edits the default category of imported families and the customised family folder; OK
    /// stores and saves both, Cancel changes nothing.
    /// </summary>
    public class SettingsDialog : Form
    {
        private readonly ComboBox categoryList = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox familyLocation = new TextBox { Dock = DockStyle.Fill };

        public SettingsDialog()
        {
            Text = "RevLink Settings";
            Width = 460;
            Height = 200;
            StartPosition = FormStartPosition.CenterScreen;

            var browseButton = new Button { Text = "Browse...", Dock = DockStyle.Right };
            var locationRow = new Panel { Dock = DockStyle.Top, Height = 26 };
            locationRow.Controls.Add(familyLocation);
            locationRow.Controls.Add(browseButton);

            // Docked controls are laid out from the last added, so the rows are added bottom up.
            Controls.Add(locationRow);
            Controls.Add(new Label { Text = "Customised family location:", Dock = DockStyle.Top });
            Controls.Add(categoryList);
            Controls.Add(new Label { Text = "Default category of imported families:", Dock = DockStyle.Top });
            var okButton = DialogButtons.AddOkCancel(this);

            browseButton.Click += (sender, e) =>
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = familyLocation.Text })
                {
                    if (dialog.ShowDialog() == DialogResult.OK) familyLocation.Text = dialog.SelectedPath;
                }
            };
            okButton.Click += (sender, e) =>
            {
                if (categoryList.SelectedItem is string categoryName) RevlinkSettings.DefaultCategoryName = categoryName;
                RevlinkSettings.CustomisedFamilyLocation = familyLocation.Text;
                RevlinkSettings.Save();
            };
        }

        public void Initialise(Document doc)
        {
            var names = doc.Settings.Categories.Cast<Category>()
                .Where(c => Globals.AcceptFamilyCategory(doc, c))
                .Select(c => c.Name)
                .OrderBy(n => n)
                .ToArray();
            categoryList.Items.Clear();
            categoryList.Items.AddRange(names);
            categoryList.SelectedItem = RevlinkSettings.DefaultCategoryName;
            familyLocation.Text = RevlinkSettings.CustomisedFamilyLocation;
        }
    }
}
