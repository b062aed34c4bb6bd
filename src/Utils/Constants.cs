using System;

namespace CarInfo.Utils
{
    public static class Constants
    {
        /// <summary>
        /// Placeholder: the app's App Store id is not known to this repository.
        /// </summary>
        public static readonly string iOSAppId = "000000000";

        /// <summary>
        /// The ad network's published test banner unit ids.
        /// </summary>
        public static readonly string iOS_AdUnitId = "ca-app-pub-3940256099942544/2934735716";
        public static readonly string Android_AdUnitId = "ca-app-pub-3940256099942544/6300978111";

        /// <summary>
        /// Where the environment variable CARINFO_SITES is set (e.g. http://127.0.0.1:5080), the
        /// regional sites are called under that address instead; see Utilities.SiteUrl.
        /// </summary>
        public static string SitesAddress => Environment.GetEnvironmentVariable("CARINFO_SITES");
    }
}
