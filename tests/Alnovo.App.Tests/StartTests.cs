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
            _ = TestApp.Host;
            Assert.Contains("[SplashActivity layout=activity_splash]", phone.Boot("prinevo", TestApp.NewDataDir()));

            var screen = phone.WaitForApp();

            Assert.Contains("label: Welcome to Si Client Hub", screen);
            Assert.Contains("[MainActivity theme=MainThemeLight statusbar=#FFA00026]", screen);
            var register = phone.Find<Button>("Register this device", b => b.Text);
            Assert.Equal(Color.FromHex("#D50032"), register.BackgroundColor);
        }

        [Fact]
        public void Jaltenia_starts_on_its_own_welcome()
        {
            using var phone = TestApp.Start("jaltenia");

            Assert.Contains("label: Welcome to Bentley Synevan", phone.Screen());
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
