/*
 * Shows the current API base, prompts for a new one, saves it through PluginController and prints
 * the value PluginController then resolves.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace Calrino.RhinoPlugin.Commands
{
    /// <summary>
    /// Switches which service the Calrino UI talks to. "-" resets to the production default.
    /// Takes effect when the panel reopens.
    /// </summary>
    public class CalrinoApiBaseCommand : Command
    {
        public override string EnglishName
        {
            get { return "CalrinoApiBase"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string current = PluginController.ResolveApiBase();
            RhinoApp.WriteLine("Calrino API base is {0} (default {1})", current, "https://api.vendor.example");

            string value = current;
            // The prompt is prefilled with the current value and accepts an empty response, so
            // Enter returns Success with the value unchanged.
            Result result = RhinoGet.GetString("New API base URL (Enter to keep, '-' to reset to production)", true, ref value);

            // Cancelling leaves the setting untouched, while Enter writes the current base back.
            if (result != Result.Success) return result;

            // '-' is stored as an empty string.
            if (value == "-") value = string.Empty;
            PluginController.SetApiBaseSetting(value);
            RhinoApp.WriteLine("Calrino API base is now {0}. Reopen the Calrino panel to apply.", PluginController.ResolveApiBase());
            return Result.Success;
        }
    }
}
