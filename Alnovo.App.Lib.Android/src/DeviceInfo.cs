/*
 * Reports device identity and biometric capability to shared code, backed by static state that the
 * Android host fills in. The host should call StoreJavaReference and InitialiseFromContext before
 * the first DeviceInfo is built, because the constructor reads those statics.
 * InitialiseFromActivity also depends on a DeviceInfo having been constructed, since only the
 * constructor assigns droidHardwareSecurity.
 */
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Alnovo.App.Lib.Android.HardwareSecurity;
using Alnovo.App.PCL.Interfaces;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.Dependency(typeof(Alnovo.App.Lib.Android.DeviceInfo))]

namespace Alnovo.App.Lib.Android
{
    [Preserve(AllMembers = true)]
    public class DeviceInfo : Java.Lang.Object, IDeviceInfo
    {
        /// <summary>
        /// Shared by every instance and replaced each time one is constructed.
        /// </summary>
        static DroidHardwareSecurity droidHardwareSecurity;

        static string _deviceId;
        static string _packageName;
        static IntPtr _javaReference;
        static JniHandleOwnership _jniHandleOwnership;
        static Context _androidContext;

        public string Id { get => _deviceId; }
        public string Model { get => Build.Model; }
        public string Version { get => Build.VERSION.Release; }
        public string Platform { get => "Android"; }

        public string ApplicationId { get => _packageName; }

        public void SetBadgeCount(int count) { }

        public bool HasHardwareSecurity => HasFacialRecognitionSecurity || HasFingerprintSecurity;

        public bool HasFingerprintSecurity => droidHardwareSecurity.HasFingerprintScanner;

        public bool HasFacialRecognitionSecurity => droidHardwareSecurity.HasFacialRecognition;

        public IHardwareSecurity HardwareSecurityObject => droidHardwareSecurity;

        public DeviceInfo()
        {
            // If attaching the Java reference or initialising with the context throws, a fresh
            // uninitialised object is kept instead, so the capability properties still have an
            // object to query.
            try
            {
                droidHardwareSecurity = new DroidHardwareSecurity();
                droidHardwareSecurity.AddJavaReference(_javaReference, _jniHandleOwnership);
                droidHardwareSecurity.InitForAndroid(_androidContext);
            }
            catch { droidHardwareSecurity = new DroidHardwareSecurity(); }
        }

        public static void StoreJavaReference(IntPtr javaReference, JniHandleOwnership ownership)
        {
            _javaReference = javaReference;
            _jniHandleOwnership = ownership;
        }

        public static void InitialiseFromContext(Context context)
        {
            _androidContext = context;

            try
            {
                // This is the ANDROID_ID. On any exception the fixed placeholder below is stored,
                // so this call still assigns Id.
                _deviceId = Settings.Secure.GetString(context.ContentResolver, Settings.Secure.AndroidId);
            }
            catch (Exception)
            {
                _deviceId = "Unknown device id";
            }

            _packageName = context.PackageName;
        }

        /// <summary>
        /// Re-initialises the shared hardware security object with the activity instead of the
        /// application context.
        /// </summary>
        public static void InitialiseFromActivity(FormsAppCompatActivity formsAppCompatActivity)
        {
            droidHardwareSecurity.InitForAndroid(formsAppCompatActivity);
        }
    }
}
