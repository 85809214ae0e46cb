// Stand-in for the rest of the Android and Java surface the project calls: Android.Net.Uri,
// Android.OS (Bundle, Build, Environment), Android.Runtime, Android.Provider, Android.Graphics
// (a canvas that records what is drawn), Android.Views (views and touch events), Manifest and
// Java.Lang/Java.IO/Java.Util.Concurrent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Runtime;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object, OS.IParcelable
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string text) => new Uri(text);
        public string Scheme => text.Contains(":") ? text.Substring(0, text.IndexOf(':')) : null;
        /// <summary>
        /// Through System.Uri this throws for a relative address and gives an empty string when the
        /// path ends at "/". Android returns the last segment or null in those cases.
        /// </summary>
        public string LastPathSegment => new System.Uri(text).Segments.Last().Trim('/');
        public override string ToString() => text;
        public override bool Equals(object obj) => obj is Uri other && other.text == text;
        public override int GetHashCode() => text.GetHashCode();
    }
}

namespace Android.OS
{
    public interface IParcelable { }

    public class Bundle : Java.Lang.Object
    {
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
        public ICollection<string> KeySet() => Values.Keys;
        public object Get(string key) => Values.TryGetValue(key, out var v) ? v : null;
        public string GetString(string key) => Get(key) as string;
    }

    public enum BuildVersionCodes { M = 23, O = 26, Q = 29, R = 30 }

    public static class Build
    {
        /// <summary>
        /// These are fixed values: every run reports the same model and Android 11 (R), whatever
        /// the host is.
        /// </summary>
        public static string Model => "Stand-in Phone";
        public static class VERSION
        {
            public static string Release => "11";
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
        }
    }

    public static class Environment
    {
        public const string DirectoryPictures = "Pictures";
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
            new Java.IO.File(Path.Combine(AndroidOs.DataDir, "sdcard", type ?? ""));
    }
}

namespace Android.Util
{
    /// <summary>The device's log (logcat).</summary>
    public static class Log
    {
        static void Write(string level, string tag, string message)
        {
            // Entries go to AndroidOs.Log as "level/tag: message" instead of logcat, and nothing
            // is returned where Android's Log methods return an int.
            lock (AndroidOs.Log) AndroidOs.Log.Add($"{level}/{tag}: {message}");
        }
        public static void Info(string tag, string message) => Write("I", tag, message);
        public static void Warn(string tag, string message) => Write("W", tag, message);
        public static void Error(string tag, string message) => Write("E", tag, message);
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    [AttributeUsage(AttributeTargets.All)]
    public class GeneratedEnumAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }

    public static class ResourceIdManager
    {
        /// <summary>Library resource ids need no rewriting here: one app, one Resource class.</summary>
        public static void UpdateIdValues() { }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";
            /// <summary>The device's id is made once and kept in its storage.</summary>
            public static string GetString(ContentResolver resolver, string name)
            {
                var path = Path.Combine(AndroidOs.DataDir, "settings_secure_" + name);
                // Any setting name gets a random 16-character value, made on first read and kept
                // in a file; Android returns null for a name that has no setting.
                if (!File.Exists(path)) File.WriteAllText(path, Guid.NewGuid().ToString("N").Substring(0, 16));
                return File.ReadAllText(path);
            }
        }
    }

    public static class MediaStore
    {
        public const string ExtraOutput = "output";
        public static class Images
        {
            public static class Media
            {
                public static Net.Uri ExternalContentUri { get; } = Net.Uri.Parse("content://media/external/images/media");
            }
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb) { Argb = argb; }
        public Color(byte r, byte g, byte b, byte a) { Argb = (a << 24) | (r << 16) | (g << 8) | b; }
        public int Argb { get; }
        public static Color Black => new Color(unchecked((int)0xFF000000));
        public override string ToString() => "#" + Argb.ToString("X8");
    }

    public class Path : Java.Lang.Object, IDisposable
    {
        public enum Direction { Cw, Ccw }
        public List<(float x, float y, float radius)> Circles { get; } = new List<(float, float, float)>();
        public void AddCircle(float x, float y, float radius, Direction direction) => Circles.Add((x, y, radius));
        public void Dispose() { }
    }

    public class Paint : Java.Lang.Object, IDisposable
    {
        public enum Style { Fill, Stroke, FillAndStroke }
        public bool AntiAlias { get; set; }
        public float StrokeWidth { get; set; }
        public Color Color { get; set; }
        public Style PaintStyle { get; private set; }
        public void SetStyle(Style style) => PaintStyle = style;
        public void Dispose() { }
    }

    /// <summary>Records what is drawn on it.</summary>
    public class Canvas : Java.Lang.Object
    {
        public List<string> Drawn { get; } = new List<string>();
        public void DrawPath(Path path, Paint paint) =>
            Drawn.AddRange(path.Circles.Select(c => $"{paint.PaintStyle} circle ({c.x},{c.y}) r={c.radius} {paint.Color}" + (paint.PaintStyle == Paint.Style.Stroke ? $" width={paint.StrokeWidth}" : "")));
    }
}

