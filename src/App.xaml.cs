/*
 * Starts the app through Prism: RegisterTypes gives three pages navigation names, binding two to
 * view models, and OnInitialized then uses those names to open MainPage inside a NavigationPage.
 */
using CarInfo.ViewModels;
using CarInfo.Views;
using Prism;
using Prism.Ioc;
using Xamarin.Forms;

namespace CarInfo
{
    public partial class App : PrismApplicationBase
    {
        protected override async void OnInitialized()
        {
            InitializeComponent();

            await NavigationService.NavigateAsync("NavigationPage/MainPage");
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<NavigationPage>();
            containerRegistry.RegisterForNavigation<MainPage, MainPageViewModel>();
            containerRegistry.RegisterForNavigation<AboutPage, AboutPageViewModel>();
        }
    }
}
