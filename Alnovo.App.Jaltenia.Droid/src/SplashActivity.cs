/*
 * Shows the splash layout on launch, then a background task waits out the rest of one second and
 * opens MainActivity.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Alnovo.App.Jaltenia.Droid
{
    /// <summary>
    /// NoHistory drops this activity once MainActivity opens, so Back does not return to the
    /// splash.
    /// </summary>
    [Activity(Label = "Bentley Synevan", MainLauncher = true, Theme = "@style/MainTheme.Splash", NoHistory = true, Exported = true)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Set our view from the "splash" layout resource
            SetContentView(Resource.Layout.splash);

            //Simulate a long loading process on app startup.
            Task startupWork = new Task(() => { AppStartup(); });
            // The work runs off the UI thread, so the sleep below does not freeze the splash.
            startupWork.Start();

        }

        void AppStartup()
        {
            DateTime start = System.DateTime.Now;
            DateTime end = System.DateTime.Now;
            // Both times are read back to back, so the span is near zero; 3 ms taken gives
            // Sleep(997).
            TimeSpan timeTakenForStartup = end - start;
            if (timeTakenForStartup.TotalMilliseconds < 1000.0) //1 seconds inspash screen
            {
                System.Threading.Thread.Sleep(1000 - (int)timeTakenForStartup.TotalMilliseconds);
            }

            var mainActivity = new Intent(this, typeof(MainActivity));
            StartActivity(mainActivity);
        }
    }
}
