using Xamarin.Forms;

namespace Alnovo.App.PCL.Interfaces
{
    /// <summary>
    /// The settings that will get overriden by an extended project that customizes things.
    /// </summary>
    public interface ISettings
    {
        /// <summary>
        /// Gets the host (as a string) to which we'll be sending custom requests to.  Note that this
        /// will be the base host.
        /// </summary>
        /// <value>The host.</value>
        string Host { get; }

        /// <summary>
        /// The name of the service, the name that will be logged.
        /// </summary>
        /// <value>The name of the service.</value>
        string ServiceName { get; }

        /// <summary>
        /// Whether to use PIN-based login
        /// </summary>
        /// <value><c>true</c> if PIN logins should be used; otherwise, <c>false</c>.</value>
        bool UsePinLogin { get; }

        /// <summary>
        /// Whether to use fingerprint login.
        /// </summary>
        /// <value><c>true</c> if fingerprints should be used; otherwise, <c>false</c>.</value>
        bool AllowFingerprintLogin { get; }

        /// <summary>
        /// Gets a value indicating whether to use facial recognition login.
        /// </summary>
        /// <value><c>true</c> if facial recognition should be used; otherwise, <c>false</c>.</value>
        bool AllowFacialRecognitionLogin { get; }

        /// <summary>
        /// Gets a value indicating whether to limit to one user for biometrics in the app.
        /// </summary>
        /// <value><c>true</c> if biometrics should be limited to one user in the app; otherwise, <c>false</c>.</value>
        bool LimitToOneUserForBiometrics { get; }
        
        /// <summary>
        /// Gets application-level resources for styling...
        /// </summary>
        /// <value>The app resources.</value>
        ResourceDictionary Resources { get; }
    }
}
