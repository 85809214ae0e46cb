using System;
using Alnovo.App.PCL.ViewModels;
using Xamarin.Forms;

namespace Alnovo.App.PCL.Interfaces
{
    /// <summary>
    /// Device identity and biometric capabilities supplied by each platform. HasFingerprintSecurity
    /// and HasFacialRecognitionSecurity split HasHardwareSecurity by kind, and
    /// HardwareSecurityObject runs the checks. The ISettings flags AllowFingerprintLogin and
    /// AllowFacialRecognitionLogin are separate from these capability values.
    /// </summary>
    public interface IDeviceInfo
    {
        /// <value>The identifier.</value>
        string Id { get; }

        /// <summary>
        /// Gets the model.
        /// </summary>
        /// <value>The model.</value>
        string Model { get; }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        string Version { get; }

        /// <summary>
        /// Gets the platform.
        /// </summary>
        /// <value>The platform.</value>
        string Platform { get; }

        /// <summary>
        /// Applications the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        string ApplicationId { get; }

        /// <summary>
        /// Sets the badge count.
        /// </summary>
        /// <param name="count">Count.</param>
        void SetBadgeCount(int count);

        /// <summary>
        /// Returns True is the device has hardware security support.
        /// </summary>
        bool HasHardwareSecurity { get; }

        /// <summary>
        /// Returns True is the device has hardware security support in the form of
        /// Fingerprint only, and not Face.
        /// </summary>
        bool HasFingerprintSecurity { get; }

        /// <summary>
        /// Returns True is the device has hardware security support of the Face variety.
        /// </summary>
        bool HasFacialRecognitionSecurity { get; }

        /// <summary>
        /// Exposes an instance of the native device, which implements IHardwareSecurity, for working with
        /// device-related security issues (fingerprint / face).
        /// </summary>
        /// <value>The hardware security object.</value>
        IHardwareSecurity HardwareSecurityObject { get; }
    }
}
