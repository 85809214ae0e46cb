namespace Alnovo.App.Lib.Android.Services
{
    /// <summary>
    /// The "Device" object the web view renderers add to the page's JavaScript.
    /// </summary>
    public class DeviceFunctions : Java.Lang.Object
    {
    }
}
