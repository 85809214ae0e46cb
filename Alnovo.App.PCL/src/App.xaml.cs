/*
 * Sets up the app: merges style resources from the platform settings into the application
 * resources, shows MainPage inside a NavigationPage, and ties push notifications, shared files and
 * deep links to the app's lifecycle. OnStart publishes Firebase push tokens through
 * MessagingCenter and, on iOS, sends a notification's ApplicationUrl to the deep link loader
 * before calling OnResume. OnSleep records whether the top page is running biometrics. OnResume
 * uses that flag and the static Navigation stack to point the top AppWebHost's web view at either
 * a shared-file upload or a pending deep link.
 */
using Alnovo.App.PCL.Interfaces;
using Alnovo.App.PCL.Logging;
using Plugin.FirebasePushNotification;
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using System.Linq;
using Alnovo.App.PCL.DeepLinking;
using Alnovo.App.PCL.FileSharing;
using Alnovo.App.PCL.Core;
using Newtonsoft.Json;
using Alnovo.App.PCL.ViewModels;
using System.Collections.Generic;
using Application = Xamarin.Forms.Application;

namespace Alnovo.App.PCL
{
    public partial class App : Application
    {
        /// <summary>
        /// Resolved through DependencyService at the start of the constructor and used by every
        /// lifecycle handler below.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Store a reference to the NavigationPage
        /// </summary>
        public static INavigation Navigation { get; private set; }

        /// <summary>
        /// Confirms if biometics is being performed
        /// </summary>
        bool isPerformingBiometrics;

        public App()
        {
            logger = DependencyService.Get<ILogger>();
            logger.LogInformation("App initializing");

            InitializeComponent();

            // On Android the page is resized when the soft keyboard opens.
            On<Xamarin.Forms.PlatformConfiguration.Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);

            ISettings settings = DependencyService.Get<ISettings>();
            if (settings != null && settings.Resources != null)
            {
                // Keys missing from the app resources are copied as they are; keys already present
                // are merged setter by setter.
                foreach (var resource in settings.Resources.Keys)
                {
                    if (!Resources.ContainsKey(resource))
                    {
                        Resources.Add(resource, settings.Resources[resource]);
                        continue;
                    }

                    var existing = Resources[resource] as Style;
                    var overrides = settings.Resources[resource] as Style;
                    // If an existing Style sets TextColor and FontSize and the override sets
                    // TextColor and Margin, TextColor takes the new value, Margin is appended and
                    // FontSize stays.
                    foreach (Setter overriddenSetter in overrides.Setters)
                    {
                        var existingSetter = existing.Setters.FirstOrDefault(s => s.Property == overriddenSetter.Property);
                        if (existingSetter == null)
                            existing.Setters.Add(overriddenSetter);
                        else
                            existingSetter.Value = overriddenSetter.Value;
                    }
                }
            }

            MainPage = new NavigationPage(new MainPage());
            // OnSleep and OnResume read the top of this static navigation's NavigationStack, so it
            // must be set before the app sleeps or resumes.
            Navigation = MainPage.Navigation;

            Application.Current.RequestedThemeChanged += (s, a) =>
            {
            };

            logger.LogInformation("App initialized");
        }

        protected override void OnStart()
        {
            // Handle when your app starts
            if (Device.RuntimePlatform != "UWP")
            {
                logger.LogInformation("Subscribing to CrossFirebasePushNotification.Current.OnTokenRefresh");

                CrossFirebasePushNotification.Current.OnTokenRefresh += (s, p) =>
                {
                    // The second tuple item is true for a refreshed token and false for the
                    // current token sent at startup.
                    MessagingCenter.Send(this, "PushNotificationToken", new Tuple<string, bool>(p.Token, true));
                    logger.LogInformation("Refresh push notification token received: " + p.Token);
                };

                logger.LogInformation("Subscribed to CrossFirebasePushNotification.Current.OnTokenRefresh");
                // The current token is also published once at startup, so subscribers get a value
                // even if no refresh happens.
                MessagingCenter.Send(this, "PushNotificationToken", new Tuple<string, bool>(CrossFirebasePushNotification.Current.Token, false));
                logger.LogInformation("Push notification token: " + CrossFirebasePushNotification.Current.Token);

                if (Device.RuntimePlatform == "iOS")
                {
                    CrossFirebasePushNotification.Current.OnNotificationReceived += (s, p) =>
                    {
                        logger.LogInformation("Notification Recieved");
                    };

                    CrossFirebasePushNotification.Current.OnNotificationOpened += (s, p) =>
                    {
                        logger.LogInformation("Notification Opened");
                        string applicationUrl = string.Empty;
                        // When no ApplicationUrl entry exists, SingleOrDefault returns a default
                        // pair whose Key is null, which the Key check below rejects.
                        KeyValuePair<string, object> applicationUrlData = p.Data.SingleOrDefault(item => item.Key == "ApplicationUrl");

                        if (applicationUrlData.Key == "ApplicationUrl")
                        {
                            applicationUrl = applicationUrlData.Value.ToString();
                        }

                        if (!string.IsNullOrWhiteSpace(applicationUrl))
                        {
                            var notificationLoader = DependencyService.Get<IDeepLinkLoader>();
                            // The loader takes in the URL first, and OnResume then sends the
                            // resulting deep link to the current web view, as it would on a normal
                            // resume.
                            notificationLoader.ProcessIntentInstance(applicationUrl);

                            //Load Notification
                            OnResume();
                        }
                        else
                        {
                            logger.LogInformation("No ApplicationUrl in Notification");
                        }
                    };
                }
            }

            isPerformingBiometrics = false;
        }

