/*
 * Serves as the login page: it builds the XAML, creates a LoginViewModel bound to the page and
 * reacts to its events by shaking the content on a PIN error or pulsing the face and fingerprint
 * buttons while biometrics run. During biometrics the keypad buttons are disabled, and they are
 * re-enabled when it stops. While the page is visible it subscribes to MessagingCenter messages
 * from the view model, shows confirmation dialogs and passes the user's answer back to the view
 * model. The subscriptions are removed when the page disappears and again in the finalizer.
 */
using System;
using System.Collections.Generic;
using Alnovo.App.PCL.Interfaces;
using Alnovo.App.PCL.Models;
using Alnovo.App.PCL.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Alnovo.App.PCL.Logging;

namespace Alnovo.App.PCL
{
    public partial class MainPage : ContentPage
    {
        private LoginViewModel viewModel;
        private readonly ILogger logger;
        private Animation _fingerprintButtonAnimation;
        private Animation _faceButtonAnimation;

        /// <summary>
        /// Keypad digit and delete buttons switched off while biometrics run; filled by
        /// InitialiseAnimations.
        /// </summary>
        private readonly List<Button> _controlsToDisableDuringBiometrics = new List<Button>();

        public MainPage()
        {
            logger = DependencyService.Get<ILogger>();
            logger.LogInformation("MainPage initializing");
            InitializeComponent();
            // Must follow InitializeComponent, because the named buttons it references are
            // assigned while the XAML loads.
            InitialiseAnimations();
            BindableLayout.SetItemTemplate(usersList, CreateUserTemplate());

            // The view model gets this page's Navigation; its events are wired before it becomes
            // the BindingContext.
            viewModel = new LoginViewModel(Navigation);
            viewModel.ErrorEnteringPin += Handle_OnErrorEnteringPin;
            viewModel.BiometricsStarted += ViewModel_BiometricsStarted;
            viewModel.BiometricsStopped += ViewModel_BiometricsStopped;
            viewModel.AddingUser += ViewModel_AddingUser;

            BindingContext = viewModel;

            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            logger.LogInformation("MainPage initialized");

        }

        private void ViewModel_AddingUser(object sender, EventArgs e)
        {
        }

        private void ViewModel_BiometricsStopped(object sender, EventArgs e)
        {
            ToggleBiometricsAnimation(false);
        }

        private void ViewModel_BiometricsStarted(object sender, EventArgs e)
        {
            ToggleBiometricsAnimation(true);
        }

        private void InitialiseAnimations()
        {
            // Each animation drives the button's Opacity linearly from 1 down to 0.5.
            _fingerprintButtonAnimation = new Animation(v => myFingerButton.Opacity = v, 1, 0.5, Easing.Linear);
            _faceButtonAnimation = new Animation(v => myFaceButton.Opacity = v, 1, 0.5, Easing.Linear);

            _controlsToDisableDuringBiometrics.Add(circleButton_0);
            _controlsToDisableDuringBiometrics.Add(circleButton_1);
            _controlsToDisableDuringBiometrics.Add(circleButton_2);
            _controlsToDisableDuringBiometrics.Add(circleButton_3);
            _controlsToDisableDuringBiometrics.Add(circleButton_4);
            _controlsToDisableDuringBiometrics.Add(circleButton_5);
            _controlsToDisableDuringBiometrics.Add(circleButton_6);
            _controlsToDisableDuringBiometrics.Add(circleButton_7);
            _controlsToDisableDuringBiometrics.Add(circleButton_8);
            _controlsToDisableDuringBiometrics.Add(circleButton_9);
            _controlsToDisableDuringBiometrics.Add(circleButton_delete);
        }

        /// <summary>
        /// Guards ToggleBiometricsAnimation, so a second start or stop event in a row does nothing
        /// instead of restarting or re-enabling.
        /// </summary>
        bool _biometricsAreRunning=false;
        /// <summary>
        /// Read-only, so StartBiometricsAnimation and StopBiometricsAnimation raise its change
        /// notification by name.
        /// </summary>
        public bool BiometricsAreRunning { get => _biometricsAreRunning; }

        /// <summary>
        /// For example, Started then Started again starts the animation once, and a Stopped event
        /// with nothing running is ignored.
        /// </summary>
        private void ToggleBiometricsAnimation(bool doBiometrics)
        {
            if (doBiometrics)
            {
                if (!_biometricsAreRunning)
                    StartBiometricsAnimation();
            }
            else
            {
                if (_biometricsAreRunning)
                    StopBiometricsAnimation();
            }
        }

        private void StartBiometricsAnimation()
        {
            // With a length of 900 ms and repeat always true, opacity fades 1 to 0.5, jumps back
            // to 1 and repeats until aborted by the same handle name.
            myFaceButton.Animate("faceFade", _faceButtonAnimation,
                length: 900, repeat: () => true);
            myFingerButton.Animate("fingerFade", _fingerprintButtonAnimation,
                length: 900, repeat: () => true);
            _controlsToDisableDuringBiometrics.ForEach(a => a.IsEnabled = false);
            _biometricsAreRunning = true;
            OnPropertyChanged("BiometricsAreRunning");
        }

