// The stand-in phone: boots the app's [Application] class and its MainLauncher activity on the
// stand-in Android (stubs/Android), carries out the user's commands through the paths Android
// uses, and prints what the screen shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Content;
using Plugin.FirebasePushNotification;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AUri = Android.Net.Uri;

namespace Device
{
    public class Phone : IDisposable
    {
        public static readonly Dictionary<string, string> Apps = new Dictionary<string, string>
        {
            ["prinevo"] = "Alnovo.App.Prinevo.Droid",
            ["jaltenia"] = "Alnovo.App.Jaltenia.Droid",
        };

        int linesShown;
        Android.Webkit.WebView fullScreen;

        public MainLooper Looper => AndroidOs.Looper;
        public FormsAppCompatActivity FormsActivity => AndroidOs.Current as FormsAppCompatActivity;
        public Page Page => FormsActivity?.ShownPage;

        /// <summary>Installs nothing: makes the app's Application class, then starts its launcher activity.</summary>
        public string Boot(string app, string dataDir, bool fingerprint = false, bool face = false)
        {
            var assembly = Assembly.Load(Apps[app]);
            var features = new List<string>();
            if (fingerprint) features.Add(Android.Content.PM.PackageManager.FeatureFingerprint);
            if (face) features.Add(Android.Content.PM.PackageManager.FeatureFace);
            AndroidOs.Boot(assembly, dataDir, features);

            Looper.Run(() =>
            {
                var appType = assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
                if (appType != null)
                {
                    var application = (Android.App.Application)Activator.CreateInstance(appType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
                    application.OnCreate();
                }
            });
            var launcher = assembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            AndroidOs.StartActivity(new Intent(Android.App.Application.Context, launcher), null);
            WaitIdle();
            return Screen();
        }

        /// <summary>Waits for the splash to hand over to the app's Forms activity.</summary>
        public string WaitForApp()
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (FormsActivity?.ShownPage == null && DateTime.UtcNow < until) Thread.Sleep(20);
            WaitIdle();
            return Screen();
        }

        /// <summary>Until the main thread and the app's async work are done, or it waits for the user.</summary>
        public void WaitIdle(int timeoutSeconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            var quietSince = DateTime.UtcNow;
            while (DateTime.UtcNow < until)
            {
                Thread.Sleep(20);
                if (!Looper.QueueEmpty) { quietSince = DateTime.UtcNow; continue; }
                var quiet = (DateTime.UtcNow - quietSince).TotalMilliseconds;
                if (Looper.IsIdle && quiet > 150) return;
                if (WaitsForUser && quiet > 400) return;
            }
        }

        bool WaitsForUser => Xamarin.Forms.Forms.PendingAlert != null || AndroidOs.PendingPrompt != null || AndroidOs.PendingResult != null;

        public string Run(string commandLine)
        {
            var parts = commandLine.Trim().Split(' ', 2);
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            string reply = null;
            try
            {
                Looper.Run(() => reply = Command(parts[0].ToLowerInvariant(), rest));
            }
            catch (Exception e)
            {
                reply = "error: " + (e.InnerException ?? e).Message;
            }
            if (reply != null && reply.StartsWith("error")) return reply;
            WaitIdle();
            return (reply == null ? "" : reply + "\n") + Screen();
        }

