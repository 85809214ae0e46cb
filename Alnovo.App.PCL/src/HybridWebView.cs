using System.Windows.Input;
using Xamarin.Forms;

namespace Alnovo.App.PCL
{
    /// <summary>
    /// A WebView whose page can show a view full screen (a video). Unless bound, the commands show
    /// that view in a modal page and close it again.
    /// </summary>
    public class HybridWebView : WebView
    {
        public static readonly BindableProperty EnterFullScreenCommandProperty = BindableProperty.Create(
            nameof(EnterFullScreenCommand), typeof(ICommand), typeof(HybridWebView),
            defaultValueCreator: bindable => new Command<View>(view => ((HybridWebView)bindable).EnterFullScreen(view)));

        public static readonly BindableProperty ExitFullScreenCommandProperty = BindableProperty.Create(
            nameof(ExitFullScreenCommand), typeof(ICommand), typeof(HybridWebView),
            defaultValueCreator: bindable => new Command(() => ((HybridWebView)bindable).ExitFullScreen()));

        ContentPage fullScreenPage;

        public ICommand EnterFullScreenCommand
        {
            get => (ICommand)GetValue(EnterFullScreenCommandProperty);
            set => SetValue(EnterFullScreenCommandProperty, value);
        }

        public ICommand ExitFullScreenCommand
        {
            get => (ICommand)GetValue(ExitFullScreenCommandProperty);
            set => SetValue(ExitFullScreenCommandProperty, value);
        }

        async void EnterFullScreen(View view)
        {
            fullScreenPage = new ContentPage { Content = view, BackgroundColor = Color.Black };
            NavigationPage.SetHasNavigationBar(fullScreenPage, false);
            await Navigation.PushModalAsync(fullScreenPage, false);
        }

        async void ExitFullScreen()
        {
            if (fullScreenPage == null) return;
            fullScreenPage = null;
            await Navigation.PopModalAsync(false);
        }

        /// <summary>
        /// Lets go of what the view holds for its renderer.
        /// </summary>
        public void Cleanup()
        {
            fullScreenPage = null;
        }
    }
}
