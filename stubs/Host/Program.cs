/*
 * Stand-in for the Android activity that starts the app: a text program that creates the real App,
 * runs its start and then reads typed commands, one a line, until end of input (see README):
 * show, tap N|TEXT, type N TEXT, search [N], toggle N, pick N TEXT, menu TEXT,
 * back, go URL, quit. After each command it pumps the UI queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            HostPlatform.Init();
            var app = new MyMediaCatalogXamarin.App();
            Application.Current = app;
            app.SendStart();
            HostPlatform.Pump();
            var shown = HostPlatform.CurrentPage;
            var output = HostPlatform.Output;
            output.WriteLine($"(page: {Title(shown)})");
            string line;
            while ((line = HostPlatform.Input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "")
                    continue;
                if (HostPlatform.EchoInput)
                    output.WriteLine("$ " + line);
                if (line == "quit" || line == "exit")
                    break;
                try
                {
                    Run(line);
                }
                catch (Exception ex)
                {
                    output.WriteLine($"[error] {ex.GetType().Name}: {ex.Message}");
                }
                HostPlatform.Pump();
                if (HostPlatform.CurrentPage != shown)
                {
                    shown = HostPlatform.CurrentPage;
                    output.WriteLine($"(page: {Title(shown)})");
                }
            }
            output.Flush();
            return 0;
        }

        static string Title(Page p) => p == null ? "none" : string.IsNullOrEmpty(p.Title) ? p.GetType().Name : Screen.Clean(p.Title);

        static void Say(string s) => HostPlatform.Output.WriteLine(s);

        static void Run(string line)
        {
            int space = line.IndexOf(' ');
            var cmd = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            var page = HostPlatform.CurrentPage;
            var entries = Screen.Entries(page);
            switch (cmd)
            {
                case "show":
                    Say($"--- {Title(page)} ---");
                    for (int i = 0; i < entries.Count; i++)
                        Say($"{i + 1,3}. {entries[i]}");
                    break;
                case "tap":
                    Tap(Find(entries, rest, e => e.Tap != null));
                    break;
                case "type":
                    {
                        var (target, text) = Split(entries, rest);
                        if (target?.Element is InputView iv)
                            iv.Text = text;
                        else
                            Say("[error] not an entry, editor or search bar");
                        break;
                    }
                case "search":
                    {
                        var target = rest == "" ? entries.FirstOrDefault(e => e.Element is SearchBar) : Find(entries, rest, e => e.Element is SearchBar);
                        if (target?.Element is SearchBar sb)
                            ((ISearchBarController)sb).OnSearchButtonPressed();
                        else
                            Say("[error] no such search bar");
                        break;
                    }
                case "toggle":
                    {
                        var target = Find(entries, rest, e => e.Kind == "switch" || e.Kind == "checkbox");
                        if (target?.Kind == "switch" || target?.Kind == "checkbox")
                            target.Tap();
                        else
                            Say("[error] not a switch or checkbox");
                        break;
                    }
                case "pick":
                    {
                        var (target, text) = Split(entries, rest);
                        if (!(target?.Element is Picker p))
                        {
                            Say("[error] not a picker");
                            break;
                        }
                        int index = p.Items.ToList().FindIndex(x => string.Equals(x, text, StringComparison.OrdinalIgnoreCase));
                        if (index < 0 && int.TryParse(text, out int n) && n >= 1 && n <= p.Items.Count)
                            index = n - 1;
                        if (index < 0)
                            Say($"[error] no choice \"{text}\"; choices: {string.Join(" / ", p.Items)}");
                        else
                            p.SelectedIndex = index;
                        break;
                    }
                case "menu":
                    {
                        var flyout = Application.Current.MainPage as FlyoutPage;
                        if (flyout == null)
                        {
                            Say("[error] this app page has no menu");
                            break;
                        }
                        var entry = Find(Screen.Entries(flyout.Flyout), rest, e => e.Kind == "item");
                        if (entry != null)
                        {
                            flyout.IsPresented = true;
                            Tap(entry);
                        }
                        break;
                    }
                case "back":
                    Back();
                    break;
                case "go":
                    Go(page, rest);
                    break;
                default:
                    Say($"[error] unknown command \"{cmd}\"; commands: show, tap N|TEXT, type N TEXT, search [N], toggle N, pick N TEXT, menu TEXT, back, go URL, quit");
                    break;
            }
        }

        /// <summary>A number picks the entry of that number (as in show); text picks the first matching entry.</summary>
        static ScreenEntry Find(List<ScreenEntry> entries, string key, Func<ScreenEntry, bool> wanted)
        {
            ScreenEntry hit = null;
            if (int.TryParse(key, out int n))
                hit = n >= 1 && n <= entries.Count ? entries[n - 1] : null;
            else if (key != "")
                hit = entries.Where(wanted).FirstOrDefault(e => e.Texts.Any(t => string.Equals(t, key, StringComparison.OrdinalIgnoreCase)))
                    ?? entries.FirstOrDefault(e => e.Texts.Any(t => string.Equals(t, key, StringComparison.OrdinalIgnoreCase)))
                    ?? entries.Where(wanted).FirstOrDefault(e => e.Text.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit == null)
                Say($"[error] nothing matches \"{key}\" (try show)");
            return hit;
        }

        static (ScreenEntry, string) Split(List<ScreenEntry> entries, string rest)
        {
            int space = rest.IndexOf(' ');
            var key = space < 0 ? rest : rest.Substring(0, space);
            return (Find(entries, key, e => true), space < 0 ? "" : rest.Substring(space + 1));
        }

        static void Tap(ScreenEntry entry)
        {
            if (entry == null)
                return;
            if (entry.Tap == null)
                Say($"[error] [{entry.Kind}] {entry.Text} cannot be tapped");
            else
                entry.Tap();
        }

        /// <summary>The Android back key: the top modal page, else the root page, gets the back press.</summary>
        static void Back()
        {
            var root = Application.Current.MainPage;
            var modal = root.Navigation.ModalStack;
            if (modal.Count > 0)
            {
                if (!modal[modal.Count - 1].SendBackButtonPressed())
                    root.Navigation.PopModalAsync();
            }
            else if (!root.SendBackButtonPressed())
                Say("(nothing to go back to)");
        }

        static void Go(Page page, string url)
        {
            var web = Screen.Entries(page).Select(e => e.Element).OfType<WebView>().FirstOrDefault();
            if (web == null)
            {
                Say("[error] no web view on this page");
                return;
            }
            // The web view never loads anything. It only raises Navigating, and unless that is
            // cancelled it sets the source and raises Navigated with Success, so pages see the
            // events of a load but get no content and no load errors.
            var source = new UrlWebViewSource { Url = url };
            var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, url);
            ((IWebViewController)web).SendNavigating(navigating);
            if (navigating.Cancel)
            {
                Say("[web view] navigation cancelled");
                return;
            }
            web.Source = source;
            ((IWebViewController)web).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, WebNavigationResult.Success));
            Say("[web view] " + url);
        }
    }
}
