/*
 * Supplies this Android build's branding settings (the service host, the display name, and a
 * dictionary of label and button styles), each overriding a member of DefaultSettings. The
 * assembly attribute registers the class with the Xamarin.Forms DependencyService, so shared code
 * can resolve it through DependencyService.
 */
using Xamarin.Forms;

[assembly: Dependency(typeof(Alnovo.App.App.Prinevo.Droid.Settings))]

namespace Alnovo.App.App.Prinevo.Droid
{
    public class Settings : Alnovo.App.PCL.Core.DefaultSettings
    {
        /// <summary>
        /// When the ALNOVO_HOST environment variable is set, it replaces the built-in portal
        /// address; the fallback applies only when the variable is absent.
        /// </summary>
        public override string Host => System.Environment.GetEnvironmentVariable("ALNOVO_HOST") ?? "https://client.portal.example/";
        public override string ServiceName => "Si Client Hub";
        public override ResourceDictionary Resources
        {
            get
            {
                // Each read of the property builds a new dictionary, so a caller that changes the
                // result does not affect later reads.
                var resources = new ResourceDictionary();
                // This style is added without a key, so it is implicit and applies to every Label
                // in scope that sets no Style of its own; the keyed entries below apply only where
                // they are referenced by name.
                resources.Add(new Style(typeof(Label))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Label.TextColorProperty,
                            Value = GetAppThemeBinding("#D50032", "White")
                        }
                    }
                });
                resources.Add("brandButton", new Style(typeof(Button))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = VisualElement.BackgroundColorProperty,
                            Value = GetAppThemeBinding("#D50032", "Black")
                        }
                    }
                });
                resources.Add("brandLabel", new Style(typeof(Label))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Label.TextColorProperty,
                            Value = GetAppThemeBinding("#D50032", "White")
                        }
                    }
                });
                resources.Add("headerLabel", new Style(typeof(Label))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Label.TextColorProperty,
                            Value = GetAppThemeBinding("#D50032", "White")
                        }
                    }
                });

                return resources;
            }
        }
    }
}
