// Stand-in for the Rhino host program: a command line. It starts the Eto application, opens the
// .3dm named on its command line, loads the plug-ins beside it and runs typed commands; a line
// starting calrino:// is the page's navigation in the open panel's web view.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Eto;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.PlugIns;
using Rhino.UI;
using Command = Rhino.Commands.Command;

namespace RhinoHost
{
    public static class Host
    {
        private static readonly List<Command> Commands = new();

        public static Application Application { get; private set; }

        public static int Main(string[] args)
        {
            string path = args.FirstOrDefault();
            Start();
            Open(path);
            if (Execute(Console.In) && path != null)
                Application.Invoke(() => RhinoApp.WriteLine(RhinoDoc.ActiveDoc.WriteFile(path, new FileWriteOptions { FileVersion = 8 })
                    ? "Saved " + path : "Could not save " + path));
            Application.Quit();
            return 0;
        }

        /// <summary>Starts the application's UI thread, then loads the plug-ins and creates their commands.</summary>
        public static void Start()
        {
            using var ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                Application = new Application(new EtoPlatform());
                Application.AsyncInvoke(ready.Set);
                Application.Run();
            }) { IsBackground = true }.Start();
            ready.Wait();
            Application.Invoke(LoadPlugIns);
        }

        /// <summary>Opens the .3dm as the active document, or a new one in metres when there is none.</summary>
        public static void Open(string path)
        {
            Application.Invoke(() =>
            {
                RhinoDoc.ActiveDoc = RhinoDoc.OpenHeadless(path) ?? RhinoDoc.New();
                RhinoApp.WriteLine("Document: {0}", File.Exists(path) ? path : "new, in metres");
            });
        }

        /// <summary>Runs each line of the input on the UI thread; true when it ended with Exit.</summary>
        public static bool Execute(TextReader input)
        {
            RhinoGet.Input = input;
            for (string line; (line = input.ReadLine()?.Trim()) != null;)
            {
                if (line.Equals("Exit", StringComparison.OrdinalIgnoreCase)) return true;
                Application.Invoke(() => Run(line));
            }
            return false;
        }

        private static void Run(string line)
        {
            if (line.StartsWith(WebViewScheme, StringComparison.OrdinalIgnoreCase))
            {
                var web = Panels.Open.Values.Select(p => p.Content).OfType<WebView>().FirstOrDefault();
                if (web == null) RhinoApp.WriteLine("No web view is open.");
                else ((WebView.ICallback)((ICallbackSource)web).Callback).OnDocumentLoading(web, new WebViewLoadingEventArgs(new Uri(line), true));
                return;
            }
            var command = Commands.FirstOrDefault(c => c.EnglishName.Equals(line, StringComparison.OrdinalIgnoreCase));
            if (command != null) RhinoApp.WriteLine("{0}: {1}", command.EnglishName, command.Run(RhinoDoc.ActiveDoc, RunMode.Interactive));
            else if (line.Length > 0) RhinoApp.WriteLine("Unknown command: {0}", line);
        }

        private const string WebViewScheme = "calrino://";

        private static void LoadPlugIns()
        {
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                var assembly = Assembly.LoadFrom(file);
                if (assembly.GetReferencedAssemblies().All(a => a.Name != "RhinoCommon")) continue;
                foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract))
                {
                    var plugIn = (PlugIn)Activator.CreateInstance(type);
                    string error = null;
                    if (plugIn.Load(ref error) != LoadReturnCode.Success)
                    {
                        RhinoApp.WriteLine("Unable to load {0}: {1}", assembly.GetName().Name, error);
                        continue;
                    }
                    Commands.AddRange(assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract)
                        .Select(t => (Command)Activator.CreateInstance(t)));
                    RhinoApp.WriteLine("{0} loaded.", assembly.GetName().Name);
                }
            }
        }
    }
}
