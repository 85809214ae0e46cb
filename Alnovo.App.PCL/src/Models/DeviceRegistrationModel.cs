/*
 * Holds the fields sent for device registration: credentials, MFA answers, PINs and device
 * details. The device details come from the platform's IDeviceInfo service when the model is
 * built. Only Background raises PropertyChanged, and it is kept out of JSON.
 */
using Alnovo.App.PCL.Interfaces;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace Alnovo.App.PCL.Models
{
    public class DeviceRegistrationModel : INotifyPropertyChanged
    {
        private Color background = Color.White;

        /// <summary>
        /// Requires an IDeviceInfo implementation registered with DependencyService; if none is
        /// registered, reading its properties fails. Values over the length limits are cut (Id and
        /// ApplicationId to 255 characters, Platform and Model to 20), and null or empty values
        /// pass through unchanged.
        /// </summary>
        public DeviceRegistrationModel()
        {
            var deviceInfo = DependencyService.Get<IDeviceInfo>();

            DeviceId = deviceInfo.Id;
            if (!string.IsNullOrEmpty(DeviceId) && DeviceId.Length > 255)
                DeviceId = DeviceId.Substring(0, 255);

            Platform = deviceInfo.Platform;
            if (!string.IsNullOrEmpty(Platform) && Platform.Length > 20)
                Platform = Platform.Substring(0, 20);

            Model = deviceInfo.Model;
            if (!string.IsNullOrEmpty(Model) && Model.Length > 20)
                Model = Model.Substring(0, 20);

            ApplicationId = deviceInfo.ApplicationId;
            if (!string.IsNullOrEmpty(ApplicationId) && ApplicationId.Length > 255)
                ApplicationId = ApplicationId.Substring(0, 255);
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public string MfaType { get; set; }
        public string MfaToken { get; set; }
        public List<int> LetterPositions { get; set; }
        public string MfaResponse { get; set; }
        public string RegistrationPin { get; set; }
        public string ConfirmationCode { get; set; }
        public string ResponseCode { get; set; }
        public string Platform { get; set; }
        public string Description { get; set; }
        public string Model { get; set; }
        public string DeviceId { get; set; }
        public string PushNotificationToken { get; set; }
        public string LoginRef { get; set; }
        public string ApplicationId { get; set; }
        public string Pin { get; set; }

        /// <summary>
        /// The PIN prefix encodes the biometric kind. Any "ufs" or "ufr" PIN also counts as
        /// biometric, since both start with "uf".
        /// </summary>
        public bool IsPinBiometric => Pin != null && Pin.StartsWith("uf");
        public bool IsPinBiometricFingerprint => Pin != null && Pin.StartsWith("ufs");
        public bool IsPinBiometricFace => Pin != null && Pin.StartsWith("ufr");

        public string Error { get; set; }
        public string ClientName { get; set; }

        public int PinLength { get; set; }

        // Not on Json
        [JsonIgnore]
        public Color Background
        {
            get { return background; }
            set
            {
                // The event fires only when the colour actually changes, so setting the same value
                // raises nothing.
                if (value != background)
                {
                    background = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Background"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
