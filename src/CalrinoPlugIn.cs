/*
 * Acts as the plugin entry class, which Rhino loads at startup. Its constructor publishes the
 * instance through the static Instance property. OnLoad then registers the panel type, using an
 * icon read from an embedded resource. The panel later reads HtmlDirectory through Instance, so it
 * relies on this constructor having run first.
 */
using System;
using System.Drawing;
using System.IO;
using Rhino.PlugIns;
using Rhino.UI;

namespace Calrino.RhinoPlugin
{
    /// <summary>
    /// The host identifies the plugin by this GUID, PlugInId.
    /// </summary>
    [System.Runtime.InteropServices.Guid(PlugInId)]
    public class CalrinoPlugIn : PlugIn
    {
        public const string PlugInId = "84B0B948-7F0D-43A9-B173-AE86ED41EFA6";

        public CalrinoPlugIn()
        {
            Instance = this;
        }

        public static CalrinoPlugIn Instance { get; private set; }
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;
        /// <summary>
        /// Resolves to an html folder beside the plugin assembly. If the assembly directory is
        /// null, it falls back to the relative path html.
        /// </summary>
        public string HtmlDirectory => Path.Combine(Path.GetDirectoryName(Assembly.Location) ?? string.Empty, "html");

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                // Any registration exception becomes a load failure that shows its message in a
                // dialog, instead of propagating to the host.
                Panels.RegisterPanel(this, typeof(CalrinoPanel), "Calrino", LoadPanelIcon(), PanelType.System);
                return LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                errorMessage = "Calrino could not register its panel: " + ex.Message;
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        private static Icon LoadPanelIcon()
        {
            try
            {
                // A missing resource and an icon that cannot be decoded both yield null, in which
                // case the panel is registered without an icon.
                using (var stream = typeof(CalrinoPlugIn).Assembly.GetManifestResourceStream("Calrino.Rhino.icon.ico"))
                {
                    return stream == null ? null : new Icon(stream);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
