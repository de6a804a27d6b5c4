using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AutoUpdater
{
    public class DownloadUpdateDialog : Form
    {
        String _url;
        String _fileName;
        Exception _error;

        public DownloadUpdateDialog(string title, string url)
        {
            _url = url;
            _fileName = Path.Combine(Path.GetTempPath(), AutoUpdater.getFileName(url));
            Text = title;
            ClientSize = new Size(400, 40);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Fill };
            Controls.Add(progressBar);

            WebClient client = new WebClient(); //started on a pool thread, it raises its events there, and BeginInvoke hands them to this dialog: Mono posts a form thread's events only to its first form thread
            int percent = 0;
            client.DownloadProgressChanged += (s, e) =>
            {
                if (e.ProgressPercentage == percent) return; //only what the bar shows, not every block
                percent = e.ProgressPercentage;
                BeginInvoke((Action)(() => progressBar.Value = e.ProgressPercentage));
            };
            client.DownloadFileCompleted += (s, e) =>
            {
                if (e.Cancelled) return; //the dialog was closed
                _error = e.Error;
                BeginInvoke((Action)Close);
            };
            Shown += (s, e) => Task.Run(() => client.DownloadFileAsync(new Uri(_url), _fileName)).ContinueWith(t =>
            {
                _error = t.Exception.InnerException; //no valid url
                BeginInvoke((Action)Close);
            }, TaskContinuationOptions.OnlyOnFaulted);
            FormClosing += (s, e) => client.CancelAsync();
        }

        /// <summary>
        /// Download the file into the temp folder
        /// </summary>
        /// <returns>the downloaded file</returns>
        public String ShowDialogReturnFileName()
        {
            _error = new OperationCanceledException("Download cancelled: " + _url);
            ShowDialog();
            if (_error != null) throw new TargetInvocationException(_error.Message, _error);
            return _fileName;
        }
    }
}
