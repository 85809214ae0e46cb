// Stand-in for Xamarin.Forms' Android layer (Xamarin.Forms.Platform.Android): Forms.Init runs
// Forms without a screen (platform services on the device's main thread, a ticker, properties kept
// in the device's storage, renderers from [assembly: ExportRenderer]); FormsAppCompatActivity
// drives the Forms lifecycle and shows pages as Android's platform does; the renderers the
// project derives from.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Newtonsoft.Json;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;

namespace Android.Widget
{
    public class Button : Views.View
    {
        public Button(Context context) : base(context) { }
    }
}

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type target, Type renderer) : base(renderer, target) { Target = target; Renderer = renderer; }
        internal Type Target { get; }
        internal Type Renderer { get; }
    }

    public static class Forms
    {
        /// <summary>The alert a page shows, waiting for an answer.</summary>
        public static AlertArguments PendingAlert { get; set; }
        static readonly object alertSubscriber = new object();
        /// <summary>Runs at the end of each Init: a test's own build registers its services here.</summary>
        public static event Action Initialized;

        public static void Init(Context activity, Bundle bundle)
        {
            // Each phone's app runs as a new process would: Forms' registries start empty.
            typeof(DependencyService).GetField("s_initialized", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, false);
            ClearStatic(typeof(DependencyService), "DependencyTypes");
            ClearStatic(typeof(DependencyService), "DependencyImplementations");
            typeof(MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.NonPublic | BindingFlags.Static)?.Invoke(null, null);

            var assemblies = AppAssemblies(activity.GetType().Assembly);
            Device.PlatformServices = new PlatformServices(assemblies);
            Device.Info = new ScreenInfo();
            // The idiom is always Phone here, while the real Forms.Init sets Tablet when the
            // screen's smallest width is large enough.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<IDeserializer, PropertiesFile>();
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            foreach (var export in assemblies.SelectMany(a => a.GetCustomAttributes<ExportRendererAttribute>()))
                Registrar.Registered.Register(export.Target, export.Renderer);
            PendingAlert = null;
            // Alerts are only recorded in PendingAlert for the phone to answer; the real Android
            // platform shows an AlertDialog when a page sends this message.
            MessagingCenter.Subscribe<Page, AlertArguments>(alertSubscriber, Page.AlertSignalName, (page, args) => PendingAlert = args);
            Initialized?.Invoke();
        }

        static void ClearStatic(Type type, string field)
        {
            var value = type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            (value as System.Collections.IList)?.Clear();
            (value as System.Collections.IDictionary)?.Clear();
        }

        /// <summary>The app and the assemblies it is built from (not the framework's).</summary>
        static Assembly[] AppAssemblies(Assembly app)
        {
            var found = new List<Assembly> { typeof(Page).Assembly };
            void Add(Assembly a)
            {
                if (found.Contains(a)) return;
                found.Add(a);
                foreach (var name in a.GetReferencedAssemblies().Where(n => !n.Name.StartsWith("System") && !n.Name.StartsWith("Microsoft") && n.Name != "netstandard" && n.Name != "mscorlib"))
                    Add(Assembly.Load(name));
            }
            Add(app);
            return found.ToArray();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    class PlatformServices : IPlatformServices
    {
        readonly Assembly[] assemblies;
        public PlatformServices(Assembly[] assemblies) { this.assemblies = assemblies; }
        public bool IsInvokeRequired => !AndroidOs.Looper.IsMainThread;
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => AndroidOs.Theme;
        public void BeginInvokeOnMainThread(Action action) => AndroidOs.Looper.Enqueue(action);
        public Ticker CreateTicker() => new LooperTicker();
        public Assembly[] GetAssemblies() => assemblies;
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create()) return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }
        /// <summary>
        /// Fixed sizes that ignore targetElementType and useOldSizes, so every element gets the
        /// same size (Default gives 18 for all of them); the real platform service takes both
        /// arguments into account.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
            size == NamedSize.Micro ? 10 : size == NamedSize.Small ? 14 : size == NamedSize.Large ? 22 : size == NamedSize.Title ? 24 : 18;
        public Color GetNamedColor(string name) => Color.Default;
        /// <summary>
        /// The cancellation token is not passed on, so cancelling does not stop the download,
        /// unlike the real service.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new System.Net.Http.HttpClient().GetStreamAsync(uri);
        /// <summary>
        /// Throws, whereas the real service returns a store in the app's isolated storage;
        /// Application.Properties goes through PropertiesFile here instead.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        /// <summary>
        /// Only records the address as a shown line; the real service starts an Android view intent
        /// for it.
        /// </summary>
        public void OpenUriAction(Uri uri) => AndroidOs.Show("opened outside: " + uri);
        public void QuitApplication() => AndroidOs.Current?.Finish();
        /// <summary>
        /// Every view measures 100 by 40 whatever its content and constraints, where the real
        /// service measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => AndroidOs.Looper.Enqueue(() => { if (!callback()) timer.Dispose(); }), null, interval, interval);
        }
    }

    /// <summary>Animation frames, posted to the main thread about 60 times a second.</summary>
    class LooperTicker : Ticker
    {
        Timer timer;
        protected override void EnableTimer() => timer = new Timer(_ => AndroidOs.Looper.Enqueue(() => SendSignals(), quiet: true), null, 16, 16);
        protected override void DisableTimer() { timer?.Dispose(); timer = null; }
    }

    class ScreenInfo : DeviceInfo
    {
        /// <summary>
        /// A fixed screen whose sizes agree with the scaling factor (1080 / 2.625 ≈ 411, 1920 /
        /// 2.625 ≈ 731); the real DeviceInfo reads the display's metrics instead.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(411, 731);
        public override double ScalingFactor => 2.625;
    }

    class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// An empty dictionary, so Device.Styles keys such as BodyStyle find nothing here; the real
        /// provider fills them.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Application.Properties, kept in a file of the device's storage.</summary>
    public class PropertiesFile : IDeserializer
    {
        /// <summary>
        /// The real store keeps Properties in PropertyStore.forms through DataContractSerializer;
        /// this one is JSON, so values read back come as Json.NET's types (a saved int comes back
        /// as a long) rather than the types saved.
        /// </summary>
        static string FilePath => Path.Combine(AndroidOs.DataDir, "PropertyStore.json");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync() =>
            Task.FromResult(File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) : (IDictionary<string, object>)new Dictionary<string, object>());

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(properties));
            return Task.CompletedTask;
        }
    }

    public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        Application application;
        bool started, paused;
        Page shown;
        readonly Dictionary<Element, IVisualElementRenderer> renderers = new Dictionary<Element, IVisualElementRenderer>();

        public global::Android.Graphics.Color StatusBarColor { get; private set; }
        public Page ShownPage => shown;
        public IReadOnlyDictionary<Element, IVisualElementRenderer> Renderers => renderers;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            AndroidOs.Looper.AfterEach += Refresh;
        }

        public void SetStatusBarColor(global::Android.Graphics.Color color) => StatusBarColor = color;

        protected override void OnStart()
        {
            base.OnStart();
            if (!started) { started = true; application?.SendStart(); }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (paused) { paused = false; application?.SendResume(); }
        }

        protected override void OnPause()
        {
            base.OnPause();
            paused = true;
            application?.SendSleep();
        }

        protected override void OnDestroy()
        {
            AndroidOs.Looper.AfterEach -= Refresh;
            shown?.SendDisappearing();
            shown = null;
            base.OnDestroy();
        }

        /// <summary>Back goes to the shown page first, as Forms' platform does.</summary>
        public override void OnBackPressed()
        {
            var modal = application?.MainPage?.Navigation.ModalStack.LastOrDefault();
            if (modal != null) { if (!modal.SendBackButtonPressed()) modal.Navigation.PopModalAsync(); return; }
            if (application?.MainPage?.SendBackButtonPressed() != true) base.OnBackPressed();
        }

        Page TopPage()
        {
            Page page = application.MainPage.Navigation.ModalStack.LastOrDefault() ?? application.MainPage;
            while (page is IPageContainer<Page> container && container.CurrentPage != null) page = container.CurrentPage;
            return page;
        }

        /// <summary>After each piece of main-thread work: the top page is shown (disappearing and
        /// appearing sent on a change) and each element on it is enabled and gets its renderer.</summary>
        void Refresh()
        {
            if (application?.MainPage == null || AndroidOs.Current != this || IsFinished) return;
            var page = TopPage();
            Enable(application.MainPage);
            if (page != shown)
            {
                var old = shown;
                shown = page;
                old?.SendDisappearing();
                Enable(page);
                page.SendAppearing();
            }
            Enable(page);
            // A renderer goes with its element once that has left the app (a page popped).
            foreach (var gone in renderers.Keys.Where(e => !IsAttached(e)).ToList())
            {
                renderers[gone].Dispose();
                renderers.Remove(gone);
            }
        }

        bool IsAttached(Element element)
        {
            while (element.Parent != null) element = element.Parent;
            return element == application;
        }

        void Enable(Element element)
        {
            if (element is VisualElement visual)
            {
                visual.IsPlatformEnabled = true;
                if (!renderers.ContainsKey(element) && element != application.MainPage)
                {
                    var type = Registrar.Registered.GetHandlerType(element.GetType());
                    if (type != null && typeof(IVisualElementRenderer).IsAssignableFrom(type))
                    {
                        var renderer = (IVisualElementRenderer)Activator.CreateInstance(type, (Context)this);
                        renderers[element] = renderer;
                        renderer.SetElement(visual);
                    }
                }
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList()) Enable(child);
        }
    }

    public interface IVisualElementRenderer : IDisposable
    {
        VisualElement Element { get; }
        AView View { get; }
        void SetElement(VisualElement element);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context) { }
        public TElement Element { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        public AView View => this;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null) old.PropertyChanged -= OnElementPropertyChanged;
            Element = (TElement)element;
            var density = Context.Resources.DisplayMetrics.Density;
            // The size comes from WidthRequest and HeightRequest times the density (a request of
            // 100 at density 2 gives 200) rather than from a layout pass as on Android; an unset
            // request of -1 gives 0.
            Width = (int)(Math.Max(Element.WidthRequest, 0) * density);
            Height = (int)(Math.Max(Element.HeightRequest, 0) * density);
            Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null) Element.PropertyChanged -= OnElementPropertyChanged;
            base.Dispose(disposing);
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context) { }
        public TNativeView Control { get; private set; }
        protected virtual TNativeView CreateNativeControl() => default(TNativeView);

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            Children.Clear();
            Children.Add(control);
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, global::Android.Widget.Button>
    {
        public ButtonRenderer(Context context) : base(context) { }
        protected override global::Android.Widget.Button CreateNativeControl() => new global::Android.Widget.Button(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                SetNativeControl(CreateNativeControl());
                Control.Click += (s, a) => ((IButtonController)Element).SendClicked();
            }
        }
    }

    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>, IWebViewDelegate
    {
        public const string AssetBaseUrl = "file:///android_asset/";
        bool ignoreSourceChanges;

        public WebViewRenderer(Context context) : base(context) { }
        protected override global::Android.Webkit.WebView CreateNativeControl() => new global::Android.Webkit.WebView(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                SetNativeControl(CreateNativeControl());
                Control.SetWebViewClient(new FormsWebViewClient(this));
            }
            if (e.OldElement != null)
            {
                e.OldElement.EvaluateJavaScriptRequested -= OnEvaluateJavaScriptRequested;
                e.OldElement.GoBackRequested -= OnGoBackRequested;
            }
            if (e.NewElement != null)
            {
                e.NewElement.EvaluateJavaScriptRequested += OnEvaluateJavaScriptRequested;
                e.NewElement.GoBackRequested += OnGoBackRequested;
                Load();
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == WebView.SourceProperty.PropertyName && !ignoreSourceChanges) Load();
        }

        void Load()
        {
            Control.Cookies = Element.Cookies ?? Control.Cookies;
            Element.Source?.Load(this);
        }

        public void LoadHtml(string html, string baseUrl)
        {
            Control.LoadDataWithBaseURL(baseUrl ?? AssetBaseUrl, html, "text/html", "UTF-8", null);
        }

        public void LoadUrl(string url)
        {
            if (!SendNavigatingCanceled(url)) Control.LoadUrl(url);
        }

        internal bool SendNavigatingCanceled(string url)
        {
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
            Element.SendNavigating(args);
            return args.Cancel;
        }

        internal void SendNavigated(string url, WebNavigationResult result)
        {
            // The element's source follows the page shown, without loading it again.
            ignoreSourceChanges = true;
            ((IElementController)Element).SetValueFromRenderer(WebView.SourceProperty, new UrlWebViewSource { Url = url });
            ignoreSourceChanges = false;
            ((IWebViewController)Element).CanGoBack = Control.CanGoBack();
            Element.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url, result));
        }

        Task<string> OnEvaluateJavaScriptRequested(string script)
        {
            var result = new TaskCompletionSource<string>();
            Control.EvaluateJavascript(script, new ValueCallback(v => result.TrySetResult(v?.ToString())));
            return result.Task;
        }

        void OnGoBackRequested(object sender, EventArgs e) { if (Control.CanGoBack()) Control.GoBack(); }

        class ValueCallback : Java.Lang.Object, global::Android.Webkit.IValueCallback
        {
            readonly Action<Java.Lang.Object> action;
            public ValueCallback(Action<Java.Lang.Object> action) { this.action = action; }
            public void OnReceiveValue(Java.Lang.Object value) => action(value);
        }

        class FormsWebViewClient : global::Android.Webkit.WebViewClient
        {
            readonly WebViewRenderer renderer;
            public FormsWebViewClient(WebViewRenderer renderer) { this.renderer = renderer; }
            public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView view, string url) => renderer.SendNavigatingCanceled(url);
            public override void OnPageFinished(global::Android.Webkit.WebView view, string url) => renderer.SendNavigated(url, WebNavigationResult.Success);
            public override void OnReceivedError(global::Android.Webkit.WebView view, string url, string description) => renderer.SendNavigated(url, WebNavigationResult.Failure);
        }
    }

    /// <summary>A native view shown inside Forms.</summary>
    public class NativeViewWrapper : View
    {
        public NativeViewWrapper(AView nativeView) { NativeView = nativeView; }
        public AView NativeView { get; }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color color) =>
            new global::Android.Graphics.Color((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
    }

    public static class LayoutExtensions
    {
        public static View ToView(this AView view) => new NativeViewWrapper(view);
    }
}
