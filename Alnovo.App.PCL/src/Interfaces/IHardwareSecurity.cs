/*
 * Declares the native biometric checks that act on a shared LoginViewModel.
 */
using Alnovo.App.PCL.ViewModels;

namespace Alnovo.App.PCL.Interfaces
{
    public interface IHardwareSecurity
    {
        LoginViewModel ViewModel { get; set; }

        void CheckFacialRecognition();

        void CheckFingerprintRecognition();
    }
}
