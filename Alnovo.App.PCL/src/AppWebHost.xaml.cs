/*
 * Hosts the app's main web view on a Xamarin.Forms page bound to a LoginViewModel, using an
 * injected initialiser to configure the view and hiding the navigation bar. Each time the page
 * appears, it loads any pending deep link and subscribes to two MessagingCenter messages; it
 * unsubscribes when the page disappears. An "ExternalNavigate" message shows a back button that
 * returns the view to a saved URL, and an "IsBusy" message copies the busy flag onto the view
 * model.
 */
using System;
using Alnovo.App.PCL.Core;
using Alnovo.App.PCL.DeepLinking;
using Alnovo.App.PCL.FileSharing;
using Alnovo.App.PCL.Interfaces;
using Alnovo.App.PCL.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Alnovo.App.PCL
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppWebHost : ContentPage
    {
        private string navigateReturnUrl;
        public readonly IWebViewInitialiser WebViewInitialiser;

        public LoginViewModel ViewModel { get; private set; }

        public WebView WebView
        {
            get { return mainWebView; }
        }

        public AppWebHost(IWebViewInitialiser webViewInitialiser, LoginViewModel viewModel)
        {
            InitializeComponent();

            WebViewInitialiser = webViewInitialiser ?? throw new ArgumentNullException(nameof(webViewInitialiser));
            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

            BindingContext = ViewModel;

            var settings = DependencyService.Get<ISettings>();
            // With no settings service or no service name, the button keeps the caption set in
            // XAML.
            if (settings != null && settings.ServiceName != null)
            {
                navigateButton.Text = "< Back to " + settings.ServiceName;
            }

            webViewInitialiser.Initialise(mainWebView);

            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override bool OnBackButtonPressed()
        {
            // Hardware back steps through web history first, and only falls through to page
            // navigation once the view has nothing to go back to.
            if (mainWebView.CanGoBack)
            {
                mainWebView.GoBack();
                return true;
            }

            return base.OnBackButtonPressed();
        }

        protected override void OnAppearing()
        {
            var deepLink = DependencyService.Get<IDeepLinkLoader>();
            
            // A deep link is not loaded over HtmlWebViewSource content, and it is cleared once
            // loaded so that later appearances do not reload it.
            if (deepLink != null && deepLink.DeepLink != null && !(mainWebView.Source is HtmlWebViewSource))
            {
                mainWebView.Source = new UrlWebViewSource { Url = deepLink.DeepLink.AbsoluteUri };
                deepLink.Clear();
            }

            base.OnAppearing();
            Subscribe();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Unsubscribe();
        }

        private void Subscribe()
        {
            MessagingCenter.Subscribe<DefaultWebViewInitialiser, string>(this, "ExternalNavigate", (sender, backToUrl) =>
            {
                // The URL is recorded only while the button is hidden, so the first URL is kept
                // until the button is clicked.
                if (!navigateButton.IsVisible)
                {
                    navigateButton.IsVisible = true;
                    navigateReturnUrl = backToUrl;
                }
            });

            MessagingCenter.Subscribe<FakeDownloadProcessor, bool>(this, "IsBusy", (sender, isBusy) =>
            {
                ViewModel.IsBusy = isBusy;
            });
        }

        private void Unsubscribe()
        {
            // Any exception from unsubscribing is swallowed so that it does not escape
            // OnDisappearing.
            try
            {
                MessagingCenter.Unsubscribe<DefaultWebViewInitialiser, string>(this, "ExternalNavigate");
                MessagingCenter.Unsubscribe<FakeDownloadProcessor, bool>(this, "IsBusy");
            }
            catch { }
        }

        private void navigateButton_Clicked(object sender, EventArgs e)
        {
            navigateButton.IsVisible = false;
            WebView.Source = navigateReturnUrl;
        }

    }
}
