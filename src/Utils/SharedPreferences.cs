/*
 * Reads and writes two settings, an open count and a review-page flag, with the property name as
 * the key; a key never set reads as the given default, 0 or false.
 */
using Xamarin.Forms;

namespace CarInfo.Utils
{
    /// <summary>
    /// Values kept between starts in Application.Properties; each change is saved at once.
    /// </summary>
    public static class SharedPreferences
    {
        public static int AppOpenedNoOfTimes
        {
            get => Get(nameof(AppOpenedNoOfTimes), 0);
            set => Set(nameof(AppOpenedNoOfTimes), value);
        }

        public static bool DidUserOpenAppPageForReview
        {
            get => Get(nameof(DidUserOpenAppPageForReview), false);
            set => Set(nameof(DidUserOpenAppPageForReview), value);
        }

        static T Get<T>(string key, T defaultValue)
        {
            // Needs Application.Current, so it works only once the App exists; the stored object
            // is cast straight to T.
            return Application.Current.Properties.TryGetValue(key, out var value) ? (T)value : defaultValue;
        }

        static void Set(string key, object value)
        {
            Application.Current.Properties[key] = value;
            Application.Current.SavePropertiesAsync();
        }
    }
}
