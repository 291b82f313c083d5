using System.Windows.Forms;

namespace RevLink
{
    /// <summary>
    /// The OK and Cancel buttons of the add-in's dialogs.
    /// </summary>
    static class DialogButtons
    {
        /// <summary>
        /// Adds OK and Cancel along the bottom of the dialog, after its other controls so that they
        /// dock first, and returns OK.
        /// </summary>
        public static Button AddOkCancel(Form dialog)
        {
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            dialog.Controls.Add(buttons);
            dialog.AcceptButton = okButton;
            dialog.CancelButton = cancelButton;
            return okButton;
        }
    }
}
