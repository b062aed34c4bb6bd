// Part of the stand-in host: does what the phone's platform project does (starts Forms, registers
// the platform services, creates the App, shows its pages) and takes the user's commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CarInfo.Platform;
using Plugin.StoreReview.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace CarInfo.Host
{
    public sealed class PhoneHost : IDisposable
    {
        static readonly PropertyInfo PlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        readonly TextWriter _output;
        readonly MainLoop _loop;
        readonly Dictionary<WebView, WebViewEngine> _webViews = new();
        Page _shownPage;
        AlertArguments _alert;

        PhoneHost(TextWriter output, string dataFolder)
        {
            _output = TextWriter.Synchronized(output);
            _loop = new MainLoop(PrintError);
            _loop.Invoke(() =>
            {
                Device.PlatformServices = new PlatformServices(_loop);
                DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
                DependencyService.RegisterSingleton<IDeserializer>(new PropertiesStore(dataFolder));
                DependencyService.RegisterSingleton<INativeHelper>(new NativeHelper());
                DependencyService.RegisterSingleton<IShare>(new Share(_output));
                DependencyService.RegisterSingleton<IStoreReview>(new StoreReview(_output));
                Xamarin.Essentials.Launcher.Output = _output;
                // Forms sends each alert as this message; where a phone shows a dialog, the alert
                // is printed and kept until an answer command gives its result, and a later alert
                // replaces one not yet answered.
                MessagingCenter.Subscribe<Page, AlertArguments>(this, "Xamarin.SendAlert", (page, alert) =>
                {
                    _alert = alert;
                    _output.WriteLine($"== Alert: {alert.Title}{Environment.NewLine}{alert.Message}{Environment.NewLine}[{alert.Accept}] [{alert.Cancel}]");
                });
                App = new App();
                App.SendStart();
                return ShowPage();
            });
        }

        public Application App { get; private set; }

        /// <summary>
        /// Starts the app as the phone does and waits for its first screen. The properties store
        /// lives in dataFolder, else in CARINFO_DATA, else in the user's local application data.
        /// </summary>
        public static PhoneHost Start(TextWriter output, string dataFolder = null)
        {
            var host = new PhoneHost(output, dataFolder);
            host.WaitForScreen();
            return host;
        }

        /// <summary>
        /// The current page as the screen shows it.
        /// </summary>
        public string Screen => _loop.Invoke(() => CarInfo.Host.Screen.Render(ShowPage(), _webViews));

        /// <summary>
        /// Runs one command line and answers the screen once it has stopped changing.
        /// </summary>
        public string Command(string line)
        {
            var parts = line.Trim().Split(' ', 2);
            var verb = parts[0];
            var argument = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                if (verb == "answer")
                {
                    Answer(argument);
                }
                else
                {
                    _loop.Invoke(() => { Act(verb, argument); return true; });
                }
            }
            catch (Exception ex)
            {
                PrintError(ex);
            }
            return WaitForScreen();
        }

        void PrintError(Exception ex) => _output.WriteLine($"Error: {ex.GetType().Name}: {ex.Message}");

        void Act(string verb, string argument)
        {
            var elements = CarInfo.Host.Screen.VisibleElements(ShowPage()).ToList();
            switch (verb)
            {
                case "pick":
                    var picker = elements.OfType<Picker>().FirstOrDefault(p => p.Items.Contains(argument)) ?? throw new ArgumentException($"No picker lists '{argument}'");
                    picker.SelectedIndex = picker.Items.IndexOf(argument);
                    break;
                case "type":
                    (elements.OfType<Entry>().FirstOrDefault() ?? throw new ArgumentException("No entry is shown")).Text = argument;
                    break;
                case "date":
                    (elements.OfType<DatePicker>().FirstOrDefault() ?? throw new ArgumentException("No date picker is shown")).Date = DateTime.ParseExact(argument, "dd/MM/yyyy", CultureInfo.InvariantCulture);
                    break;
                case "tap":
                    Tap(elements, argument);
                    break;
                case "back":
                    if (!App.MainPage.SendBackButtonPressed())
                    {
                        _output.WriteLine("(back: the app would close)");
                    }
                    break;
                case "web":
                    var webView = elements.OfType<WebView>().FirstOrDefault() ?? throw new ArgumentException("No web view is shown");
                    _ = _webViews[webView].EvaluateAsync(argument);
                    break;
                default:
                    throw new ArgumentException($"Unknown command '{verb}' (pick, type, date, tap, back, answer, web)");
            }
        }

        static void Tap(List<Element> elements, string argument)
        {
            var button = elements.OfType<Button>().FirstOrDefault(b => b.Text == argument);
            if (button != null)
            {
                if (button.IsEnabled)
                {
                    // Only the button's Command runs; the Clicked event, which a real tap also
                    // raises, is not raised here.
                    button.Command?.Execute(button.CommandParameter);
                }
                return;
            }
            var view = elements.OfType<View>().FirstOrDefault(v => CarInfo.Host.Screen.HasTap(v)
                && (v is Image image && CarInfo.Host.Screen.SourceName(image) == argument || v is Label label && label.Text == argument))
                ?? throw new ArgumentException($"Nothing to tap shows '{argument}'");
            var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().First();
            // Only the Command runs, without the CanExecute check and the Tapped event that Forms'
            // TapGestureRecognizer adds on a real tap.
            tap.Command?.Execute(tap.CommandParameter);
        }

        void Answer(string button)
        {
            var watch = Stopwatch.StartNew();
            while (_alert == null && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(100);
            }
            var alert = Interlocked.Exchange(ref _alert, null) ?? throw new InvalidOperationException("No alert is open");
            if (button != alert.Accept && button != alert.Cancel)
            {
                _alert = alert;
                throw new ArgumentException($"The alert has no '{button}' button");
            }
            _loop.Invoke(() => { alert.SetResult(button == alert.Accept); return true; });
        }

        /// <summary>
        /// Finds the shown page, marks it platform-enabled (as a renderer does, which lets it show
        /// alerts), sends Appearing and Disappearing when it changes, and gives each web view on it
        /// an engine.
        /// </summary>
        Page ShowPage()
        {
            var page = App.MainPage is NavigationPage navigation ? navigation.CurrentPage : App.MainPage;
            if (page != _shownPage)
            {
                PlatformEnabled.SetValue(App.MainPage, true);
                PlatformEnabled.SetValue(page, true);
                _shownPage?.SendDisappearing();
                _shownPage = page;
                page?.SendAppearing();
            }
            foreach (var webView in CarInfo.Host.Screen.Elements(page, false).OfType<WebView>().Where(w => !_webViews.ContainsKey(w)).ToList())
            {
                _webViews[webView] = new WebViewEngine(webView);
            }
            return page;
        }

        /// <summary>
        /// Waits until the screen has not changed for a second, with no busy line and nothing
        /// left to run (at most 20 s), then prints it.
        /// </summary>
        string WaitForScreen()
        {
            var watch = Stopwatch.StartNew();
            string last = null;
            var since = watch.Elapsed;
            while (true)
            {
                Thread.Sleep(100);
                var screen = Screen;
                var settled = _loop.IsIdle && _webViews.Values.All(engine => engine.IsIdle) && !screen.Contains("(busy...)");
                if (screen != last || !settled)
                {
                    last = screen;
                    since = watch.Elapsed;
                }
                else if (watch.Elapsed - since >= TimeSpan.FromSeconds(1))
                {
                    break;
                }
                if (watch.Elapsed > TimeSpan.FromSeconds(20))
                {
                    break;
                }
            }
            _output.Write(last);
            return last;
        }

        public void Dispose()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, "Xamarin.SendAlert");
            _loop.Dispose();
        }
    }
}
