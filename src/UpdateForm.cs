/*
 * Shows one appcast item as an available update and offers three ways out: Update hands over to
 * AutoUpdater.doUpdate, Skip records the version through doRegistry_Skip, and Remind me later runs
 * AutoUpdater.Start again after a delay. Whichever way the form closes, FormClosed calls
 * AutoUpdater.doPulsing unless _released says another call does it, so the next queued update
 * check waits until the user has decided.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace AutoUpdater
{
    public class UpdateForm : Form
    {
        bool _released; //doRegistry and doRegistry_Skip pulse by themselves, every other way out pulses here, once

        public UpdateForm(XmlNode item, string appCastUrl, string currentVersion, string installedVersion, int remindLaterAt, AutoUpdater.RemindLaterFormat remindLaterFormat, bool letUserSelectRemindLater)
        {
            String installed = AutoUpdater._realinstalledVersion ?? installedVersion; //a skipped version stands in for the installed one
            String changelog = AutoUpdater.getSimpleXmlContent(item, "changelog");

            Text = "AutoUpdater";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.CenterScreen;
            FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(10) };
            FlowLayoutPanel buttons = new FlowLayoutPanel { WrapContents = false, AutoSize = true };
            Controls.Add(panel);

            // The changelog text is both the label shown and the target that Process.Start opens.
            LinkLabel link = new LinkLabel { Text = changelog, AutoSize = true };
            link.LinkClicked += (s, e) =>
            {
                try
                {
                    Process.Start(changelog);
                }
                catch (Exception ex) //no browser
                {
                    AutoUpdater.debugInfo("Could not open " + changelog + ": " + ex.Message);
                }
            };
            NumericUpDown remindAt = new NumericUpDown { Maximum = 24, Value = remindLaterAt, Enabled = letUserSelectRemindLater, Width = 50 }; //Task.Delay waits 24 days at most
            ComboBox remindFormat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Enabled = letUserSelectRemindLater };
            remindFormat.Items.AddRange(new object[] { AutoUpdater.RemindLaterFormat.Minutes, AutoUpdater.RemindLaterFormat.Hours, AutoUpdater.RemindLaterFormat.Days });
            remindFormat.SelectedItem = remindLaterFormat;

            Button update = new Button { Text = "Update", AutoSize = true };
            update.Click += (s, e) =>
            {
                // With installer info, _released stays false and FormClosed pulses; without it,
                // the copying path pulses instead.
                _released = !AutoUpdater.hasInstallerInfo(); //doRegistry pulses after copying
                AutoUpdater.doUpdate();
                Close();
            };
            // Skipping is offered only when AutoUpdater._skippingAllowed is set; the tests show it
            // is off for an appcast without a company.
            Button skip = new Button { Text = "Skip this version", AutoSize = true, Enabled = AutoUpdater._skippingAllowed };
            skip.Click += (s, e) =>
            {
                _released = true;
                AutoUpdater.doRegistry_Skip();
                Close();
            };
            Button later = new Button { Text = "Remind me later", AutoSize = true };
            later.Click += (s, e) =>
            {
                AutoUpdater.RemindLaterFormat format = (AutoUpdater.RemindLaterFormat)remindFormat.SelectedItem;
                // Any format other than Minutes or Hours counts as days: 3 Hours gives 3 * 60 =
                // 180 minutes, and the top value 24 Days gives 24 * 1440 = 34560 minutes.
                int minutes = (int)remindAt.Value * (format == AutoUpdater.RemindLaterFormat.Minutes ? 1 : format == AutoUpdater.RemindLaterFormat.Hours ? 60 : 1440);
                // The delay does not depend on the form and still runs after it closes. The check
                // restarts with the appcast URL and installed version joined by a space, and with
                // the original remindLaterAt and remindLaterFormat rather than the user's choice,
                // so the next dialog shows the defaults again.
                Task.Delay(TimeSpan.FromMinutes(minutes)).ContinueWith(t => AutoUpdater.Start(appCastUrl + " " + installed, letUserSelectRemindLater, remindLaterAt, remindLaterFormat));
                Close();
            };
            FormClosed += (s, e) =>
            {
                if (!_released) AutoUpdater.doPulsing(); //the next update check may run
            };

            // A bold copy of the form's own font sets the product name apart.
            panel.Controls.Add(new Label { Text = AutoUpdater._appProduct, AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            panel.Controls.Add(new Label { Text = AutoUpdater.getSimpleXmlContent(item, "title"), AutoSize = true });
            panel.Controls.Add(new Label { Text = "New version: " + currentVersion, AutoSize = true });
            panel.Controls.Add(new Label { Text = "Installed version: " + installed, AutoSize = true });
            panel.Controls.Add(link);
            panel.Controls.Add(buttons);
            // The row reads "Update, Skip this version, Remind me later in [n] [unit]", so the
            // count and unit belong to the last button.
            buttons.Controls.AddRange(new Control[] { update, skip, later, new Label { Text = "in", AutoSize = true, Anchor = AnchorStyles.Left }, remindAt, remindFormat });
        }
    }
}
