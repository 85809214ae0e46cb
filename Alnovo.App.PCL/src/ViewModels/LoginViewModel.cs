using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Alnovo.App.PCL.Helpers;
using Alnovo.App.PCL.Interfaces;
using Alnovo.App.PCL.Models;
using Alnovo.App.PCL.Core;
using Alnovo.App.PCL.Logging;
using Alnovo.App.PCL.FileSharing;
using Xamarin.Forms;
using Alnovo.App.PCL.DeepLinking;

namespace Alnovo.App.PCL.ViewModels
{
    public class LoginViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Start of the current one-minute window in which SendLog counts taps. It is null until
        /// the first tap, and SendLog restarts it once it is more than a minute old.
        /// </summary>
        private DateTime? sendLogCommandReceived;
        /// <summary>
        /// Taps counted inside the current window. A fifth tap uploads the log, and the count goes
        /// back to zero both when the upload starts and when it ends.
        /// </summary>
        private int sendLogCommandCount;
        /// <summary>
        /// True while a log upload is awaited. Any tap during that time restarts the window and
        /// counts one, so a second upload cannot start from it.
        /// </summary>
        private bool isSending;

        /// <summary>
        /// The platform biometric service, taken from IDeviceInfo in the constructor.
        /// PerformSecureVerification starts checks on it, and UserIsVerified or UserIsNotVerified
        /// carry the result back into this view model.
        /// </summary>
        protected IHardwareSecurity hardwareSecurity;
        /// <summary>
        /// UTC time at which the current hardware check began. It is null when no check is running,
        /// and CancelSecureVerification resets it.
        /// </summary>
        protected DateTime? hardwareSecurityStarted;
        /// <summary>
        /// The kind of check a new registration would use. SetBiometricOptions sets it only when it
        /// shows an option, otherwise the earlier value stays, and UserIsVerified reads it to
        /// choose between UseFaceId and UseTouchId.
        /// </summary>
        private HardwareSecurityLevel hardwareSecurityCapability;
        private readonly ISettings settings;
        private readonly IDeviceInfo deviceInfo;
        /// <summary>
        /// Domain list fetched from the server and passed to each web-view initialiser. It stays
        /// null if the fetch in the constructor throws.
        /// </summary>
        private List<string> internalDomains;
        private bool isBiometricsActive;
        /// <summary>
        /// On/off switch shared by the four biometric button handlers: when true they cancel the
        /// running check, when false they start one. Its setter raises no change notification.
        /// </summary>
        public bool IsBiometricsActive
        {
            get { return isBiometricsActive; }
            set { isBiometricsActive = value; }
        }

        private bool biometricUserIsRegistered;
        private string secureLoginStatus;
        private string secureLoginStatusColor;
        private string sendLogText;
        /// <summary>
        /// Raw digits typed so far. NavigateToApp reads this field directly, so it must still hold
        /// the pin when navigation happens.
        /// </summary>
        private string pinNumber = string.Empty;
        /// <summary>
        /// Masked version of the pin for display, rebuilt by the PinNumber setter on every change.
        /// </summary>
        private string securePinNumber = string.Empty;
        /// <summary>
        /// Expected pin length of the selected user. Zero means unknown: the keypad then accepts
        /// any number of digits and a manual login button is shown.
        /// </summary>
        private int targetPinLength;
        private bool showLoginButton;
        private bool showPinScreen;
        private bool showUserLoginScreen;
        private bool showMfaScreen;
        private bool showPinLoginScreen;
        private bool showRegisterScreen;
        private bool showBiometricOptionScreen;
        private bool showFaceIdOption;
        private bool showTouchIdOption;
        private bool useFaceId;
        private bool useTouchId;
        private bool showUserScreen;
        private bool showResponseScreen;
        private bool showStartScreen;
        private bool showLoggedOut;
        private string userName = string.Empty;
        private string registrationPin = string.Empty;
        private string confirmationCode = string.Empty;
        private string responseCode = string.Empty;
        private string password = string.Empty;
        private bool isMemorableWord;
        private bool isAuthenticator;
        private string mfaChar1Label = string.Empty;
        private string mfaChar1 = string.Empty;
        private string mfaChar2Label = string.Empty;
        private string mfaChar2 = string.Empty;
        private string mfaChar3Label = string.Empty;
        private string mfaChar3 = string.Empty;
        private string authenticatorCode = string.Empty;
        private string error = string.Empty;
        private string newPin = string.Empty;
        private string confirmPin = string.Empty;
        private string description = string.Empty;
        private bool isBusy;
        /// <summary>
        /// Latest push token received through MessagingCenter. It is copied onto users when they
        /// are selected, created or re-registered, and included in each server request model.
        /// </summary>
        private string pushNotificationToken;

        /// <summary>
        /// Raised after the server rejects a pin, once the typed digits have been cleared.
        /// </summary>
        public event EventHandler ErrorEnteringPin;
        /// <summary>
        /// BiometricsStarted and BiometricsStopped mark the start and end of a hardware check, so
        /// listeners can follow IsBiometricsActive.
        /// </summary>
        public event EventHandler BiometricsStarted;
        public event EventHandler BiometricsStopped;
        /// <summary>
        /// Raised just before the register screen opens, from the user-login, MFA and pin-response
        /// flows.
        /// </summary>
        public event EventHandler AddingUser;

        /// <summary>
        /// Navigation stack onto which PushNavigationItem places the app web host after a
        /// successful login.
        /// </summary>
        private readonly INavigation navigation;

