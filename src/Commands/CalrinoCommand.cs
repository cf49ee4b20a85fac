/*
 * Registers the Calrino command, which opens the panel identified by CalrinoPanel.PanelId, and
 * keeps the last constructed instance in a static property.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace Calrino.RhinoPlugin.Commands
{
    /// <summary>
    /// Opens the Calrino dockable panel.
    /// </summary>
    public class CalrinoCommand : Command
    {
        public static CalrinoCommand Instance { get; private set; }

        public CalrinoCommand()
        {
            // Each construction overwrites Instance.
            Instance = this;
        }

        public override string EnglishName
        {
            get { return "Calrino"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Panels.OpenPanel(CalrinoPanel.PanelId);
            return Result.Success;
        }
    }
}
