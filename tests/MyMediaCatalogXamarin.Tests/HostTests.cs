// Runs the text host (stubs/Host) in this process on a typed script: start, add and open a catalog,
// add an item by hand on the item page, and list it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MyMediaCatalogXamarin.Tests
{
    public class HostTests
    {
        /// <summary>Feeds the host one line at a time; a step may look at what the host printed so far.</summary>
        sealed class ScriptReader : TextReader
        {
            readonly Func<string>[] _steps;
            int _next;
            public ScriptReader(params Func<string>[] steps) { _steps = steps; }
            public override string ReadLine() => _next < _steps.Length ? _steps[_next++]() : null;
        }

        /// <summary>
        /// A phone-home answer with one lookup service (pointing nowhere): the embedded default stack
        /// has none, and adding an item, even by hand, first needs a lookup service.
        /// </summary>
        const string Stack = @"{ ""StartupMessage"": { ""MessageId"": 0, ""MessageContents"": """" },
            ""LookupServices"": [ { ""ServiceName"": ""Nowhere"", ""ServiceShortName"": ""nowhere"", ""MediaType"": ""Video"",
              ""UpcServiceUrl"": { ""Url"": ""http://localhost:9/upc/[upc]"" }, ""KeywordServiceUrl"": { ""Url"": ""http://localhost:9/kw/[keyword]"" } } ],
            ""HttpRequestHeaders"": [] }";

        [Fact]
        public void HostRunsTheAppFromTypedCommands()
        {
            var data = Directory.CreateTempSubdirectory("host-test-").FullName;
            var port = FreePort();
            using var server = new HttpListener();
            server.Prefixes.Add($"http://localhost:{port}/");
            server.Start();
            _ = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    var ctx = await server.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes(Stack);
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            });
            var output = new StringWriter();
            var (oldIn, oldOut) = (Console.In, Console.Out);
            var oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                Environment.SetEnvironmentVariable("PHONEHOME_URL", $"http://localhost:{port}/phonehome");
                Host.HostPlatform.EchoInput = true;
                Console.SetOut(output);
                Console.SetIn(new ScriptReader(
                    () => "tap Add", () => "Movies",            // toolbar Add, then the prompt's answer
                    () => "show",
                    () => "tap Movies",                          // the catalog's tile
                    () => "tap Add", () => "Manually",           // the add sheet
                    () => "show",
                    () => "type " + TitleEntry(output.ToString()) + " Blade Runner",
                    () => "tap Save",
                    () => "",                                    // answers a dialog, if saving shows one
                    () => "show"));
                Assert.Equal(0, Host.Program.Main(Array.Empty<string>()));
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
                Environment.SetEnvironmentVariable("PHONEHOME_URL", null);
            }
            var text = output.ToString();
            Assert.Contains("[prompt] New Catalog", text);
            Assert.Contains("[item] Movies | 0", text);
            Assert.Contains("[action sheet] Add New Item", text);
            var lastShow = text.Substring(text.LastIndexOf("--- "));
            Assert.StartsWith("--- Movies ---", lastShow);
            Assert.Contains("[item] Blade Runner", lastShow);
            Assert.DoesNotContain("[unhandled exception]", text);
        }

        /// <summary>The number of the item page's text entry for the name (after a label naming it), from the last show.</summary>
        static string TitleEntry(string output)
        {
            var lines = output.Substring(output.LastIndexOf("--- ")).Split('\n');
            string number(string line) => line.Trim().Split('.')[0];
            for (int i = 0; i + 1 < lines.Length; i++)
                if (lines[i].Contains("[label]") && (lines[i].Contains("Title") || lines[i].Contains("Name")) && lines[i + 1].Contains("[entry]"))
                    return number(lines[i + 1]);
            return number(lines.First(l => l.Contains("[entry]")));
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