        private void StopBiometricsAnimation()
        {
            // Aborts every handle name these buttons may carry, both the forward and the "Reverse"
            // names.
            myFaceButton.AbortAnimation("faceFade");
            myFingerButton.AbortAnimation("fingerFade");
            myFaceButton.AbortAnimation("faceFadeReverse");
            myFingerButton.AbortAnimation("fingerFadeReverse");
            // Aborting leaves opacity at its mid-fade value, such as 0.7, so it is reset to fully
            // visible.
            myFaceButton.Opacity = 1;
            myFingerButton.Opacity = 1;
            _controlsToDisableDuringBiometrics.ForEach(a => a.IsEnabled = true);
            _biometricsAreRunning = false;
            OnPropertyChanged("BiometricsAreRunning");
        }

        ~MainPage()
        {
            // Unsubscribe swallows its own exceptions, so the finalizer cannot throw from here.
            Unsubscribe();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // This is an optional platform hook; when no implementation is registered the result
            // is null and the step is skipped.
            var mainPageOnAppearing = DependencyService.Get<IMainPageOnAppearing>();
            if (mainPageOnAppearing != null)
                mainPageOnAppearing.DoProcessing();

            // Subscriptions are added on each appearance and removed in OnDisappearing, so
            // handlers do not pile up across visits.
            Subscribe();

            // Runs after Subscribe, so any message the view model sends during this call reaches
            // the page.
            viewModel.DeviceOnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            Unsubscribe();
        }

        private void Subscribe()
        {
            MessagingCenter.Subscribe<LoginViewModel, string>(this, "DisplayAlert",
                (LoginViewModel sender, String message) => {
                    // The alert has an empty title and shows the sender's text.
                    DisplayAlert("", message, "Ok");
                });

            MessagingCenter.Subscribe<LoginViewModel>(this, "AddUser",
                async (LoginViewModel sender) => {
                    // Only OK continues to GotoAddUser; Cancel leaves everything unchanged.
                    if (await DisplayAlert("Register user", "Continuing will register this device against another user account.", "OK", "Cancel"))
                    {
                        viewModel.GotoAddUser();
                    }
                });

            MessagingCenter.Subscribe<LoginViewModel, DeviceRegistrationModel>(this, "DeleteUser",
                async (LoginViewModel sender, DeviceRegistrationModel user) => {
                    // The user's ClientName is shown in quotes; removal happens only on OK.
                    if (await DisplayAlert("Remove user", "Are you sure you wish to remove '"+user.ClientName+"'.", "OK", "Cancel"))
                    {
                        viewModel.RemoveUser(user);
                    }
                });


            MessagingCenter.Subscribe<LoginViewModel>(this, "AddFingerprint",
                async (LoginViewModel sender) => {
                    // Yes calls ProceedWithTouchId and No calls CancelSecureVerification, so the
                    // view model always gets an answer.
                    if (await DisplayAlert("Add fingerprint", "Do you want to add fingerprint recognition to your login?", "Yes", "No"))
                    {
                        viewModel.ProceedWithTouchId();
                    }
                    else
                    {
                        viewModel.CancelSecureVerification();
                    }
                });

            MessagingCenter.Subscribe<LoginViewModel>(this, "AddFace",
                async (LoginViewModel sender) => {
                    // Same flow as fingerprint, but it calls ProceedWithFaceId.
                    if (await DisplayAlert("Add face", "Do you want to add face recognition to your login?", "Yes", "No"))
                    {
                        viewModel.ProceedWithFaceId();
                    }
                    else
                    {
                        viewModel.CancelSecureVerification();
                    }
                });
        }

        private void Unsubscribe()
        {
            // Any exception is caught and ignored, so calling this twice, from OnDisappearing and
            // then the finalizer, is harmless.
            try
            {
                MessagingCenter.Unsubscribe<LoginViewModel, string>(this, "DisplayAlert");
                MessagingCenter.Unsubscribe<LoginViewModel>(this, "AddUser");
                MessagingCenter.Unsubscribe<LoginViewModel, DeviceRegistrationModel>(this, "DeleteUser");
                MessagingCenter.Unsubscribe<LoginViewModel>(this, "AddFingerprint");
                MessagingCenter.Unsubscribe<LoginViewModel>(this, "AddFace");
            }
            catch
            {

            }
        }

        private void Handle_OnErrorEnteringPin(object sender, EventArgs e)
        {
            // set up animation
            Content.AbortAnimation("shake");
            // Any running shake is aborted first, so a quick second error restarts the shake from
            // zero offset.
            Content.Animate("shake", arg =>
            {
                // As arg goes from 0 to 1, sin(4πarg) completes two full swings; at arg 0.125 it
                // is 1, giving a 6-pixel shift, so the offset stays between -6 and 6.
                var a = Math.Sin(4 * Math.PI * arg);
                Content.TranslationX = 6 * a;
            }, rate: 64, length: 250, easing: Easing.Linear, finished: (arg1, arg2) =>
            {
                // Frames come every 64 ms over 250 ms and may not land on zero, so the content is
                // put back to offset 0 at the end.
                Content.TranslationX = 0;
            });
        }
	}
}
