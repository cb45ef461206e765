/*
 * Builds a dialog with a labeled text box for each application from EdApp.Impls, each prefilled
 * from its matching setting, and writes every box back when OK is clicked. The constructor lays
 * the rows out from the top and places the buttons below the last row. The dictionary ties each
 * setting key to its box, so the OK handler needs no other lookup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace velteren
{
    /// <summary>
    /// The JNLP URL of each application. OK saves them for the next start, Cancel leaves them.
    /// </summary>
    internal class UrlForm : Form
    {
        /// <summary>
        /// Keys are names such as edreweJnlpUrlProduction; an application id with no matching
        /// Settings property makes the indexer read in the constructor throw.
        /// </summary>
        private readonly IDictionary<string, TextBox> settings2textBox = new Dictionary<string, TextBox>();

        public UrlForm()
        {
            Text = Application.ProductName + " - JNLP URL";
            // Rows start 12 pixels down and are 30 apart; with two applications the buttons sit at
            // y 72 and the client height is 107.
            var y = 12;
            foreach (EdApp impl in EdApp.Impls())
            {
                var setting = impl.GetAppId() + "JnlpUrlProduction";
                var textBox = new TextBox { Location = new Point(90, y), Width = 390, Text = (string)Properties.Settings.Default[setting] };
                settings2textBox[setting] = textBox;
                Controls.Add(new Label { Location = new Point(12, y + 3), AutoSize = true, Text = impl.GetAppId() });
                Controls.Add(textBox);
                y += 30;
            }

            var okButton = new Button { Location = new Point(324, y), Text = "OK", DialogResult = DialogResult.OK };
            okButton.Click += new EventHandler(this.OkButton_Click);
            var cancelButton = new Button { Location = new Point(405, y), Text = "Cancel", DialogResult = DialogResult.Cancel };
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new Size(492, y + 35);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            foreach (var setting in settings2textBox)
            {
                Properties.Settings.Default[setting.Key] = setting.Value.Text;
            }
            // Save persists the user-scoped values. The dialog closes through the button's
            // DialogResult, and Cancel has no handler, so it writes nothing.
            Properties.Settings.Default.Save();
        }
    }
}
