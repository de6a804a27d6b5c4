/*
 * Runs an automatic update check inside MicroStation: an appcast XML is downloaded, the first item
 * newer than the installed version is chosen, and an update dialog is shown. Each request is a
 * string "appcastUrl installedVersion" that Start pushes onto a shared stack. A single
 * BackgroundWorker pops the requests one at a time, and after showing the UI it blocks on
 * _updateLock until doPulsing is called. Updating either launches a downloaded installer and quits
 * MicroStation, or copies files into place, sends the configured keyins and records the new
 * version under HKCU\Software\company\product\AutoUpdater. All state lives in static fields shared
 * by the worker, the UI thread and the form callbacks.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Runtime.InteropServices;
using Bentley.MicroStation.InteropServices;
using Microsoft.Win32;
using Bentley.MicroStation;
using Bentley.Interop.MicroStationDGN;
using Microsoft.Vbe.Interop;

namespace AutoUpdater
{
    /// <summary>
    /// Registered as an MDL application with the keyin tree from the embedded commands XML, so
    /// MicroStation calls Run when the task loads.
    /// </summary>
    [AddIn(ApplicationType = MdlApplicationType.Executable, KeyinTree = "AutoUpdater.commands.xml", MdlTaskID = "AutoUpdater")]
    public sealed class AutoUpdater : AddIn
    {
        /// <summary>
        /// COM application object, assigned in Run; every message, keyin and workspace lookup goes
        /// through it.
        /// </summary>
        static Bentley.Interop.MicroStationDGN.Application _msapp;
        static string _autoUpdaterVersion = "1.0.0";
        static XmlNode _item; //enthält alle infos vom Item im Xmlfile
        /// <summary>
        /// Title of the chosen appcast item, or empty if the item has none.
        /// </summary>
        static string _title;
        static string _changeLogUrl; //welche HTML-Seite zeigt die Änderungen an
        static string _appCastUrl;   //wo steht die XmlDatei mit den anstehenden Tausperren dieses Programmes?
        public static string _appProduct;
        /// <summary>
        /// Version of the item picked by loadFirstMatchingNode; doRegistry and doRegistry_Skip
        /// write it to the registry.
        /// </summary>
        static string _currentVersion;
        /// <summary>
        /// Version that appcast items are compared against, taken from the request string;
        /// runUpdateSequence may raise it to a stored skipVersion.
        /// </summary>
        static string _installedVersion;
        public static string _realinstalledVersion; //wird nur benutzt, wenn skipsVersion greift. um zumindest in der Übersicht die "wirklich" installierte version angeben zu können
        /// <summary>
        /// Remind-later amount and the choice of whether the user may pick it; both are handed
        /// unchanged to UpdateForm.
        /// </summary>
        static int _remindLaterAt;
        public static string _appCompany;
        static bool _letUserSelectRemindLater;
        public static bool _skippingAllowed;
        /// <summary>
        /// Target directory for downloaded files that lack a rooted dir attribute, set by
        /// doCheckDefaultInstallPath and possibly still holding a $(...) configuration variable.
        /// </summary>
        static string defaultinstallerdir;
        static UpdateForm updateform;
        static Stack<String> myUpdateStack; //jeder Updatecheck wird per MDLCommand aufgerufen
        /// <summary>
        /// Null whenever no worker is draining the stack, which is how Start decides whether to
        /// create a new one.
        /// </summary>
        static BackgroundWorker _backgroundWorker;

        /// <summary>
        /// Monitor object the worker waits on while the update dialog is open; doPulsing wakes it.
        /// </summary>
        static String _updateLock;
        static RemindLaterFormat _remindLaterFormat; //entweder Minuten, Stunden oder Tage, um in der Registry zu speichern

        public enum RemindLaterFormat { Minutes, Hours, Days };

        /// <summary>
        /// Returns 0 for a task name that isMdlLoaded treats as loaded.
        /// </summary>
        [DllImport("stdmdlbltin.dll")]
        public static extern Int32 mdlSystem_getTaskStatistics([MarshalAs(UnmanagedType.U4)] Int32 returnval, [MarshalAs(UnmanagedType.LPStr)] String name);

        /// <summary>
        /// Returns a pointer to an ANSI path string, which getMDLPath marshals into a managed
        /// string.
        /// </summary>
        [DllImport("stdmdlbltin.dll")]
        public static extern IntPtr mdlSystem_getApplicationPath([MarshalAs(UnmanagedType.LPStr)] String name);

        [DllImport("stdmdlbltin.dll")]
        public static extern int mdlVBA_unloadProject([MarshalAs(UnmanagedType.LPStr)] String name);




        private AutoUpdater(IntPtr mdlDesc)
            : base(mdlDesc)
        {
        }

        /// <summary>
        /// The lock object and the stack must exist before Start, because Start pushes onto the
        /// stack immediately.
        /// </summary>
        protected override int Run(string[] commandLine)
        {
            _updateLock = "Weiter"; //wir ein einzigartiges Objekt
            myUpdateStack = new Stack<string>();

            _msapp = Utilities.ComApp;

            _msapp.MessageCenter.AddMessage("AutoUpdater v" + _autoUpdaterVersion, " loaded.", MsdMessageCenterPriority.Info, false);


            // Checks this add-in's own appcast, passing _autoUpdaterVersion after a space as the
            // installed version.
            Start("http://updates.example/software/autoupdater/appcast.xml " + _autoUpdaterVersion);
            
            return 0;
        }



        /// <summary>
        /// Downloads the item's installer, starts it through the shell, then quits MicroStation so
        /// the installer can replace files in use; if the download throws
        /// TargetInvocationException, nothing is started.
        /// </summary>
        public static void doInstallerUpdateing()
        {
            String installerUrl = getSimpleXmlContent(_item, "installer");
            DownloadUpdateDialog dialog = new DownloadUpdateDialog("Downloading Installer", installerUrl);
            try
            {
                String fp = dialog.ShowDialogReturnFileName();
                _msapp.MessageCenter.AddMessage("Start Updater.", fp, MsdMessageCenterPriority.Info, false);
                System.Diagnostics.ProcessStartInfo pi = new System.Diagnostics.ProcessStartInfo { FileName = fp, UseShellExecute = true };
                System.Diagnostics.Process.Start(pi);
                _msapp.MessageCenter.AddMessage("Closing Microstation.", "", MsdMessageCenterPriority.Info, false);
                _msapp.Quit();

            }
            catch (System.Reflection.TargetInvocationException)
            {
            }

        }

        public static bool hasInstallerInfo()
        {
            String installerUrl = getSimpleXmlContent(_item, "installer");
            // An empty string from getSimpleXmlContent means the item has no installer element, or
            // that element's text is empty.
            return installerUrl.Length > 0;
        }

        public static String getFileName(String path)
        {
            return Path.GetFileName(path);
        }

        //<file dir="test"> 
        /// <summary>
        /// get the "dir" xml Attribute of the file Xml Element
        /// </summary>
        /// <param name="n">the file xml element</param>
        /// <returns></returns>
        public static String getDirAttribute(XmlNode n)
        {
            // Scans attributes by name; a null result makes doSingleFile fall back to
            // defaultinstallerdir.
            foreach (XmlAttribute att in n.Attributes)
            {
                if (att.Name.Equals("dir"))
                {

                    return att.Value;
                }
            }
            return null;
        }

        public static bool isFileNameExtension(String fname, String ext)
        {
            // The comparison is exact and case-sensitive: "Tool.MVBA" does not match ext "mvba".
            return Path.GetExtension(fname).Equals("." + ext);
        }

        public static bool isMdlLoaded(String name)
        {
            debugInfo("ASK FOR:" + name);
            // Any nonzero statistics result is reported as not loaded.
            if (0 == mdlSystem_getTaskStatistics(0, name))
            {
                return true;
            }
            else return false;
        }

        public static String getMDLPath(String name)
        {
            debugInfo("APP PATH FOR:" + name);
            IntPtr ptr = mdlSystem_getApplicationPath(name);
            String str = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptr);

            debugInfo("APP PATH:" + str);
            return str;

        }

        public static VBProject getVBAProject(String appname)
        {
            try
            {
                // Read as object first and then cast to VBE; any failure while enumerating
                // projects is swallowed and the method returns null.
                Object vbe = _msapp.VBE; //must be RCW for COM-Object to work
                VBE vbe2 = vbe as VBE;
                foreach (VBProject proj in vbe2.VBProjects)
                {
                    // Project names are matched case-insensitively against the file name without
                    // its extension.
                    if (proj.Name.Equals(appname, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return proj;
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;

        }

        public static bool isVBALoaded(String name)
        {
            return getVBAProject(name) != null;
        }

        public static void doCheckDefaultInstallPath()
        {

            // <ma> Element has a MicroStation* macro name
            // <ma> element is allowed, if an other file with the same name as described in the ma Element is already loaded, then update this loaded File

            XmlNodeList fileList = _item.SelectNodes("vba");
            // Each vba element overwrites defaultinstallerdir, so with several elements the last
            // one wins; the ma loop below runs afterwards and overrides it again if ma elements
            // exist.
            foreach (XmlNode n in fileList)
            {
                String fname = Path.GetFileNameWithoutExtension(n.InnerText);
                if (isVBALoaded(fname))
                {
                    VBProject project = getVBAProject(fname);
                    // A loaded project keeps its current folder, so the new mvba overwrites the
                    // file MicroStation is already using.
                    defaultinstallerdir = Path.GetDirectoryName(project.FileName);
                }
                else
                {
                    // Left unexpanded here; doSingleFile expands configuration variables after
                    // combining paths.
                    defaultinstallerdir = "$(MS_VBANEWPROJECTDIRECTORY)";
                }
            }

            fileList = _item.SelectNodes("ma");
            foreach (XmlNode n in fileList)
            {
                String fname = Path.GetFileNameWithoutExtension(n.InnerText);
                if (isMdlLoaded(fname))
                {
                    String fullpath = getMDLPath(fname);
                    defaultinstallerdir = Path.GetDirectoryName(fullpath);
                }
                else
                {
                    defaultinstallerdir = "$(MS_MDLAPPS)";
                }
            }
        }

        public static void doCommands(String tname)
        {

            XmlNodeList fileList = _item.SelectNodes(tname);
            foreach (XmlNode n in fileList)
            {
                // Each element's text is one keyin, expanded with workspace configuration
                // variables and queued to MicroStation in document order.
                String command = n.InnerText;
                command = _msapp.ActiveWorkspace.ExpandConfigurationVariable(command);
                _msapp.CadInputQueue.SendKeyin(command);
            }
        }

        public static bool doSingleFile(XmlNode file)
        {
            // The element text is the download URL, and its last path segment becomes the target
            // file name.
            String url = file.InnerText;
            String filename = getFileName(url);
            String newpath = "";

            DownloadUpdateDialog dialog = new DownloadUpdateDialog("Downloading " + filename, url);

            try
            {
                String fp = dialog.ShowDialogReturnFileName(); //do downloading

                String dir = getDirAttribute(file);

                String fname = Path.GetFileNameWithoutExtension(filename);
                // The extension is read from the URL's file name, not from the element type, so a
                // "file" element pointing at a .ma is unloaded as well.
                if (isFileNameExtension(filename, "mvba"))
                {
                    if (isVBALoaded(fname))
                    {
                        // A loaded application is unloaded first so that File.Copy can overwrite
                        // its file.
                        _msapp.CadInputQueue.SendKeyin("vba unload " + fname);
                    }
                }
                else if (isFileNameExtension(filename, "ma"))
                {
                    if (isMdlLoaded(fname))
                    {
                        _msapp.CadInputQueue.SendKeyin("mdl unload " + fname);
                    }
                }
                else if (isFileNameExtension(filename, "dll"))
                {
                    //thats so not possible
                }

                // No dir attribute uses the default directory, a relative dir is appended to it,
                // and a rooted dir is used as given. Example: dir "macros" with default
                // "$(MS_VBANEWPROJECTDIRECTORY)" gives "$(MS_VBANEWPROJECTDIRECTORY)\macros"
                // before expansion.
                if (dir == null)
                {
                    //get FileName of application
                    dir = defaultinstallerdir;
                }
                else
                {
                    if (!Path.IsPathRooted(dir))
                    {
                        dir = Path.Combine(defaultinstallerdir, dir);
                    }
                }

                dir = _msapp.ActiveWorkspace.ExpandConfigurationVariable(dir); // convert $(MS_VBANEWPROJECTDIRECTORY) => C://user/...

                newpath = Path.Combine(dir, filename);

                // Overwrites any existing file; any exception from the download, the unload or the
                // copy is reported and turns into false.
                File.Copy(fp, newpath, true);
                _msapp.MessageCenter.AddMessage("File Copied.", "File name:" + newpath, MsdMessageCenterPriority.Info, false);
                return true;
            }
            catch (Exception e)
            {
                _msapp.MessageCenter.AddMessage("ERROR", e.Message, MsdMessageCenterPriority.Error, false);
                _msapp.MessageCenter.AddMessage("Failed to Copy File.", "Failed do Update: " + newpath, MsdMessageCenterPriority.Error, false);
                return false;
            }
        }

        /// <summary>
        /// tname is both the element name and the order group: doUpdate calls this for vba, then
        /// ma, then file.
        /// </summary>
        public static void doFiles(String tname)
        {
            XmlNodeList fileList = _item.SelectNodes(tname);
            foreach (XmlNode n in fileList)
            {
                // The result is ignored, so one failed file does not stop the rest.
                doSingleFile(n);
            }
        }

        /// <summary>
        /// Called after the user accepts the update. An installer element takes precedence and ends
        /// MicroStation; otherwise files are installed in place.
        /// </summary>
        public static void doUpdate()
        {
            if (hasInstallerInfo())
            {
                doInstallerUpdateing();
            }
            else
            {
                // Must run before doFiles because doSingleFile reads defaultinstallerdir.
                doCheckDefaultInstallPath(); //schaue spezielle Sonderfälle

                doCommands("preinstall");
                doFiles("vba");
                doFiles("ma");
                doFiles("file");
                updateform.Hide();
                doCommands("postinstall");
                // Records the version and pulses the waiting worker so it can handle the next
                // stacked request.
                doRegistry();

                SuccessForm sf = new SuccessForm();
                sf.ShowDialog();
            }



        }

        public static void doRegistry()
        {

            if (!string.IsNullOrEmpty(_appCompany) && !string.IsNullOrEmpty(_appProduct))
            {
                // Same key that runUpdateSequence creates if it is missing.
                String fullpath = "Software\\" + _appCompany + "\\" + _appProduct + "\\AutoUpdater";
                RegistryKey regkey = Registry.CurrentUser.OpenSubKey(fullpath, true);
                // Installing clears a previous skip, so later checks compare against the real
                // installed version again.
                if (regkey.GetValue("skipVersion") != null)
                {
                    regkey.DeleteValue("skipVersion");
                }
                regkey.SetValue("installedVersion", _currentVersion);
                regkey.SetValue("installedDate", Convert.ToString(DateTime.Now));
            }
            doPulsing();
        }

        /// <summary>
        /// Counterpart of doRegistry when the user skips this version: the stored skipVersion makes
        /// runUpdateSequence treat that version as installed on later checks.
        /// </summary>
        public static void doRegistry_Skip()
        {
            if (!string.IsNullOrEmpty(_appCompany) && !string.IsNullOrEmpty(_appProduct))
            {
                String fullpath = "Software\\" + _appCompany + "\\" + _appProduct + "\\AutoUpdater";
                RegistryKey regkey = Registry.CurrentUser.OpenSubKey(fullpath, true);
                regkey.SetValue("skipVersion", _currentVersion);
                regkey.SetValue("installedDate", System.Convert.ToString(DateTime.Now));
                if (regkey.GetValue("installedVersion") != null)
                {
                    regkey.DeleteValue("installedVersion");
                }
            }
            // Called even when no registry key is written, so the worker is released in either
            // case.
            doPulsing();
        }



        public static void Start(String unparsed)
        {
            // Defaults to remind-later selectable by the user, one day.
            Start(unparsed, true, 1, RemindLaterFormat.Days);
        }

        /// <summary>
        /// Settings are global, so the most recent call's remind-later values apply to whichever
        /// request the worker runs next.
        /// </summary>
        public static void Start(String unparsed, bool letUserSelectRemindLater, int remindLaterAt, RemindLaterFormat remindLaterFormat)
        {
            _letUserSelectRemindLater = letUserSelectRemindLater;
            _remindLaterAt = remindLaterAt;
            _remindLaterFormat = remindLaterFormat;
            // Pushed before the worker check so that a worker already running picks up this
            // request in its loop.
            myUpdateStack.Push(unparsed); 
            _msapp.MessageCenter.AddMessage("Starting AutoUpdate.", unparsed, MsdMessageCenterPriority.Info, false);
            
            // Only one worker runs at a time; later calls just add to the stack, which is drained
            // last-in first-out.
            if (_backgroundWorker == null)
            {
                _backgroundWorker = new BackgroundWorker();
                _backgroundWorker.DoWork += BackgroundWorkerDoWork;
                _backgroundWorker.RunWorkerAsync();

            }




        }

        /// <summary>
        /// 0 wenn gleich, 1 wenn v1 > v2, -1 sonst
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static int compareVersion(String v1, String v2)
        {
            // Numeric segment-by-segment comparison; a non-numeric segment makes int.Parse throw
            // FormatException. Example: "7.2" vs "7.1.4" returns +1 at the second segment.
            String[] vs1 = v1.Split('.');
            String[] vs2 = v2.Split('.');

            for (int i = 0; i < vs2.Length; i++)
            {
                // "7.1" vs "7.1.4": the first two segments are equal, then i=2 runs past vs1 and
                // the result is -1.
                if (i >= vs1.Length) return -1; //microstation 7.1 < microstation 7.1.4
                int a = int.Parse(vs1[i]);
                int b = int.Parse(vs2[i]);
                if (a != b)
                {
                    if (a < b) return -1;
                    else return +1;
                }
            }
            // "7.1.4" vs "7.1": the loop ends with no difference, and the longer v1 makes the
            // result +1.
            if (vs1.Length > vs2.Length) return +1;
            return 0;

        }

        public static String getSimpleXmlContent(XmlNode node, string name)
        {
            // name is an XPath relative to node; a missing element yields an empty string rather
            // than null.
            XmlNode contentNode = node.SelectSingleNode(name);
            return contentNode != null ? contentNode.InnerText : "";
        }

        public static Boolean hasAnyInstallInfo(XmlNode node)
        {
            // True if the node has an installer or a file child; vba and ma elements are not
            // counted.
            XmlNode installNode = node.SelectSingleNode("installer");
            if (installNode != null) return true;
            installNode = node.SelectSingleNode("file");
            if (installNode != null) return true;
            return false;
                
        }

        public static bool readCompanyAndProduct(XmlDocument receivedAppCastDocument)
        {
                XmlNode item = receivedAppCastDocument.SelectSingleNode("autoupdater");
                XmlNode productNode = item.SelectSingleNode("product");
                // Missing product or company elements become empty strings, which turns off every
                // registry read and write.
                _appProduct = productNode != null ? productNode.InnerText : "";
                XmlNode companyNode = item.SelectSingleNode("company");
                _appCompany = companyNode != null ? companyNode.InnerText : "";
                return true;
        }

        public static bool loadFirstMatchingNode(XmlDocument receivedAppCastDocument)
        {

            XmlNodeList cfgItems = receivedAppCastDocument.SelectNodes("autoupdater/item");

            if (cfgItems != null)
            {
                debugInfo("COUNT:" + cfgItems.Count);
                // Items are tried in document order and the first one with a version strictly
                // newer than _installedVersion is selected, even if a later item is newer still.
                foreach (XmlNode n in cfgItems)
                {
                    XmlNode versionNode = n.SelectSingleNode("version");
                    if(versionNode != null)
                    {
                        String version = versionNode.InnerText;

                        if (compareVersion(version, _installedVersion) <= 0) //if no new version, stop
                            continue;

                        _currentVersion = version;
                    }
                    else continue;

                    XmlNode titleNode = n.SelectSingleNode("title");
                    _title = titleNode != null ? titleNode.InnerText : "";
                    
                    XmlNode changelogNode = n.SelectSingleNode("changelog");
                    _changeLogUrl = changelogNode != null ? changelogNode.InnerText : "";

                    // _item becomes the source for the installer URL, the file lists and the
                    // keyins used by doUpdate.
                    _item = n;
                    return true;
                }
                debugInfo("No items found in Xml Document."); // muss hinter die Version check. das eigentlich logisch gesehen zum Parsen gehört und nicht zum laden in _item
                return false;
            }
            else
            {
                debugInfo("No items found in Xml Document.");
                return false;
            }
        }

        /// <summary>
        /// Download the Update XML -File
        /// </summary>
        /// <returns></returns>
        public static XmlDocument getXmlDocument()
        {
            
            WebRequest requestc = WebRequest.Create(_appCastUrl);
            // NoCacheNoStore forces a fresh download, so a cached appcast cannot hide a newly
            // published version.
            requestc.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);

            WebResponse responsec;
            try
            {
                responsec = requestc.GetResponse();
            }
            catch (Exception)
            {
                _msapp.MessageCenter.AddMessage("Could not receive Update Info.", "Connection failed:" + _appCastUrl, MsdMessageCenterPriority.Error, false);
                return null;
            }
            try
            {
                Stream str = responsec.GetResponseStream();

                XmlDocument receivedAppCastDocument = new XmlDocument();
                // With no resolver, the parser does not fetch external DTDs or entities referenced
                // by the appcast.
                receivedAppCastDocument.XmlResolver = null;
                if (str != null)
                {
                    receivedAppCastDocument.Load(str);
                }
                else
                {
                    _msapp.MessageCenter.AddMessage("Could not receive Update Info", "Connection failed:" + _appCastUrl, MsdMessageCenterPriority.Error, false);
                    return null;
                }
                return receivedAppCastDocument;

            }
            catch (Exception)
            {
                _msapp.MessageCenter.AddMessage("Update Info not parseable.", "Xml format wrong:" + _appCastUrl, MsdMessageCenterPriority.Error, false);
                return null;
            }
            finally
            {
                // Runs on every path after a response was received, including parse failures.
                responsec.Close(); //frees the connection for the next check
            }
        }

        public static void debugInfo(string s)
        {
            // Posts at Error priority with an empty detail text.
            _msapp.MessageCenter.AddMessage(s, "", MsdMessageCenterPriority.Error, false);
        }


  

        public static void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {

            // Drains every queued request; a request whose UI was shown blocks here before the
            // next one is popped.
            while (myUpdateStack.Count > 0)
            {
                string unparsed = myUpdateStack.Pop();
                string[] parts = unparsed.Split(' ');
                _appCastUrl = parts[0];
                // A request without a version keeps _installedVersion from the previous request.
                if (parts.Length > 1)
                {
                    _installedVersion = parts[1];
                }
                if (runUpdateSequence())
                {
                    //wait till done
                    lock (_updateLock)
                    {
                        // Blocks until doPulsing is called, so only one update dialog is open at a
                        // time.
                        System.Threading.Monitor.Wait(_updateLock);
                    }

                }

            }
            // Cleared so that the next Start creates a new worker.
            _backgroundWorker = null;
        }

        public static bool runUpdateSequence()
        {
            //Read Xml From Url
            XmlDocument receivedAppCastDocument = getXmlDocument();
            if (receivedAppCastDocument == null) return false;

            // Reset on each run; it only becomes true once the registry key has been opened or
            // created and written to.
            _skippingAllowed = false;
            _realinstalledVersion = null;
            
            //versionsproblem 
            readCompanyAndProduct(receivedAppCastDocument);

            if (!string.IsNullOrEmpty(_appCompany) && !string.IsNullOrEmpty(_appProduct))
            {
                try
                {
                    String fullpath = "Software\\" + _appCompany + "\\" + _appProduct + "\\AutoUpdater";
                    RegistryKey regkey = Registry.CurrentUser.OpenSubKey(fullpath, true);
                    if (regkey == null)
                    {
                        regkey = Registry.CurrentUser.CreateSubKey(fullpath); //if it was nulls
                    }

                    object o = regkey.GetValue("skipVersion");
                    if (o != null)
                    {
                        string appVersion = o.ToString();
                        // A stored skipVersion newer than the installed one is used as the
                        // baseline, so versions up to the skipped one are not offered again.
                        if (compareVersion(appVersion, _installedVersion) > 0)
                        {
                            _realinstalledVersion = _installedVersion;
                            _installedVersion = appVersion;
                        }
                    }

                    // Deleting and rewriting a dummy value checks that the key is writable before
                    // skipping is allowed.
                    if (regkey.GetValue("writetest") != null)
                    {
                        regkey.DeleteValue("writetest");
                    }
                    regkey.SetValue("writetest", "1");

                    _skippingAllowed = true;

                }
                catch (Exception)
                {

                }
            }


            // False when no item is newer than the baseline, so the worker moves on without
            // waiting.
            if (!loadFirstMatchingNode(receivedAppCastDocument))
            { //suche erst ein Item-Node raus
                //found no Nodes with right Version
                return false;
            }



            if (_currentVersion == null)
            {
                _msapp.MessageCenter.AddMessage("No update needed.", "", MsdMessageCenterPriority.Info, false);
                return false;
            }


            if (compareVersion(_currentVersion,_installedVersion) > 0)
            {
                // WinForms dialogs need a single-threaded apartment, so the form runs on its own
                // STA thread while the worker waits on the lock.
                var thr = new Thread(ShowUi);
                thr.SetApartmentState(ApartmentState.STA);
                thr.Start();
                return true;
            }
            return false;

        }

        /// <summary>
        /// Releases the worker blocked in BackgroundWorkerDoWork.
        /// </summary>
        public static void doPulsing()
        {
            //just pulse
            lock (_updateLock)
            {
                System.Threading.Monitor.Pulse(_updateLock);
            }

        }

        static void ShowUi()
        {
            // The form is stored in a field so that doUpdate can hide it before the postinstall
            // keyins run.
            updateform = new UpdateForm(_item, _appCastUrl, _currentVersion, _installedVersion, _remindLaterAt, _remindLaterFormat, _letUserSelectRemindLater);
            updateform.ShowDialog();
        }
    }
}
