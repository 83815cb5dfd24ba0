using System;
using System.IO;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ComponentModel;
using VelmeTro.InternetUpdate.RuntimeBase;

namespace VelmeTro.InternetUpdate.Updater
{
    /// <summary>
    /// class <c>UAC</c> contains a set of windows functions for UAC.
    /// </summary>
    internal sealed class UAC
    {
        /// <summary>
        /// True only when the current token holds the Administrators role. Under UAC a non-elevated
        /// administrator gets a filtered token, so this returns false.
        /// </summary>
        public static bool Elevated
        {
            get
            {
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Check down whether the specified directory needs elevation to modify
        /// </summary>
        /// <param name="directory">directory to check</param>
        /// <returns>true if the directory requires elevation to be managed</returns>
        public static bool NeedsElevation(string directory) {
            var user = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            var di = new DirectoryInfo(directory);

            // Elevation is reported as needed whenever the ACL check does not grant write access,
            // including when no rule matches the user at all.
            return !CheckWriteAccess(user, principal, di);
        }

        /// <summary>
        /// Change the process to run as administrator (elevate) using the ShellExecute "runas" verb
        /// and optionally issuing a UAC prompt to obtain the credentials of administrator (secure admin)
        /// </summary>
        /// <returns>true if the process is elevated</returns>
        public static bool Elevate()
        {
            return Elevate(Process.GetCurrentProcess().MainModule.FileName);
        }

        public static bool Elevate(string[] args)
        {
            return Elevate(Process.GetCurrentProcess().MainModule.FileName, args);
        }
        /// <summary>
        /// Change the process to run as administrator (elevate) using the ShellExecute "runas" verb
        /// and optionally issuing a UAC prompt to obtain the credentials of administrator (secure admin)
        /// </summary>
        /// <param name="executable">executable file to be elevated</param>
        /// <returns>true if the process is elevated</returns>
        public static bool Elevate(string executable)
        {
            return Elevate(executable, null);
        }

        /// <summary>
        /// Change the process to run as administrator (elevate) using the ShellExecute "runas" verb
        /// and optionally issuing a UAC prompt to obtain the credentials of administrator (secure admin)
        /// </summary>
        /// <param name="executable">executable file to be elevated</param>
        /// <param name="args">arguments to the executable</param>
        /// <returns></returns>
        public static bool Elevate(string executable, string[] args)
        {
            // True means the process was started, not that the calling process is now elevated.
            return StartProcess(executable, args, true);
        }

        /// <summary>
        /// Starts the executable, as administrator (elevated) using the ShellExecute "runas" verb
        /// if requested, which may issue a UAC prompt to obtain the credentials of administrator (secure admin)
        /// </summary>
        /// <param name="executable"></param>
        /// <param name="args"></param>
        /// <param name="elevated"></param>
        /// <returns></returns>
        public static bool StartProcess(string executable, string[] args, bool elevated)
        {
            var startInfo = new ProcessStartInfo();
            if (elevated)
                startInfo.Verb = "runas";
            startInfo.FileName = executable;
            startInfo.Arguments = RuntimeTools.ToArgumentsString(args);

            try
            {
                Process.Start(startInfo)?.Dispose();
                return true;
            }
            catch (Win32Exception) {} // Capture non-elevated process runas/UAC failure

            return false;
        }

        #region Internal Methods
        // Check to see whether the current user has permissions to write to this directory
        private static bool CheckWriteAccess(WindowsIdentity user, WindowsPrincipal principal, DirectoryInfo directory) {
            // Reads both explicit and inherited rules as SIDs, so each one can be compared with
            // the user SID and the user's group membership.
            var rules = directory.GetAccessControl().GetAccessRules(true, true, typeof (SecurityIdentifier));
            bool result = false;
            bool denied = false;
            for (int i = 0; i < rules.Count; i++)
            {
                var rule = (FileSystemAccessRule) rules[i];

                // A rule applies if it names the user directly or any group the user belongs to.
                if (user.User.Equals(rule.IdentityReference) ||
                    principal.IsInRole((SecurityIdentifier)rule.IdentityReference))
                {
                    if (rule.AccessControlType.Equals(AccessControlType.Deny))
                    {
                        // A rule counts only if it covers all Write bits. A rule granting or
                        // denying just part of Write is ignored.
                        if ((rule.FileSystemRights & FileSystemRights.Write) == FileSystemRights.Write)
                        {
                            denied = true;
                        }
                    }
                    else if (rule.AccessControlType.Equals(AccessControlType.Allow))
                    {
                        if ((rule.FileSystemRights & FileSystemRights.Write) == FileSystemRights.Write)
                        {
                            result = true;
                        }
                    }
                }
            }

            // Any matching deny outweighs any allow, whatever the order of the rules. No matching
            // allow means no access.
            if (result && !denied)
                return true;

            return false;
        }

        // Check to see whether the current user has permissions to read from this directory
        private static bool CheckReadAccess(WindowsIdentity user, WindowsPrincipal principal, DirectoryInfo directory) {
            // Uses the same scheme as CheckWriteAccess, applied to the Read bits.
            var rules = directory.GetAccessControl().GetAccessRules(true, true, typeof (SecurityIdentifier));
            bool result = false;
            bool denied = false;
            for (int i = 0; i < rules.Count; i++)
            {
                var rule = (FileSystemAccessRule) rules[i];

                if (user.User.Equals(rule.IdentityReference) ||
                    principal.IsInRole((SecurityIdentifier)rule.IdentityReference))
                {
                    if (rule.AccessControlType.Equals(AccessControlType.Deny))
                    {
                        if ((rule.FileSystemRights & FileSystemRights.Read) == FileSystemRights.Read)
                        {
                            denied = true;
                        }
                    }
                    else if (rule.AccessControlType.Equals(AccessControlType.Allow))
                    {
                        if ((rule.FileSystemRights & FileSystemRights.Read) == FileSystemRights.Read)
                        {
                            result = true;
                        }
                    }
                }
            }

            if (result && !denied)
                return true;

            return false;
        }
        #endregion
    }
}
