using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Hosting;
using Host = RhinoHost.Host;
using Newtonsoft.Json;
using RhinoHost;

namespace Calrino.Tests
{
    /// <summary>
    /// The service stand-in on a free loopback port, and the host with the plug-in loaded and its
    /// panel open, as a user starts them; the host's output is captured.
    /// </summary>
    public sealed class HostFixture
    {
        private static readonly StringWriter Output = new StringWriter();
        public readonly string Folder = Directory.CreateTempSubdirectory("calrino-tests-").FullName;
        public readonly string ApiBase;

        public HostFixture()
        {
            Environment.SetEnvironmentVariable("RHINO_SETTINGS_DIR", Folder);
            // A browser that records the addresses it is given.
            var browser = Path.Combine(Folder, "xdg-open");
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" >> \"$(dirname \"$0\")/opened\"\n");
            File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", Folder + ":" + Environment.GetEnvironmentVariable("PATH"));

            var service = CalrinoApi.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--keys", "test-key" });
            service.Start();
            ApiBase = service.Urls.First();
            Environment.SetEnvironmentVariable("CALRINO_API_BASE", ApiBase);
            Environment.SetEnvironmentVariable("CALRINO_GEOCODING_BASE", ApiBase);

            Console.SetOut(TextWriter.Synchronized(Output));
            Host.Start();
            Host.Open(Path.Combine(Folder, "site.3dm"));
            Run("Calrino");
        }

        public string Opened => File.Exists(Path.Combine(Folder, "opened")) ? File.ReadAllText(Path.Combine(Folder, "opened")) : "";

        public string AllOutput => Output.ToString();

        public int Mark() => Output.ToString().Length;

        public void Run(params string[] lines) => Host.Execute(new StringReader(string.Join("\n", lines) + "\n"));

        public void Navigate(string name, object payload = null)
        {
            Run("calrino://bridge/" + name + (payload == null ? "" : "?" + Uri.EscapeDataString(JsonConvert.SerializeObject(payload))));
        }

        public T OnUiThread<T>(Func<T> read)
        {
            T value = default;
            Host.Application.Invoke(() => value = read());
            return value;
        }

        /// <summary>The output since the mark, once it holds the text; fails after 30 s.</summary>
        public string WaitFor(int mark, string text)
        {
            for (int i = 0; i < 300; i++)
            {
                var since = Output.ToString().Substring(mark);
                if (since.Contains(text)) return since;
                Thread.Sleep(100);
            }
            throw new TimeoutException("No '" + text + "' in:\n" + Output.ToString().Substring(mark));
        }
    }
}
