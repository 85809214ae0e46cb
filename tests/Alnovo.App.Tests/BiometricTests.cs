using Xunit;

namespace Alnovo.App.Tests
{
    public class BiometricTests
    {
        /// <summary>
        /// Returns the screen shown after tapping Register with 246802 typed twice; the steps
        /// assume Log in goes straight to the PIN entries, with no second-factor screen for alice.
        /// </summary>
        static string RegisterUpToBiometrics(Device.Phone phone)
        {
            phone.Run("tap Register this device");
            phone.Run("type usernameEntry alice");
            phone.Run("type passwordEntry alice-pass-1");
            phone.Run("tap Log in");
            phone.Run("type newPinEntry 246802");
            phone.Run("type confirmPinEntry 246802");
            return phone.Run("tap Register");
        }

        [Fact]
        public void Fingerprint_enrolled_at_registration_logs_in_after_a_restart()
        {
            var data = TestApp.NewDataDir();
            // The first phone is disposed before the second starts on the same directory, so the
            // second phone's screen comes only from the saved registration.
            using (var phone = TestApp.Start(data: data, fingerprint: true))
            {
                Assert.Contains("button: Use fingerprint", RegisterUpToBiometrics(phone));
                Assert.Contains("biometric prompt: Fingerprint login", phone.Run("tap Use fingerprint"));
                Assert.Contains("web: " + TestApp.Host + "Account/ClientDefault", phone.Run("fingerprint ok"));
            }

            using (var phone = TestApp.Start(data: data, fingerprint: true))
            {
                var pinScreen = phone.Screen();
                Assert.Contains("biometric prompt: Fingerprint login", pinScreen);
                Assert.Contains("button: Remove secure login", pinScreen);
                Assert.Contains("web: " + TestApp.Host + "Account/ClientDefault", phone.Run("fingerprint ok"));
            }
        }

        [Fact]
        public void Face_not_recognised_ends_the_check_and_registration_goes_on_without_it()
        {
            using var phone = TestApp.Start(face: true);
            Assert.Contains("button: Use face recognition", RegisterUpToBiometrics(phone));
            Assert.Contains("biometric prompt: Face login", phone.Run("tap Use face recognition"));

            // After the failed scan, both the prompt and the progress text must be gone, leaving
            // only the way to go on without biometrics.
            var failed = phone.Run("face fail");
            Assert.DoesNotContain("biometric prompt", failed);
            Assert.DoesNotContain("Performing face check", failed);
            Assert.Contains("button: Continue without", failed);

            Assert.Contains("web: " + TestApp.Host + "Account/ClientDefault", phone.Run("tap Continue without"));
        }
    }
}
