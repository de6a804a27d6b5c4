// Stand-in for the MicroStation host (ustation.exe), its interop types and its VBA editor:
// only what AutoUpdater calls. It loads an add-in as MicroStation does and reads keyins from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using Bentley.Interop.MicroStationDGN;
using Bentley.MicroStation;
using Microsoft.Vbe.Interop;

namespace Bentley.MicroStation
{
    public enum MdlApplicationType { Executable }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddInAttribute : Attribute
    {
        public MdlApplicationType ApplicationType { get; set; }
        public string KeyinTree { get; set; }
        public string MdlTaskID { get; set; }
    }

    public abstract class AddIn
    {
        /// <summary>
        /// MicroStation's AddIn keeps the MDL descriptor it is given; this stub ignores it.
        /// </summary>
        protected AddIn(IntPtr mdlDesc)
        {
        }

        protected abstract int Run(string[] commandLine);

        internal int Load(string[] commandLine)
        {
            return Run(commandLine);
        }
    }
}

namespace Bentley.MicroStation.InteropServices
{
    public static class Utilities
    {
        public static Application ComApp { get; } = new Application();
    }
}

namespace Bentley.Interop.MicroStationDGN
{
    public enum MsdMessageCenterPriority { Error, Info }

    public class Application
    {
        public MessageCenter MessageCenter { get; } = new MessageCenter();
        public Workspace ActiveWorkspace { get; } = new Workspace();
        public CadInputQueue CadInputQueue { get; } = new CadInputQueue();
        public VBE VBE { get; } = new VBE();

        public void Quit()
        {
            UStation.Host.Quit();
        }
    }

    public class MessageCenter
    {
        public void AddMessage(string message, string detail, MsdMessageCenterPriority priority, bool openAlertBox)
        {
            // Only writes "priority: message detail" to the console, whereas MicroStation adds the
            // entry to its message center; openAlertBox is ignored, so no alert box opens.
            Console.WriteLine(priority + ": " + (message + " " + detail.Trim()).Trim());
        }
    }

    public class Workspace
    {
        public string ExpandConfigurationVariable(string expression)
        {
            // Expands $(NAME) from the environment variable of that name, with an unset one
            // becoming empty, whereas MicroStation expands its own configuration variables.
            return Regex.Replace(expression, @"\$\((\w+)\)", m => Environment.GetEnvironmentVariable(m.Groups[1].Value) ?? "");
        }
    }

    public class CadInputQueue
    {
        public void SendKeyin(string keyin)
        {
            UStation.Host.Keyin(keyin);
        }
    }
}

namespace Microsoft.Vbe.Interop
{
    public class VBE
    {
        public List<VBProject> VBProjects { get; } = new List<VBProject>();
    }

    public class VBProject
    {
        public string Name { get; set; }
        public string FileName { get; set; }
    }
}

namespace UStation
{
    public static class Host
    {
        static readonly Application app = Bentley.MicroStation.InteropServices.Utilities.ComApp;
        static readonly Dictionary<string, MethodInfo> handlers = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

        public static Action Quit = () => Environment.Exit(0);

        [DllImport("stdmdlbltin.dll")]
        static extern int host_mdlLoad(string name, string path);

        [DllImport("stdmdlbltin.dll")]
        static extern int host_mdlUnload(string name);

        static void Main(string[] args)
        {
            Load(Assembly.LoadFrom(args[0]));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Keyin(line);
            }
            app.Quit();
        }

        /// <summary>
        /// Loads an add-in as MicroStation does: creates it, counts it as a loaded MDL app, registers its keyins and runs it.
        /// </summary>
        public static void Load(Assembly assembly)
        {
            Type type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(AddIn)));
            AddInAttribute attribute = type.GetCustomAttribute<AddInAttribute>();
            AddIn addIn = (AddIn)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero }, null);
            host_mdlLoad(attribute.MdlTaskID, assembly.Location);

            XmlDocument tree = new XmlDocument();
            tree.Load(assembly.GetManifestResourceStream(attribute.KeyinTree));
            foreach (XmlElement handler in tree.GetElementsByTagName("KeyinHandler"))
            {
                string function = handler.GetAttribute("Function");
                int dot = function.LastIndexOf('.');
                handlers[handler.GetAttribute("Keyin")] = assembly.GetType(function.Substring(0, dot)).GetMethod(function.Substring(dot + 1), new[] { typeof(string) });
            }
            addIn.Load(new[] { assembly.Location });
        }

        /// <summary>
        /// Runs a keyin as if typed: the add-ins' keyins, mdl load|unload, vba load|unload.
        /// </summary>
        public static void Keyin(string keyin)
        {
            keyin = keyin.Trim();
            string[] words = keyin.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string command = string.Join(" ", words.Take(2)).ToLowerInvariant();
            string argument = words.Length > 2 ? words[2] : "";
            string name = Path.GetFileNameWithoutExtension(argument);
            string handler = handlers.Keys.FirstOrDefault(k => (keyin + " ").StartsWith(k + " ", StringComparison.OrdinalIgnoreCase));

            if (handler != null)
            {
                handlers[handler].Invoke(null, new object[] { keyin.Substring(handler.Length).Trim() });
            }
            else if (command == "mdl load" || command == "vba load")
            {
                bool mdl = command == "mdl load";
                string file = Path.Combine(app.ActiveWorkspace.ExpandConfigurationVariable(mdl ? "$(MS_MDLAPPS)" : "$(MS_VBANEWPROJECTDIRECTORY)"), argument);
                file = Path.HasExtension(file) ? file : file + (mdl ? ".ma" : ".mvba");
                if (!File.Exists(file))
                {
                    app.MessageCenter.AddMessage("File not found.", file, MsdMessageCenterPriority.Error, false);
                    return;
                }
                if (mdl)
                {
                    host_mdlLoad(name, file);
                }
                else
                {
                    app.VBE.VBProjects.Add(new VBProject { Name = name, FileName = file });
                }
                app.MessageCenter.AddMessage("Loaded.", file, MsdMessageCenterPriority.Info, false);
            }
            else if (command == "mdl unload" || command == "vba unload")
            {
                bool unloaded = command == "mdl unload" ? host_mdlUnload(name) >= 0 : app.VBE.VBProjects.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) > 0;
                app.MessageCenter.AddMessage(unloaded ? "Unloaded." : "Not loaded.", name, unloaded ? MsdMessageCenterPriority.Info : MsdMessageCenterPriority.Error, false);
            }
            else
            {
                app.MessageCenter.AddMessage("Unknown keyin.", keyin, MsdMessageCenterPriority.Error, false);
            }
        }
    }
}
