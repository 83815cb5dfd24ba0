using System;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;

namespace VelmeTro.InternetUpdate.Updater
{
    /// <summary>
    /// class <c>UIInstallation</c> offers interface to wrap instance of Installation for its installation properties
    /// </summary>
    public class UIInstallation : MTNotificationBase
    {
        /// <summary>
        /// May be null. Every getter then returns null, or DateTime.MinValue for the time.
        /// </summary>
        private RuntimeBase.Registration.Installation installation;
        internal UIInstallation(RuntimeBase.Registration.Installation installation)
        {
            this.installation = installation;
        }
        public string Name
        {
            get { return installation == null ? null : installation.Name; }
        }

        public string Version
        {
            get { return installation == null ? null : installation.Version; }
        }

        public string InstallationFolders
        {
            // Multiple folders are joined one per line with CRLF for display.
            get { return installation == null || installation.InstallationFolders == null ? null : String.Join("\r\n", installation.InstallationFolders); }
        }

        public string Registrar
        {
            get { return installation == null ? null : installation.Registrar; }
        }

        public DateTime RegistrationTime
        {
            get { return installation == null ? DateTime.MinValue : installation.RegistrationTime; }
        }

        /// <summary>
        /// Gets the inner <see cref="VelmeTro.InternetUpdate.RuntimeBase.Registration.Installation"/> instance wrapped by this <see cref="UIInstallation"/>
        /// </summary>
        /// <value>
        /// The inner <see cref="VelmeTro.InternetUpdate.RuntimeBase.Registration.Installation"/> instance wrapped by this <see cref="UIInstallation"/>
        /// </value>
        public RuntimeBase.Registration.Installation Inner
        {
            // Returns the same instance that was passed to the constructor.
            get { return installation; }
        }
    }
}
