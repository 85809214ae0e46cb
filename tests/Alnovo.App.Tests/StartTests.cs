/*
 * Boots the simulated phone with a brand name and a data directory, then checks the start-up
 * screen text and colours, permission prompts, push token upload and theme switching. Tests that
 * pass the same data directory to two boots check what the first start leaves behind for the
 * second.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Android.App;
using Plugin.FirebasePushNotification;
using Xamarin.Forms;
using Xunit;

namespace Alnovo.App.Tests
{
    public class StartTests
    {
        [Fact]
        public void Prinevo_shows_its_splash_then_its_welcome_in_its_brand_colours()
        {
            using var phone = new Device.Phone();
            // The value is discarded; the read is kept only for what reading the property does.
            _ = TestApp.Host;
            // Boot returns the log so far, which must name the splash activity and its layout.
            Assert.Contains("[SplashActivity layout=activity_splash]", phone.Boot("prinevo", TestApp.NewDataDir()));

            var screen = phone.WaitForApp();

            Assert.Contains("label: Welcome to Si Client Hub", screen);
            // The theme and status bar colour are matched as exact strings, and the button colour
            // as an exact Color from its hex form.
            Assert.Contains("[MainActivity theme=MainThemeLight statusbar=#FFA00026]", screen);
            var register = phone.Find<Button>("Register this device", b => b.Text);
            Assert.Equal(Color.FromHex("#D50032"), register.BackgroundColor);
        }

        [Fact]
        public void The_app_starts_on_its_welcome_while_the_portal_cannot_be_reached()
        {
            // Port 0 makes the system pick a free port, and stopping the listener leaves nothing
            // there. The host setting therefore points at a port that refuses connections.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            Environment.SetEnvironmentVariable("ALNOVO_HOST", $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/");
            closed.Stop();
            try
            {
                using var phone = new Device.Phone();
                phone.Boot("prinevo", TestApp.NewDataDir());
                Assert.Contains("label: Welcome to Si Client Hub", phone.WaitForApp());
            }
            finally
            {
                // The discarded read sits in finally so it runs even when the assertion above
                // fails.
                _ = TestApp.Host;
            }
        }

        [Fact]
        public void Jaltenia_starts_on_its_own_welcome()
        {
            using var phone = TestApp.Start("jaltenia");

            Assert.Contains("label: Welcome to Bentley Synevan", phone.Screen());
        }

        [Fact]
        public void Camera_and_storage_permissions_are_asked_on_the_first_start_only()
        {
            var data = TestApp.NewDataDir();
            using (var phone = new Device.Phone())
            {
                phone.Boot("prinevo", data);
                // The prompt is reported with its result (granted) in the screen text.
                Assert.Contains("permissions asked: android.permission.CAMERA android.permission.WRITE_EXTERNAL_STORAGE (granted)", phone.WaitForApp());
            }
            using (var phone = new Device.Phone())
            {
                phone.Boot("prinevo", data);
                // The second boot on the same data directory shows no prompt, so whatever marks
                // the first start is kept in that directory.
                Assert.DoesNotContain("permissions asked", phone.WaitForApp());
            }
        }

        [Fact]
        public void The_push_token_reaches_the_portal_for_the_registered_user_at_start_and_when_refreshed()
        {
            var data = TestApp.NewDataDir();
            using (var phone = TestApp.Start(data: data))
            {
                // The log is scanned under its lock; before any registration there is no user, so
                // the token refresh is only logged.
                lock (AndroidOs.Log) Assert.Contains("I/Alnovo: Cannot refresh push notification token, current user is not set", AndroidOs.Log);
                TestApp.RegisterAlice(phone);
            }
            // The push service has no token for the app, so it makes a new one at the next start.
            File.Delete(Path.Combine(data, "push_token"));

            using (var phone = TestApp.Start(data: data))
            {
                // The token stored for alice's device must equal the one the push library
                // currently holds.
                Assert.Contains(TestApp.Portal.DevicesOf("alice"), d => d.PushNotificationToken == CrossFirebasePushNotification.Current.Token);

                // Initialising the push manager again on the looper triggers another token
                // handling; WaitIdle lets that work finish before the portal is checked.
                phone.Looper.Run(() => FirebasePushNotificationManager.Initialize(Android.App.Application.Context, true));
                phone.WaitIdle();
                Assert.Contains(TestApp.Portal.DevicesOf("alice"), d => d.PushNotificationToken == CrossFirebasePushNotification.Current.Token);
            }
        }

        [Fact]
        public void Theme_change_reaches_the_activity()
        {
            using var phone = TestApp.Start();

            Assert.Contains("theme=MainThemeDark statusbar=#FF000000", phone.Run("theme dark"));
            Assert.Contains("theme=MainThemeLight statusbar=#FFA00026", phone.Run("theme light"));
        }
    }
}
