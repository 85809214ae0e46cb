/*
 * Hosts the shared Forms app in an Android activity, initialising Essentials, Forms and device
 * info from this activity before loading it.
 */
using Android.App;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace Alnovo.App.Jaltenia.Droid
{
    [Activity(Label = "Bentley Synevan", Icon = "@mipmap/icon", Theme = "@style/MainTheme")]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            Alnovo.App.Lib.Android.DeviceInfo.InitialiseFromContext(this);
            // Loading comes last because Forms must already be initialised when the shared app is
            // built.
            LoadApplication(new PCL.App());
        }
    }
}
