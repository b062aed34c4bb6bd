/*
 * Static helpers that build the app-store link for the running platform and rewrite site addresses
 * according to configuration.
 */
using System;
using CarInfo.Platform;
using Xamarin.Forms;

namespace CarInfo.Utils
{
    public static class Utilities
    {
        /// <summary>
        /// iOS builds the link from Constants.iOSAppId; Android takes the package name from the
        /// INativeHelper registered with DependencyService; any other platform gets an empty
        /// string.
        /// </summary>
        public static string AppPlayStoreUrl
        {
            get
            {
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        return "https://itunes.apple.com/app/id" + Constants.iOSAppId;
                    case Device.Android:
                        var nativeHelper = DependencyService.Get<INativeHelper>();
                        return "https://play.google.com/store/apps/details?id=" + nativeHelper.GetAppPackage();
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// The address to call for a regional site's address: unchanged, or where
        /// Constants.SitesAddress is set, "&lt;setting&gt;/&lt;host[:port]&gt;/&lt;path and query&gt;".
        /// </summary>
        public static string SiteUrl(string url)
        {
            // A null or empty setting returns url unchanged. Otherwise, setting "S/" with a url on
            // host h, port 8080 and "/x?y=1" gives "S/h:8080/x?y=1", dropping the scheme; a
            // relative or malformed url makes new Uri throw.
            if (string.IsNullOrEmpty(Constants.SitesAddress))
            {
                return url;
            }
            var uri = new Uri(url);
            return $"{Constants.SitesAddress.TrimEnd('/')}/{uri.Authority}{uri.PathAndQuery}";
        }
    }
}
