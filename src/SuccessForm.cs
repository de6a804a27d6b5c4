/*
 * Confirms a finished update in an auto-sized dialog that names AutoUpdater._appProduct; its OK
 * button is also the accept button, so Enter presses it, and it sets DialogResult.OK.
 */
using System;
using System.Windows.Forms;

namespace AutoUpdater
{
    public class SuccessForm : Form
    {
        public SuccessForm()
        {
            Text = "AutoUpdater";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.CenterScreen;
            FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            panel.Controls.Add(new Label { Text = "The update of " + AutoUpdater._appProduct + " was installed.", AutoSize = true });
            panel.Controls.Add(ok);
            Controls.Add(panel);
            AcceptButton = ok;
        }
    }
}
