// Runs the text host (stubs/Host) in this process on typed scripts against the lookup server
// (stubs/LookupServer), which is started once here on a free port for every test that needs it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MyMediaCatalogXamarin.Tests
{
    static class HostScript
    {
        public static readonly string Base = StartServer();

        static string StartServer()
        {
            var port = FreePort();
            LookupServer.Start(port);
            return $"http://localhost:{port}";
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Feeds the host one line at a time; a step may look at what the host printed so far.</summary>
        sealed class ScriptReader : TextReader
        {
            readonly Func<string>[] _steps;
            int _next;
            public ScriptReader(Func<string>[] steps) { _steps = steps; }
            public override string ReadLine() => _next < _steps.Length ? _steps[_next++]() : null;
        }

        /// <summary>What the running host has printed so far (for steps that read it).</summary>
        public static StringWriter Output;

        public static string Temp(string prefix) => Directory.CreateTempSubdirectory(prefix).FullName;

        /// <summary>Runs one start of the host on the data and Dropbox folders; a step is a line or a Func giving one.</summary>
        public static string Run(string data, string dropbox, params object[] steps)
        {
            var output = Output = new StringWriter();
            var (oldIn, oldOut) = (Console.In, Console.Out);
            try
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                Environment.SetEnvironmentVariable("DROPBOX_FOLDER", dropbox);
                Environment.SetEnvironmentVariable("PHONEHOME_URL", Base + "/phonehome");
                Host.HostPlatform.EchoInput = true;
                Console.SetOut(output);
                Console.SetIn(new ScriptReader(steps.Select(s => s as Func<string> ?? (() => (string)s)).ToArray()));
                Assert.Equal(0, Host.Program.Main(Array.Empty<string>()));
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
                foreach (var v in new[] { "XDG_DATA_HOME", "DROPBOX_FOLDER", "PHONEHOME_URL" })
                    Environment.SetEnvironmentVariable(v, null);
            }
            var text = output.ToString();
            Assert.DoesNotContain("[unhandled exception]", text);
            Assert.DoesNotContain("[error]", text);
            return text;
        }

        /// <summary>The text from the last "--- page ---" listing on.</summary>
        public static string LastShow(string text) => text.Substring(text.LastIndexOf("\n--- ") + 1);
    }
}
