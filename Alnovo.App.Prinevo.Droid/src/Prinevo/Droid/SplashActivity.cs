/*
 * Shows a splash screen from the launcher, then waits about a second on a background task before
 * starting MainActivity; NoHistory drops the splash once it is left.
 */
using Android.App;
using Android.Content;
using Android.OS;
using System;
using System.Threading;
using System.Threading.Tasks;


namespace Alnovo.App.Prinevo.Droid
{
    [Activity(Label = "Si Client Hub", Theme = "@style/MainTheme.Splash", MainLauncher = true, NoHistory = true)]
    public class SplashActivity : Activity
    {

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Set our view from the "splash" layout resource
            SetContentView(Resource.Layout.activity_splash);

            // Runs on a pool thread so the one-second sleep does not block the UI thread from
            // drawing the splash.
            Task startupWork = new Task(() => { AppStartup(); });
            startupWork.Start();
        }
        void AppStartup()
        {
            DateTime startTime = DateTime.Now;
            DateTime endTime = DateTime.Now;
            // Both times are read back to back, so the span is near 0 and the sleep lasts close to
            // 1000 ms.
            TimeSpan timeSpan = endTime - startTime;
            if (timeSpan.TotalMilliseconds < 1000)
            {
                Thread.Sleep(1000 - (int)timeSpan.TotalMilliseconds);
            }

            Intent mainActivity = new Intent(this, typeof(MainActivity));
            StartActivity(mainActivity);
        }

       
    }
}