        protected override void OnSleep()
        {
            isPerformingBiometrics = false;
            // The flag is reset first and is set again only when the top page is bound to a
            // LoginViewModel with IsBiometricsActive set, so OnResume holds off a shared-file
            // upload after a biometric prompt.
            var currentPage = App.Navigation.NavigationStack.LastOrDefault();

            if (currentPage != null)
            {
                //Check is on login page and is using biometrics
                LoginViewModel loginViewModel = currentPage.BindingContext as LoginViewModel;
                isPerformingBiometrics = loginViewModel?.IsBiometricsActive ?? false;
            }
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
            var deepLinker = DependencyService.Get<IDeepLinkLoader>();
            var sharedFileLoader = DependencyService.Get<ISharedFileLoader>();

            // Nothing to apply when there is no shared file and no deep link loader.
            if (sharedFileLoader.SharedFile == null && deepLinker == null)
            {
                return;
            }

            if (sharedFileLoader.SharedFile != null)
            {
                // 4194304 is 4 × 1024 × 1024, the 4MB named in the alert; larger files stop here
                // before any navigation.
                if (sharedFileLoader.SharedFile.FileContent.Length > 4194304)
                {
                    MainPage.DisplayAlert("Document Save", "This document can't be saved as it exceeds the maximum file size of 4MB", "Ok");
                    return;
                }
            }

            AppWebHost page = App.Navigation.NavigationStack.LastOrDefault() as AppWebHost;

            if (page != null)
            {
                DefaultWebViewInitialiser initialiser = null;

                // Either way the default initialiser is found, because its WebView_Navigated
                // handler is the one swapped during an upload.
                if (page.WebViewInitialiser is SharedFileWebViewInitialiser)
                {
                    initialiser = (page.WebViewInitialiser as SharedFileWebViewInitialiser).DefaultInitialiser;
                }
                else if (page.WebViewInitialiser is DefaultWebViewInitialiser)
                {
                    initialiser = page.WebViewInitialiser as DefaultWebViewInitialiser;
                }

                if (initialiser != null)
                {
                    // A shared file takes priority over a deep link, but only while no biometric
                    // check was active when the app slept.
                    if ((sharedFileLoader.SharedFile != null) & !isPerformingBiometrics)
                    {
                        // The default Navigated handler is detached and passed to the upload,
                        // which registers its own handler on the web view before the web view
                        // loads the upload URI.
                        page.WebView.Navigated -= initialiser.WebView_Navigated;

                        WebViewUpload upload = new WebViewUpload(sharedFileLoader);
                        upload.RegisterUploadHandler(page.WebView, initialiser.WebView_Navigated);

                        page.WebView.Source = upload.GetUploadingUri();
                    }
                    else if (deepLinker != null && deepLinker.DeepLink != null && !(page.WebView.Source is HtmlWebViewSource))
                    {
                        // Deep links are not applied while the web view shows an
                        // HtmlWebViewSource; the link is cleared afterwards so a later resume does
                        // not load it again.
                        page.WebView.Source = new UrlWebViewSource()
                        {
                            Url = deepLinker.DeepLink.AbsoluteUri,
                        };
                        deepLinker.Clear();
                    }
                }
            }
        }
    }
}