namespace Android.Views
{
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEvent(MotionEventActions action) { Action = action; }
        public MotionEventActions Action { get; }
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }
        public Context Context { get; }
        public int Width { get; set; }
        public int Height { get; set; }
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler Click;
        public int InvalidateCount { get; private set; }
        public void Invalidate() => InvalidateCount++;

        /// <summary>A finger on the view: the touch listener, then a click once it lifts.</summary>
        public bool DispatchTouchEvent(MotionEvent e)
        {
            var args = new TouchEventArgs(false, e);
            Touch?.Invoke(this, args);
            // Any unhandled Up raises Click, even with no Down before it; Android clicks only
            // after a press that started on the view.
            if (e.Action == MotionEventActions.Up && !args.Handled) Click?.Invoke(this, EventArgs.Empty);
            return args.Handled;
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context) { }
        public List<View> Children { get; } = new List<View>();
        protected virtual bool DrawChild(Graphics.Canvas canvas, View child, long drawingTime) => true;
        /// <summary>Draws each child through DrawChild, as a frame does.</summary>
        public Graphics.Canvas Draw()
        {
            var canvas = new Graphics.Canvas();
            foreach (var child in Children) DrawChild(canvas, child, Environment.TickCount);
            return canvas;
        }
    }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Object() { }
        /// <summary>
        /// The ownership argument is ignored, and Dispose releases nothing.
        /// </summary>
        public Object(IntPtr handle, JniHandleOwnership transfer) { Handle = handle; }
        public IntPtr Handle { get; }
        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }
        public static implicit operator Object(Object[] values) => values == null ? null : new JavaArray(values);
    }

    public class JavaArray : Object
    {
        public JavaArray(Object[] items) { Items = items; }
        public Object[] Items { get; }
    }

    public interface ICharSequence { }

    public class String : Object, ICharSequence
    {
        readonly string value;
        public String(string value) { this.value = value; }
        public override string ToString() => value;
    }

    public interface IRunnable { void Run(); }
}

namespace Java.Interop
{
    /// <summary>Exposes a method to Java (and to a web page's JavaScript) under a name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Java.Util.Concurrent
{
    public interface IExecutor { void Execute(Java.Lang.IRunnable command); }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public static readonly string Separator = "/";
        readonly string path;
        public File(string path) { this.path = path.Length > 1 ? path.TrimEnd('/') : path; }
        public File(File parent, string child) : this(System.IO.Path.Combine(parent.path, child)) { }
        public string Name => System.IO.Path.GetFileName(path);
        public string AbsolutePath => path;
        /// <summary>
        /// Only files are listed; Android's listFiles also returns subdirectories.
        /// </summary>
        public File[] ListFiles() => Directory.Exists(path) ? Directory.GetFiles(path).Select(f => new File(f)).ToArray() : null;
        /// <summary>
        /// Directories are never deleted here; Android's delete also removes an empty directory.
        /// </summary>
        public bool Delete() { if (!System.IO.File.Exists(path)) return false; System.IO.File.Delete(path); return true; }
        public override string ToString() => path;
    }
}