        string Command(string verb, string rest)
        {
            var activity = AndroidOs.Current;
            // An alert or the biometric prompt covers the screen behind it.
            if (verb == "tap" || verb == "type" || verb == "navigate" || verb == "choosefile")
            {
                if (Xamarin.Forms.Forms.PendingAlert != null) return "error: an alert is open";
                if (AndroidOs.PendingPrompt != null) return "error: the biometric prompt is open";
            }
            switch (verb)
            {
                case "tap": return Tap(rest);
                case "type":
                    {
                        var words = rest.Split(' ', 2);
                        var entry = Find<Entry>(words[0], e => e.Placeholder);
                        if (entry == null) return "error: no entry " + words[0];
                        // Sets the whole text in one step, so TextChanged fires once, where typing
                        // on a device changes the text a character at a time.
                        entry.Text = words.Length > 1 ? words[1] : "";
                        return null;
                    }
                case "answer":
                    {
                        var alert = Xamarin.Forms.Forms.PendingAlert;
                        if (alert == null) return "error: no alert";
                        Xamarin.Forms.Forms.PendingAlert = null;
                        alert.SetResult(alert.Accept != null && string.Equals(rest, alert.Accept, StringComparison.OrdinalIgnoreCase));
                        return null;
                    }
                case "back":
                    if (Xamarin.Forms.Forms.PendingAlert != null) return Command("answer", Xamarin.Forms.Forms.PendingAlert.Cancel);
                    if (AndroidOs.PendingPrompt != null) { AndroidOs.PendingPrompt.Cancel(); return null; }
                    if (AndroidOs.PendingResult != null) { AndroidOs.DeliverResult(Android.App.Result.Canceled, null); return null; }
                    activity?.PerformBack();
                    return null;
                case "navigate":
                    {
                        var web = WebView();
                        if (web == null) return "error: no web view on screen";
                        web.FollowLink(rest);
                        return null;
                    }
                case "open":
                    AndroidOs.StartActivity(new Intent(Intent.ActionView, AUri.Parse(rest)), null);
                    return null;
                case "share":
                    {
                        var target = Path.Combine(AndroidOs.DataDir, "Download", Path.GetFileName(rest));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(rest, target, true);
                        var intent = new Intent(Intent.ActionSend).SetType("application/pdf");
                        intent.PutExtra(Intent.ExtraStream, AUri.Parse("content://com.android.providers.downloads.documents/Download/" + Uri.EscapeDataString(Path.GetFileName(rest))));
                        AndroidOs.StartActivity(intent, null);
                        return null;
                    }
                case "push":
                    // A value runs to the next " KEY=".
                    FirebasePushNotificationManager.Deliver(Regex.Matches(rest, @"([^\s=]+)=(.*?)(?=\s+[^\s=]+=|$)")
                        .ToDictionary(m => m.Groups[1].Value, m => (object)m.Groups[2].Value));
                    return null;
                case "notification":
                    {
                        var posted = AndroidOs.Notifications.LastOrDefault();
                        if (posted == null) return "error: no notification";
                        AndroidOs.Notifications.Remove(posted);
                        posted.ContentIntent?.Send();
                        return null;
                    }
                case "result": return AnswerResult(rest);
                case "choosefile":
                    {
                        var web = WebView();
                        if (web == null) return "error: no web view on screen";
                        web.ShowFileChooser(rest == "multiple");
                        return null;
                    }
                case "video":
                    {
                        // The page's video enters or leaves full screen through the chrome client.
                        var exit = rest == "exit";
                        var web = exit ? fullScreen : WebView();
                        if (web == null) return exit ? "error: no video is full screen" : "error: no web view on screen";
                        web.ShowCustomView(!exit);
                        fullScreen = exit ? null : web;
                        return null;
                    }
                case "fingerprint":
                case "face":
                    {
                        var feature = verb == "face" ? Android.Content.PM.PackageManager.FeatureFace : Android.Content.PM.PackageManager.FeatureFingerprint;
                        if (!AndroidOs.Features.Contains(feature)) return "error: this phone has no " + verb + " sensor";
                        if (AndroidOs.PendingPrompt == null) return "error: no biometric prompt";
                        AndroidOs.PendingPrompt.Answer(rest == "ok", verb);
                        return null;
                    }
                case "home": activity?.PerformStop(); return null;
                case "resume": activity?.PerformResume(); return null;
                case "theme":
                    AndroidOs.Theme = rest == "dark" ? OSAppTheme.Dark : OSAppTheme.Light;
                    Xamarin.Forms.Application.Current?.TriggerThemeChanged(new AppThemeChangedEventArgs(AndroidOs.Theme));
                    return null;
                default: return "error: unknown command " + verb;
            }
        }

        string AnswerResult(string rest)
        {
            var pending = AndroidOs.PendingResult;
            if (pending == null) return "error: nothing waits for a result";
            var words = rest.Split(' ', 2);
            if (words[0] != "ok") { AndroidOs.DeliverResult(Android.App.Result.Canceled, null); return null; }
            if (words.Length > 1) { AndroidOs.DeliverResult(Android.App.Result.Ok, new Intent().SetData(AUri.Parse(words[1].Trim()))); return null; }
            // No address: the camera took a picture into the place it was asked to.
            var camera = (pending.Intent.Extras?.Get("android.intent.extra.INITIAL_INTENTS") as Android.OS.IParcelable[])?.OfType<Intent>()
                .Concat(new[] { pending.Intent }).FirstOrDefault(i => i.Extras?.Get(Android.Provider.MediaStore.ExtraOutput) != null);
            if (camera != null)
            {
                var output = AndroidOs.PathOf((AUri)camera.Extras.Get(Android.Provider.MediaStore.ExtraOutput));
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                File.WriteAllBytes(output, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            }
            AndroidOs.DeliverResult(Android.App.Result.Ok, null);
            return null;
        }

        string Tap(string what)
        {
            var view = Find<View>(what, v => (v as Button)?.Text);
            if (view == null)
            {
                // A tappable area by the text it shows: a list row or the header.
                var label = Visible(Page).OfType<Label>().FirstOrDefault(l => l.Text == what);
                for (Element e = label; e != null; e = e.Parent)
                {
                    if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) { view = v; break; }
                }
            }
            if (view == null) return "error: nothing to tap called " + what;
            if (!view.IsEnabled) return "error: " + what + " is not enabled";
            if (FormsActivity.Renderers.TryGetValue(view, out var renderer) && ((Android.Views.ViewGroup)renderer.View).Children.FirstOrDefault() is Android.Views.View native)
            {
                // A finger: down, up, then the click.
                native.DispatchTouchEvent(new Android.Views.MotionEvent(Android.Views.MotionEventActions.Down));
                native.DispatchTouchEvent(new Android.Views.MotionEvent(Android.Views.MotionEventActions.Up));
            }
            else if (view is Button button) ((IButtonController)button).SendClicked();
            else if (view is ImageButton imageButton) ((IButtonController)imageButton).SendClicked();
            else foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>()) tap.SendTapped(view);
            return null;
        }

