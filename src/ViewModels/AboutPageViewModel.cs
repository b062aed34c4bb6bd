/*
 * View model for the about page, filled once when it is constructed. The constructor reads the app
 * name and version from a platform helper, sets the text shown for the web address, and builds a
 * command that opens a web page in the system browser. The acknowledgements text is fixed, so the
 * page only reads it.
 */
using System;
using System.Windows.Input;
using CarInfo.Platform;
using Prism.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CarInfo.ViewModels
{
    public class AboutPageViewModel : ViewModelBase
    {
        #region # Commands #

        /// <summary>
        /// Assigned only in the constructor, so it never changes after the page is bound.
        /// </summary>
        public ICommand BrowseCommand { get; private set; }

        #endregion

        #region # Properties #

        private string _companyUrl;
        public string CompanyUrl
        {
            get => _companyUrl;
            // Set through SetProperty so that bindings on the page can see the new value.
            set => SetProperty(ref _companyUrl, value);
        }

        private string _appName;
        public string AppName
        {
            get => _appName;
            set => SetProperty(ref _appName, value);
        }

        private string _appVersion;
        public string AppVersion
        {
            get => _appVersion;
            set => SetProperty(ref _appVersion, value);
        }

        /// <summary>
        /// Built again on every read, with no backing field. The text never changes, so no change
        /// notification is needed.
        /// </summary>
        public string Acknowledgements {
            get => "This application uses following class libraries:" + Environment.NewLine + Environment.NewLine +
                   "- AngleSharp" + Environment.NewLine +
                   "Copyright(c) 2013 - 2019, AngleSharp Community" + Environment.NewLine +
                   "(https://anglesharp.github.io)" + Environment.NewLine + Environment.NewLine +
                   "- PrismLibrary" + Environment.NewLine +
                   "The MIT License (MIT)" + Environment.NewLine +
                   "Copyright (c) .NET Foundation" + Environment.NewLine +
                   "(http://prismlibrary.github.io)" + Environment.NewLine + Environment.NewLine +
                   "- ConnectivityPlugin" + Environment.NewLine +
                   "The MIT License (MIT)" + Environment.NewLine +
                   "Copyright (c) 2017 James Montemagno" + Environment.NewLine +
                   "(https://github.com/jamesmontemagno/ConnectivityPlugin)" + Environment.NewLine + Environment.NewLine;
        }

        #endregion
        
        #region # Constructors #

        public AboutPageViewModel(INavigationService navigationService)
            : base(navigationService)
        {
            // DependencyService returns the implementation registered by each platform project, so
            // the name and version come from the native app package.
            var nativeHelper = DependencyService.Get<INativeHelper>();
            AppName = nativeHelper.GetAppName();
            AppVersion = nativeHelper.GetAppVersion();
            // This is display text only. The command below builds its own absolute Uri, so
            // changing this does not change the address that opens.
            CompanyUrl = "www.appmaker.example";
            
            // Launcher.OpenAsync passes the Uri to the operating system, which opens it in the
            // default browser.
            BrowseCommand = new Command(() => Launcher.OpenAsync(new Uri("http://www.appmaker.example")));
        }

        #endregion
    }
}
