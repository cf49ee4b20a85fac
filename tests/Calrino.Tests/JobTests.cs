using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Calrino.RhinoPlugin;
using Calrino.RhinoPlugin.Services;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Rhino;
using RhinoHost;
using Xunit;

namespace Calrino.Tests
{
    public class JobTests : IClassFixture<HostFixture>
    {
        private static readonly object Zurich = new { s = 47.375, w = 8.539, n = 47.379, e = 8.545 };
        private readonly HostFixture _host;

        public JobTests(HostFixture host) => _host = host;

        [Fact]
        public void Load_LoadsThePlugInAtStartUp()
        {
            Assert.Contains("Calrino.RhinoPlugin loaded.", _host.AllOutput);
            Assert.NotNull(CalrinoPlugIn.Instance);
        }

        [Fact]
        public void CalrinoCommand_OpensThePanelOnTheDialogPage()
        {
            int mark = _host.Mark();
            _host.Run("Calrino");
            Assert.Contains("Panel 'Calrino' is shown.", _host.WaitFor(mark, "Calrino: Success"));
            Assert.Matches(@"WebView: loading file:///\S+/html/dialog\.html\?host=rhino&version=8", _host.AllOutput);
        }

        [Fact]
        public void Panel_WithoutDialogFiles_OffersTheWebApp()
        {
            var page = Path.Combine(CalrinoPlugIn.Instance.HtmlDirectory, "dialog.html");
            File.Move(page, page + ".away");
            CalrinoPanel panel;
            try { panel = _host.OnUiThread(() => new CalrinoPanel(0)); }
            finally { File.Move(page + ".away", page); }

            var controls = ((StackLayout)panel.Content).Items.Select(i => i.Control).ToList();
            Assert.Contains(controls.OfType<Label>(), l => l.Text == "Calrino could not find its dialog files.");
            var button = controls.OfType<Button>().Single();
            ((Button.ICallback)((Eto.ICallbackSource)button).Callback).OnClick(button, EventArgs.Empty);
            SpinUntil(() => _host.Opened.Contains("https://app.urbanmodels.example/?origin=rhino-plugin"));
        }