        /// <summary>A shown element by its x:Name, else a visible one by its text.</summary>
        public T Find<T>(string name, Func<T, string> text) where T : Element
        {
            if (Page == null) return null;
            var named = Page.FindByName<T>(name);
            if (named != null && IsVisible(named)) return named;
            return Visible(Page).OfType<T>().FirstOrDefault(e => text(e) == name);
        }

        public Android.Webkit.WebView WebView()
        {
            var web = Visible(Page).OfType<Xamarin.Forms.WebView>().FirstOrDefault();
            return web != null && FormsActivity.Renderers.TryGetValue(web, out var r) ? ((Android.Views.ViewGroup)r.View).Children.FirstOrDefault() as Android.Webkit.WebView : null;
        }

        static bool IsVisible(Element element)
        {
            for (var e = element; e != null; e = e.Parent) if (e is VisualElement v && !v.IsVisible) return false;
            return true;
        }

        static IEnumerable<Element> Visible(Element element)
        {
            if (element == null || element is VisualElement v && !v.IsVisible) yield break;
            yield return element;
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                foreach (var e in Visible(child)) yield return e;
        }

        /// <summary>What the screen shows, a line a thing.</summary>
        public string Screen()
        {
            string text = null;
            Looper.Run(() => text = ScreenText());
            return text;
        }

        string ScreenText()
        {
            var s = new StringBuilder();
            var activity = AndroidOs.Current;
            if (activity == null) s.AppendLine("[no activity]");
            else
            {
                s.Append("[" + activity.GetType().Name);
                if (activity.ContentLayout != null) s.Append(" layout=" + activity.ContentLayout);
                if (activity.ThemeId != 0) s.Append(" theme=" + AndroidOs.ResourceName("Style", activity.ThemeId));
                if (activity is FormsAppCompatActivity forms && forms.StatusBarColor.Argb != 0) s.Append(" statusbar=" + forms.StatusBarColor);
                s.AppendLine("]");
            }
            foreach (var e in Visible(Page))
            {
                var name = NameOf(e);
                switch (e)
                {
                    case Label l when !string.IsNullOrEmpty(l.Text): s.AppendLine("label: " + l.Text); break;
                    case Entry en: s.AppendLine($"entry {name ?? en.Placeholder}: {(en.IsPassword ? new string('*', en.Text?.Length ?? 0) : en.Text)}"); break;
                    case Button b: s.AppendLine($"button{(name != null ? " " + name : "")}: {b.Text}{(b.IsEnabled ? "" : " (disabled)")}"); break;
                    case ImageButton ib: s.AppendLine($"button {name}{(ib.IsEnabled ? "" : " (disabled)")}"); break;
                    case ActivityIndicator a when a.IsRunning: s.AppendLine("busy"); break;
                    case NativeViewWrapper _: s.AppendLine("full screen view"); break;
                    case Xamarin.Forms.WebView w: s.AppendLine("web: " + (WebView()?.Url ?? (w.Source as UrlWebViewSource)?.Url)); break;
                }
            }
            var alert = Xamarin.Forms.Forms.PendingAlert;
            if (alert != null) s.AppendLine($"alert: {alert.Title} {alert.Message} [{alert.Accept}] [{alert.Cancel}]".Replace("  ", " "));
            if (AndroidOs.PendingPrompt != null) s.AppendLine("biometric prompt: " + AndroidOs.PendingPrompt.Info?.Title);
            var pending = AndroidOs.PendingResult;
            if (pending != null) s.AppendLine($"waiting for: {pending.Intent.Action} {pending.Intent.GetStringExtra(Intent.ExtraTitle)} {pending.Intent.Type}".TrimEnd());
            foreach (var n in AndroidOs.Notifications) s.AppendLine($"notification: {n.Title}: {n.Text}");
            lock (AndroidOs.Shown)
            {
                foreach (var line in AndroidOs.Shown.Skip(linesShown)) s.AppendLine(line);
                linesShown = AndroidOs.Shown.Count;
            }
            return s.ToString().TrimEnd();
        }

        string NameOf(Element element)
        {
            var scope = Xamarin.Forms.Internals.NameScope.GetNameScope(Page);
            return scope == null ? null : typeof(Xamarin.Forms.Internals.NameScope).GetField("_names", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(scope) is Dictionary<string, object> names
                ? names.FirstOrDefault(kv => kv.Value == element).Key : null;
        }

        public void Dispose()
        {
            if (Looper == null) return;
            Looper.Run(() => { foreach (var a in AndroidOs.Activities.ToList()) a.PerformDestroy(); });
        }
    }
}
