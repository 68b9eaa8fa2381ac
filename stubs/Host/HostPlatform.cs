/*
 * Stand-in for the Android platform part (the activity start code, the Forms platform services and
 * the app's Android dependency services), for running the real app as a text program. Init sets
 * Device.PlatformServices (RuntimePlatform "Android") and the services the app gets from
 * DependencyService, and makes the calling thread the one UI thread; Pump runs the queued UI work
 * and due timers until the app is idle, raises page Appearing/Disappearing as pages come and go,
 * and prints dialogs, whose answers it reads from Input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MyMediaCatalogXamarin.Backend;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
    public static class HostPlatform
    {
        public const string DefaultPhoneHomeUrl = "http://localhost:5080/phonehome";

        static readonly object Gate = new object();
        static readonly Queue<Action> Work = new Queue<Action>();
        static readonly List<(DateTime Due, TimeSpan Every, Func<bool> Callback)> Timers = new List<(DateTime, TimeSpan, Func<bool>)>();
        static readonly AutoResetEvent Signal = new AutoResetEvent(false);
        static readonly UiContext Context = new UiContext();
        static readonly object Subscriber = new object();
        static readonly Services TheServices = new Services();
        static readonly HostDeviceInfo TheDeviceInfo = new HostDeviceInfo();
        static int _uiThread = -1, _httpInFlight, _busyFloor = int.MaxValue;
        static bool _registered;
        static TextReader _input;
        static TextWriter _output;
        static Application _app;
        static List<Page> _shown = new List<Page>();

        /// <summary>Where commands and dialog answers are read from (default Console.In).</summary>
        public static TextReader Input { get => _input ?? Console.In; set => _input = value; }
        /// <summary>Where the host prints (default Console.Out).</summary>
        public static TextWriter Output { get => _output ?? Console.Out; set => _output = value; }
        /// <summary>The app's data folder (LocalApplicationData, i.e. $XDG_DATA_HOME).</summary>
        public static string DataFolder => Constants.InternalFileStorageDirectory;
        /// <summary>Print each line read, so a piped script's transcript shows the answers.</summary>
        public static bool EchoInput { get; set; } = Console.IsInputRedirected;
        /// <summary>How long the queue must stay empty before Pump counts the app as idle.</summary>
        public static int QuietMilliseconds { get; set; } = 150;
        /// <summary>Upper bound for one Pump.</summary>
        public static TimeSpan PumpLimit { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>The page the user sees: flyout detail, then navigation top, then modal top.</summary>
        public static Page CurrentPage => VisiblePages().LastOrDefault();

        public static bool IsUiThread => Environment.CurrentManagedThreadId == _uiThread;

        public static void Init()
        {
            _uiThread = Environment.CurrentManagedThreadId;
            BusyPoolThreads();
            SynchronizationContext.SetSynchronizationContext(Context);
            Constants.PhoneHomeUrl = Environment.GetEnvironmentVariable("PHONEHOME_URL") is string url && url != "" ? url : DefaultPhoneHomeUrl;
            Device.PlatformServices = TheServices;
            Device.Info = TheDeviceInfo;
            // The idiom is always Phone here, while Xamarin.Forms on Android picks Tablet or Phone
            // from the device's screen width.
            Device.SetIdiom(TargetIdiom.Phone);
            if (_registered)
                return;
            _registered = true;
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
            DependencyService.RegisterSingleton<IDeserializer>(new PropertiesFile());
            DependencyService.RegisterSingleton<IFileManagerAndroid>(new FileManager());
            DependencyService.RegisterSingleton<IPhotoUtilities>(new PhotoUtilities());
            DependencyService.RegisterSingleton<IDropboxAndroid>(new DropboxBrowser());
            MessagingCenter.Subscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName, (p, a) => BeginInvoke(() => Alert(a)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Subscriber, Page.ActionSheetSignalName, (p, a) => BeginInvoke(() => ActionSheet(a)));
            MessagingCenter.Subscribe<Page, PromptArguments>(Subscriber, Page.PromptSignalName, (p, a) => BeginInvoke(() => Prompt(a)));
            // Counts web requests in flight, so that Pump waits for their answers.
            DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(l =>
            {
                if (l.Name == "HttpHandlerDiagnosticListener")
                    l.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                    {
                        if (e.Key.EndsWith("HttpRequestOut.Start")) Interlocked.Increment(ref _httpInFlight);
                        else if (e.Key.EndsWith("HttpRequestOut.Stop")) Interlocked.Decrement(ref _httpInFlight);
                    }), (name, a, b) => name.StartsWith("System.Net.Http.HttpRequestOut"));
            }));
        }

        public static void BeginInvoke(Action action)
        {
            lock (Gate)
                Work.Enqueue(action);
            Signal.Set();
        }

        /// <summary>
        /// Runs queued UI work and due timers on the calling thread until nothing has been queued
        /// for QuietMilliseconds and no web request or pool work is in flight (bounded by PumpLimit).
        /// </summary>
        public static void Pump()
        {
            if (_uiThread != Environment.CurrentManagedThreadId)
                Init();
            var start = DateTime.UtcNow;
            var quietSince = start;
            Reconcile();
            while (DateTime.UtcNow - start < PumpLimit)
            {
                Action next = null;
                lock (Gate)
                {
                    if (Work.Count > 0)
                        next = Work.Dequeue();
                    else
                    {
                        int i = Timers.FindIndex(t => t.Due <= DateTime.UtcNow);
                        if (i >= 0)
                        {
                            var t = Timers[i];
                            Timers.RemoveAt(i);
                            next = () => { if (t.Callback()) lock (Gate) Timers.Add((DateTime.UtcNow + t.Every, t.Every, t.Callback)); };
                        }
                    }
                }
                if (next != null)
                {
                    Run(next);
                    Reconcile();
                    quietSince = DateTime.UtcNow;
                    continue;
                }
                bool busy = _httpInFlight > 0 || ThreadPool.PendingWorkItemCount > 0
                    || (BusyPoolThreads() > 0 && DateTime.UtcNow - quietSince < TimeSpan.FromSeconds(10));
                if (!busy && (DateTime.UtcNow - quietSince).TotalMilliseconds >= QuietMilliseconds)
                    break;
                Signal.WaitOne(10);
            }
            if (DateTime.UtcNow - start >= PumpLimit)
                Output.WriteLine($"[host] still busy after {PumpLimit.TotalSeconds} s (web requests in flight: {_httpInFlight}, queued pool work: {ThreadPool.PendingWorkItemCount})");
        }

        /// <summary>
        /// Pool threads at work beyond the fewest ever seen busy (threads that a test runner keeps
        /// blocked stay in that floor).
        /// </summary>
        static int BusyPoolThreads()
        {
            ThreadPool.GetAvailableThreads(out int free, out _);
            ThreadPool.GetMaxThreads(out int max, out _);
            int busy = max - free;
            _busyFloor = Math.Min(_busyFloor, busy);
            return busy - _busyFloor;
        }

        static void Run(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Output.WriteLine($"[unhandled exception] {inner.GetType().Name}: {inner.Message}");
                if (Environment.GetEnvironmentVariable("HOST_TRACE") == "1")
                    Output.WriteLine(inner.StackTrace);
            }
        }

        static List<Page> VisiblePages()
        {
            var list = new List<Page>();
            var root = Application.Current?.MainPage;
            if (root == null)
                return list;
            var modal = root.Navigation.ModalStack;
            for (var p = modal.Count > 0 ? modal[modal.Count - 1] : root; p != null;)
            {
                list.Add(p);
                p = p is FlyoutPage f ? f.Detail : p is NavigationPage n ? n.CurrentPage : p is TabbedPage t ? t.CurrentPage : null;
            }
            return list;
        }

        /// <summary>
        /// Stands in for the renderers: pages that left the screen get Disappearing (top first),
        /// pages that came onto it are platform-enabled (so their dialogs go out) and get Appearing.
        /// </summary>
        static void Reconcile()
        {
            if (_app != Application.Current)
            {
                _app = Application.Current;
                _shown = new List<Page>();
            }
            var now = VisiblePages();
            foreach (var gone in _shown.Where(p => !now.Contains(p)).Reverse().ToList())
                Run(gone.SendDisappearing);
            _shown = now;
            foreach (var page in now)
            {
                if (!page.IsPlatformEnabled)
                    Run(() => page.IsPlatformEnabled = true);
                Run(page.SendAppearing);
            }
        }


        static string ReadAnswer()
        {
            Output.Write("> ");
            Output.Flush();
            var line = Input.ReadLine();
            if (line == null)
                Output.WriteLine("(end of input)");
            else if (EchoInput)
                Output.WriteLine(line);
            return line?.Trim() ?? "";
        }

        static string Choose(string answer, IList<string> choices)
        {
            if (answer == "" || choices.Count == 1)
                return choices.Count == 1 ? choices[0] : null;
            if (int.TryParse(answer, out int n) && n >= 1 && n <= choices.Count)
                return choices[n - 1];
            var hit = choices.FirstOrDefault(c => string.Equals(c, answer, StringComparison.OrdinalIgnoreCase));
            if (hit == null)
                Output.WriteLine("(no such choice; cancelled)");
            return hit;
        }

        static void PrintChoices(IList<string> choices)
        {
            for (int i = 0; i < choices.Count; i++)
                Output.WriteLine($"  {i + 1}) {choices[i]}");
        }

        static void Alert(AlertArguments a)
        {
            Output.WriteLine($"[alert] {a.Title}");
            if (!string.IsNullOrEmpty(a.Message))
                Output.WriteLine("  " + a.Message);
            var choices = new[] { a.Accept, a.Cancel }.Where(c => c != null).ToList();
            PrintChoices(choices);
            var answer = ReadAnswer();
            a.SetResult(a.Accept != null && Choose(answer, choices) == a.Accept);
        }

        static void ActionSheet(ActionSheetArguments a)
        {
            Output.WriteLine($"[action sheet] {a.Title}");
            var choices = (a.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { a.Destruction, a.Cancel }).Where(c => c != null).ToList();
            PrintChoices(choices);
            var answer = ReadAnswer();
            a.SetResult(answer == "" ? a.Cancel : Choose(answer, choices));
        }

        static void Prompt(PromptArguments a)
        {
            Output.WriteLine($"[prompt] {a.Title}");
            if (!string.IsNullOrEmpty(a.Message))
                Output.WriteLine("  " + a.Message);
            if (!string.IsNullOrEmpty(a.InitialValue))
                Output.WriteLine($"  (current text: {a.InitialValue})");
            Output.WriteLine($"  type the text for {a.Accept ?? "OK"}, or an empty line for {a.Cancel ?? "Cancel"}");
            var text = ReadAnswer();
            if (text != "" && a.MaxLength > 0 && text.Length > a.MaxLength)
                text = text.Substring(0, a.MaxLength);
            a.SetResult(text == "" ? null : text);
        }


        sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => BeginInvoke(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsUiThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    BeginInvoke(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        sealed class Observer<T> : IObserver<T>
        {
            readonly Action<T> _next;
            public Observer(Action<T> next) { _next = next; }
            public void OnNext(T value) => _next(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        sealed class HostTicker : Ticker
        {
            bool _on;
            protected override void EnableTimer()
            {
                _on = true;
                // Ticks come from a 16 ms Device timer that only Pump runs, not from the
                // platform's animation frames as on Android, so animations advance only while Pump
                // is running.
                Device.StartTimer(TimeSpan.FromMilliseconds(16), () => { if (_on) SendSignals(); return _on; });
            }
            protected override void DisableTimer() => _on = false;
        }

        sealed class HostDeviceInfo : DeviceInfo
        {
            /// <summary>
            /// The screen is fixed at 1080 by 1920 pixels at scale 3 (360 by 640 units), where
            /// Android reports the real display's size and density.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(360, 640);
            public override double ScalingFactor => 3;
        }

        sealed class Services : IPlatformServices
        {
            static readonly HttpClient Http = new HttpClient();
            public bool IsInvokeRequired => !IsUiThread;
            public string RuntimePlatform => Device.Android;
            /// <summary>
            /// The theme is always Light, where Android follows the device's night mode setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public void BeginInvokeOnMainThread(Action action) => HostPlatform.BeginInvoke(action);
            public Ticker CreateTicker() => new HostTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
            public string GetMD5Hash(string input) => Hex(MD5.HashData(Encoding.UTF8.GetBytes(input)));
            static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
            public Color GetNamedColor(string name) => Color.Default;
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri, cancellationToken);
            public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStore();
            /// <summary>
            /// Only prints the address, where Android starts an activity that opens it, usually in
            /// a browser.
            /// </summary>
            public void OpenUriAction(Uri uri) => Output.WriteLine("[browser] " + uri);
            public void QuitApplication() => Output.WriteLine("[quit requested]");
            /// <summary>
            /// Every view measures 100 by 20 whatever the constraints, where Android measures the
            /// native control, so sizes here do not follow text or content.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                lock (Gate)
                    Timers.Add((DateTime.UtcNow + interval, interval, callback));
                Signal.Set();
            }
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            {
                NamedSize.Micro => 10, NamedSize.Medium => 17, NamedSize.Large => 22, NamedSize.Body => 16,
                NamedSize.Caption => 12, NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16, _ => 14,
            };
        }

        sealed class IsolatedStore : IIsolatedStorageFile
        {
            static string Full(string path)
            {
                var root = Path.Combine(DataFolder, "isolated-storage");
                Directory.CreateDirectory(root);
                return Path.Combine(root, path);
            }
            public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }

        /// <summary>Empty styles under the device style keys, so DynamicResource look-ups find them.</summary>
        sealed class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// Unlike Android, which fills these styles from the platform theme's text appearances,
            /// each key here gets a Label style with no setters.
            /// </summary>
            public IResourceDictionary GetSystemResources()
            {
                var d = new ResourceDictionary();
                foreach (var key in new[] { Device.Styles.TitleStyleKey, Device.Styles.SubtitleStyleKey, Device.Styles.BodyStyleKey, Device.Styles.CaptionStyleKey, Device.Styles.ListItemTextStyleKey, Device.Styles.ListItemDetailTextStyleKey })
                    d[key] = new Style(typeof(Label));
                return d;
            }
        }

        /// <summary>Keeps Application.Properties in app-properties.json in the data folder.</summary>
        sealed class PropertiesFile : IDeserializer
        {
            static string FilePath => Path.Combine(DataFolder, "app-properties.json");

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                IDictionary<string, object> result = new Dictionary<string, object>();
                lock (Gate)
                {
                    if (File.Exists(FilePath))
                        foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)))
                            result[kv.Key] = kv.Value.ValueKind switch
                            {
                                JsonValueKind.String => kv.Value.GetString(),
                                JsonValueKind.True => true,
                                JsonValueKind.False => false,
                                JsonValueKind.Number => kv.Value.TryGetInt64(out long l) ? l : (object)kv.Value.GetDouble(),
                                _ => kv.Value.GetRawText(),
                            };
                }
                return Task.FromResult(result);
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                lock (Gate)
                {
                    var copy = properties.ToDictionary(kv => kv.Key, kv => kv.Value);
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(copy, new JsonSerializerOptions { WriteIndented = true }));
                }
                return Task.CompletedTask;
            }
        }

        sealed class FileManager : IFileManagerAndroid
        {
            public string GetPublicExternalStorageFileLocation()
            {
                var dir = Path.Combine(DataFolder, "sdcard", "Download");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        sealed class PhotoUtilities : IPhotoUtilities
        {
            public Task<byte[]> ResizePhoto(byte[] fullSize) => Task.Run(() =>
            {
                using var bitmap = SKBitmap.Decode(fullSize) ?? throw new InvalidDataException("Not an image the photo decoder can read.");
                double scale = Math.Min(1.0, 250.0 / Math.Max(bitmap.Width, bitmap.Height));
                int w = Math.Max(1, (int)Math.Round(bitmap.Width * scale)), h = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
                using var resized = bitmap.Resize(new SKImageInfo(w, h), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)) ?? bitmap.Copy();
                using var image = SKImage.FromBitmap(resized);
                bool alpha = bitmap.AlphaType != SKAlphaType.Opaque && bitmap.Info.ColorType != SKColorType.Rgb565;
                using var data = alpha ? image.Encode(SKEncodedImageFormat.Png, 100) : image.Encode(SKEncodedImageFormat.Jpeg, 85);
                return data.ToArray();
            });
        }

        sealed class DropboxBrowser : IDropboxAndroid
        {
            public bool IsBrowserInstalled() => true;
            public void OpenBrowser(string url) => Output.WriteLine("[browser] " + url);
            public void CloseBrowser() { }
        }

    }
}
