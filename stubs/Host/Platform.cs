// Part of the stand-in host: what the phone's platform project gives Forms and CarInfo. Forms'
// platform services, the properties store (a file), and the platform services that CarInfo
// resolves through DependencyService; these print what a phone would show.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CarInfo.Platform;
using Plugin.StoreReview.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace CarInfo.Host
{
    class PlatformServices : IPlatformServices
    {
        readonly MainLoop _loop;

        public PlatformServices(MainLoop loop)
        {
            _loop = loop;
        }

        public bool IsInvokeRequired => !_loop.IsMainThread;

        /// <summary>
        /// Fixed to Android and a light theme, where a phone reports its own platform and the
        /// user's theme setting.
        /// </summary>
        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => _loop.Post(_ => action(), null);

        public Ticker CreateTicker() => new LoopTicker(this);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 12,
            NamedSize.Medium => 16,
            NamedSize.Large => 20,
            _ => 14
        };

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using var client = new HttpClient();
            return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the stand-in host");

        /// <summary>
        /// Prints to the console, not to the host's output, and opens nothing, where Forms on a
        /// phone hands the uri to the system to open.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine($"Opens {uri}");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (!callback())
                {
                    timer.Dispose();
                }
            }), null, interval, interval);
        }

        public void QuitApplication() => Console.WriteLine("The app quits");

        /// <summary>
        /// Every element measures 100 by 40 whatever its content or constraints, where a renderer
        /// measures its native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));

        class LoopTicker : Ticker
        {
            readonly PlatformServices _services;
            Timer _timer;

            public LoopTicker(PlatformServices services)
            {
                _services = services;
            }

            protected override void EnableTimer() => _timer = new Timer(_ => _services.BeginInvokeOnMainThread(() => SendSignals()), null, 16, 16);

            protected override void DisableTimer() => _timer?.Dispose();
        }
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// Keeps Application.Properties in a file between starts: folder from CARINFO_DATA, else the
    /// user's local application data.
    /// </summary>
    class PropertiesStore : IDeserializer
    {
        static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(Dictionary<string, object>));
        readonly string _path;

        public PropertiesStore(string folder)
        {
            folder ??= Environment.GetEnvironmentVariable("CARINFO_DATA");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CarInfo");
            }
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, "properties.xml");
        }

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = null;
            if (File.Exists(_path))
            {
                using var stream = File.OpenRead(_path);
                properties = (Dictionary<string, object>)Serializer.ReadObject(stream);
            }
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            lock (Serializer)
            {
                // Written beside it and moved into place, so a reader never meets a half-written file.
                var written = _path + ".new";
                using (var stream = File.Create(written))
                {
                    Serializer.WriteObject(stream, new Dictionary<string, object>(properties));
                }
                File.Move(written, _path, true);
            }
            return Task.CompletedTask;
        }
    }

    class NativeHelper : INativeHelper
    {
        public const string Package = "local.carinfo.host";
        static readonly AssemblyName App = typeof(CarInfo.App).Assembly.GetName();

        public string GetAppName() => App.Name;

        public string GetAppVersion() => App.Version.ToString(3);

        public string GetAppVersionCode() => App.Version.Revision.ToString();

        public string GetOsVersion() => Environment.OSVersion.VersionString;

        public string GetAppPackage() => Package;
    }

    class Share : IShare
    {
        readonly TextWriter _output;

        public Share(TextWriter output)
        {
            _output = output;
        }

        public Task Show(string title, string message, string filePath)
        {
            _output.WriteLine($"== Share: {title}{Environment.NewLine}{message}{Environment.NewLine}== end of share");
            return Task.CompletedTask;
        }
    }

    class StoreReview : IStoreReview
    {
        readonly TextWriter _output;

        public StoreReview(TextWriter output)
        {
            _output = output;
        }

        public void RequestReview() => _output.WriteLine("== Store: the in-app review is requested");

        public void OpenStoreReviewPage(string appId) => _output.WriteLine($"== Store: opens market://details?id={appId}");
    }
}