        /// <summary>
        /// The order of steps matters here. Subscriptions and commands are set up first because
        /// property setters cast commands and call ChangeCanExecute, and users are loaded before
        /// UpdateUserAssociatedProperties reads them. Settings and device info must be in place
        /// before SetBiometricOptions is called.
        /// </summary>
        public LoginViewModel(INavigation navigation)
        {
            this.navigation = navigation;
            RegisterSubscriptions();
            RegisterCommands();
            LoadUsers();
            UpdateUserAssociatedProperties();

            // Settings supply the login style (pin registration or username and password), the
            // service name used in every prompt, and the biometric permissions read by
            // SetBiometricOptions.
            settings = DependencyService.Get<ISettings>();
            UsePinLogin = settings.UsePinLogin;
            ServiceName = settings.ServiceName;
            PinLoginText = "Log in to " + ServiceName + " on your dashboard, go to the settings menu under the Me option and choose view device logins. Click the 'Register new device' button to generate a registration pin and confirmation code and enter them below (without spaces)";
            ResponseText = "Under view device logins in " + ServiceName + " click 'Continue' and enter the 9 digit reference below (without spaces) and then click 'Finish'.";
            UserLoginText = "Enter your " + ServiceName + " username and password.";
            WelcomeText = "Welcome to " + ServiceName;

            // Device info is kept in a field because SetBiometricOptions later asks it whether
            // face or fingerprint security exists.
            deviceInfo = DependencyService.Get<IDeviceInfo>();
            hardwareSecurity = deviceInfo.HardwareSecurityObject;
            hardwareSecurity.ViewModel = this;

            // SetBiometricOptions(false) allows the face or fingerprint option only while at most
            // one user is stored, because the check is Users.Count < 2.
            SetBiometricOptions(false);

            try
            {
                // RunSync blocks the constructor until the domain list arrives or the call throws.
                // In either case the screen is chosen afterwards.
                internalDomains = AsyncHelper.RunSync(async () => await GetInternalDomains());
            }
            catch (Exception ex)
            {
                // Without the portal no page counts as internal; the start screens still show.
                Logger.LogException(ex);
            }

            // Screen choice by number of stored users: with none, the start screen opens. With
            // exactly one, that user is selected and the pin screen opens. With two or more, the
            // user list opens so one can be picked.
            if (Users.Count == 0)
            {
                ShowStartScreen = true;
            }
            else
            {
                if (Users.Count == 1)
                {
                    // A token received before construction is moved onto the single user, so the
                    // web host and later requests carry the current value.
                    if (!string.IsNullOrEmpty(PushNotificationToken))
                    {
                        Users[0].PushNotificationToken = PushNotificationToken;
                    }

                    CurrentUser = Users[0];
                    // Setting TargetPinLength before clearing PinNumber lets the masked display
                    // show the right number of empty circles straight away.
                    TargetPinLength = CurrentUser.PinLength;
                    PinNumber = string.Empty;
                    ShowPinScreen = true;
                    // Biometrics are started on a later main-thread pass, after the constructor
                    // has returned and the view model has been bound.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        StartBiometrics();
                    });
                }
                else
                {
                    ShowUserScreen = true;
                }
            }
        }

        /// <summary>
        /// Recomputes state that depends on the stored users. It is called from the constructor and
        /// after every SaveUsers call.
        /// </summary>
        private void UpdateUserAssociatedProperties()
        {
            // True only when exactly one user is stored and that user has a biometric pin.
            // Example: two stored users, one of them biometric, gives false.
            BiometricUserIsRegistered = Users.Count == 1 && Users[0].IsPinBiometric;            
            // ManageAccountsText is not defined in this class. Its notification is raised here so
            // that anything bound to that name refreshes when the users change.
            OnPropertyChanged("ManageAccountsText");
        }

        public bool UsePinLogin { get; private set; }
        /// <summary>
        /// Inverse of UsePinLogin, exposed so views can bind visibility without a converter.
        /// </summary>
        public bool UseNonPinLogin
        {
            get
            {
                return !UsePinLogin;
            }
        }

        public string ServiceName { get; private set; }

        /// <summary>
        /// Each change also raises NoBiometricUserIsRegistered, because that property is derived
        /// from the same field.
        /// </summary>
        public bool BiometricUserIsRegistered
        {
            get
            {
                return biometricUserIsRegistered;
            }
            set
            {
                if (biometricUserIsRegistered != value)
                {
                    biometricUserIsRegistered = value;
                    OnPropertyChanged("BiometricUserIsRegistered");
                    OnPropertyChanged("NoBiometricUserIsRegistered");
                }
            }
        }
        public bool NoBiometricUserIsRegistered => !biometricUserIsRegistered;

        /// <summary>
        /// Step counter for the registration wizard. A biometric option adds one extra step. For
        /// example, pin login with Face ID available reads 1/4, 2/4, 3/4 and 4/4 across the
        /// pin-login, response, register and biometric screens, while username login without
        /// biometrics reads 1/2, then 2/2.
        /// </summary>
        public string StepText
        {
            get
            {
                if (ShowUserLoginScreen || ShowMfaScreen)
                {
                    // The username and MFA screens count as the same first step, so answering MFA
                    // does not advance the counter.
                    return (ShowFaceIdOption || ShowTouchIdOption) ? "1/3" : "1/2";
                }

                if (showPinLoginScreen)
                {
                    return (ShowFaceIdOption || ShowTouchIdOption) ? "1/4" : "1/3";
                }

                if (ShowResponseScreen)
                {
                    return (ShowFaceIdOption || ShowTouchIdOption) ? "2/4" : "2/3";
                }

                // On the register screen, the pin-login flow has already passed two steps (pin
                // login and response) and the username flow one.
                if (ShowRegisterScreen)
                {
                    if (UsePinLogin)
                    {
                        return (ShowFaceIdOption || ShowTouchIdOption) ? "3/4" : "3/3";
                    }
                    else
                    {
                        return (ShowFaceIdOption || ShowTouchIdOption) ? "2/3" : "2/2";
                    }
                }

                // On the biometric choice screen the counter always shows the last step: 4/4 with
                // pin login, 3/3 otherwise.
                if (ShowBiometricOptionScreen)
                {
                    return UsePinLogin ? "4/4" : "3/3";
                }

                // An empty string is returned when no wizard screen is shown, for example on the
                // pin screen or the user list.
                return string.Empty;
            }
        }

        public string PinLoginText { get; private set; }

        public string UserLoginText { get; private set; }

        public string ResponseText { get; private set; }

        public string WelcomeText { get; private set; }

        public string SecureLoginStatus
        {
            get
            {
                return secureLoginStatus;
            }
            set
            {
                if (secureLoginStatus != value)
                {
                    secureLoginStatus = value;
                    OnPropertyChanged("SecureLoginStatus");
                }
            }
        }

        public string SecureLoginStatusColor
        {
            get
            {
                return secureLoginStatusColor;
            }
            set
            {
                if (secureLoginStatusColor != value)
                {
                    secureLoginStatusColor = value;
                    OnPropertyChanged("SecureLoginStatusColor");
                }
            }
        }

        public string SendLogText
        {
            get
            {
                return sendLogText;
            }
            set
            {
                if (sendLogText != value)
                {
                    sendLogText = value;
                    OnPropertyChanged("SendLogText");
                }
            }
        }

        /// <summary>
        /// Keeps the three-character biometric prefix readable and passes the rest of the pin to
        /// AesCryptoHelper.Encrypt. The password is the user's DeviceId, and the salt repeats
        /// DeviceId and ClientName twice. A pin shorter than three characters makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string ScrambleBioPin(string pin, DeviceRegistrationModel currentUser)
        {
            var password = currentUser.DeviceId;
            var salt = $"{currentUser.DeviceId}..{currentUser.ClientName}..{currentUser.DeviceId}..{currentUser.ClientName}";
            // Example: "ufr123456" splits into the prefix "ufr" and the digits "123456". Only the
            // digits are encrypted, and the result is "ufr" followed by the encrypted text.
            var pinDigits = pin.Substring(3);
            var biometricPrefix = pin.Substring(0, 3);
            var encrypted = AesCryptoHelper.Encrypt(pinDigits, salt, password);
            return biometricPrefix + encrypted;
        }

        /// <summary>
        /// Reverse of ScrambleBioPin. It builds the same DeviceId and ClientName password and salt,
        /// so it only succeeds on a value scrambled for the same user record.
        /// </summary>
        private string UnscrambleBioPin(string pin, DeviceRegistrationModel currentUser)
        {
            var password = currentUser.DeviceId;
            var salt = $"{currentUser.DeviceId}..{currentUser.ClientName}..{currentUser.DeviceId}..{currentUser.ClientName}";
            var encrypted = pin.Substring(3);
            var biometricPrefix = pin.Substring(0, 3);
            var pinDigits = AesCryptoHelper.Decrypt(encrypted, salt, password);
            return biometricPrefix + pinDigits;
        }

        /// <summary>
        /// Login reference returned by PinRegistration. ResponseContinue sends it back, and
        /// PerformRegistration sends it as LoginRef in the pin flow; Cancel clears it.
        /// </summary>
        public string EncryptedDeviceRef { get; private set; }

        /// <summary>
        /// The user the pin screen and biometrics act on. It is null until a user is chosen, and
        /// RemoveUser or UnregisterSecureUser reset it.
        /// </summary>
        public DeviceRegistrationModel CurrentUser { get; set; }

        /// <summary>
        /// Every device registration stored on this device, in the order they were added. SaveUsers
        /// writes the whole collection and LoadUsers rebuilds it.
        /// </summary>
        public ObservableCollection<DeviceRegistrationModel> Users { get; set; }

        /// <summary>
        /// The setter rebuilds the masked display, refreshes the delete and login commands, and
        /// submits the pin on its own once its length reaches TargetPinLength.
        /// </summary>
        public string PinNumber
        {
            get
            {
                return pinNumber;
            }
            set
            {
                pinNumber = value;

                // Example: a user with PinLength 6 who has typed "12" gets "●●○○○○". With
                // PinLength 0 or no current user, only filled dots are shown.
                string dots = new string('●', pinNumber.Length);
                if (CurrentUser != null && CurrentUser.PinLength > 0 && CurrentUser.PinLength > pinNumber.Length)
                {
                    dots += new string('○', CurrentUser.PinLength - pinNumber.Length);
                }
                SecurePinNumber = dots;

                // Both commands are cast to Command to call ChangeCanExecute, so RegisterCommands
                // must have run before this setter is first used.
                OnPropertyChanged("PinNumber");
                ((Command)DeleteCharCommand).ChangeCanExecute();
                ((Command)PinLoginCommand).ChangeCanExecute();

                // Automatic submit. When TargetPinLength is 0, PinLogin only runs when the login
                // button is pressed.
                if (TargetPinLength > 0 && pinNumber.Length == TargetPinLength)
                {
                    PinLoginCommand.Execute(null);
                }
            }
        }

        public string SecurePinNumber
        {
            get
            {
                return securePinNumber;
            }
            set
            {
                if (securePinNumber != value)
                {
                    securePinNumber = value;
                    OnPropertyChanged("SecurePinNumber");
                }
            }
        }

        /// <summary>
        /// ShowLoginButton is updated even when the value has not changed, so it always matches the
        /// current length.
        /// </summary>
        public int TargetPinLength
        {
            get
            {
                return targetPinLength;
            }
            set
            {
                if (targetPinLength != value)
                {
                    targetPinLength = value;
                    OnPropertyChanged("TargetPinLength");
                }

                // The login button is shown only when the pin length is unknown (0). Otherwise,
                // reaching the target length submits the pin.
                ShowLoginButton = (targetPinLength == 0);
            }
        }

        public bool ShowLoginButton
        {
            get { return showLoginButton; }

            set
            {
                // Changing this flag, like the other wizard screen flags, clears Error, so a
                // message from the previous screen does not carry over.
                if (showLoginButton != value)
                {
                    this.Error = string.Empty;
                    showLoginButton = value;
                    OnPropertyChanged("ShowLoginButton");
                }
            }
        }

        public bool ShowPinScreen
        {
            get { return showPinScreen; }
            set
            {
                if (showPinScreen != value)
                {
                    this.Error = string.Empty;
                    showPinScreen = value;
                    // Opening the pin screen clears any Face ID or Touch ID choice. PinLogin
                    // therefore only stores a biometric pin after UserIsVerified sets that choice
                    // again while this screen is open.
                    if (showPinScreen)
                    {
                        UseFaceId = false;
                        UseTouchId = false;
                    }
                    OnPropertyChanged("ShowPinScreen");
                }
            }
        }

        public bool ShowUserLoginScreen
        {
            get { return showUserLoginScreen; }
            set
            {
                if (showUserLoginScreen != value)
                {
                    this.Error = string.Empty;
                    showUserLoginScreen = value;
                    OnPropertyChanged("ShowUserLoginScreen");
                    // The wizard screen flags also raise StepText, because its value is derived
                    // from them.
                    OnPropertyChanged("StepText");
                }
            }
        }

        public bool ShowMfaScreen
        {
            get { return showMfaScreen; }
            set
            {
                // The comparison reads the property rather than the field. Both return the same
                // value.
                if (ShowMfaScreen != value)
                {
                    this.Error = string.Empty;
                    showMfaScreen = value;
                    OnPropertyChanged("ShowMfaScreen");
                    OnPropertyChanged("StepText");
                }
            }
        }

        public bool ShowPinLoginScreen
        {
            get { return showPinLoginScreen; }
            set
            {
                if (showPinLoginScreen != value)
                {
                    this.Error = string.Empty;
                    showPinLoginScreen = value;
                    OnPropertyChanged("ShowPinLoginScreen");
                    OnPropertyChanged("StepText");
                }
            }
        }

        public bool ShowRegisterScreen
        {
            get { return showRegisterScreen; }
            set
            {
                if (showRegisterScreen != value)
                {
                    this.Error = string.Empty;
                    showRegisterScreen = value;
                    OnPropertyChanged("ShowRegisterScreen");
                    OnPropertyChanged("StepText");
                }
            }
        }

        public bool ShowBiometricOptionScreen
        {
            get { return showBiometricOptionScreen; }
            set
            {
                if (showBiometricOptionScreen != value)
                {
                    this.Error = string.Empty;
                    showBiometricOptionScreen = value;
                    OnPropertyChanged("ShowBiometricOptionScreen");
                    OnPropertyChanged("StepText");
                }
            }
        }

        public bool ShowFaceIdOption
        {
            get
            {
                return showFaceIdOption;
            }
            set
            {
                if (showFaceIdOption != value)
                {
                    showFaceIdOption = value;
                    OnPropertyChanged("ShowFaceIdOption");
                }
            }
        }

        public bool ShowTouchIdOption
        {
            get
            {
                return showTouchIdOption;
            }
            set
            {
                if (showTouchIdOption != value)
                {
                    showTouchIdOption = value;
                    OnPropertyChanged("ShowTouchIdOption");
                }
            }
        }

        public bool UseFaceId
        {
            get
            {
                return useFaceId;
            }
            set
            {
                if (useFaceId != value)
                {
                    useFaceId = value;
                    OnPropertyChanged("UseFaceId");
                }
            }
        }

        public bool UseTouchId
        {
            get
            {
                return useTouchId;
            }
            set
            {
                if (useTouchId != value)
                {
                    useTouchId = value;
                    OnPropertyChanged("UseTouchId");
                }
            }
        }

        public bool ShowUserScreen
        {
            get { return showUserScreen; }
            set
            {
                if (showUserScreen != value)
                {
                    // Unlike the wizard screens, the user list and response screens do not clear
                    // Error when they change.
                    showUserScreen = value;
                    OnPropertyChanged("ShowUserScreen");
                }
            }
        }

        public bool ShowResponseScreen
        {
            get { return showResponseScreen; }
            set
            {
                if (showResponseScreen != value)
                {
                    showResponseScreen = value;
                    OnPropertyChanged("ShowResponseScreen");
                    OnPropertyChanged("StepText");
                }
            }
        }

        public bool ShowStartScreen
        {
            get { return showStartScreen; }
            set
            {
                if (showStartScreen != value)
                {
                    showStartScreen = value;
                    OnPropertyChanged("ShowStartScreen");
                }
            }
        }

        public bool ShowLoggedOut
        {
            get { return showLoggedOut; }
            set
            {
                if (showLoggedOut != value)
                {
                    showLoggedOut = value;
                    OnPropertyChanged("ShowLoggedOut");
                }
            }
        }

        /// <summary>
        /// Username and Password together decide whether UserLoginCommand can run, so both setters
        /// refresh it.
        /// </summary>
        public string Username
        {
            get
            {
                return userName;
            }
            set
            {
                if (userName != value)
                {
                    userName = value;
                    OnPropertyChanged("Username");
                    ((Command)UserLoginCommand).ChangeCanExecute();
                }
            }
        }

        /// <summary>
        /// RegistrationPin and ConfirmationCode decide whether PinRegistrationCommand can run. Both
        /// must be longer than four characters.
        /// </summary>
        public string RegistrationPin
        {
            get
            {
                return registrationPin;
            }
            set
            {
                if (registrationPin != value)
                {
                    registrationPin = value;
                    OnPropertyChanged("RegistrationPin");
                    ((Command)PinRegistrationCommand).ChangeCanExecute();
                }
            }
        }

        public string ConfirmationCode
        {
            get
            {
                return confirmationCode;
            }
            set
            {
                if (confirmationCode != value)
                {
                    confirmationCode = value;
                    OnPropertyChanged("ConfirmationCode");
                    ((Command)PinRegistrationCommand).ChangeCanExecute();
                }
            }
        }

        /// <summary>
        /// Code returned by PinRegistration and shown on the response screen. PerformRegistration
        /// sends it back only in the pin-login flow.
        /// </summary>
        public string ResponseCode
        {
            get
            {
                return responseCode;
            }
            set
            {
                if (responseCode != value)
                {
                    responseCode = value;
                    OnPropertyChanged("ResponseCode");
                }
            }
        }

        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                if (password != value)
                {
                    password = value;
                    OnPropertyChanged("Password");
                    ((Command)UserLoginCommand).ChangeCanExecute();
                }
            }
        }

        /// <summary>
        /// Token returned with an MFA challenge. MfaLogin and PerformRegistration send it back.
        /// MfaLogin replaces it with the new token when an answer is rejected, and ResetProperties
        /// clears it.
        /// </summary>
        public string MfaToken { get; set; }

        /// <summary>
        /// IsMemorableWord and IsAuthenticator are set from the server's MfaType. They decide which
        /// inputs build MfaResponse and what CanMfaLogin requires.
        /// </summary>
        public bool IsMemorableWord
        {
            get
            {
                return isMemorableWord;
            }
            set
            {
                if (isMemorableWord != value)
                {
                    isMemorableWord = value;
                    OnPropertyChanged("IsMemorableWord");
                }
            }
        }

        public bool IsAuthenticator
        {
            get
            {
                return isAuthenticator;
            }
            set
            {
                if (isAuthenticator != value)
                {
                    isAuthenticator = value;
                    OnPropertyChanged("IsAuthenticator");
                }
            }
        }

        /// <summary>
        /// Labels such as "3rd" built by ToOrdinal from the letter positions the server asked for.
        /// </summary>
        public string MfaChar1Label
        {
            get
            {
                return mfaChar1Label;
            }
            set
            {
                if (mfaChar1Label != value)
                {
                    mfaChar1Label = value;
                    OnPropertyChanged("MfaChar1Label");
                }
            }
        }

        /// <summary>
        /// Each memorable-word letter refreshes MfaLoginCommand, because all three must be filled
        /// before it can run.
        /// </summary>
        public string MfaChar1
        {
            get
            {
                return mfaChar1;
            }
            set
            {
                if (mfaChar1 != value)
                {
                    mfaChar1 = value;
                    OnPropertyChanged("MfaChar1");
                    ((Command)MfaLoginCommand).ChangeCanExecute();
                }
            }
        }

        public string MfaChar2Label
        {
            get
            {
                return mfaChar2Label;
            }
            set
            {
                if (mfaChar2Label != value)
                {
                    mfaChar2Label = value;
                    OnPropertyChanged("MfaChar2Label");
                }
            }
        }

        public string MfaChar2
        {
            get
            {
                return mfaChar2;
            }
            set
            {
                if (mfaChar2 != value)
                {
                    mfaChar2 = value;
                    OnPropertyChanged("MfaChar2");
                    ((Command)MfaLoginCommand).ChangeCanExecute();
                }
            }
        }

        public string MfaChar3Label
        {
            get
            {
                return mfaChar3Label;
            }
            set
            {
                if (mfaChar3Label != value)
                {
                    mfaChar3Label = value;
                    OnPropertyChanged("MfaChar3Label");
                }
            }
        }

        public string MfaChar3
        {
            get
            {
                return mfaChar3;
            }
            set
            {
                if (mfaChar3 != value)
                {
                    mfaChar3 = value;
                    OnPropertyChanged("MfaChar3");
                    ((Command)MfaLoginCommand).ChangeCanExecute();
                }
            }
        }

        /// <summary>
        /// Authenticator code sent as MfaResponse when IsAuthenticator is true.
        /// </summary>
        public string AuthenticatorCode
        {
            get
            {
                return authenticatorCode;
            }
            set
            {
                if (authenticatorCode != value)
                {
                    authenticatorCode = value;
                    OnPropertyChanged("AuthenticatorCode");
                    ((Command)MfaLoginCommand).ChangeCanExecute();
                }
            }
        }

        /// <summary>
        /// Message shown on the current screen. Each server call clears it first, and every wizard
        /// screen flag clears it when it changes.
        /// </summary>
        public string Error
        {
            get
            {
                return error;
            }
            set
            {
                if (error != value)
                {
                    error = value;
                    OnPropertyChanged("Error");
                }
            }
        }

        /// <summary>
        /// NewPin, ConfirmPin and Description together decide whether RegisterCommand can run (see
        /// CanRegister).
        /// </summary>
        public string NewPin
        {
            get
            {
                return newPin;
            }
            set
            {
                if (newPin != value)
                {
                    newPin = value;
                    OnPropertyChanged("NewPin");
                    ((Command)RegisterCommand).ChangeCanExecute();
                }
            }
        }

        public string ConfirmPin
        {
            get
            {
                return confirmPin;
            }
            set
            {
                if (confirmPin != value)
                {
                    confirmPin = value;
                    OnPropertyChanged("ConfirmPin");
                    ((Command)RegisterCommand).ChangeCanExecute();
                }
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                if (description != value)
                {
                    description = value;
                    OnPropertyChanged("Description");
                    ((Command)RegisterCommand).ChangeCanExecute();
                }
            }
        }

        /// <summary>
        /// Set during each server call and cleared in its finally block, so the busy state ends
        /// even when the call throws.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        /// <summary>
        /// The same token also sits on individual user records. The MessagingCenter subscription
        /// sets this property and copies it onto CurrentUser.
        /// </summary>
        public string PushNotificationToken
        {
            get
            {
                return pushNotificationToken;
            }
            set
            {
                if (pushNotificationToken != value)
                {
                    pushNotificationToken = value;
                    OnPropertyChanged("PushNotificationToken");
                }
            }
        }

        /// <summary>
        /// Builds every command the views bind to. It must run before any property setter that
        /// casts a command, which is why the constructor calls it early.
        /// </summary>
        private void RegisterCommands()
        {
            this.NumberCharCommand = new Command<string>(this.NumberChar);
            this.DeleteCharCommand = new Command(this.DeleteChar, this.CanDeleteChar);
            // Async handlers are wrapped in lambdas. The returned tasks are awaited inside the
            // lambda only, so errors from methods without their own try blocks are not seen by the
            // caller.
            this.PinLoginCommand = new Command(async () => await this.PinLogin(), this.CanPinLogin);
            ProceedWithFaceIdCommand = new Command(() => ProceedWithFaceId());
            UseFacialRecognitionCommand = new Command(() => UseFacialRecognition());
            ProceedWithTouchIdCommand = new Command(() => ProceedWithTouchId());
            UseFingerprintScannerCommand = new Command(() => UseFingerprintScanner());
            this.UserLoginCommand = new Command(async () => await this.UserLogin(), this.CanUserLogin);
            this.MfaLoginCommand = new Command(async () => await this.MfaLogin(), this.CanMfaLogin);
            this.BackFromManageUsersCommand = new Command(this.BackFromManageUsers, this.CanBackFromManageUsers);
            this.RegisterCommand = new Command(async () => await this.Register(), this.CanRegister);
            this.DeleteUserCommand = new Command<DeviceRegistrationModel>(DeleteUser);
            this.DeleteSecureLoginUserCommand = new Command<DeviceRegistrationModel>(UnregisterSecureUser);
            this.AddUserCommand = new Command(AddUser);
            this.ManageAccountsCommand = new Command(ManageAccounts);
            SendLogCommand = new Command(async () => await SendLog());
            this.RegisterNewUserCommand = new Command(this.RegisterNewUser);
            this.PinRegistrationCommand = new Command(async () => await this.PinRegistration(), this.CanPinRegistration);
            this.ResponseContinueCommand = new Command(async () => await ResponseContinue());
            this.CancelCommand = new Command(this.Cancel);
            this.StartRegistrationCommand = new Command(this.StartRegistration);
            // The tapped user record arrives as the command parameter.
            this.UserSelectedCommand = new Command<DeviceRegistrationModel>(async (DeviceRegistrationModel device) => await UserSelected(device));
            this.ContinueWithoutBiometricsCommand = new Command(async () => await this.ContinueWithoutBiometrics());
            this.LoginCommand = new Command(this.Login);
        }

        public ICommand NumberCharCommand { get; protected set; }

        public ICommand DeleteCharCommand { get; protected set; }

        public ICommand PinLoginCommand { get; protected set; }

        public ICommand UserLoginCommand { get; protected set; }

        public ICommand MfaLoginCommand { get; protected set; }

        public ICommand RegisterCommand { get; protected set; }

        public ICommand ProceedWithTouchIdCommand { get; protected set; }

        public ICommand UseFingerprintScannerCommand { get; protected set; }

        public ICommand ProceedWithFaceIdCommand { get; protected set; }

        public ICommand UseFacialRecognitionCommand { get; protected set; }

        public ICommand BackFromManageUsersCommand { get; protected set; }

        public ICommand AddUserCommand { get; protected set; }

        public ICommand ManageAccountsCommand { get; protected set; }

        public ICommand SendLogCommand { get; protected set; }

        public ICommand DeleteUserCommand { get; protected set; }

        public ICommand DeleteSecureLoginUserCommand { get; protected set; }

        public ICommand RegisterNewUserCommand { get; protected set; }

        public ICommand PinRegistrationCommand { get; protected set; }

        public ICommand ResponseContinueCommand { get; protected set; }

        public ICommand CancelCommand { get; protected set; }

        public ICommand StartRegistrationCommand { get; protected set; }

        public ICommand UserSelectedCommand { get; protected set; }

        public ICommand ContinueWithoutBiometricsCommand { get; protected set; }

        public ICommand LoginCommand { get; protected set; }

        /// <summary>
        /// Appends a keypad digit. It adds nothing once the pin reaches TargetPinLength, and it
        /// adds without limit when the length is unknown (0).
        /// </summary>
        protected void NumberChar(string key)
        {
            if (this.TargetPinLength == 0 || this.PinNumber.Length < this.TargetPinLength)
            {
                this.PinNumber += key;
            }
        }

        /// <summary>
        /// Clears the whole pin rather than only the last digit.
        /// </summary>
        protected void DeleteChar()
        {
            this.PinNumber = string.Empty;
        }

        /// <summary>
        /// Resets the biometric status line whenever the device page appears.
        /// </summary>
        public void DeviceOnAppearing()
        {
            SecureLoginStatus = "";
            SecureLoginStatusColor = "Gray";
        }

        /// <summary>
        /// Delete is allowed only when at least one digit has been typed.
        /// </summary>
        protected bool CanDeleteChar()
        {
            return this.PinNumber.Length > 0;
        }

        /// <summary>
        /// Runs after a pin or biometric check succeeds. It chooses which web host to open: a
        /// pending shared file comes first, then a pending deep link, and otherwise the default
        /// page.
        /// </summary>
        private void PostVerificationLoader()
        {
            ISharedFileLoader loader = DependencyService.Get<ISharedFileLoader>();
            // 4194304 bytes is 4 × 1024 × 1024, the 4MB limit named in the alert. A larger shared
            // file is dropped and the pin cleared, and no navigation happens.
            const int MaxFileSize = 4194304;
            if (loader is object && loader.SharedFile is object && loader.SharedFile.FileContent.Length > MaxFileSize)
            {
                MessagingCenter.Send(this, "DisplayAlert", "This document can't be saved as it exceeds the maximum file size of 4MB.");
                loader.SharedFile = null;
                PinNumber = string.Empty;
            }
            else
            {
                IDeepLinkLoader deepLinkLoader = DependencyService.Get<IDeepLinkLoader>();

                IDeviceInfo deviceInfo = DependencyService.Get<IDeviceInfo>();
                // The app badge count is reset before the app opens.
                deviceInfo.SetBadgeCount(0);
                if (loader is object && loader.SharedFile is object)
                {
                    NavigateToApp(loader);
                }
                else if (deepLinkLoader is object && deepLinkLoader.DeepLink is object)
                {
                    NavigateToApp(deepLinkLoader);
                }
                else
                {
                    NavigateToApp();
                }
            }
        }

        /// <summary>
        /// Posts the typed pin with the user's LoginRef, DeviceId and push token to
        /// Device/ValidatePin. If Face ID or Touch ID was confirmed on this screen, the pin is also
        /// stored locally as a scrambled biometric pin. It then saves the users and opens the app.
        /// </summary>
        protected async Task PinLogin()
        {
            this.Error = string.Empty;
            
            var model = new DeviceRegistrationModel
            {
                LoginRef = CurrentUser.LoginRef,
                Pin = PinNumber,
                PushNotificationToken = CurrentUser.PushNotificationToken,
                DeviceId = CurrentUser.DeviceId
            };           

            // The prefix records which biometric method the stored pin belongs to. StartBiometrics
            // later uses the user's IsPinBiometricFingerprint and IsPinBiometricFace flags to pick
            // the check.
            var biometricPinPrefix = "";
            if (UseFaceId) biometricPinPrefix = "ufr";
            else if (UseTouchId) biometricPinPrefix = "ufs";
            
            try
            {                
                this.IsBusy = true;                
                var reply = await Ajax.Post<DeviceRegistrationModel>("Device/ValidatePin", Serialiser.Serialise(model));
                // A null reply passes this check and continues as a success, because only a
                // non-empty Error marks a rejected pin.
                if (!string.IsNullOrEmpty(reply?.Error))
                {
                    PinNumber = string.Empty;                    
                    ErrorEnteringPin?.Invoke(this, EventArgs.Empty);
                    return;
                }


                // Example: UseFaceId with pin "123456" stores ScrambleBioPin("ufr123456"), which
                // is "ufr" plus the encrypted "123456".
                if (!string.IsNullOrEmpty(biometricPinPrefix))
                {
                    var localStoredPin = biometricPinPrefix + PinNumber;
                    var localStoredPinScrambled = ScrambleBioPin(localStoredPin, CurrentUser);
                    CurrentUser.Pin = localStoredPinScrambled;
                }

                // The confirmed length becomes the user's PinLength, so the next entry submits
                // automatically at that length.
                CurrentUser.PinLength = PinNumber.Length;
                
                // SaveUsers must finish before PostVerificationLoader. The pin must be cleared
                // only afterwards, because NavigateToApp reads the pinNumber field.
                await this.SaveUsers();

                PostVerificationLoader();
                
                PinNumber = string.Empty;
            }
            catch (Exception ex)
            {
                // Network or parsing failures end here. The typed pin is kept, so the user can
                // retry with the login button or by editing.
                Logger.LogException(ex);
                this.Error = "We are unable to communicate with the application server at this time.";
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        protected bool CanPinLogin()
        {
            return this.PinNumber.Length > 0;
        }

        /// <summary>
        /// First step of username registration, posted to Device/CheckDeviceRegistration. A reply
        /// with MfaType opens the MFA screen. A reply with LoginRef restores an existing
        /// registration. Any other successful reply opens the register screen.
        /// </summary>
        protected async Task UserLogin()
        {
            this.Error = string.Empty;

            var model = new DeviceRegistrationModel
            {
                Username = this.Username,
                Password = this.Password,                
                PushNotificationToken = PushNotificationToken
        };

            DeviceRegistrationModel reply;
            try
            {
                this.IsBusy = true;
                reply = await Ajax.Post<DeviceRegistrationModel>("Device/CheckDeviceRegistration", Serialiser.Serialise(model));
                // A null reply would throw at this point, and the catch below would show the
                // communication error.
                if (!string.IsNullOrEmpty(reply.Error))
                {
                    this.Error = reply.Error;
                    this.Password = string.Empty;
                }
                else
                {
                    // Credentials are removed from the reply because, in the LoginRef branch, the
                    // reply is added to Users and written to storage.
                    reply.Username = string.Empty;
                    reply.Password = string.Empty;

                    if (!string.IsNullOrEmpty(reply.MfaType))
                    {
                        // Any MfaType other than these two values leaves both flags false, and
                        // CanMfaLogin then keeps the MFA button disabled.
                        this.IsAuthenticator = reply.MfaType == "Authenticator";
                        this.IsMemorableWord = reply.MfaType == "MemorableWord";

                        if (this.IsMemorableWord)
                        {
                            // Three letter positions are needed for the three memorable-word
                            // inputs. With fewer, the MFA screen is not opened.
                            if (reply.LetterPositions == null || reply.LetterPositions.Count < 3)
                            {
                                this.Error = "We could not retrieve your memorable word information.";
                                return;
                            }

                            // Example: positions 2, 5 and 7 give the labels "2nd", "5th" and
                            // "7th".
                            this.MfaChar1Label = this.ToOrdinal(reply.LetterPositions[0]);
                            this.MfaChar2Label = this.ToOrdinal(reply.LetterPositions[1]);
                            this.MfaChar3Label = this.ToOrdinal(reply.LetterPositions[2]);
                        }

                        // The token identifies this challenge when MfaLogin or PerformRegistration
                        // answers it.
                        this.MfaToken = reply.MfaToken;
                        this.SetLoginScreen(false);
                        this.ShowMfaScreen = true;
                    }
                    else if (!string.IsNullOrEmpty(reply.LoginRef))
                    {
                        // Rejects a LoginRef that is already stored, so the same registration is
                        // never stored twice. The typed credentials are then cleared.
                        if (this.Users.Any(u => u.LoginRef == reply.LoginRef))
                        {
                            MessagingCenter.Send(this, "DisplayAlert", "This user has already been registered to this device.");
                            this.Username = string.Empty;
                            this.Password = string.Empty;
                            this.AuthenticatorCode = string.Empty;
                            return;
                        }

                        if (!string.IsNullOrEmpty(PushNotificationToken))
                        {
                            reply.PushNotificationToken = PushNotificationToken;
                        }
                        
                        this.Users.Add(reply);
                        await this.SaveUsers();
                        // With false, and the new user already added, biometric options stay
                        // available only when this is the only stored user.
                        SetBiometricOptions(false);

                        this.CurrentUser = reply;
                        MessagingCenter.Send(this, "DisplayAlert", "This device has been re-registered and you may now log on with your previous pin.");
                        this.SetLoginScreen(false);
                        this.TargetPinLength = this.CurrentUser.PinLength;
                        this.PinNumber = string.Empty;
                        this.ShowPinScreen = true;
                    }
                    else
                    {
                        // No MFA and no existing LoginRef means a new registration, so the
                        // register screen is prepared with empty pins.
                        this.AddingUser?.Invoke(this, EventArgs.Empty);

                        this.NewPin = string.Empty;
                        this.ConfirmPin = string.Empty;
                        // The description is prefilled with the Model value of the request model
                        // built above.
                        this.Description = model.Model;
                        this.SetLoginScreen(false);
                        this.ShowRegisterScreen = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                this.Error = "We are unable to communicate with the application server at this time.";
            }
            finally
            {
                this.IsBusy = false;
            }
        }        

        /// <summary>
        /// Both fields must be non-empty. Their setters refresh this check.
        /// </summary>
        protected bool CanUserLogin()
        {
            return this.Username.Length > 0 && this.Password.Length > 0;
        }

        /// <summary>
        /// Answers an MFA challenge by posting to Device/CheckDeviceRegistration again, with the
        /// token and answer but without the password. The reply is read the same way as in
        /// UserLogin, except that a reply still carrying MfaType means the answer was rejected.
        /// </summary>
        protected async Task MfaLogin()
        {
            this.Error = string.Empty;

            var model = new DeviceRegistrationModel
            {
                Username = this.Username,
                MfaToken = this.MfaToken,
                PushNotificationToken = PushNotificationToken            
            };

            if (this.IsAuthenticator)
            {
                model.MfaResponse = this.AuthenticatorCode;
            }

            if (this.IsMemorableWord)
            {
                // The three letters are joined in label order. For example "a", "c" and "e" are
                // sent as "ace".
                model.MfaResponse = this.MfaChar1 + this.MfaChar2 + this.MfaChar3;
            }

            DeviceRegistrationModel reply;
            try
            {
                this.IsBusy = true;
                reply = await Ajax.Post<DeviceRegistrationModel>("Device/CheckDeviceRegistration", Serialiser.Serialise(model));
                if (!string.IsNullOrEmpty(reply.Error))
                {
                    this.Error = reply.Error;
                }
                else
                {
                    reply.MfaResponse = string.Empty;

                    // The server has sent a new challenge. All answers are cleared, and the labels
                    // and token are replaced, so the next attempt answers the new letter
                    // positions.
                    if (!string.IsNullOrEmpty(reply.MfaType))
                    {
                        if (this.IsAuthenticator)
                        {
                            this.Error = "Your authenticator code is incorrect";
                        }

                        if (this.IsMemorableWord)
                        {
                            this.Error = "Your memorable word details are incorrect";
                        }

                        this.AuthenticatorCode = string.Empty;
                        this.MfaChar1 = string.Empty;
                        this.MfaChar2 = string.Empty;
                        this.MfaChar3 = string.Empty;

                        if (this.IsMemorableWord)
                        {
                            if (reply.LetterPositions == null || reply.LetterPositions.Count < 3)
                            {
                                // This is appended to the rejection message already set above, and
                                // the earlier labels remain.
                                this.Error += ". We could not retrieve your memorable word information.";
                                return;
                            }

                            this.MfaChar1Label = this.ToOrdinal(reply.LetterPositions[0]);
                            this.MfaChar2Label = this.ToOrdinal(reply.LetterPositions[1]);
                            this.MfaChar3Label = this.ToOrdinal(reply.LetterPositions[2]);
                        }

                        this.MfaToken = reply.MfaToken;
                    }
                    else if (!string.IsNullOrEmpty(reply.LoginRef))
                    {
                        if (this.Users.Any(u => u.LoginRef == reply.LoginRef))
                        {
                            MessagingCenter.Send(this, "DisplayAlert", "This user has already been registered to this device.");
                            this.Username = string.Empty;
                            this.Password = string.Empty;
                            this.AuthenticatorCode = string.Empty;
                            return;
                        }

                        if (!string.IsNullOrEmpty(PushNotificationToken))
                        {
                            reply.PushNotificationToken = PushNotificationToken;
                        }

                        this.Users.Add(reply);
                        await this.SaveUsers();
                        // With true, and the new user already added, the count check in
                        // SetBiometricOptions fails, so both biometric options are hidden.
                        SetBiometricOptions(true);

                        this.CurrentUser = reply;
                        MessagingCenter.Send(this, "DisplayAlert", "This device has been re-registered and you may now log on with your previous pin.");
                        this.SetLoginScreen(false);
                        // The MFA screen is hidden explicitly, because SetLoginScreen only toggles
                        // the first screen of each flow.
                        this.ShowMfaScreen = false;
                        this.TargetPinLength = this.CurrentUser.PinLength;
                        this.PinNumber = string.Empty;
                        this.ShowPinScreen = true;
                    }
                    else
                    {
                        this.AddingUser?.Invoke(this, EventArgs.Empty);

                        this.NewPin = string.Empty;
                        this.ConfirmPin = string.Empty;
                        this.Description = model.Model;
                        this.SetLoginScreen(false);
                        this.ShowMfaScreen = false;
                        this.ShowRegisterScreen = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                this.Error = "We are unable to communicate with the application server at this time.";
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        protected bool CanCancelBiometrics()
        {
            return false;
        }

        /// <summary>
        /// A memorable word needs all three letters and an authenticator needs a code. When no MFA
        /// type is set, the command stays disabled.
        /// </summary>
        protected bool CanMfaLogin()
        {
            if (this.IsMemorableWord)
            {
                return !string.IsNullOrEmpty(MfaChar1)
                   && !string.IsNullOrEmpty(MfaChar2)
                   && !string.IsNullOrEmpty(MfaChar3);
            }

            if (this.IsAuthenticator)
            {
                return !string.IsNullOrEmpty(AuthenticatorCode);
            }

            return false;
        }

        /// <summary>
        /// Ends a hardware check from this side: it clears the start time, raises BiometricsStopped
        /// and clears the status line. InitApp, UserIsVerified and every toggle handler call it.
        /// </summary>
        public void CancelSecureVerification()
        {
            hardwareSecurityStarted = null;
            BiometricsStopped?.Invoke(this, EventArgs.Empty);
            SecureLoginStatus = "";
        }

        /// <summary>
        /// Records the start time, shows a grey status message and starts the platform check. Every
        /// level other than Fingerprint starts the facial check.
        /// </summary>
        protected void PerformSecureVerification(HardwareSecurityLevel level)
        {            
            SecureLoginStatusColor = "Gray";
            hardwareSecurityStarted = DateTime.UtcNow;                
            if (level == HardwareSecurityLevel.Fingerprint)
            {
                SecureLoginStatus = "Performing fingerprint check";
                hardwareSecurity.CheckFingerprintRecognition();
            }
            else
            {
                SecureLoginStatus = "Performing face check";
                hardwareSecurity.CheckFacialRecognition();
            }
        }

        /// <summary>
        /// Result path for a failed or abandoned check. It resets the switch and stops the check.
        /// </summary>
        public void UserIsNotVerified(string status)
        {            
            IsBiometricsActive = false;
            BiometricsStopped?.Invoke(this, EventArgs.Empty);
            CancelSecureVerification();            
        }        

        /// <summary>
        /// Result path for a passed check. For a user whose pin is already biometric, it opens the
        /// app at once. Otherwise it records the confirmed method in UseFaceId or UseTouchId, so
        /// the pin typed next, or the registration being completed, stores a biometric pin.
        /// </summary>
        public void UserIsVerified()
        {            
            IsBusy = true;                        
            // Exceptions from navigation are logged here instead of being passed back to the
            // service that reported the result.
            if (CurrentUser is object && CurrentUser.IsPinBiometric)
            {
                try
                {
                    PostVerificationLoader();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }
            else
            {
                // hardwareSecurityCapability comes from SetBiometricOptions, so the flag set
                // matches the option that was offered.
                if (hardwareSecurityCapability == HardwareSecurityLevel.FaceId)
                {
                    UseFaceId = true;
                }

                if (hardwareSecurityCapability == HardwareSecurityLevel.Fingerprint)
                {
                    UseTouchId = true;
                }
                
                CancelSecureVerification();

                // On the pin screen, the check only enables storage. PinLogin still needs the pin
                // typed once.
                if (showPinScreen)
                {                    
                    SecureLoginStatus = "Now, please enter your pin to continue";                    
                }
                else if (ShowBiometricOptionScreen)
                {
                    this.ShowBiometricOptionScreen = false;
                    // During registration, the biometric choice screen closes and
                    // PerformRegistration runs on the main thread with the flag just set.
                    Device.BeginInvokeOnMainThread(async() => await PerformRegistration());
                }
            }

            IsBusy = false;
        }

        /// <summary>
        /// Toggle used by the registration option screen: it starts a Face ID check, or stops the
        /// one running. It does not look at CurrentUser.
        /// </summary>
        public void ProceedWithFaceId()
        {
            if (IsBiometricsActive)
            {
                IsBiometricsActive = false;
                BiometricsStopped?.Invoke(this, EventArgs.Empty);
                CancelSecureVerification();
            }
            else 
            { 
                IsBiometricsActive = true;
                BiometricsStarted?.Invoke(this, EventArgs.Empty);
                PerformSecureVerification(HardwareSecurityLevel.FaceId);                 
            }
        }

        /// <summary>
        /// Pin-screen Face ID button. For a user without a biometric pin it sends "AddFace" instead
        /// of checking. Otherwise it toggles a check. CurrentUser must be set, or the property read
        /// throws.
        /// </summary>
        protected void UseFacialRecognition()
        {
            if (IsBiometricsActive)
            {
                IsBiometricsActive = false;
                BiometricsStopped?.Invoke(this, EventArgs.Empty);
                CancelSecureVerification();
            }
            else
            {
                if (!CurrentUser.IsPinBiometric)
                {
                    MessagingCenter.Send(this, "AddFace");
                }
                else
                {
                    IsBiometricsActive = true;
                    BiometricsStarted?.Invoke(this, EventArgs.Empty);
                    PerformSecureVerification(HardwareSecurityLevel.FaceId);
                }
            }
        }

        /// <summary>
        /// Fingerprint version of UseFacialRecognition. It sends "AddFingerprint" for users without
        /// a biometric pin.
        /// </summary>
        protected void UseFingerprintScanner()
        {
            if (IsBiometricsActive)
            {
                IsBiometricsActive = false;
                BiometricsStopped?.Invoke(this, EventArgs.Empty);
                CancelSecureVerification();
            }
            else
            {
                if (!CurrentUser.IsPinBiometric)
                {
                    MessagingCenter.Send(this, "AddFingerprint");
                }
                else
                {
                    IsBiometricsActive = true;
                    BiometricsStarted?.Invoke(this, EventArgs.Empty);
                    PerformSecureVerification(HardwareSecurityLevel.Fingerprint);
                }
            }
        }        

        /// <summary>
        /// Fingerprint version of ProceedWithFaceId, used on the registration option screen.
        /// </summary>
        public void ProceedWithTouchId()
        {
            if (IsBiometricsActive)
            {
                IsBiometricsActive = false;
                BiometricsStopped?.Invoke(this, EventArgs.Empty);
                CancelSecureVerification();
            }
            else
            {
                IsBiometricsActive = true;
                BiometricsStarted?.Invoke(this, EventArgs.Empty);
                PerformSecureVerification(HardwareSecurityLevel.Fingerprint);
            }
        }

        protected bool CanBackFromManageUsers()
        {            
            return true;
        }
        
        /// <summary>
        /// Leaves the user list. With users stored and one selected, it returns to the pin screen.
        /// With no users, or none selected, it returns to the start screen. RemoveUser and
        /// UnregisterSecureUser call it in their finally blocks.
        /// </summary>
        protected void BackFromManageUsers()
        {
            if (Users.Count > 0 && CurrentUser != null)
            {
                if (CurrentUser != null)
                {
                    ShowUserScreen = false;
                    ShowPinScreen = true;
                    this.showStartScreen = false;
                }
                else
                {
                    ShowUserScreen = true;
                    ShowPinScreen = false;
                    this.showStartScreen = false;
                }
            }
            else
            {
                ShowUserScreen = false;
                ShowPinScreen = false;
                ShowStartScreen = true;
            }            
        }        

        /// <summary>
        /// Runs after the register form is filled. If a biometric option is available, the choice
        /// screen opens first, and registration completes through UserIsVerified or
        /// ContinueWithoutBiometrics.
        /// </summary>
        protected async Task Register()
        {
            Error = string.Empty;
            if (ShowFaceIdOption || ShowTouchIdOption)
            {
                ShowRegisterScreen = false;
                ShowBiometricOptionScreen = true;
            }
            else
            {
                await ContinueWithoutBiometrics();         
            }
        }

        /// <summary>
        /// Clears any biometric choice before registering, so the pin is stored without a prefix
        /// and the local copy is blanked.
        /// </summary>
        protected async Task ContinueWithoutBiometrics()
        {
            UseFaceId = false;
            UseTouchId = false;                        
            ShowBiometricOptionScreen = false;
            await PerformRegistration();
        }

        /// <summary>
        /// Final registration step. It checks the pins, builds a request for whichever flow is
        /// active, posts it to Device/RegisterDevice, stores the returned record, and opens the
        /// app.
        /// </summary>
        protected async Task PerformRegistration() 
        {
            if (this.NewPin != this.ConfirmPin)
            {
                MessagingCenter.Send(this, "DisplayAlert", "The pin and confirmation pin do not match.");
                return;
            }
        
            // Any string that long.TryParse accepts passes. A pin of up to 10 digits, the limit in
            // CanRegister, fits in a long.
            if (!long.TryParse(NewPin, out _))
            {
                MessagingCenter.Send(this, "DisplayAlert", "The pin must contain digits only.");
                return;
            }
            
            var storedPinNumber = "";
            // Example: UseTouchId with pin "654321" gives "ufs654321", which is scrambled before
            // storage.
            if (UseFaceId || UseTouchId)
            {                
                storedPinNumber = UseFaceId ? "ufr" : "ufs";
                storedPinNumber += NewPin;
            }

            // Username and password are sent only in username login. ResponseCode and LoginRef are
            // sent only in pin login. The pin itself is sent unscrambled.
            var model = new DeviceRegistrationModel
            {
                Username = !UsePinLogin ? Username : string.Empty,
                Password = !UsePinLogin ? Password : string.Empty,
                ResponseCode = UsePinLogin ? this.ResponseCode : string.Empty,
                LoginRef = UsePinLogin ? this.EncryptedDeviceRef : string.Empty,
                Description = this.Description,
                Pin = NewPin, //Get the pin being sent as is
                PushNotificationToken = PushNotificationToken,
                MfaToken = this.MfaToken
            };

            if (this.IsAuthenticator)
            {
                model.MfaResponse = this.AuthenticatorCode;
            }

            if (this.IsMemorableWord)
            {
                model.MfaResponse = this.MfaChar1 + this.MfaChar2 + this.MfaChar3;
            }

            try
            {
                this.IsBusy = true;
                var reply = await Ajax.Post<DeviceRegistrationModel>("Device/RegisterDevice", Serialiser.Serialise(model));

                if (!string.IsNullOrEmpty(reply.Error))
                {
                    this.Error = reply.Error;
                }
                else
                {
                    reply.Username = string.Empty;
                    reply.Password = string.Empty;

                    // Without a biometric prefix no local pin is kept. With one, the pin is
                    // scrambled using the DeviceId and ClientName from the server reply.
                    if (!storedPinNumber.StartsWith("uf"))
                    {
                        reply.Pin = string.Empty;
                    }
                    else
                    {
                        reply.Pin = ScrambleBioPin(storedPinNumber, reply);
                    }                    
                    reply.MfaResponse = string.Empty;
                    reply.MfaToken = string.Empty;
                    // Recording the length lets later logins submit automatically after the same
                    // number of digits.
                    reply.PinLength = NewPin.Length;

                    if (!string.IsNullOrEmpty(PushNotificationToken))
                    {
                        reply.PushNotificationToken = PushNotificationToken;
                    }

                    this.Users.Add(reply);
                    await this.SaveUsers();
                    // Biometric options are recomputed now that the collection has grown.
                    SetBiometricOptions(false);

                    this.CurrentUser = reply;
                    this.ShowRegisterScreen = false;
                    // NavigateToApp falls back to newPin here, because PinNumber is empty during
                    // registration.
                    this.NavigateToApp();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                this.Error = "We are unable to communicate with the application server at this time.";
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Both pins must be 6 to 10 characters, and the description 2 to 20. Whether the pins
        /// match is only checked in PerformRegistration.
        /// </summary>
        protected bool CanRegister()
        {
            return this.NewPin.Length >= 6 && this.NewPin.Length <= 10 && this.ConfirmPin.Length >= 6 && this.ConfirmPin.Length <= 10 && this.Description.Length > 1 && this.Description.Length <= 20;
        }

        /// <summary>
        /// Only asks the view, through MessagingCenter, to start adding a user. GotoAddUser
        /// performs the switch.
        /// </summary>
        public void AddUser()
        {
            MessagingCenter.Send(this, "AddUser");
        }

        public void ManageAccounts()
        {
            this.ResetProperties();
            this.ShowPinScreen = false;
            this.ShowUserScreen = true;
        }

        /// <summary>
        /// Hidden trigger: five taps within one minute upload the in-memory log to Device/LogAudit.
        /// The upload includes device details of the current user when one is set. The text shows
        /// "Sending log..." until the upload ends.
        /// </summary>
        public async Task SendLog()
        {
            // Example: taps at 0, 10, 20, 30 and 40 seconds send the log. Four taps followed by
            // one at 70 seconds restarts the window, so the count is back at 1.
            if (this.isSending || !this.sendLogCommandReceived.HasValue || this.sendLogCommandReceived.Value.AddMinutes(1) < DateTime.Now)
            {
                // reset
                this.sendLogCommandReceived = DateTime.Now;
                this.sendLogCommandCount = 0;
            }

            this.sendLogCommandCount++;

            if (this.sendLogCommandCount >= 5)
            {
                this.isSending = true;
                this.sendLogCommandCount = 0;
                this.SendLogText = "Sending log...";
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Log for " + ServiceName + " app:");
                if (this.CurrentUser != null)
                {
                    sb.AppendLine("Device Id: " + this.CurrentUser.DeviceId);
                    sb.AppendLine("Platform: " + this.CurrentUser.Platform);
                    sb.AppendLine("Model: " + this.CurrentUser.Model);
                    sb.AppendLine("Application Id: " + this.CurrentUser.ApplicationId);
                    sb.AppendLine("Push Notification Token: " + this.CurrentUser.PushNotificationToken);
                    sb.AppendLine();
                }
                // Every entry Logger currently holds is appended, one per line, after the header.
                foreach (var item in Logger.GetLog())
                {
                    sb.AppendLine(item);
                }

                var logModel = new AuditLogModel
                {
                    Message = sb.ToString()
                };

                try
                {
                    await Ajax.Post<string>("Device/LogAudit?token=YOUR_AUDIT_LOG_TOKEN", Serialiser.Serialise(logModel));
                    MessagingCenter.Send(this, "DisplayAlert", "Log sent.");
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    MessagingCenter.Send(this, "DisplayAlert", "We are currently unable to send the log.");
                }
                finally
                {
                    // Text, busy flag and count are reset whether the upload succeeded or failed.
                    this.SendLogText = string.Empty;
                    this.isSending = false;
                    this.sendLogCommandCount = 0;
                }
            }
        }

        /// <summary>
        /// Opens the first screen of the active login flow over the pin screen, with cleared
        /// credentials.
        /// </summary>
        public void GotoAddUser()
        {
            this.ResetProperties();
            this.ShowPinScreen = false;
            this.SetLoginScreen(true);
        }

        /// <summary>
        /// Only asks the view to confirm. RemoveUser does the deletion.
        /// </summary>
        private void DeleteUser(DeviceRegistrationModel user)
        {
            MessagingCenter.Send(this, "DeleteUser", user);
        }

        /// <summary>
        /// Deletes the registration on the server first, and only if that succeeds removes it
        /// locally. async void means callers cannot await it, and completion is only visible
        /// through IsBusy.
        /// </summary>
        public async void RemoveUser(DeviceRegistrationModel user)
        {
            this.IsBusy = true;
            try
            {
                var result = await Ajax.Post<DeviceRegistrationModel>("Device/RemoveDeviceLogin", Serialiser.Serialise(user));
                if (!string.IsNullOrEmpty(result.Error))
                {
                    MessagingCenter.Send(this, "DisplayAlert", "We are currently unable to delete this user.");
                    return;
                }

                // If the removed record was the selected user, CurrentUser is cleared, so
                // BackFromManageUsers will not return to its pin screen.
                this.Users.Remove(user);
                if (this.CurrentUser == user)
                {
                    this.CurrentUser = null;
                }
                await this.SaveUsers();
                SetBiometricOptions(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                MessagingCenter.Send(this, "DisplayAlert", "We are currently unable to delete this user.");
            }
            finally
            {
                this.IsBusy = false;

                // Runs even after a failure. Once no users remain, the user list is left for the
                // start screen.
                if (this.Users.Count == 0)
                {
                    this.BackFromManageUsers();
                }
            }
        }

        /// <summary>
        /// Leaves the user list for the first registration screen of the active flow.
        /// </summary>
        public void RegisterNewUser()
        {
            this.ResetProperties();
            this.ShowUserScreen = false;
            this.SetLoginScreen(true);
        }

        /// <summary>
        /// First step of pin registration. It sends the registration pin and confirmation code to
        /// Device/CheckDeviceRegistration and keeps the returned ResponseCode and LoginRef for the
        /// response screen.
        /// </summary>
        protected async Task PinRegistration()
        {
            Logger.LogInformation("PinRegistration attempted");
            this.Error = string.Empty;

            var model = new DeviceRegistrationModel
            {
                RegistrationPin = RegistrationPin,
                ConfirmationCode = ConfirmationCode
            };

            try
            {
                this.IsBusy = true;
                var reply = await Ajax.Post<DeviceRegistrationModel>("Device/CheckDeviceRegistration", Serialiser.Serialise(model));
                if (!string.IsNullOrEmpty(reply.Error))
                {
                    this.Error = reply.Error;
                    this.RegistrationPin = string.Empty;
                    this.ConfirmationCode = string.Empty;
                    return;
                }

                reply.RegistrationPin = string.Empty;
                reply.ConfirmationCode = string.Empty;
                // Both values are read again by ResponseContinue and PerformRegistration, and
                // Cancel clears them.
                this.ResponseCode = reply.ResponseCode;
                this.EncryptedDeviceRef = reply.LoginRef;
                this.SetLoginScreen(false);
                this.ShowResponseScreen = true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                this.Error = "We are unable to communicate with the application server at this time.";
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Both codes must be longer than four characters, so five or more.
        /// </summary>
        protected bool CanPinRegistration()
        {
            return  this.ConfirmationCode.Length > 4 && this.RegistrationPin.Length > 4;
        }

        /// <summary>
        /// Asks Device/CheckDevicePinRegistration whether the response has been entered in the
        /// browser. The reply's Error value decides the outcome: ResponseEntryRequired asks the
        /// user to finish in the browser, and CompletionEntryRequired moves on to the register
        /// screen.
        /// </summary>
        protected async Task ResponseContinue()
        {
            Logger.LogInformation("ResponseContinue attempted");

            this.Error = string.Empty;
            this.IsBusy = true;

            var model = new DeviceRegistrationModel
            {
                RegistrationPin = RegistrationPin,
                ConfirmationCode = ConfirmationCode,
                LoginRef = EncryptedDeviceRef
            };

            try
            {
                var reply = await Ajax.Post<DeviceRegistrationModel>("Device/CheckDevicePinRegistration", Serialiser.Serialise(model));
                if (reply.Error == "ResponseEntryRequired")
                {
                    MessagingCenter.Send(this, "DisplayAlert", "Please ensure you have entered the response code into " + this.ServiceName + " in your browser.");
                }
                else
                {
                    if (reply.Error == "CompletionEntryRequired")
                    {
                        this.AddingUser?.Invoke(this, EventArgs.Empty);

                        this.NewPin = string.Empty;
                        this.ConfirmPin = string.Empty;
                        // The description is prefilled with the Model value of a freshly built
                        // DeviceRegistrationModel.
                        this.Description = new DeviceRegistrationModel().Model;

                        ShowResponseScreen = false;
                        this.ShowRegisterScreen = true;
                        this.Error = string.Empty;
                    }
                    else
                    {
                        // Every other Error value, including an empty one, ends here.
                        this.Error = "This pin has expired or already been used, please generate another one.";
                    }
                }
            }
            catch
            {
                // Unlike the other server calls, this failure is not logged.
                this.Error = "We are unable to communicate with the application server at this time.";
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Abandons any registration in progress. It clears its inputs and codes, hides every
        /// wizard screen, and returns to the user list, or to the start screen when no users are
        /// stored.
        /// </summary>
        protected void Cancel()
        {
            this.ResetProperties();
            this.ResponseCode = string.Empty;
            this.EncryptedDeviceRef = string.Empty;

            if (this.ShowPinLoginScreen)
            {
                this.ShowPinLoginScreen = false;
            }

            if (this.ShowUserLoginScreen)
            {
                this.ShowUserLoginScreen = false;
            }

            if (this.ShowMfaScreen)
            {
                this.ShowMfaScreen = false;
            }

            if (this.ShowRegisterScreen)
            {
                this.ShowRegisterScreen = false;
            }

            if (this.ShowResponseScreen)
            {
                ShowResponseScreen = false;
            }

            // Recomputed with false, so options remain available while at most one user is stored.
            SetBiometricOptions(false);

            if (this.Users.Count == 0)
            {
                this.ShowStartScreen = true;
            }
            else
            {
                this.ShowUserScreen = true;
            }
        }

        /// <summary>
        /// Start-screen entry into the registration wizard, with cleared inputs.
        /// </summary>
        protected void StartRegistration()
        {
            this.ResetProperties();
            this.ShowStartScreen = false;
            this.SetLoginScreen(true);
        }

        /// <summary>
        /// Returns from the logged-out view: to the selected user's pin screen with biometrics
        /// started, or to the user list when no user is selected.
        /// </summary>
        protected void Login()
        {
            this.ShowLoggedOut = false;
            if (this.CurrentUser != null)
            {
                this.ShowPinScreen = true;
                StartBiometrics();
            }
            else
            {
                this.ShowUserScreen = true;
            }
        }

        /// <summary>
        /// Highlights the tapped tile for 200ms off the UI thread. Then, on the main thread, it
        /// selects the user, opens the pin screen, restores the tile colour and starts biometrics.
        /// </summary>
        protected async Task UserSelected(DeviceRegistrationModel device)
        {
            var background = device.Background;
            // Color(0.9, 0.9, 0.9) is a light grey in RGB components from 0 to 1.
            device.Background = new Color(0.9, 0.9, 0.9);

            await Task.Run(async () =>
            {
                await Task.Delay(200);
                if (device != null)
                {
                    if (!string.IsNullOrEmpty(PushNotificationToken))
                    {
                        device.PushNotificationToken = PushNotificationToken;
                    }

                    // Property changes and biometrics are moved back to the main thread, because
                    // this code runs inside Task.Run.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.CurrentUser = device;
                        this.TargetPinLength = this.CurrentUser.PinLength;
                        this.PinNumber = string.Empty;
                        this.ShowPinScreen = true;
                        this.ShowUserScreen = false;
                        device.Background = background;
                        StartBiometrics();
                    });
                }
            });
        }

        /// <summary>
        /// Listens for "PushNotificationToken" messages sent by App. The token is always stored,
        /// and it is sent to the server only when a user is selected.
        /// </summary>
        private void RegisterSubscriptions()
        {
            MessagingCenter.Subscribe(this, "PushNotificationToken", async (App sender, Tuple<string, bool> args) =>
            {
                Logger.LogInformation("PushNotificationToken received: " + args.Item1);
                this.PushNotificationToken = args.Item1;

                if (this.CurrentUser != null)
                {
                    this.CurrentUser.PushNotificationToken = this.PushNotificationToken;
                    Logger.LogInformation("Refreshing PushNotificationToken");
                    await RefreshPushNotificationToken();
                }
                else
                {
                    Logger.LogInformation("Cannot refresh push notification token, current user is not set");
                }
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name. Callers pass literal names, which must match
        /// the property names exactly.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Opens the default web host. The pin passed in is the typed pin, or the new pin during
        /// registration, replaced by the stored one when the user has a biometric pin.
        /// </summary>
        private void NavigateToApp()
        {
            // Reads the field, so callers must not clear PinNumber before calling this.
            var pinNumberForUse = pinNumber;
            if (string.IsNullOrEmpty(pinNumberForUse)) 
            { 
                pinNumberForUse = newPin;         
            }

            pinNumberForUse = SetPinForSecureLogin(pinNumberForUse);

            var initialiser = new DefaultWebViewInitialiser(this.internalDomains, CurrentUser, pinNumberForUse, "");
            InitApp(initialiser);
        }

        /// <summary>
        /// For a biometric user, the stored pin replaces whatever was typed. Example: a stored
        /// value that decrypts to "ufr123456" yields "123456". CurrentUser must not be null.
        /// </summary>
        private string SetPinForSecureLogin(string currentPinNumber)
        {
            string pinNumberForUse = currentPinNumber;
            if (CurrentUser.IsPinBiometric)
            {
                pinNumberForUse = UnscrambleBioPin(CurrentUser.Pin, CurrentUser);
                pinNumberForUse = pinNumberForUse.Substring(3);
            }
            return pinNumberForUse;
        }

        /// <summary>
        /// Shared-file version of NavigateToApp. The loader goes to the initialiser, which handles
        /// the file.
        /// </summary>
        private void NavigateToApp(ISharedFileLoader loader)
        {
            var pinNumberForUse = pinNumber;
            if (string.IsNullOrEmpty(pinNumberForUse)) 
            { 
                pinNumberForUse = newPin;         
            }

            pinNumberForUse = SetPinForSecureLogin(pinNumberForUse);

            var initialiser = new SharedFileWebViewInitialiser(loader, this.internalDomains, CurrentUser, pinNumberForUse);
            InitApp(initialiser);
        }

        /// <summary>
        /// Deep-link version of NavigateToApp. The link's path and query become the start path of
        /// the default initialiser.
        /// </summary>
        private void NavigateToApp(IDeepLinkLoader loader)
        {
            var pinNumberForUse = pinNumber;
            if (string.IsNullOrEmpty(pinNumberForUse))
            {
                pinNumberForUse = newPin;
            }

            pinNumberForUse = SetPinForSecureLogin(pinNumberForUse);            

            var path = loader?.DeepLink?.PathAndQuery;
            // The loader is cleared after the path is read, so the same link does not open again
            // on the next login.
            loader.Clear();
            var initialiser = new DefaultWebViewInitialiser(this.internalDomains, CurrentUser, pinNumberForUse, path);

            InitApp(initialiser);
        }

        /// <summary>
        /// Stops biometrics, pushes the web host, and resets the login view. It ends on the
        /// logged-out view, so returning to the login page needs Login to reopen the pin screen.
        /// </summary>
        private void InitApp(IWebViewInitialiser initialiser)
        {
            CancelSecureVerification();
            SecureLoginStatus = "";
            SecureLoginStatusColor = "Gray";
            IsBiometricsActive = false;

            var defaultApp = new AppWebHost(initialiser, this);            
            this.PushNavigationItem(defaultApp);

            //Give it time to log in.
            AsyncHelper.RunSync(async () => await Task.Delay(100));

            this.ShowPinScreen = false;
            // Falls back to the first stored user when none is selected. Then Users must not be
            // empty.
            this.TargetPinLength = (this.CurrentUser ?? this.Users[0]).PinLength;
            PinNumber = string.Empty;
            this.ShowLoggedOut = true;
        }

        /// <summary>
        /// async void: the push is not awaited by InitApp, and its failures are only logged.
        /// </summary>
        private async void PushNavigationItem(Xamarin.Forms.Page page)
        {
            try
            {
                await this.navigation.PushAsync(page, false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Writes the whole user list as one serialised value under "Users", or removes the key
        /// when the list is empty. It persists the properties and then recomputes
        /// BiometricUserIsRegistered.
        /// </summary>
        private async Task SaveUsers()
        {
            string json = Serialiser.Serialise(this.Users);
            // Adding and indexing are kept separate because the key may not exist yet.
            if (this.Users.Count > 0)
            {
                if (Application.Current.Properties.ContainsKey("Users"))
                {
                    Application.Current.Properties["Users"] = json;
                }
                else
                {
                    Application.Current.Properties.Add("Users", json);
                }

                Logger.LogInformation($"Saving {Users.Count} users");
            }
            else
            {
                Application.Current.Properties.Remove("Users");
                Logger.LogInformation($"Removing users property");
            }

            // Properties are only held in memory until this call writes them to storage.
            await Application.Current.SavePropertiesAsync();
            UpdateUserAssociatedProperties();
        }
        
        /// <summary>
        /// Deletes CurrentUser's registration on the server and locally, then shows the start
        /// screen. It does nothing when no user is selected. BackFromManageUsers then picks the
        /// screen from the remaining state.
        /// </summary>
        public async void UnregisterSecureUser(DeviceRegistrationModel user)
        {
            if (CurrentUser != null)
            {
                this.IsBusy = true;
                try
                {
                    var result = await Ajax.Post<DeviceRegistrationModel>("Device/RemoveDeviceLogin", Serialiser.Serialise(CurrentUser));
                    if (!string.IsNullOrEmpty(result.Error))
                    {
                        MessagingCenter.Send(this, "DisplayAlert", "We are currently unable to delete this user.");
                        return;
                    }

                    this.Users.Remove(CurrentUser);
                    await this.SaveUsers();
                    SetBiometricOptions(false);
                    MessagingCenter.Send(this, "DisplayAlert", "We removed this user.");
                    CurrentUser = null;
                    this.ShowStartScreen = true;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    MessagingCenter.Send(this, "DisplayAlert", "We are currently unable to delete this user.");
                }
                finally
                {
                    this.IsBusy = false;
                    this.BackFromManageUsers();
                }
            }
        }

        /// <summary>
        /// Rebuilds Users from the stored "Users" value. With no stored value, the collection stays
        /// empty.
        /// </summary>
        private void LoadUsers()
        {
            this.Users = new ObservableCollection<DeviceRegistrationModel>();
            var json = string.Empty;
            if (Application.Current.Properties.ContainsKey("Users"))
            {
                json = Application.Current.Properties["Users"].ToString();
                Serialiser.Deserialise<List<DeviceRegistrationModel>>(json).ForEach(u => this.Users.Add(u));
                Logger.LogInformation($"Loaded {Users.Count} users");
            }
        }

        /// <summary>
        /// Recomputes biometric options with isAddingNew true, then shows or hides the first screen
        /// of the active flow: the pin-login screen or the username screen.
        /// </summary>
        private void SetLoginScreen(bool value)
        {
            SetBiometricOptions(true);

            if (this.UsePinLogin)
            {
                this.ShowPinLoginScreen = value;
            }
            else
            {
                this.ShowUserLoginScreen = value;
            }
        }

        /// <summary>
        /// Sends the current user's LoginRef, DeviceId and push token to
        /// Device/UpdatePushNotificationToken. A null token is sent as an empty string, and a
        /// failure is only logged.
        /// </summary>
        private async Task RefreshPushNotificationToken()
        {
            var model = new DeviceRegistrationModel
            {
                LoginRef = this.CurrentUser.LoginRef,
                PushNotificationToken = PushNotificationToken ?? string.Empty,
                DeviceId = this.CurrentUser.DeviceId,
            };

            try
            {
                await Ajax.Post<DeviceRegistrationModel>("Device/UpdatePushNotificationToken", Serialiser.Serialise(model));
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Posts an empty body and returns the server's domain list. Exceptions reach the
        /// constructor, which logs them.
        /// </summary>
        private async Task<List<string>> GetInternalDomains()
        {
            return await Ajax.Post<List<string>>("Device/InternalDomains", string.Empty);
        }

        /// <summary>
        /// Formats a letter position for the memorable-word labels. Zero and negatives stay plain
        /// numbers, 1 to 3 get "st", "nd" and "rd", and anything above 3 gets "th", for example 4
        /// gives "4th".
        /// </summary>
        private string ToOrdinal(int num)
        {
            if (num <= 0)
            {
                return num.ToString();
            }

            if (num == 1)
            {
                return num.ToString() + "st";
            }

            if (num == 2)
            {
                return num.ToString() + "nd";
            }

            if (num == 3)
            {
                return num.ToString() + "rd";
            }

            return num.ToString() + "th";
        }

        /// <summary>
        /// Starts the check matching the stored biometric pin. Fingerprint is checked first, then
        /// face. A user with neither flag, or no user, starts nothing.
        /// </summary>
        private void StartBiometrics()
        {
            if (CurrentUser != null)
            {
                if (CurrentUser.IsPinBiometricFingerprint)
                {
                    UseFingerprintScanner();
                }
                else if (CurrentUser.IsPinBiometricFace)
                {
                    UseFacialRecognition();
                }
            }
        }

        /// <summary>
        /// Shows at most one biometric option, with face preferred over fingerprint. The option
        /// must be allowed in settings and supported by the device, and the stored-user count must
        /// be below the limit.
        /// </summary>
        private void SetBiometricOptions(bool isAddingNew)
        {
            ShowFaceIdOption = false;
            ShowTouchIdOption = false;
            // The limit is 1 when isAddingNew is true and 2 otherwise. Example: with one stored
            // user, true hides both options and false allows them. A null Users also allows them.
            if (Users == null || Users.Count < (isAddingNew ? 1 : 2))
            {
                if (settings.AllowFacialRecognitionLogin && deviceInfo.HasFacialRecognitionSecurity)
                {
                    this.hardwareSecurityCapability = HardwareSecurityLevel.FaceId;
                    this.ShowFaceIdOption = true;
                }
                else if (settings.AllowFingerprintLogin && deviceInfo.HasFingerprintSecurity)
                {
                    this.hardwareSecurityCapability = HardwareSecurityLevel.Fingerprint;
                    this.ShowTouchIdOption = true;
                }
            }
        }

        /// <summary>
        /// Clears login, MFA and pin-registration inputs. It leaves the pin fields, ResponseCode
        /// and EncryptedDeviceRef untouched, and Cancel clears the last two itself.
        /// </summary>
        private void ResetProperties()
        {
            this.Username = string.Empty;
            this.Password = string.Empty;
            this.AuthenticatorCode = string.Empty;
            this.MfaToken = string.Empty;
            this.MfaChar1 = string.Empty;
            this.MfaChar2 = string.Empty;
            this.MfaChar3 = string.Empty;
            this.RegistrationPin = string.Empty;
            this.ConfirmationCode = string.Empty;
        }
    }
}
