/*
 * Drives the registered app's web view through text commands on the simulated phone, such as open,
 * push, navigate, result, share, back and tap, and checks the screen text each returns. LoggedIn
 * starts the app, on a given data directory when one is passed, and registers alice, so each test
 * begins on the portal's home page. The tests cover deep links and notifications, downloads saved
 * through a document picker, links opened outside the app, and a shared PDF passed to the upload
 * page after PIN login. They also cover full-screen video, camera photos and their deletion, web
 * camera permission by origin, and the PIN keypad control.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Alnovo.App.PCL.Controls;
using Alnovo.App.PCL.Interfaces;
using Xamarin.Forms;
using Xunit;

namespace Alnovo.App.Tests
{
    /// <summary>The portal in the web view, after alice has registered.</summary>
    public class WebHostTests
    {
        /// <summary>
        /// The phone is returned undisposed; callers own it and dispose it with using.
        /// </summary>
        static Device.Phone LoggedIn(string data = null)
        {
            var phone = TestApp.Start(data: data);
            TestApp.RegisterAlice(phone);
            return phone;
        }

        [Fact]
        public void Links_from_outside_and_notifications_open_in_the_web_view()
        {
            using var phone = LoggedIn();
            Assert.Contains("web: https://client.portal.example/Home/Messaging/5", phone.Run("open https://client.portal.example/Home/Messaging/5"));

            Assert.Contains("notification: Hello: You have a new message", phone.Run("push ApplicationUrl=https://client.portal.example/Home/Messaging/7 title=Hello body=You have a new message"));
            var opened = phone.Run("notification");
            Assert.Contains("web: https://client.portal.example/Home/Messaging/7", opened);
            // Opening the notification clears it from the screen.
            Assert.DoesNotContain("notification:", opened);

            // Back returns to the page opened from the link before the notification arrived.
            Assert.Contains("web: https://client.portal.example/Home/Messaging/5", phone.Run("back"));
        }

        [Fact]
        public void A_download_is_saved_where_the_user_picks()
        {
            using var phone = LoggedIn();
            // The request for id 99 opens no picker.
            Assert.DoesNotContain("waiting for", phone.Run($"navigate {TestApp.Host}Documents/Download?id=99&download=true"));

            // With id 1 and the flag written in upper case, a create-document picker opens for
            // statement.pdf as a PDF.
            Assert.Contains("waiting for: android.intent.action.CREATE_DOCUMENT statement.pdf application/pdf", phone.Run($"navigate {TestApp.Host}Documents/Download?id=1&DOWNLOAD=TRUE"));
            // Answering the picker with a content URI writes the download under the phone's
            // Documents folder. The file is compared byte for byte with the portal's copy.
            phone.Run("result ok content://com.android.externalstorage.documents/Documents/saved.pdf");

            Assert.Equal(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(Portal.PortalServer).Assembly.Location), "documents", "statement.pdf")),
                File.ReadAllBytes(Path.Combine(Android.App.AndroidOs.DataDir, "Documents", "saved.pdf")));

            // Text that is not base64 keeps its accented characters.
            phone.Looper.Run(() => DependencyService.Get<ISaveDownloadSomewhere>().SaveMe("note.txt", "text/plain", false, "caf%C3%A9"));
            // "%C3%A9" is the percent-encoded UTF-8 form of é, so the saved file reads back as
            // "café" only when it is decoded and written as UTF-8.
            phone.Run("result ok content://com.android.externalstorage.documents/Documents/note.txt");
            Assert.Equal("café", File.ReadAllText(Path.Combine(Android.App.AndroidOs.DataDir, "Documents", "note.txt")));
        }

        [Fact]
        public void Documents_and_external_access_open_outside_the_app()
        {
            using var phone = LoggedIn();
            // A PDF link on another host, with an upper-case extension, opens outside while the
            // web view stays on the portal's home page.
            var pdf = phone.Run("navigate https://elsewhere.example/files/Guide.PDF");
            Assert.Contains("opened outside: https://elsewhere.example/files/Guide.PDF", pdf);
            Assert.Contains("web: " + TestApp.Host + "Account/ClientDefault", pdf);

            var external = phone.Run($"navigate {TestApp.Host}Home/ExternalAccess?id=3");
            // The external link goes out with a 32-hex-digit token appended. The added newline
            // lets the pattern require the URL to end right after the token.
            Assert.Matches(@"opened outside: http://127\.0\.0\.1:\d+/Home/ExternalAccess\?id=3&token=[0-9a-f]{32}\n", external + "\n");

            // The screen still answers while the token is on its way.
            var slow = new TcpListener(IPAddress.Loopback, 0);
            // This listener accepts the token request but does not reply until the test writes a
            // response, so the fetch is held open.
            slow.Start();
            var port = ((IPEndPoint)slow.LocalEndpoint).Port;
            phone.Looper.Enqueue(() => phone.WebView().FollowLink($"http://127.0.0.1:{port}/Home/ExternalAccess?id=4"));
            using (var client = slow.AcceptTcpClient())
            {
                var stream = client.GetStream();
                // Reading the request first ensures the app is already waiting for the reply. The
                // screen must still answer within 5000 ms, so the fetch does not block the looper.
                stream.Read(new byte[4096], 0, 4096);
                Assert.True(Task.Run(() => phone.Screen()).Wait(5000));
                // Content-Length 15 is the byte count of {"token":"abc"}, and the token is then
                // appended to the link as given.
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 15\r\nConnection: close\r\n\r\n{\"token\":\"abc\"}"));
                phone.WaitIdle();
            }
            slow.Stop();
            Assert.Contains($"opened outside: http://127.0.0.1:{port}/Home/ExternalAccess?id=4&token=abc", phone.Screen());
        }

        [Fact]
        public void A_shared_pdf_is_handed_to_the_upload_page_after_login()
        {
            var data = TestApp.NewDataDir();
            using var phone = LoggedIn(data);
            // Back leaves the portal for the login screen before anything is shared.
            phone.Run("back");

            var big = Path.Combine(data, "big.pdf");
            // 4 × 1048576 = 4194304, so 4194305 bytes is one byte past the 4MB limit the alert
            // names.
            File.WriteAllBytes(big, new byte[4194305]);
            Assert.Contains("alert: Document Save This document can't be saved as it exceeds the maximum file size of 4MB", phone.Run("share " + big));
            phone.Run("answer Ok");

            var small = Path.Combine(data, "letter.pdf");
            // These four bytes encode to the eight base64 characters, with padding, that appear as
            // FileContent in the page script.
            File.WriteAllBytes(small, new byte[] { 37, 80, 68, 70 });
            phone.Run("share " + small);
            phone.Run("tap Log in again");
            var upload = TestApp.EnterPin(phone, "123456");
            Assert.Contains("web: " + TestApp.Host + "Documents/Documents/Upload", upload);
            Assert.Contains("page script: (function() {if (_mi_shared_file) { _mi_shared_file = {\"FileName\":\"letter.pdf\",\"FileContent\":\"JVBERg==\"", upload);
            // A fresh loader finds no shared file, so the file is cleared once it has been handed
            // to the page.
            Assert.Null(new Alnovo.App.Lib.Android.Services.SharedFileLoader().SharedFile);
        }

        [Fact]
        public void A_video_goes_full_screen_and_back()
        {
            using var phone = LoggedIn();

            Assert.Contains("full screen view", phone.Run("video full"));
            Assert.Contains("web: " + TestApp.Host + "Account/ClientDefault", phone.Run("video exit"));
        }

        [Fact]
        public void A_camera_photo_goes_to_the_page_and_is_deleted_when_the_login_screen_shows()
        {
            using var phone = LoggedIn();
            Assert.Contains("waiting for: android.intent.action.CHOOSER Image Chooser", phone.Run("choosefile multiple"));
            // The chosen photo gets a content URI under the app's Pictures folder with an mi_IMG_
            // prefix, and PathOf maps that URI back to a file path.
            var chosen = Regex.Match(phone.Run("result ok"), @"page got files: (content://com\.alnovo\.prinevo\.provider/sdcard/Android/data/com\.alnovo\.prinevo/files/Pictures/mi_IMG_\S+)");
            Assert.True(chosen.Success);
            var photo = Android.App.AndroidOs.PathOf(Android.Net.Uri.Parse(chosen.Groups[1].Value));
            Assert.True(File.Exists(photo));

            Assert.Contains("button: Log in again", phone.Run("back"));
            // Going back to the login screen deletes the photo file.
            Assert.False(File.Exists(photo));
        }

        [Fact]
        public void Only_the_portal_s_pages_get_the_camera()
        {
            using var phone = LoggedIn();
            var chrome = phone.WebView().ChromeClient;
            var resources = new[] { "android.webkit.resource.VIDEO_CAPTURE" };
            var portal = new Android.Webkit.PermissionRequest(Android.Net.Uri.Parse(TestApp.Host), resources);
            var elsewhere = new Android.Webkit.PermissionRequest(Android.Net.Uri.Parse("https://elsewhere.example/"), resources);
            phone.Looper.Run(() => { chrome.OnPermissionRequest(portal); chrome.OnPermissionRequest(elsewhere); });

            // The portal origin is granted exactly the requested resources. The other origin is
            // denied and granted nothing.
            Assert.Equal(resources, portal.Granted);
            Assert.Null(elsewhere.Granted);
            Assert.True(elsewhere.Denied);
        }

        [Fact]
        public void The_keypad_reports_presses_and_draws_round_buttons()
        {
            var data = TestApp.NewDataDir();
            // The first phone registers and is disposed at once, so the second start on the same
            // data opens on the PIN keypad.
            using (var first = LoggedIn(data)) { }
            using var phone = TestApp.Start(data: data);
            var one = phone.Page.FindByName<CircleView>("circleButton_1");
            var events = "";
            one.Pressed += (s, e) => events += "pressed ";
            one.Released += (s, e) => events += "released";

            // One tap fills the first of six PIN dots and raises Pressed, then Released.
            Assert.Contains("label: ●○○○○○", phone.Run("tap circleButton_1"));
            Assert.Equal("pressed released", events);

            var renderer = (Android.Views.ViewGroup)phone.FormsActivity.Renderers[one].View;
            Android.Graphics.Canvas canvas = null;
            phone.Looper.Run(() => canvas = renderer.Draw());
            // The button is drawn as a fill and then a stroke of the same circle. A width-6 stroke
            // on radius 102 reaches 3 units past it, to 105, the distance from the centre at
            // 105,105 to the view's edge.
            Assert.Equal(new[] { "Fill circle (105,105) r=102 #FFFFFFFF", "Stroke circle (105,105) r=102 #FFDDDDDD width=6" }, canvas.Drawn);
        }
    }
}
