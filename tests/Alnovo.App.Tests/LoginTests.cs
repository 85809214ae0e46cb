using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Alnovo.App.PCL.Interfaces;
using Xamarin.Forms;
using Xunit;

namespace Alnovo.App.Tests
{
    public class LoginTests
    {
        [Fact]
        public void Registered_user_logs_in_with_the_pin_after_a_restart_and_a_wrong_pin_is_refused()
        {
            var data = TestApp.NewDataDir();
            using (var phone = TestApp.Start(data: data))
            {
                Assert.Contains("web: " + TestApp.Host + "Account/ClientDefault", TestApp.RegisterAlice(phone, "135790"));
            }

            using (var phone = TestApp.Start(data: data))
            {
                // Six circles match the six digits of 135790, since the portal returns the PIN
                // length with the login reference.
                Assert.Contains("label: ○○○○○○", phone.Screen());

                // A wrong PIN fails the portal's check against a SHA-256 of the login reference
                // and PIN, so the circles stay and no web view opens.
                var wrong = TestApp.EnterPin(phone, "135791");
                Assert.Contains("label: ○○○○○○", wrong);
                Assert.DoesNotContain("web:", wrong);

                Assert.Contains("web: " + TestApp.Host + "Account/ClientDefault", TestApp.EnterPin(phone, "135790"));
            }
        }

        [Fact]
        public void A_device_the_portal_knows_is_registered_again_and_the_previous_pin_logs_in()
        {
            var data = TestApp.NewDataDir();
            using (var phone = TestApp.Start(data: data)) TestApp.RegisterAlice(phone, "246802");
            // The app's data is gone, as after a reinstall; the device id stays.
            File.Delete(Path.Combine(data, "PropertyStore.json"));

            using (var phone = TestApp.Start(data: data))
            {
                // The portal finds the registration with alice's account and the same DeviceId and
                // hands back its login reference, so the PIN hash stored for it still applies.
                Assert.Contains("This device has been re-registered and you may now log on with your previous pin.", TestApp.LogInAsAlice(phone));
                phone.Run("answer OK");

                Assert.Contains("web: " + TestApp.Host + "Account/ClientDefault", TestApp.EnterPin(phone, "246802"));
            }
        }

        /// <summary>
        /// With this setting, 'Register this device' leads to the registration pin and confirmation
        /// code entries, which the test below fills in.
        /// </summary>
        public class PinLoginSettings : Alnovo.App.App.Prinevo.Droid.Settings
        {
            public override bool UsePinLogin => true;
        }

        [Fact]
        public async Task Pin_registration_from_the_dashboard_registers_the_device()
        {
            // Hooked to Forms.Initialized so the override is in place when the app starts inside
            // TestApp.Start; the finally removes the handler so later tests keep the default
            // settings.
            Action usePinLogin = () => DependencyService.Register<ISettings, PinLoginSettings>();
            Xamarin.Forms.Forms.Initialized += usePinLogin;
            try
            {
                using var phone = TestApp.Start();
                phone.Run("tap Register this device");
                var codes = await PortalTests.Post("Account/RegisterNewDevice", new { Username = "alice" });
                phone.Run("type registrationPinEntry " + PortalTests.Get(codes, "RegistrationPin"));
                // The portal looks for an unused pending device whose registration pin and
                // confirmation code both match, so a wrong confirmation code alone is refused.
                phone.Run("type confirmationCodeEntry 000000");
                Assert.Contains("label: The registration pin or confirmation code is incorrect.", phone.Run("tap Next"));

                phone.Run("type registrationPinEntry " + PortalTests.Get(codes, "RegistrationPin"));
                phone.Run("type confirmationCodeEntry " + PortalTests.Get(codes, "ConfirmationCode"));
                // The nine-digit response code is read from its label; the pattern needs the
                // newline after the digits.
                var responseCode = Regex.Match(phone.Run("tap Next"), @"label: (\d{9})\n").Groups[1].Value;
                // The response code has not yet been entered on the dashboard, so Continue stops
                // here with this alert.
                Assert.Contains("Please ensure you have entered the response code into Si Client Hub in your browser.", phone.Run("tap Continue"));
                phone.Run("answer OK");

                // Marks the pending device as entered, which the portal's RegisterDevice requires
                // together with the matching login reference and response code.
                await PortalTests.Post("Account/EnterResponseCode", new { ResponseCode = responseCode });
                Assert.Contains("entry newPinEntry", phone.Run("tap Continue"));
                // Seven digits, inside the portal's rule of 6 to 10 digits.
                phone.Run("type newPinEntry 8642097");
                phone.Run("type confirmPinEntry 8642097");
                Assert.Contains("web: " + TestApp.Host + "Account/ClientDefault", phone.Run("tap Register"));
            }
            finally
            {
                Xamarin.Forms.Forms.Initialized -= usePinLogin;
            }
        }

