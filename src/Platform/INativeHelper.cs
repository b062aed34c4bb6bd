namespace CarInfo.Platform
{
    /// <summary>
    /// Implemented per platform and resolved through DependencyService, as in
    /// Utilities.AppPlayStoreUrl.
    /// </summary>
    public interface INativeHelper
    {
        /// <summary>
        /// Gets the version number.
        /// </summary>
        /// <returns>The version number.</returns>
        string GetAppVersion();

        /// <summary>
        /// Gets the Os version.
        /// </summary>
        /// <returns>The OS version.</returns>
        string GetOsVersion();

        /// <summary>
        /// Gets the build number.
        /// </summary>
        /// <returns>The build number.</returns>
        string GetAppVersionCode();

        /// <summary>
        /// Gets the name of the application.
        /// </summary>
        /// <returns>The application name.</returns>
        string GetAppName();

        /// <summary>
        /// Returns the app package id. On Android, Utilities appends it to the Play Store details
        /// link.
        /// </summary>
        string GetAppPackage();
    }
}
