/*
 * Drives a single page that looks up vehicle registration or driving licence details from one of
 * several regional hubs, fetching results either directly or through an embedded web view.
 * Choosing a verification mode refills OnlineHubs and selects that mode's first hub, and choosing
 * a hub resets the date, message, results and web view. GoCommand either calls
 * OnlineVerification.GetDetailInfo straight away or loads the hub's site. The web view's Navigated
 * and Navigating commands then fill the form and hide page chrome on the first load, and read the
 * page body on later loads. IsWebViewEvaluated and DoProcessDuringNavigating hold that progress
 * between events, and emptyHtml is the blank page that marks the web view as idle.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using CarInfo.Models;
using Prism.Navigation;
using System.Windows.Input;
using Plugin.StoreReview.Abstractions;
using CarInfo.Platform;
using System.Collections.Generic;
using CarInfo.Controls;
using CarInfo.Utils;
using Plugin.Connectivity;
using System.Threading.Tasks;
using CarInfo.Views;

namespace CarInfo.ViewModels
{
	public class MainPageViewModel : ViewModelBase
	{
		private VerificationMode _selectedVerificationMode;
		private string _htmlContent;
		private Hub _selectedHub;
		private Wheeler _selectedWheeler;
		private District _selectedDistrict;
		private RegistrationMode _selectedRegistrationMode;
		private string _regNumber;
		/// <summary>
		/// Blank page assigned to WebSiteUrl whenever the web view is cleared; the navigation
		/// handlers compare WebSiteUrl against this one instance to ignore loads of the blank page.
		/// </summary>
		private readonly HtmlWebViewSource emptyHtml = new HtmlWebViewSource { Html = "<html><body></body></html>" };
		private bool _showWebView;
		/// <summary>
		/// Holds either emptyHtml or the value from Utilities.SiteUrl, so it is typed as Object.
		/// </summary>
		private Object _webSiteUrl;
		private DateTime _selectedDate;

		private bool _isInitializing;
		private bool _isBusy;
		private string _textMessage;
		private string _adUnitId;
		/// <summary>
		/// False until EvaluateWebView has filled and trimmed the site for the current load; the
		/// Navigated command uses it to choose between preparing the page and reading results from
		/// it.
		/// </summary>
		private bool IsWebViewEvaluated;
		/// <summary>
		/// Set only by the Sindh driving licence preparation, so that Navigating events also try to
		/// read results once the page is prepared.
		/// </summary>
		private bool DoProcessDuringNavigating;

		public ObservableCollection<VerificationMode> VerificationModes { get; set; }
		public VerificationMode SelectedVerificationMode
		{
			get { return _selectedVerificationMode; }
			set
			{
				// Changing the mode always refills OnlineHubs and moves SelectedHub to the first
				// hub of the new mode.
				SetProperty(ref _selectedVerificationMode, value);
				ResetOnlineHubs();
			}
		}
		public ObservableCollection<Hub> OnlineHubs { get; set; }
		/// <summary>
		/// Fixed hub sets built in the constructor; ResetOnlineHubs copies one of them into
		/// OnlineHubs.
		/// </summary>
		List<Hub> VehicleHubs { get; set; }
		List<Hub> DrivingLicenceHubs { get; set; }
		public string HtmlContent
		{
			get { return _htmlContent; }
			set
			{
				SetProperty(ref _htmlContent, value);
			}
		}
		public Hub SelectedHub
		{
			get { return _selectedHub; }
			set
			{
				SetProperty(ref _selectedHub, value);

				// The Show* flags depend on the hub's region, so they are raised here; they are
				// not raised when only the mode changes, which works because every mode change
				// also sets a hub.
				RaisePropertyChanged(nameof(ShowWheelersOption));
				RaisePropertyChanged(nameof(ShowDateOption));
				RaisePropertyChanged(nameof(ShowDistrictOption));
				RaisePropertyChanged(nameof(ShowRegisterDate));

				// Any change of hub discards the previous lookup: message, result sections, the
				// visible web view and the loaded site are cleared, and the date goes back to now.
				TextMessage = "";
				DetailInfoSections?.Clear();
				RaisePropertyChanged(nameof(HasDetailInfo));
				ShowWebView = false;
				WebSiteUrl = emptyHtml;
				SelectedDate = DateTime.Now;

				// With no hub selected the page stays in the initializing state, which keeps
				// NotReady true.
				IsInitializing = _selectedHub == null;
			}
		}
		public ObservableCollection<Wheeler> Wheelers { get; set; }
		public Wheeler SelectedWheeler
		{
			get { return _selectedWheeler; }
			set
			{
				SetProperty(ref _selectedWheeler, value);
			}
		}
		public ObservableCollection<District> Districts { get; set; }
		public District SelectedDistrict
		{
			get { return _selectedDistrict; }
			set
			{
				SetProperty(ref _selectedDistrict, value);
			}
		}
		public ObservableCollection<RegistrationMode> RegistrationModes { get; set; }
		public RegistrationMode SelectedRegistrationMode
		{
			get { return _selectedRegistrationMode; }
			set
			{
				SetProperty(ref _selectedRegistrationMode, value);
			}
		}

		public string RegNumber
		{
			get { return _regNumber; }
			set
			{
				SetProperty(ref _regNumber, value);
			}
		}

		public ICommand GoCommand { get; private set; }
		public ICommand TapCommand { get; private set; }
		public ICommand WebViewNavigatingCommand { get; private set; }
		public ICommand WebViewNavigatedCommand { get; private set; }
		public ICommand WebViewReloaded { get; private set; }
		public ICommand CloseWebViewCommand { get; private set; }

		public Object WebSiteUrl
		{
			get { return _webSiteUrl; }
			set
			{
				SetProperty(ref _webSiteUrl, value);
			}
		}
		public bool ShowWebView
		{
			get { return _showWebView; }
			set
			{
				SetProperty(ref _showWebView, value);
			}
		}

		public DateTime SelectedDate
		{
			get { return _selectedDate; }
			set
			{
				SetProperty(ref _selectedDate, value);
			}
		}

		/// <summary>
		/// Upper bound of the date picker, read afresh each time the binding asks for it.
		/// </summary>
		public DateTime MaxDate => DateTime.Now;
		/// <summary>
		/// Fixed lower bound of the date picker range.
		/// </summary>
		public DateTime MinDate => new DateTime(1947, 8, 14);
		/// <summary>
		/// Each of these flags needs the Vehicle mode and a hub of a given region; for example an
		/// Islamabad vehicle hub gives true for ShowDateOption and ShowRegisterDate and false for
		/// the other two.
		/// </summary>
		public bool ShowWheelersOption => SelectedVerificationMode != null && SelectedVerificationMode.Type == VerificationType.Vehicle && SelectedHub != null && SelectedHub.Region == TerritoryRegion.Sindh;
		public bool ShowDateOption => SelectedVerificationMode != null && SelectedVerificationMode.Type == VerificationType.Vehicle && SelectedHub != null && SelectedHub.Region == TerritoryRegion.Islamabad;
		public bool ShowDistrictOption => SelectedVerificationMode != null && SelectedVerificationMode.Type == VerificationType.Vehicle && SelectedHub != null && SelectedHub.Region == TerritoryRegion.KPK;
		public bool ShowRegisterDate => SelectedVerificationMode != null && SelectedVerificationMode.Type == VerificationType.Vehicle && SelectedHub != null && (SelectedHub.Region == TerritoryRegion.Islamabad || SelectedHub.Region == TerritoryRegion.Gilgit);

		/// <summary>
		/// True only when result sections exist and contain at least one section.
		/// </summary>
		public bool HasDetailInfo => DetailInfoSections != null && DetailInfoSections.Count() > 0;
		public ObservableCollection<Section> DetailInfoSections { get; private set; }

		public bool IsInitializing
		{
			get { return _isInitializing; }
			set
			{
				SetProperty(ref _isInitializing, value);
				RaisePropertyChanged(nameof(NotReady));
			}
		}
		public bool IsBusy
		{
			get { return _isBusy; }
			set
			{
				SetProperty(ref _isBusy, value);
				RaisePropertyChanged(nameof(NotReady));
			}
		}

		/// <summary>
		/// True while a lookup runs or while no hub is selected; both setters above raise it
		/// because it has no backing field.
		/// </summary>
		public bool NotReady { get { return IsBusy || IsInitializing; } }

		public string TextMessage
		{
			get { return _textMessage; }
			set
			{
				SetProperty(ref _textMessage, value);
				RaisePropertyChanged(nameof(HasTextMessage));
			}
		}
		/// <summary>
		/// Derived from TextMessage, whose setter raises it.
		/// </summary>
		public bool HasTextMessage => !string.IsNullOrEmpty(TextMessage);

		public string AdUnitId
		{
			get { return _adUnitId; }
			set
			{
				SetProperty(ref _adUnitId, value);
			}
		}

		/// <summary>
		/// Builds the fixed hub, wheeler, district, registration and verification lists, wires the
		/// commands, and starts a background counter that asks for a store review.
		/// </summary>
		public MainPageViewModel(INavigationService navigationService) : base(navigationService)
		{
			// nativeHelper is captured by the share and review closures below, not only used for
			// the title.
			var nativeHelper = DependencyService.Get<INativeHelper>();
			Title = nativeHelper.GetAppName();
			
			// Platforms other than iOS and Android leave AdUnitId null.
			if(Device.RuntimePlatform == Device.iOS)
			{
				AdUnitId = Constants.iOS_AdUnitId;
			}
			else if(Device.RuntimePlatform == Device.Android)
			{
				AdUnitId = Constants.Android_AdUnitId;
			}

			// Keeps NotReady true until a hub is selected below.
			IsInitializing = true;

			VehicleHubs = new List<Hub>();
			// HasRecaptcha makes GoGetDetailInfo load the site in the web view instead of calling
			// OnlineVerification directly; Hint is the example input shown for that hub.
			VehicleHubs.Add(new Hub { Region = TerritoryRegion.Punjab, Hint = "LEM-12A-1234 or LXZ 1234", HasRecaptcha = true, WebUrl = "http://www.mtmis.excise-punjab.gov.pk/" });
			VehicleHubs.Add(new Hub { Region = TerritoryRegion.Sindh, Hint = "AAA-123", HasRecaptcha = true, WebUrl = "http://www.excise.gos.pk/vehicle/vehicle_search" });
			VehicleHubs.Add(new Hub { Region = TerritoryRegion.KPK, Hint = "B 9838 or 2012110046", HasRecaptcha = false, WebUrl = "https://www.kpexcise.gov.pk/mvrecords/" });
			VehicleHubs.Add(new Hub { Region = TerritoryRegion.Islamabad, Hint = "IDM-9921 or SL-700", HasRecaptcha = false, WebUrl = "http://islamabadexcise.gov.pk/" });
			VehicleHubs.Add(new Hub { Region = TerritoryRegion.Gilgit, Hint = "GLT-1 or GHE-672", HasRecaptcha = false, WebUrl = "http://gbexcise.gov.pk/vehicle-search/" });

			DrivingLicenceHubs = new List<Hub>();
			// BrowseSilently loads this site without showing the web view; the form is filled and
			// submitted by script and the result page is read on the next Navigated event.
			DrivingLicenceHubs.Add(new Hub { Region = TerritoryRegion.Punjab, Hint = "CNIC without dashes", HasRecaptcha = false, WebUrl = "https://dlims.punjab.gov.pk/verify/", BrowseSilently = true });
			DrivingLicenceHubs.Add(new Hub { Region = TerritoryRegion.Sindh, Hint = "CNIC without dashes", HasRecaptcha = true, WebUrl = "https://dls.gos.pk/online-verification.html" });
			DrivingLicenceHubs.Add(new Hub { Region = TerritoryRegion.KPK, Hint = "CNIC or License Number", HasRecaptcha = true, WebUrl = "http://transport.kpdata.gov.pk/" });
			DrivingLicenceHubs.Add(new Hub { Region = TerritoryRegion.Balochistan, Hint = "CNIC without dashes", HasRecaptcha = false, WebUrl = "http://dlvs-balochistan.com/" });
			DrivingLicenceHubs.Add(new Hub { Region = TerritoryRegion.Islamabad, Hint = "CNIC or License or Passport Number", HasRecaptcha = false, WebUrl = "https://ict.islamabadpolice.gov.pk:8081/veri/" });

			OnlineHubs = new ObservableCollection<Hub>();
			// Runs before any mode is chosen, so the Show* flags are false at this point; it also
			// sets WebSiteUrl to emptyHtml, so the Navigated command never compares against null.
			SelectedHub = VehicleHubs.FirstOrDefault();

			Wheelers = new ObservableCollection<Wheeler>();
			Wheelers.Add(new Wheeler { Type = WheelerType.FourWheelers, Name = "Four Wheelers" });
			Wheelers.Add(new Wheeler { Type = WheelerType.TwoWheelers, Name = "Two Wheelers" });
			SelectedWheeler = Wheelers.FirstOrDefault();

			Districts = new ObservableCollection<District>();
			// Name is the display text and Value is the form value carried to OnlineVerification
			// through SelectedDistrict.
			Districts.Add(new District { Type = DistrictType.Abbottabad, Name = nameof(DistrictType.Abbottabad), Value = "abbotabad" });
			Districts.Add(new District { Type = DistrictType.Bannu, Name = nameof(DistrictType.Bannu), Value = "bannu" });
			Districts.Add(new District { Type = DistrictType.Battagram, Name = nameof(DistrictType.Battagram), Value = "battagram" });
			Districts.Add(new District { Type = DistrictType.Buner, Name = nameof(DistrictType.Buner), Value = "buner" });
			Districts.Add(new District { Type = DistrictType.Charsadda, Name = nameof(DistrictType.Charsadda), Value = "charsada" });
			Districts.Add(new District { Type = DistrictType.Chitral, Name = nameof(DistrictType.Chitral), Value = "chitral" });
			Districts.Add(new District { Type = DistrictType.DeraIsmailKhan, Name = "Dera Ismail Khan", Value = "dikhan" });
			Districts.Add(new District { Type = DistrictType.Hangu, Name = nameof(DistrictType.Hangu), Value = "hangu" });
			Districts.Add(new District { Type = DistrictType.Haripur, Name = nameof(DistrictType.Haripur), Value = "haripur" });
			Districts.Add(new District { Type = DistrictType.Karak, Name = nameof(DistrictType.Karak), Value = "karak" });
			Districts.Add(new District { Type = DistrictType.Kohat, Name = nameof(DistrictType.Kohat), Value = "kohat" });
			Districts.Add(new District { Type = DistrictType.Kohistan, Name = nameof(DistrictType.Kohistan), Value = "kohistan" });
			Districts.Add(new District { Type = DistrictType.LakkiMarwat, Name = "Lakki Marwat", Value = "lmarwat" });
			Districts.Add(new District { Type = DistrictType.LowerDirPATA, Name = "Lower Dir (PATA)", Value = "lower_dir" });
			Districts.Add(new District { Type = DistrictType.MalakandPATA, Name = "Malakand (PATA)", Value = "malakand" });
			Districts.Add(new District { Type = DistrictType.Mansehra, Name = "Mansehra", Value = "mansehra" });
			Districts.Add(new District { Type = DistrictType.Mardan, Name = "Mardan", Value = "mardan" });
			Districts.Add(new District { Type = DistrictType.Nowshera, Name = "Nowshera", Value = "nowshera" });
			Districts.Add(new District { Type = DistrictType.Peshawar, Name = "Peshawar", Value = "peshawar" });
			Districts.Add(new District { Type = DistrictType.Shangla, Name = "Shangla", Value = "shangla" });
			Districts.Add(new District { Type = DistrictType.Swabi, Name = "Swabi", Value = "swabi" });
			Districts.Add(new District { Type = DistrictType.Swat, Name = "Swat", Value = "swat" });
			Districts.Add(new District { Type = DistrictType.Tank, Name = "Tank", Value = "tank" });
			Districts.Add(new District { Type = DistrictType.TorGhar, Name = "Tor Ghar", Value = "torghar" });
			Districts.Add(new District { Type = DistrictType.UpperDir, Name = "Upper Dir", Value = "uper_dir" });
			SelectedDistrict = Districts.FirstOrDefault();

			RegistrationModes = new ObservableCollection<RegistrationMode>();
			RegistrationModes.Add(new RegistrationMode { Type = RegistrationType.Registered, Name = nameof(RegistrationType.Registered), Value = "reg" });
			RegistrationModes.Add(new RegistrationMode { Type = RegistrationType.Temporary, Name = nameof(RegistrationType.Temporary), Value = "temp" });
			SelectedRegistrationMode = RegistrationModes.FirstOrDefault();

			VerificationModes = new ObservableCollection<VerificationMode>();
			VerificationModes.Add(new VerificationMode { Type = VerificationType.Vehicle, Name = $"{nameof(VerificationType.Vehicle)} Registration" });
			VerificationModes.Add(new VerificationMode { Type = VerificationType.DrivingLicense, Name = "Driving License" });

			// Must come after OnlineHubs and both hub lists exist, because the setter calls
			// ResetOnlineHubs, which clears OnlineHubs and selects the mode's first hub.
			SelectedVerificationMode = VerificationModes.FirstOrDefault();

			RegNumber = string.Empty;

			GoCommand = new Command(() =>
			{
				GoGetDetailInfo();
			});

			// The parameter is the tapped item's id; only "Share" and "About" act, and any other
			// value is ignored.
			TapCommand = new Command((param) =>
			{
				var id = param as string;
				if (id == "Share")
				{
					var iShare = DependencyService.Get<IShare>();

					string subject = $"{nativeHelper.GetAppName()} Application";
					string text = string.Empty;
					// Each section becomes its header on a line of its own, followed by one line
					// per row. For a TitleOnly row only the title is written, for ValueOnly only
					// the value, and otherwise "Title Value". For example, a row with title
					// "Owner:" and value "ALI" gives "Owner: ALI".
					if(HasDetailInfo)
					{
						for(int secIndex = 0; secIndex < DetailInfoSections.Count; secIndex++)
						{
							text += Environment.NewLine + DetailInfoSections[secIndex].Header + Environment.NewLine;

							for (int rowIndex = 0; rowIndex < DetailInfoSections[secIndex].Rows.Count; rowIndex++)
							{
								TextValueRow textValueRow = DetailInfoSections[secIndex].Rows[rowIndex] as TextValueRow;
								if (textValueRow.Type == RowType.TitleOnly)
								{
									text += $"{textValueRow.Title}{Environment.NewLine}";
								}
								else if (textValueRow.Type == RowType.ValueOnly)
								{
									text += $"{textValueRow.Value}{Environment.NewLine}";
								}
								else
								{
									text += $"{textValueRow.Title} {textValueRow.Value}{Environment.NewLine}";
								}
							}
						}

						// The promotional line and store link are appended after the details, and
						// are sent alone when there is nothing to share.
						text += $"{Environment.NewLine}Check your car/bike registration details with free #{nativeHelper.GetAppName()} app.{Environment.NewLine}{Utilities.AppPlayStoreUrl}";
					}
					else
					{
						text = $"Check your car/bike registration details with free #{nativeHelper.GetAppName()} app.{Environment.NewLine}{Utilities.AppPlayStoreUrl}";
					}

					iShare.Show(subject, text, "");
				}
				else if (id == "About")
				{
					// Navigation is started but not awaited.
					navigationService.NavigateAsync(nameof(AboutPage));
				}
			});

			// Loads of the blank page are skipped. The first real load prepares the site, and
			// later loads, after the user submits the form, read the result.
			WebViewNavigatedCommand = new Command((param) =>
			{
				if (!WebSiteUrl.Equals(emptyHtml))
				{
					if (IsWebViewEvaluated)
					{
						// Process Web View
						ProcessWebView((param as WebViewClass).sender as CustomWebView);
					}
					else
					{
						// Prepare Web View
						EvaluateWebView((param as WebViewClass).sender as CustomWebView);
					}
				}
			});

			WebViewNavigatingCommand = new Command((param) =>
			{
				// On Android the web view is hidden during every navigation; EvaluateWebView or
				// ProcessWebView shows it again when the site still needs the user.
				if (Device.RuntimePlatform == Device.Android)
				{
					ShowWebView = false;
				}

				// Only the Sindh driving licence flow sets DoProcessDuringNavigating, so only that
				// flow reads results this early.
				if (IsWebViewEvaluated && DoProcessDuringNavigating)
				{
					// Process Web View
					ProcessWebView((param as WebViewClass).sender as CustomWebView);
				}
			});

			WebViewReloaded = new Command((param) =>
			{
				Console.WriteLine("Event Triggered");
			});

			// For a Sindh hub the current page is scraped before closing, so a result already on
			// screen is still parsed. Closing then always returns to the idle state: blank page,
			// not busy, no message, hidden view, and a fresh preparation on the next lookup.
			CloseWebViewCommand = new Command(async (param) =>
			{
				if(SelectedHub != null
						&& SelectedHub.Region == TerritoryRegion.Sindh
						&& param is CustomWebView)
				{
					var webView = param as CustomWebView;
					if (SelectedVerificationMode.Type == VerificationType.Vehicle)
					{
						// Takes the fifth element with class col-md-12 (index 4) when it exists,
						// and otherwise the whole body.
						HtmlContent = await webView.EvaluateJavaScriptAsync("if(document.getElementsByClassName('col-md-12')[4] != null){document.getElementsByClassName('col-md-12')[4].innerHTML }else document.body.innerHTML");
					}
					else
					{
						HtmlContent = await webView.EvaluateJavaScriptAsync("document.body.innerHTML");
					}
					HtmlContent = HtmlContent.Replace(@"\\", @"\");
					HtmlContent = HtmlContent.Replace(@"\u003C", "<");
					HtmlContent = HtmlContent.Replace(@"\n", @"");
					HtmlContent = HtmlContent.Replace(@"\", @"");

					await ProcessDetailInfo(HtmlContent);
				}

				WebSiteUrl = emptyHtml;

				IsBusy = false;
				TextMessage = string.Empty;
				ShowWebView = false;
				IsWebViewEvaluated = false;
			});

			// Runs off the UI thread after a 2000 ms delay and increments the persisted launch
			// counter. On counts 5, 10, 15 and so on it asks for a review, natively on iOS and
			// through a confirmation dialog on Android.
			Task.Run(async () =>
			{
				await Task.Delay(2000);
				var StoreReview = DependencyService.Get<IStoreReview>();
				SharedPreferences.AppOpenedNoOfTimes++;
				if (SharedPreferences.AppOpenedNoOfTimes % 5 == 0)
				{
					if (Device.RuntimePlatform == Device.iOS)
					{
						StoreReview.RequestReview();
					}
					else if (Device.RuntimePlatform == Device.Android)
					{
						// DisplayAlert touches the UI, so it is marshalled to the main thread from
						// this background task.
						Device.BeginInvokeOnMainThread(async () =>
						{
							try
							{
								bool result = await Application.Current.MainPage.DisplayAlert("Rate CarInfo App", "If you enjoying using CarInfo app. Would you mind taking a moment to rate it? It won't take more than a minute. Thanks for your support!", "Rate It", "Not Now");
								// Stores whether the user chose to open the review page.
								SharedPreferences.DidUserOpenAppPageForReview = result;
								if (result)
								{
									StoreReview.OpenStoreReviewPage(nativeHelper.GetAppPackage());
								}
							}
							catch (Exception ex)
							{
							}
						});
					}
				}
			});
		}

		/// <summary>
		/// Rebuilds OnlineHubs from the hub list that matches the selected mode and selects its
		/// first entry; with no mode the list stays empty and SelectedHub is left unchanged.
		/// </summary>
		void ResetOnlineHubs()
		{
			OnlineHubs.Clear();

			if (SelectedVerificationMode != null)
			{
				if (SelectedVerificationMode.Type == VerificationType.Vehicle)
				{
					VehicleHubs.ForEach((Hub h) => OnlineHubs.Add(h));

					SelectedHub = VehicleHubs.FirstOrDefault();
				}
				else if (SelectedVerificationMode.Type == VerificationType.DrivingLicense)
				{
					DrivingLicenceHubs.ForEach((Hub h) => OnlineHubs.Add(h));

					SelectedHub = DrivingLicenceHubs.FirstOrDefault();
				}
			}

			RaisePropertyChanged(nameof(OnlineHubs));
		}

		/// <summary>
		/// async void, so errors from the direct lookup are not seen by GoCommand.
		/// </summary>
		async void GoGetDetailInfo()
		{
			IsBusy = true;
			TextMessage = string.Empty;

			// Resets the web view progress flags and old results so a new lookup starts from the
			// preparation step.
			IsWebViewEvaluated = false;
			DoProcessDuringNavigating = false;
			DetailInfoSections?.Clear();
			RaisePropertyChanged(nameof(DetailInfoSections));
			RaisePropertyChanged(nameof(HasDetailInfo));

			// Hubs that need a challenge, or that are browsed silently, load their site; the
			// Navigated event that follows leads into EvaluateWebView. Any other hub is queried
			// directly, with no page HTML.
			if (SelectedHub.BrowseSilently || SelectedHub.HasRecaptcha)
			{
				WebSiteUrl = Utilities.SiteUrl(SelectedHub.WebUrl);
			}
			else
			{
				// IsBusy is cleared only on this path; on the web view path it is cleared when
				// ProcessWebView gets a result or a close or error path runs.
				await ProcessDetailInfo(null);
				IsBusy = false;
			}
		}

		/// <summary>
		/// Runs on the first real page load of a lookup. Without a connection or a number it clears
		/// the site and shows a message. Otherwise it scripts the loaded form for the selected mode
		/// and region, and then shows the web view unless the hub browses silently.
		/// </summary>
		async void EvaluateWebView(CustomWebView webView)
		{
			IsWebViewEvaluated = false;

			if (!CrossConnectivity.Current.IsConnected)
			{
				// The site is cleared by pointing WebSiteUrl at the blank page and reloading, so
				// later Navigated events are ignored until the next lookup.
				WebSiteUrl = emptyHtml;
				webView.Reload();
				IsBusy = false;
				TextMessage = OnlineVerification.NoInternetMsg;
				ShowWebView = false;
				IsWebViewEvaluated = false;
				return;
			}
			else if (string.IsNullOrEmpty(RegNumber))
			{
				WebSiteUrl = emptyHtml;
				webView.Reload();
				IsBusy = false;
				TextMessage = OnlineVerification.EnterRegNoMsg;
				ShowWebView = false;
				IsWebViewEvaluated = false;
				return;
			}
			else if(!WebSiteUrl.Equals(emptyHtml))
			{
				try
				{
					if (SelectedVerificationMode.Type == VerificationType.Vehicle)
					{
						if (SelectedHub.Region == TerritoryRegion.Punjab)
						{
							await PrepareRecaptchaViewForPunjabVehicle(webView);
						}
						else if (SelectedHub.Region == TerritoryRegion.Sindh)
						{
							await PrepareRecaptchaViewForSindhVehicle(webView);
						}
					}
					else if (SelectedVerificationMode.Type == VerificationType.DrivingLicense)
					{
						if (SelectedHub.Region == TerritoryRegion.Sindh)
						{
							await PrepareRecaptchaViewForSindhDrivingLicense(webView);
						}
						else if (SelectedHub.Region == TerritoryRegion.Punjab)
						{
							await SubmitPunjabDrivingLicense(webView);
						}
						else if (SelectedHub.Region == TerritoryRegion.KPK)
						{
							await PrepareRecaptchaViewForKPKDrivingLicense(webView);
						}
					}

					// Set only after the scripts finish, so the next Navigated event reads results
					// instead of preparing again.
					IsWebViewEvaluated = true;
				}
				catch(Exception ex)
				{
					WebSiteUrl = emptyHtml;
					webView.Reload();
					IsBusy = false;
					TextMessage = "Issue in site";
					ShowWebView = false;
					IsWebViewEvaluated = false;
					return;
				}
			}

			// Also reached when WebSiteUrl was already blank; a silently browsed hub keeps the web
			// view hidden.
			ShowWebView = !SelectedHub.BrowseSilently;
		}

		/// <summary>
		/// Reads the page body and passes it to ProcessDetailInfo. An empty body does nothing and
		/// leaves the web view as it is.
		/// </summary>
		async void ProcessWebView(CustomWebView webView)
		{
			var response = await webView.EvaluateJavaScriptAsync("document.body.innerHTML");
			// The returned body is unescaped before parsing: doubled backslashes are collapsed,
			// the escaped "<" is restored, and escaped quotes become plain quotes.
			response = response.Replace(@"\\", @"\");
			response = response.Replace(@"\u003C", "<");
			response = response.Replace("\\\"", "\"");
			if (!string.IsNullOrEmpty(response))
			{
				// A recognised result or message ends the lookup and clears the site. Otherwise
				// the web view stays visible, for example so the user can solve the challenge
				// again.
				if (await ProcessDetailInfo(response))
				{
					IsBusy = false;
					WebSiteUrl = emptyHtml;
					webView.Reload();
					ShowWebView = false;
					IsWebViewEvaluated = false;
				}
				else
				{
					ShowWebView = !SelectedHub.BrowseSilently;
				}
			}
		}

		/// <summary>
		/// Returns true when OnlineVerification produced either sections or a message, which
		/// callers take to mean the lookup is finished.
		/// </summary>
		async Task<bool> ProcessDetailInfo(string htmlSource)
		{
			// Built from the current selections; the number is upper-cased, so "lxz 1234" is sent
			// as "LXZ 1234". htmlSource is null for direct lookups.
			var verificationInput = new VerificationInput
			{
				verificationMode = SelectedVerificationMode,
				hub = SelectedHub,
				wheeler = SelectedWheeler,
				district = SelectedDistrict,
				registrationMode = SelectedRegistrationMode,
				regNumber = RegNumber.ToUpper(),
				htmlSource = htmlSource,
				selectedDate = SelectedDate
			};

			// Item1 is a message and Item2 is the result sections; a null result leaves both
			// unchanged.
			var infoResult = await OnlineVerification.GetDetailInfo(verificationInput);

			if (infoResult?.Item2 != null)
			{
				DetailInfoSections = new ObservableCollection<Section>(infoResult.Item2);
				TextMessage = string.Empty;
			}

			// Checked after the sections, so when both are present the message stays on screen.
			if (infoResult?.Item1 != null)
			{
				TextMessage = infoResult.Item1;
			}

			// DetailInfoSections may have been replaced by a new collection, so the property
			// itself must be raised for bindings to pick it up.
			RaisePropertyChanged(nameof(DetailInfoSections));
			RaisePropertyChanged(nameof(HasDetailInfo));

			return infoResult != null && (infoResult.Item2 != null || infoResult.Item1 != null);
		}

		/// <summary>
		/// Makes a value safe to place inside a double-quoted JavaScript string. Backslashes are
		/// doubled before quotes are escaped, so the backslashes added for quotes are not doubled
		/// again; for example a"b\ becomes a\"b\\. A null value gives null.
		/// </summary>
		static string EscapeForJavaScript(string value)
		{
			return value?.Replace(@"\", @"\\").Replace("\"", "\\\"");
		}

		/// <summary>
		/// Puts the number in the vhlno field and hides the site's navigation, titles and info
		/// blocks. It then hides and closes the modal dialog, so the form and its challenge remain
		/// for the user.
		/// </summary>
		async Task PrepareRecaptchaViewForPunjabVehicle(CustomWebView webView)
		{
			await webView.EvaluateJavaScriptAsync(string.Format(@"document.getElementsByName('vhlno')[0].defaultValue = ""{0}"";", EscapeForJavaScript(RegNumber)));

			await webView.EvaluateJavaScriptAsync("document.getElementById('navbar').style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementById('block-block-2').style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementById('page-title').style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementById('skip-link').style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('breadcrumb')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('btn btn-info btn-lg')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('ent-info-div')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('ent-textbox-div')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('ent-main-div')[0].style.backgroundColor = '#ffffff';");

			// The modal is hidden first and its close control clicked, so the dialog no longer
			// covers the form.
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('modal-dialog')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('close')[0].click();");
		}

		/// <summary>
		/// Fills the registration number, ticks the radio for the selected wheeler type, and hides
		/// the surrounding page. For FourWheelers the first wheelers_type input is checked and the
		/// second unchecked.
		/// </summary>
		async Task PrepareRecaptchaViewForSindhVehicle(CustomWebView webView)
		{
			await webView.EvaluateJavaScriptAsync($"var input = document.getElementById('reg_no').defaultValue = \"{EscapeForJavaScript(RegNumber)}\";");

			await webView.EvaluateJavaScriptAsync($"var input = document.getElementsByClassName('wheelers_type')[0].checked = {(SelectedWheeler.Type == WheelerType.FourWheelers ? "true" : "false")};");
			await webView.EvaluateJavaScriptAsync($"var input = document.getElementsByClassName('wheelers_type')[1].checked = {(SelectedWheeler.Type == WheelerType.TwoWheelers ? "true" : "false")};");

			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('header_bg_full')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('menu_bg_full')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('inner_header mb-3')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('footer_bg_full')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('breadcrumb')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('block_bg sidebar_height')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('col-md-6 select_vehicle')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('col-md-6 select_vehicle')[1].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('control-group form-group')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByTagName('h1')[0].style.display  = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementById('clear_data').style.display = 'none';");

			// Guarded, so a page without this element does not throw here.
			await webView.EvaluateJavaScriptAsync(@"if (document.getElementsByClassName('single_vehicle_view')[0]) document.getElementsByClassName('single_vehicle_view')[0].click();");
		}

		/// <summary>
		/// Formats the number as 5-7-rest digits before filling the field, hides the page around
		/// the form, and turns on result reading during Navigating events.
		/// </summary>
		async Task PrepareRecaptchaViewForSindhDrivingLicense(CustomWebView webView)
		{
			// For example, 1234512345671 becomes 12345-1234567-1; a number shorter than 12
			// characters throws here.
			var formattedRegNumber = $"{RegNumber.Substring(0, 5)}-{RegNumber.Substring(5, 7)}-{RegNumber.Substring(12)}";
			await webView.EvaluateJavaScriptAsync(@"document.getElementById('inputcnic').defaultValue = """ + EscapeForJavaScript(formattedRegNumber) + @""";");

			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('navbar navbar-default navbar-fixed dark no-background bootsnav')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('sub-page-banner')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('page-header--section text-center')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('footer-black')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementById('grd-data').style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByTagName('h2')[0].style.display  = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByTagName('p')[0].style.display  = 'none';");
			await webView.EvaluateJavaScriptAsync("var x = document.getElementsByTagName('label'); for (var i = 0; i < x.length; i++) { x[i].style.display  = 'none';}");

			DoProcessDuringNavigating = true;
		}

		/// <summary>
		/// Fills the number and clicks submit directly, with no user step. The hub browses
		/// silently, so the result page is read by ProcessWebView on the next Navigated event.
		/// </summary>
		async Task SubmitPunjabDrivingLicense(CustomWebView webView)
		{
			await webView.EvaluateJavaScriptAsync(@"document.getElementsByName('verifybynumber')[0].value = """ + EscapeForJavaScript(RegNumber) + @""";");
			await webView.EvaluateJavaScriptAsync("document.getElementById('submit-btn').click();");
		}

		/// <summary>
		/// Fills the search field and hides the header, footer, title, data sections, info texts
		/// and floating text field, leaving the rest of the form and its challenge for the user.
		/// </summary>
		async Task PrepareRecaptchaViewForKPKDrivingLicense(CustomWebView webView)
		{
			await webView.EvaluateJavaScriptAsync($@"document.getElementById('ContentPlaceHolder1_searchTXT').defaultValue = ""{EscapeForJavaScript(RegNumber)}"";");

			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('mdl-layout__header mdl-layout__header--waterfall site-header')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('mdl-mini-footer')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('mdl-card__title')[0].style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementById('sectionData').style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementById('sectionData3').style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementById('ContentPlaceHolder1_infoTXT').style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementById('ContentPlaceHolder1_infoTXT1').style.display = 'none';");
			await webView.EvaluateJavaScriptAsync("document.getElementsByClassName('mdl-textfield mdl-js-textfield mdl-textfield--floating-label is-upgraded')[0].style.display = 'none';");
		}
	}
}
