/*
 * Drives the add-in end to end through the stub host. The static constructor builds a fresh temp
 * folder, points the stub's configuration variables at it, clears the test registry key, serves
 * the folder over a local HTTP server, captures console output and loads the add-in, whose own
 * start-up check must fail first. Each test then sends keyins with appcasts it writes into the
 * folder, waits on log text or open forms with WaitFor, and reads or operates the forms on their
 * own thread through Invoke or BeginInvoke. Installer is the program that an update downloads and
 * starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using AutoUpdater;
using UStation;
using Xunit;
using Updater = AutoUpdater.AutoUpdater;

namespace AutoUpdaterTests
{
    // The installer that InstallerIsStartedAndTheHostQuits downloads and starts: this assembly.
    static class Installer
    {
        /// <summary>
        /// Leaves the marker file that InstallerIsStartedAndTheHostQuits waits for, in the folder
        /// the test class creates.
        /// </summary>
        static void Main()
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "AutoUpdaterTests", "installer-ran"), "");
        }
    }

    public class AutoUpdaterTests
    {
        /// <summary>
        /// Served root: a request for /name maps onto dir/name.
        /// </summary>
        static readonly string dir = Path.Combine(Path.GetTempPath(), "AutoUpdaterTests");
        static readonly StringWriter output = new StringWriter();
        /// <summary>
        /// The add-in writes from pool threads; the synchronized wrapper locks on itself, which is
        /// why Log and Keyin lock on console too.
        /// </summary>
        static readonly TextWriter console = TextWriter.Synchronized(output);
        static readonly string loaded;
        static readonly string server;
        static bool quit;

        static AutoUpdaterTests()
        {
            // A fresh folder keeps marker files and installed files from an earlier run from
            // satisfying a wait.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            foreach (string d in new[] { "mdl", "vba", "old/sub", "rooted" }) Directory.CreateDirectory(Path.Combine(dir, d));
            // With these, "mdl load app" resolves to dir/mdl/app.ma and vba paths resolve under
            // dir/vba.
            Environment.SetEnvironmentVariable("MS_MDLAPPS", Path.Combine(dir, "mdl"));
            Environment.SetEnvironmentVariable("MS_VBANEWPROJECTDIRECTORY", Path.Combine(dir, "vba"));
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\AutoUpdaterTests", false);
            // Port 0 lets the system pick a free port, which is released again so HttpListener can
            // claim it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            server = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(server);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = Path.Combine(dir, context.Request.Url.AbsolutePath.Substring(1));
                    // A missing file answers 404 with an empty body, which the tests use for
                    // unreachable appcasts and files.
                    byte[] data = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
                    context.Response.StatusCode = File.Exists(path) ? 200 : 404;
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            Console.SetOut(console);
            // The stub's Application.Quit would end the test process; here it only raises the
            // flag.
            Host.Quit = () => quit = true;
            Host.Load(typeof(Updater).Assembly);
            // The add-in's start-up check runs asynchronously, so the constructor waits until it
            // has failed and keeps that log for LoadRunsTheAddInsOwnCheck.
            loaded = WaitFor(() => Log().Contains("Could not receive Update Info.") ? Log() : null);
        }

        static string Serve(string name, string content)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, content);
            return server + name;
        }

        /// <summary>
        /// Passing an empty company leaves the company element out, which turns skipping off.
        /// </summary>
        static string Appcast(string product, string items, string company = "<company>AutoUpdaterTests</company>")
        {
            return Serve(product + ".xml", "<autoupdater><product>" + product + "</product>" + company + items + "</autoupdater>");
        }

        static string Log()
        {
            lock (console) return output.ToString();
        }

        static void Keyin(string keyin)
        {
            // Clearing first makes Log show only output produced since this keyin.
            lock (console) output.GetStringBuilder().Clear();
            Host.Keyin(keyin);
        }

        static T WaitFor<T>(Func<T> found)
        {
            // Polls every 100 ms for up to 30 seconds and returns the first value that is neither
            // null nor false.
            for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(100))
            {
                try
                {
                    T t = found();
                    if (t != null && !t.Equals(false)) return t;
                }
                catch (InvalidOperationException) //the open forms changed while read
                {
                }
            }
            // The captured log becomes the timeout message, showing how far the add-in got.
            throw new TimeoutException(Log());
        }

        static T Dialog<T>(Form not = null) where T : Form
        {
            // Only a visible form with a handle can take Invoke calls; "not" excludes a form still
            // closing so a new one is found.
            return WaitFor(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f != not && f.Visible && f.IsHandleCreated));
        }

        static IEnumerable<Control> All(Control c)
        {
            // Pre-order walk: the control comes before its children, so a form's title is the
            // first text.
            return c.Controls.Cast<Control>().SelectMany(All).Prepend(c);
        }

        static string Text(Form form)
        {
            // Runs on the form's thread and drops empty texts; an update dialog reads
            // "AutoUpdater\nproduct\ntitle\n...", so element 1 is the product.
            return (string)form.Invoke((Func<string>)(() => string.Join("\n", All(form).Select(c => c.Text).Where(t => t != ""))));
        }

        static void Close(Form form)
        {
            // Closing is queued on the form's thread, and the wait ends only when the form has
            // left OpenForms.
            form.BeginInvoke((Action)form.Close);
            WaitFor(() => !Application.OpenForms.Cast<Form>().Contains(form));
        }

        static void Click(Form form, string button)
        {
            // Does not wait for the click's effects; callers wait for the next form or log text.
            form.BeginInvoke((Action)(() => ((Button)All(form).First(c => c.Text == button)).PerformClick()));
        }

        static object Registered(string product, string name)
        {
            // OpenSubKey gives null for a missing key, so this throws for a product that never
            // wrote one; a missing value gives null.
            return Registry.CurrentUser.OpenSubKey(@"Software\AutoUpdaterTests\" + product + @"\AutoUpdater").GetValue(name);
        }

        [Fact]
        public void LoadRunsTheAddInsOwnCheck()
        {
            Assert.Contains("Info: AutoUpdater v1.0.0 loaded.", loaded);
            Assert.Contains("Error: Could not receive Update Info. Connection failed:http://updates.example/", loaded);
        }

        [Fact]
        public void CheckShowsTheFirstNewerItemOrReportsWhyNot()
        {
            // With 1.5 installed, 1.0 is older and both 2.0 and 3.0 are newer, so the dialog must
            // show 2.0, the first newer item.
            string items = "<item><version>1.0</version><title>One</title></item><item><version>2.0</version><title>Two</title><changelog>http://changes.example/2.0</changelog></item><item><version>3.0</version></item>";
            Keyin("AUTOUPDATER START " + Appcast("Check", items) + " 1.5");
            UpdateForm form = Dialog<UpdateForm>();
            Assert.Equal("AutoUpdater\nCheck\nTwo\nNew version: 2.0\nInstalled version: 1.5\nhttp://changes.example/2.0", string.Join("\n", Text(form).Split('\n').Take(6)));
            Assert.True((bool)form.Invoke((Func<bool>)(() => All(form).First(c => c.Text == "Skip this version").Enabled)));
            Close(form);

            // At 3.0 no item is newer, so only a log message appears.
            Keyin("AUTOUPDATER START " + Appcast("Check", items) + " 3.0");
            WaitFor(() => Log().Contains("No items found in Xml Document."));
            Keyin("AUTOUPDATER START " + server + "none.xml 1.0");
            WaitFor(() => Log().Contains("Could not receive Update Info."));
            Keyin("AUTOUPDATER START " + Serve("broken.xml", "<autoupdater><product>") + " 1.0");
            WaitFor(() => Log().Contains("Update Info not parseable."));
            // None of the three failures may open a dialog.
            Assert.Empty(Application.OpenForms.OfType<UpdateForm>());

            Keyin("AUTOUPDATER START " + Appcast("NoCompany", items, "") + " 1.5");
            form = Dialog<UpdateForm>();
            Assert.False((bool)form.Invoke((Func<bool>)(() => All(form).First(c => c.Text == "Skip this version").Enabled)));
            Close(form);
        }

        [Fact]
        public void QueuedChecksShowOneDialogAfterTheOther()
        {
            Keyin("AUTOUPDATER START " + Appcast("QueueA", "<item><version>2.0</version></item>") + " 1.0");
            // Host.Keyin skips the log clearing, so both checks are pending at once.
            Host.Keyin("AUTOUPDATER START " + Appcast("QueueB", "<item><version>2.0</version></item>") + " 1.0");
            UpdateForm first = Dialog<UpdateForm>();
            // A second dialog would have a second to appear; only one may be open until the first
            // closes.
            Thread.Sleep(1000);
            Assert.Single(Application.OpenForms.OfType<UpdateForm>());
            string product = Text(first).Split('\n')[1];
            Close(first);
            UpdateForm second = Dialog<UpdateForm>();
            Assert.NotEqual(product, Text(second).Split('\n')[1]);
            Close(second);
        }

        /// <summary>
        /// A file-only update ends with a SuccessForm; closing it must leave no form open.
        /// </summary>
        static void Update(string appcast)
        {
            Keyin("AUTOUPDATER START " + appcast + " 1.0");
            Click(Dialog<UpdateForm>(), "Update");
            Close(Dialog<SuccessForm>());
            WaitFor(() => Application.OpenForms.Count == 0);
        }

        [Fact]
        public void UpdateInstallsFilesBesideTheLoadedProjectAndRecordsTheVersion()
        {
            Serve("old/tool.mvba", "old");
            Keyin("vba load " + dir + "/old/tool.mvba");
            Serve("mdl/app.ma", "old");
            // A skipped version recorded before the update must be gone afterwards.
            Registry.CurrentUser.CreateSubKey(@"Software\AutoUpdaterTests\Files\AutoUpdater").SetValue("skipVersion", "1.5");
            // preinstall loads app.ma so the second part can check its reload; the vba and plain
            // files land beside the loaded project in dir/old, dir="sub" is relative to it, a
            // rooted dir is used as is, missing.txt is served as 404, and postinstall reloads the
            // project by its old path.
            Update(Appcast("Files", "<item><version>2.0</version><preinstall>mdl load app</preinstall>"
                + "<vba>" + Serve("tool.mvba", "new") + "</vba><file>" + Serve("readme.txt", "new") + "</file>"
                + "<file dir=\"sub\">" + Serve("sub.txt", "new") + "</file><file dir=\"" + dir + "/rooted\">" + Serve("abs.txt", "new") + "</file>"
                + "<file>" + server + "missing.txt</file><postinstall>vba load $(MS_VBANEWPROJECTDIRECTORY)/../old/tool.mvba</postinstall></item>"));
            Assert.Contains("Info: Unloaded. tool", Log());
            // The 404 file is reported but does not stop the other files or the version record.
            Assert.Contains("Error: Failed to Copy File.", Log());
            foreach (string f in new[] { "old/tool.mvba", "old/readme.txt", "old/sub/sub.txt", "rooted/abs.txt" }) Assert.Equal("new", File.ReadAllText(Path.Combine(dir, f)));
            Assert.True(Updater.isVBALoaded("tool"));
            Assert.Equal("2.0", Registered("Files", "installedVersion"));
            Assert.NotNull(Registered("Files", "installedDate"));
            Assert.Null(Registered("Files", "skipVersion"));

            Assert.True(Updater.isMdlLoaded("app"));
            // An ma update replaces dir/mdl/app.ma, unloading the loaded app first and loading it
            // again in postinstall.
            Update(Appcast("Mdl", "<item><version>2.0</version><ma>" + Serve("app.ma", "new") + "</ma><postinstall>mdl load app</postinstall></item>"));
            Assert.Contains("Info: Unloaded. app", Log());
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "mdl/app.ma")));
            Assert.True(Updater.isMdlLoaded("app"));
        }

        [Fact]
        public void InstallerIsStartedAndTheHostQuits()
        {
            // The installer URL is a file URI of this test assembly, so starting it runs
            // Installer.Main.
            Keyin("AUTOUPDATER START " + Appcast("Installer", "<item><version>2.0</version><installer>" + new Uri(typeof(Installer).Assembly.Location).AbsoluteUri + "</installer></item>") + " 1.0");
            Click(Dialog<UpdateForm>(), "Update");
            // Both must happen: the host was asked to quit and the installer left its marker.
            WaitFor(() => quit && File.Exists(Path.Combine(dir, "installer-ran")));
            Assert.Contains("Info: Closing Microstation.", Log());
            WaitFor(() => Application.OpenForms.Count == 0);
        }

        [Fact]
        public void SkippedVersionIsTakenAsInstalled()
        {
            Keyin("AUTOUPDATER START " + Appcast("Skip", "<item><version>2.0</version></item>") + " 1.0");
            // Skipping closes the dialog without a SuccessForm and records 2.0 as skipVersion.
            Click(Dialog<UpdateForm>(), "Skip this version");
            WaitFor(() => Application.OpenForms.Count == 0);
            Assert.Equal("2.0", Registered("Skip", "skipVersion"));

            // 2.0 now counts as installed, so the same appcast finds nothing newer.
            Keyin("AUTOUPDATER START " + Appcast("Skip", "<item><version>2.0</version></item>") + " 1.0");
            WaitFor(() => Log().Contains("No items found in Xml Document."));
            Keyin("AUTOUPDATER START " + Appcast("Skip", "<item><version>3.0</version></item>") + " 1.0");
            UpdateForm form = Dialog<UpdateForm>();
            // A newer 3.0 still shows the real installed version 1.0, not the skipped one.
            Assert.Contains("New version: 3.0\nInstalled version: 1.0", Text(form));
            Close(form);

            // A product with nothing skipped shows the version given in the keyin.
            Keyin("AUTOUPDATER START " + Appcast("NotSkipped", "<item><version>5.0</version></item>") + " 4.0");
            form = Dialog<UpdateForm>();
            Assert.Contains("Installed version: 4.0", Text(form));
            Close(form);
        }

        [Fact]
        public void RemindMeLaterChecksAgainAfterTheChosenTime()
        {
            Keyin("AUTOUPDATER START " + Appcast("Remind", "<item><version>2.0</version></item>") + " 1.0");
            UpdateForm form = Dialog<UpdateForm>();
            // Reads "count unit" on the form's thread, such as "1 Days".
            Func<string> settings = () => (string)form.Invoke((Func<string>)(() => All(form).OfType<NumericUpDown>().Single().Value + " " + All(form).OfType<ComboBox>().Single().SelectedItem));
            Assert.Equal("1 Days", settings());
            form.Invoke((Action)(() =>
            {
                // 0 Minutes makes the delay zero, so the recheck comes at once.
                All(form).OfType<NumericUpDown>().Single().Value = 0;
                All(form).OfType<ComboBox>().Single().SelectedItem = Updater.RemindLaterFormat.Minutes;
            }));
            Click(form, "Remind me later");
            // The old form may still be listed while closing, so the wait asks for a different
            // one.
            form = Dialog<UpdateForm>(form);
            // The recheck gets the original 1 Days, not the 0 Minutes chosen here.
            Assert.Equal("1 Days", settings());
            Close(form);
        }

        [Theory]
        [InlineData("1.10", "1.9", 1)]
        [InlineData("7.1", "7.1.4", -1)]
        [InlineData("7.1.4", "7.1", 1)]
        [InlineData("2.0", "2.0", 0)]
        public void CompareVersionComparesEachNumber(string v1, string v2, int expected)
        {
            // Each dotted number is compared as a number: 1.10 is newer than 1.9 because 10 > 9,
            // and 7.1.4 is newer than 7.1 because it has one more part.
            Assert.Equal(expected, Updater.compareVersion(v1, v2));
        }
    }
}
