/*
 * Each time the page appears, it applies the app's ThemeColor resource to the status bar and
 * attaches a StatusBarEffect to itself.
 */
using System.Linq;
using CarInfo.Effects;
using Prism;
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CarInfo.Views
{
    public partial class MainPage : ContentPage
    {
        public MainPage(INavigationService navigationService)
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The cast throws if the resource is missing or isn't a Color.
            StatusBarEffect.SetBackgroundColor((Color)PrismApplicationBase.Current.Resources["ThemeColor"]);
            // OnAppearing runs on every return to the page, so this check keeps a single effect
            // attached.
            if (!Effects.OfType<StatusBarEffect>().Any())
            {
                Effects.Add(new StatusBarEffect());
            }
        }
    }
}
