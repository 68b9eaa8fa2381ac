// Runs the text host (stubs/Host) in this process on a typed script: start, add and open a catalog,
// add an item by hand on the item page, and list it.
using System.Linq;
using Xunit;
using static MyMediaCatalogXamarin.Tests.HostScript;

namespace MyMediaCatalogXamarin.Tests
{
    public class HostTests
    {
        [Fact]
        public void HostRunsTheAppFromTypedCommands()
        {
            var text = Run(Temp("host-test-"), Temp("host-dbx-"),
                "OK",                                        // the first start's message
                "tap Add", "Movies",                         // toolbar Add, then the prompt's answer
                "show",
                "tap Movies",                                // the catalog's tile
                "tap Add", "Local Lookup", "Manually",       // the service, then the add sheet
                "show",
                (System.Func<string>)(() => "type " + TitleEntry(Output.ToString()) + " Blade Runner"),
                "tap Save",
                "",                                          // answers a dialog, if saving shows one
                "show");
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
    }
}
