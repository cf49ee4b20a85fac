/*
 * Builds the content of the plugin's docked panel inside Rhino. On Windows hosts older than Rhino
 * 8, or when dialog.html is missing from the plugin's html folder, it shows a message with a
 * button that opens an external web page. Otherwise it hosts a WebView that loads that file. The
 * WebView is wrapped in a WebBridge, which is handed to PluginController, so the controller
 * reaches the page only through the bridge.
 */
using System;
using System.IO;
using Eto.Forms;

namespace Calrino.RhinoPlugin
{
    [System.Runtime.InteropServices.Guid("6D0C3E5B-8C0A-4C3F-9C36-6F2E9E1C7A21")]
    public class CalrinoPanel : Panel
    {
        private readonly WebView _web;
        private readonly WebBridge _bridge;
        private readonly PluginController _controller;

        /// <summary>
        /// Read from the Guid attribute on the class, so the panel's identity changes only if that
        /// attribute changes.
        /// </summary>
        public static Guid PanelId => typeof(CalrinoPanel).GUID;

        /// <summary>
        /// The document serial number is ignored and construction goes to the parameterless
        /// constructor, so every document gets identical content.
        /// </summary>
        public CalrinoPanel(uint documentSerialNumber) : this()
        {
        }

        public CalrinoPanel()
        {
            // Only Windows hosts older than 8 are refused; Mac hosts of any version and Rhino 8 on
            // Windows continue. Returning early here leaves _web, _bridge and _controller null.
            if (Rhino.RhinoApp.ExeVersion < 8 && Rhino.Runtime.HostUtils.RunningOnWindows)
            {
                Content = BuildUnsupportedContent();
                return;
            }

            var htmlDir = CalrinoPlugIn.Instance?.HtmlDirectory;
            var htmlPath = htmlDir == null ? null : Path.Combine(htmlDir, "dialog.html");
            // A null html directory (no plugin instance) or a missing file gives a message naming
            // the expected path, or <unknown> when no path could be formed.
            if (htmlPath == null || !File.Exists(htmlPath))
            {
                Content = BuildMessage(
                    "Calrino could not find its dialog files.",
                    "Expected: " + (htmlPath ?? "<unknown>") + "\nReinstall the plugin from the Package Manager.");
                return;
            }

            _web = new WebView
            {
                BrowserContextMenuEnabled = false
            };
            _bridge = new WebBridge(_web);
            _controller = new PluginController(_bridge);

            Content = _web;

            // AbsoluteUri turns the local path into an escaped file URI. The query string passes
            // the host name and major version to the page, for example ?host=rhino&version=8.
            var fileUri = new Uri(htmlPath).AbsoluteUri;
            _web.Url = new Uri(fileUri + "?host=rhino&version=" + Rhino.RhinoApp.ExeVersion);
        }

        private static Control BuildUnsupportedContent()
        {
            return BuildMessage(
                "Rhino 7 for Windows is coming in the next update.",
                "Calrino 2.0 supports Rhino 8 (Windows and Mac) and Rhino 7 for Mac today.\nRhino 7 for Windows will be added in a point release. Until then, use Rhino 8\nor export from app.urbanmodels.example and import the .3dm manually.");
        }

        private static Control BuildMessage(string title, string body)
        {
            var layout = new StackLayout
            {
                Padding = new Eto.Drawing.Padding(16),
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            layout.Items.Add(new Label
            {
                Text = title,
                Font = Eto.Drawing.SystemFonts.Bold(13)
            });
            layout.Items.Add(new Label { Text = body, Wrap = WrapMode.Word });
            var button = new Button { Text = "Open app.urbanmodels.example" };
            // The click handler does not depend on the title or body, so every message shows the
            // same link.
            button.Click += (s, e) => PluginController.OpenExternalUrl("https://app.urbanmodels.example/?origin=rhino-plugin");
            layout.Items.Add(button);
            return layout;
        }
    }
}
