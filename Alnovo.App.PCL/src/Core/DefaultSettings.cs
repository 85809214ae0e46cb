using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Alnovo.App.PCL.Interfaces;

using Xamarin.Forms;

namespace Alnovo.App.PCL.Core
{
    /// <summary>
    /// A default implementation of <see cref="ISettings"/>, meant to be overridden by a customised app.
    /// </summary>
    public class DefaultSettings : ISettings
    {
        /// <summary>
        /// Cached Xamarin.Forms assembly, filled in on the first GetAppThemeBinding call and reused
        /// afterwards.
        /// </summary>
        Assembly appThemeAssembly;

        /// <summary>
        /// Returns the host that we'll be hitting up.
        /// </summary>
        /// <value>The host.</value>
        public virtual string Host
        {
            // The base class has no usable host, so every app must override this;
            // DefaultWebViewInitialiser passes it to new Uri, so it must be an absolute URI.
            get { throw new NotImplementedException("Host is not implemented in the base (default) settings; implement it for your client"); }
        }

        /// <summary>
        /// The name of the service, the name that will be logged.
        /// </summary>
        /// <value>The name of the service.</value>
        public virtual string ServiceName
        {
            // As with Host, reading this from the base class always throws.
            get { throw new NotImplementedException("ServiceName is not implemented in the base (default) settings; implement it for your client"); }
        }

        /// <summary>
        /// Whether to use PIN-based login
        /// </summary>
        /// <value><c>true</c> if PIN logins should be used; otherwise, <c>false</c>.</value>
        public virtual bool UsePinLogin
        {
            get { return false; }
        }

        /// <summary>
        /// Whether to use fingerprint login.
        /// </summary>
        /// <value><c>true</c> if fingerprints should be used; otherwise, <c>false</c>.</value>
        public virtual bool AllowFingerprintLogin
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether to use facial recognition login.
        /// </summary>
        /// <value><c>true</c> if facial recognition should be used; otherwise, <c>false</c>.</value>
        public virtual bool AllowFacialRecognitionLogin
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether to limit to one user for biometrics in the app.
        /// </summary>
        /// <value><c>true</c> if biometrics should be limited to one user in the app; otherwise, <c>false</c>.</value>
        public virtual bool LimitToOneUserForBiometrics
        {
            get { return true; }
        }
        
        /// <summary>
        /// Gets application-level resources for styling...  This is blank as we can't set styles here yet.
        /// </summary>
        /// <value>The app resources.</value>
        public virtual ResourceDictionary Resources 
        { 
            get {
                // Null means the app supplies no application-level resources.
                return null;
            }
        }
        /// <summary>
        /// Builds an AppThemeBinding by reflection and returns it as object. If the type or its
        /// Light and Dark properties cannot be found, this throws. Passing true to CreateInstance
        /// allows a non-public constructor.
        /// </summary>
        protected object GetAppThemeBinding(object light, object dark)
        {
            if (appThemeAssembly == null)
            {
                // get Xamarin Forms main assembly 
                appThemeAssembly = typeof(Label).Assembly;
            }

            // get type for AppThemeBinding
            Type appThemeBindingType = appThemeAssembly.GetType("Xamarin.Forms.AppThemeBinding");

            // create new AppThemeBinding instance
            object appThemeBinding = Activator.CreateInstance(appThemeBindingType, true);

            appThemeBindingType.GetProperty("Light").SetValue(appThemeBinding, light);
            appThemeBindingType.GetProperty("Dark").SetValue(appThemeBinding, dark);
            
            return appThemeBinding;
        }
    }
}
