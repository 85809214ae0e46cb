/*
 * Runs fingerprint and face checks through AndroidX's BiometricPrompt and reports the result to
 * the login view model. The feature checks and the prompt both use the context given to
 * InitForAndroid. Before that call, both checks report false. If the context is not a
 * FragmentActivity, the view model is told at once that the user is not verified. The prompt runs
 * its callbacks on the activity's main executor, and the nested Callback passes success or a final
 * error on to ViewModel; with no ViewModel set, the result is dropped.
 */
using System;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using AndroidX.Biometric;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using Alnovo.App.PCL.Interfaces;
using Alnovo.App.PCL.ViewModels;

namespace Alnovo.App.Lib.Android.HardwareSecurity
{
    /// <summary>
    /// Fingerprint and face checks through the system's biometric prompt; the answer reaches the
    /// view model on the main thread.
    /// </summary>
    public class DroidHardwareSecurity : Java.Lang.Object, IHardwareSecurity
    {
        IntPtr _javaReference;
        JniHandleOwnership _jniHandleOwnership;
        Context _context;

        public LoginViewModel ViewModel { get; set; }

        public bool HasFingerprintScanner => _context?.PackageManager.HasSystemFeature(PackageManager.FeatureFingerprint) == true;

        public bool HasFacialRecognition => _context?.PackageManager.HasSystemFeature(PackageManager.FeatureFace) == true;

        public void AddJavaReference(IntPtr javaReference, JniHandleOwnership ownership)
        {
            _javaReference = javaReference;
            _jniHandleOwnership = ownership;
        }

        /// <summary>
        /// The prompt needs an activity, so the context is replaced once one is passed.
        /// </summary>
        public void InitForAndroid(Context context)
        {
            _context = context;
        }

        public void CheckFingerprintRecognition()
        {
            Authenticate("Fingerprint login");
        }

        public void CheckFacialRecognition()
        {
            Authenticate("Face login");
        }

        void Authenticate(string title)
        {
            if (!(_context is FragmentActivity activity))
            {
                ViewModel?.UserIsNotVerified("No activity to show the prompt");
                return;
            }

            var prompt = new BiometricPrompt(activity, ContextCompat.GetMainExecutor(activity), new Callback(this));
            // BiometricPrompt needs negative button text when device credentials are not allowed.
            // Tapping "Use PIN" ends the prompt with an error, so it reaches UserIsNotVerified
            // like any other error.
            prompt.Authenticate(new BiometricPrompt.PromptInfo.Builder()
                .SetTitle(title)
                .SetNegativeButtonText("Use PIN")
                .Build());
        }

        class Callback : BiometricPrompt.AuthenticationCallback
        {
            readonly DroidHardwareSecurity _owner;

            public Callback(DroidHardwareSecurity owner)
            {
                _owner = owner;
            }

            public override void OnAuthenticationSucceeded(BiometricPrompt.AuthenticationResult result)
            {
                _owner.ViewModel?.UserIsVerified();
            }

            /// <summary>
            /// OnAuthenticationFailed is not overridden, so a rejected finger or face only leaves
            /// the prompt open for another try. Cancelling, lockout and the negative button arrive
            /// here.
            /// </summary>
            public override void OnAuthenticationError(int errorCode, Java.Lang.ICharSequence errString)
            {
                _owner.ViewModel?.UserIsNotVerified(errString?.ToString());
            }
        }
    }
}
