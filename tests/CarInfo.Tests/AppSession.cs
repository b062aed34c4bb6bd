using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CarInfo.Host;
using CarInfo.Sites;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CarInfo.Tests
{
    /// <summary>
    /// The app started under the stand-in host, as the host's start does, against the stand-in
    /// sites, in Pakistan's time zone, with a properties store of its own.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        static readonly Lazy<SiteServer> Sites = new(() => SiteServer.StartAsync().GetAwaiter().GetResult());
        readonly Stopwatch _started = Stopwatch.StartNew();

        public AppSession(string dataFolder = null)
        {
            Environment.SetEnvironmentVariable("CARINFO_SITES", Sites.Value.Address);
            SetTimeZone("Asia/Karachi");
            DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("carinfo-").FullName;
            Host = PhoneHost.Start(Output, DataFolder);
        }

        public StringWriter Output { get; } = new StringWriter();

        public PhoneHost Host { get; }

        public string DataFolder { get; }

        public static void SetTimeZone(string zone)
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }

        /// <summary>
        /// Runs the commands and answers the last screen.
        /// </summary>
        public string Do(params string[] commands)
        {
            string screen = Host.Screen;
            foreach (var command in commands)
            {
                screen = Host.Command(command);
            }
            return screen;
        }

        /// <summary>
        /// The app counts its start two seconds after it; the session lasts that long, so that the
        /// count lands in its own store.
        /// </summary>
        public void Dispose()
        {
            var wait = TimeSpan.FromSeconds(2.5) - _started.Elapsed;
            if (wait > TimeSpan.Zero)
            {
                Thread.Sleep(wait);
            }
            Host.Dispose();
        }
    }
}
