// Stand-in for Rhino's application API (RhinoCommon): the plug-in base, its settings, commands,
// panels and the command-line prompt, as the host program (stubs/Rhino) drives them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Eto.Forms;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
    public static class RhinoApp
    {
        public static int ExeVersion => 8;

        public static void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            Application.Instance.AsyncInvoke(() => method.DynamicInvoke(args));
        }
    }

    /// <summary>A plug-in's settings, kept in one JSON file per plug-in.</summary>
    public sealed class PersistentSettings
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values;

        internal PersistentSettings(string path)
        {
            _path = path;
            _values = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                : new Dictionary<string, string>();
        }

        /// <summary>The settings folder: RHINO_SETTINGS_DIR, else the user's application data.</summary>
        internal static string Directory => Environment.GetEnvironmentVariable("RHINO_SETTINGS_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoStandIn");

        public string GetString(string key, string defaultValue)
        {
            return _values.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public void SetString(string key, string value)
        {
            _values[key] = value;
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonSerializer.Serialize(_values));
        }
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        private PersistentSettings _settings;

        public Assembly Assembly => GetType().Assembly;
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        public PersistentSettings Settings => _settings ??=
            new PersistentSettings(Path.Combine(PersistentSettings.Directory, GetType().GUID + ".json"));

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.Input
{
    public static class RhinoGet
    {
        /// <summary>The host's command-line input, which the prompts read from too.</summary>
        internal static TextReader Input = Console.In;

        /// <summary>Prompts with the current value; an empty answer keeps it, the end of input cancels.</summary>
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            RhinoApp.WriteLine("{0} <{1}>:", prompt, outputString);
            var answer = Input.ReadLine()?.Trim();
            if (answer == null) return Result.Cancel;
            if (answer.Length == 0) return acceptNothing ? Result.Success : Result.Nothing;
            outputString = answer;
            return Result.Success;
        }
    }
}

namespace Rhino.UI
{
    public enum PanelType { PerDoc, System }

    public static class Panels
    {
        private static readonly Dictionary<Guid, (Type Type, string Caption)> Registered = new();

        /// <summary>The panels opened so far, each created the first time it is opened.</summary>
        internal static readonly Dictionary<Guid, Panel> Open = new();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon, PanelType panelStyle)
        {
            Registered[panelType.GUID] = (panelType, caption);
        }

        public static void OpenPanel(Guid panelId)
        {
            if (!Registered.TryGetValue(panelId, out var panel))
            {
                RhinoApp.WriteLine("No panel is registered as {0}", panelId);
                return;
            }
            if (!Open.ContainsKey(panelId))
                Open[panelId] = (Panel)Activator.CreateInstance(panel.Type, RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0u);
            RhinoApp.WriteLine("Panel '{0}' is shown.", panel.Caption);
        }
    }
}
