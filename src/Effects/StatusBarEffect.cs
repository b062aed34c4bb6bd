/*
 * Routing effect resolved by the name Xamarin.StatusBarEffect; its color lives in one static field
 * shared by all instances, so the last value set applies everywhere.
 */
using Xamarin.Forms;

namespace CarInfo.Effects
{
    public class StatusBarEffect : RoutingEffect
    {
        static Color BackgroundColor;

        public static void SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
        }

        public static Color GetBackgroundColor()
        {
            return BackgroundColor;
        }

        public StatusBarEffect() : base("Xamarin.StatusBarEffect")
        {
        }
    }
}