        [Fact]
        public void Memorable_word_letters_are_asked_again_when_wrong_and_lead_to_the_pin_when_right()
        {
            using var phone = TestApp.Start();
            phone.Run("tap Register this device");
            phone.Run("type usernameEntry bob");
            phone.Run("type passwordEntry bob-pass-1");
            phone.Run("tap Log in");
            // A wrong answer makes the portal drop the challenge and issue a new one with fresh
            // positions, so the right letters must be read from the new screen.
            foreach (var i in new[] { 1, 2, 3 }) phone.Run($"type mfaChar{i}Entry q");
            var again = phone.Run("tap Continue");
            Assert.Contains("label: Your memorable word details are incorrect", again);

            // Positions are one-based: a label "2nd" gives 2, and "harbour"[2 - 1] is 'a'.
            var positions = Regex.Matches(again, @"label: (\d)(st|nd|rd|th)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            Assert.Equal(3, positions.Length);
            for (var i = 0; i < 3; i++) phone.Run($"type mfaChar{i + 1}Entry " + "harbour"[positions[i] - 1]);
            var register = phone.Run("tap Continue");

            Assert.Contains("entry newPinEntry", register);
            Assert.Contains("label: 2/2", register);
        }

        [Fact]
        public void Authenticator_code_leads_to_the_pin()
        {
            using var phone = TestApp.Start();
            phone.Run("tap Register this device");
            phone.Run("type usernameEntry carol");
            phone.Run("type passwordEntry carol-pass-1");
            Assert.Contains("entry authenticatorCodeEntry", phone.Run("tap Log in"));

            // The portal also accepts the step before and after this one, so crossing a 30 second
            // boundary before the check still passes.
            phone.Run("type authenticatorCodeEntry " + Portal.PortalServer.Totp("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30));
            phone.Run("tap Continue");
            phone.Run("type newPinEntry 4455667");
            phone.Run("type confirmPinEntry 4455667");

            Assert.Contains("web: " + TestApp.Host + "Account/ClientDefault", phone.Run("tap Register"));
        }

        [Fact]
        public void Wrong_password_and_an_unreachable_portal_are_shown()
        {
            using var phone = TestApp.Start();
            phone.Run("tap Register this device");
            phone.Run("type usernameEntry alice");
            phone.Run("type passwordEntry nope-nope");
            var refused = phone.Run("tap Log in");
            Assert.Contains("label: Your username or password is incorrect.", refused);
            // The refused password entry is shown empty, which is why the test types it again
            // below.
            Assert.Contains("entry passwordEntry: \n", refused);

            phone.Run("type passwordEntry alice-pass-1");
            try
            {
                // Points the app at a local address where the test expects no server, for this one
                // tap only.
                Environment.SetEnvironmentVariable("ALNOVO_HOST", "http://127.0.0.1:9/");
                Assert.Contains("label: We are unable to communicate with the application server at this time.", phone.Run("tap Log in"));
            }
            finally
            {
                _ = TestApp.Host;
            }
        }

        [Fact]
        public void Accounts_are_removed_and_added_from_the_pin_screen()
        {
            using var phone = TestApp.Start();
            TestApp.RegisterAlice(phone);
            phone.Run("back");
            phone.Run("tap Log in again");

            Assert.Contains("alert: Register user", phone.Run("tap Add user"));
            Assert.Contains("entry usernameEntry", phone.Run("answer OK"));
            phone.Run("tap Cancel");

            Assert.Contains("label: Alice Able", phone.Screen());
            // Alice Able is the client name the portal returns for alice's registration.
            Assert.Contains("alert: Remove user Are you sure you wish to remove 'Alice Able'.", phone.Run("tap Delete"));
            var start = phone.Run("answer OK");
            Assert.Contains("label: Welcome to Si Client Hub", start);
            Assert.DoesNotContain("Alice Able", start);
        }

        [Fact]
        public void Five_taps_on_the_header_send_the_log()
        {
            using var phone = TestApp.Start();
            string screen = null;
            // Each tap goes to the header text; the alert is taken from the screen after the
            // fifth.
            for (var i = 0; i < 5; i++) screen = phone.Run("tap Si Client Hub");

            Assert.Contains("alert: Log sent.", screen);
            // The portal's LogAudit appends each posted Message to this file, so the app's log
            // text is found there.
            var log = File.ReadAllText(TestApp.AuditLog);
            Assert.Contains("Log for Si Client Hub app:", log);
            Assert.Contains("INFO PushNotificationToken received: ", log);
        }
    }
}
