// Stand-in for Xamarin.Essentials (its netstandard build throws on every device call): Platform
// (Init, CurrentActivity, OnRequestPermissionsResult), DeviceInfo.Platform and Launcher.OpenAsync,
// which hands the address to the device's browser (recorded by the phone).
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        static Activity activity;
        public static Activity CurrentActivity => AndroidOs.Current ?? activity;
        public static void Init(Activity activity, Bundle bundle) => Platform.activity = activity;
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
    }

    public readonly struct DevicePlatform
    {
        readonly string name;
        DevicePlatform(string name) { this.name = name; }
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public override string ToString() => name;
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri) => OpenAsync(new Uri(uri));

        public static Task OpenAsync(Uri uri)
        {
            AndroidOs.Show("opened outside: " + uri);
            return Task.CompletedTask;
        }
    }
}