        [Fact]
        public void CalrinoApiBase_ChangesKeepsResetsAndYieldsToTheEnvironment()
        {
            Environment.SetEnvironmentVariable("CALRINO_API_BASE", null);
            try
            {
                int mark = _host.Mark();
                _host.Run("CalrinoApiBase", "http://127.0.0.1:9/api", "CalrinoApiBase", "");
                var output = _host.WaitFor(mark, "Calrino API base is http://127.0.0.1:9/api (default https://api.vendor.example)");
                Assert.Equal(2, Regex.Matches(output, Regex.Escape("now http://127.0.0.1:9/api.")).Count);
                Assert.Contains("http://127.0.0.1:9/api", File.ReadAllText(Directory.GetFiles(_host.Folder, "*.json").Single()));

                mark = _host.Mark();
                _host.Run("CalrinoApiBase", "-");
                Assert.Contains("now https://api.vendor.example.", _host.WaitFor(mark, "CalrinoApiBase: Success"));

                Environment.SetEnvironmentVariable("CALRINO_API_BASE", _host.ApiBase);
                mark = _host.Mark();
                _host.Run("CalrinoApiBase", "http://127.0.0.1:9/api");
                Assert.Contains("now " + _host.ApiBase + ".", _host.WaitFor(mark, "CalrinoApiBase: Success"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CALRINO_API_BASE", _host.ApiBase);
                PluginController.SetApiBaseSetting(null);
            }
        }

        [Fact]
        public void PageReady_SendsSettingsHostInfoThenTheConfig()
        {
            int mark = _host.Mark();
            _host.Navigate("ui_ready");
            var output = _host.WaitFor(mark, "page> onPluginConfigLoaded(");
            Assert.Matches(@"page> setInitialSettings\(""[^""]*"",""""\);\npage> setHostInfo\(\{""version"":8,""app"":""Rhino""\}\);", output);
            Assert.Contains("\"mapboxAccessToken\":\"pk.", _host.WaitFor(mark, "\"layers\":[{\"code\":\"buildings\""));
        }

        [Fact]
        public void SaveApiKey_StoresTheKeyAndReloadsTheConfig()
        {
            int mark = _host.Mark();
            _host.Navigate("save_api_key", "  test-key ");
            Assert.Contains("page> updateApiKeyStatus(true);", _host.WaitFor(mark, "\"account\":{\"email\":"));
            Assert.Equal("test-key", CalrinoPlugIn.Instance.Settings.GetString("api_key", null));

            mark = _host.Mark();
            _host.Navigate("save_api_key", "unknown-key");
            _host.WaitFor(mark, "\"account\":null");
        }

        [Fact]
        public void OpenUrl_OpensOnlyWebAddresses()
        {
            _host.Navigate("open_url", "file:///etc/passwd");
            _host.Navigate("open_url", "https://example.org/site");
            SpinUntil(() => _host.Opened.Contains("https://example.org/site"));
            Assert.DoesNotContain("passwd", _host.Opened);
        }

        [Fact]
        public void Geocode_RejectsTheFallbackTokenThenFindsPlacesWithTheConfigsToken()
        {
            // A new panel has no config yet, so it still holds the fallback token.
            var web = (WebView)_host.OnUiThread(() => new CalrinoPanel(0)).Content;
            int mark = _host.Mark();
            _host.OnUiThread(() =>
            {
                ((WebView.ICallback)((Eto.ICallbackSource)web).Callback).OnDocumentLoading(web,
                    new WebViewLoadingEventArgs(new Uri("calrino://bridge/geocode?{\"query\":\"zurich\",\"id\":1}"), true));
                return 0;
            });
            _host.WaitFor(mark, "onGeocodeResults({\"id\":1,\"error\":\"geocoding token rejected (401)\"});");

            _host.Navigate("ui_ready");
            _host.WaitFor(mark, "page> onPluginConfigLoaded(");
            mark = _host.Mark();
            _host.Navigate("geocode", new { query = "Zürich", limit = 3, id = 2 });
            var output = _host.WaitFor(mark, "onGeocodeResults({\"id\":2,");
            Assert.Contains("\"place_name\":\"Zürich, Switzerland\",\"center\":[8.5417,47.3769]", output);

            Environment.SetEnvironmentVariable("CALRINO_GEOCODING_BASE", "http://127.0.0.1:9");
            try
            {
                mark = _host.Mark();
                _host.Navigate("geocode", new { query = "Zürich", id = 3 });
                _host.WaitFor(mark, "onGeocodeResults({\"id\":3,\"error\":\"no network connection\"});");
            }
            finally { Environment.SetEnvironmentVariable("CALRINO_GEOCODING_BASE", _host.ApiBase); }
        }

        [Fact]
        public void CrsOptions_ReturnsTheOptionsWithThePagesKey()
        {
            int mark = _host.Mark();
            _host.Navigate("crs_options", new { lat = -33.8568, lon = 151.2153, key = "opera" });
            _host.WaitFor(mark, "onCrsOptionsLoaded({\"key\":\"opera\",\"options\":[{\"code\":\"EPSG:32756\"");
        }

        [Fact]
        public void GenerateAndImport_GroupsAnchorsAndPlacesTheSecondSiteRelatively()
        {
            Host.Open(Path.Combine(_host.Folder, "generated.3dm"));
            _host.Navigate("save_api_key", "test-key");
            int mark = _host.Mark();
            _host.Navigate("start_download_and_import", new { bounds = Zurich, geometry = new[] { "buildings", "roads" }, settings = new { }, export = new { } });
            var output = _host.WaitFor(mark, "page> updateStatus(\"Import successful!\",false,null);");
            int count = int.Parse(Regex.Match(output, @"imported (\d+) objects into layer 'Calrino \d\d:\d\d'").Groups[1].Value);
            Assert.True(count > 2);
            Assert.Contains("Earth Anchor Point set to the site origin (47.377000, 8.542000).", output);

            var doc = RhinoDoc.ActiveDoc;
            var paths = _host.OnUiThread(() => doc.Layers.Select(l => l.FullPath).ToList());
            Assert.Contains(paths, p => Regex.IsMatch(p, @"^Calrino \d\d:\d\d::Buildings$"));
            Assert.Contains(paths, p => Regex.IsMatch(p, @"^Calrino \d\d:\d\d::Roads$"));
            Assert.Contains(_host.OnUiThread(() => doc.InstanceDefinitions.Select(d => d.Name).ToList()), n => n.Contains(" · "));

            // The next site, about 1 km east.
            double shift = 1000 / (111320 * Math.Cos(47.377 * Math.PI / 180));
            mark = _host.Mark();
            _host.Navigate("start_download_and_import", new { bounds = new { s = 47.375, w = 8.539 + shift, n = 47.379, e = 8.545 + shift }, geometry = new[] { "buildings" } });
            var east = Regex.Match(_host.WaitFor(mark, "Import successful!"), @"Placed relative to the document's Earth Anchor Point \(([\d.]+) m east, (-?[\d.]+) m north\)");
            Assert.InRange(double.Parse(east.Groups[1].Value, CultureInfo.InvariantCulture), 990, 1010);
            Assert.InRange(double.Parse(east.Groups[2].Value, CultureInfo.InvariantCulture), -10, 10);

            _host.Navigate("save_api_key", "wrong-key");
            mark = _host.Mark();
            _host.Navigate("start_download_and_import", new { bounds = Zurich, geometry = new[] { "buildings" } });
            _host.WaitFor(mark, "page> updateStatus(\"Error: Your API key was not accepted.");
        }

        [Fact]
        public async Task ImportFromUrl_ImportsTheFileAndRefusesNewerVersionsAndNoUrl()
        {
            var export = await new ApiService { BaseUrl = _host.ApiBase }.RequestExportAsync("test-key", JObject.FromObject(Zurich),
                new[] { "terrain" }, null, null, "m", 8, null, CancellationToken.None);
            Host.Open(Path.Combine(_host.Folder, "from-url.3dm"));
            int mark = _host.Mark();
            _host.Navigate("import_from_url", new { url = export.DownloadUrl });
            Assert.Contains("Earth Anchor Point set to the site origin", _host.WaitFor(mark, "Import successful!"));

            mark = _host.Mark();
            _host.Navigate("import_from_url", new { url = export.DownloadUrl, version = 9 });
            _host.Navigate("import_from_url", new { url = "" });
            _host.WaitFor(mark, "page> updateStatus(\"Error: this file was saved by Rhino 9. Rhino 8 cannot open it.\",false,null);");
            _host.WaitFor(mark, "page> updateStatus(\"Error: no download URL\",false,null);");
        }

        [Fact]
        public void CancelOperation_EndsTheRunningJob()
        {
            _host.Navigate("save_api_key", "test-key");
            int mark = _host.Mark();
            _host.Navigate("start_download_and_import", new { bounds = Zurich, geometry = new[] { "buildings" } });
            _host.Navigate("cancel_operation");
            var output = _host.WaitFor(mark, "page> updateStatus(\"Operation cancelled by user\",false,null);");
            Assert.DoesNotContain("Import successful!", output);
        }

        private static void SpinUntil(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));
        }
    }
}
