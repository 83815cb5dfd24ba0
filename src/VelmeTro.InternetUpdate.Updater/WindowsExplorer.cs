/*
 * Opens a folder in Windows Explorer by asking the shell to run explorer.exe with the folder as
 * its argument. A failure is recorded in Runtime.ExceptionCollector and not thrown. ShowCommands
 * supplies the show-window values the native call takes.
 */
using System;
using System.Runtime.InteropServices;
using VelmeTro.InternetUpdate.RuntimeBase;

namespace VelmeTro.InternetUpdate.Updater
{
    class WindowsExplorer
    {
        [DllImport("shell32.dll", EntryPoint = "ShellExecute")]
        private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, ShowCommands nShowCmd);

        public static void Launch(string directory)
        {
            try
            {
                ShellExecute(IntPtr.Zero, "open", "explorer.exe", directory, "", ShowCommands.SW_SHOWNORMAL);
            }
            catch (Exception ex)
            {
                // Failures such as shell32 failing to load are recorded, and the caller carries
                // on.
                Runtime.ExceptionCollector.Add(ex);
            }
        }

        #region ShowCommands definition

        /// <summary>
        /// Several names share a value, e.g. SW_NORMAL equals SW_SHOWNORMAL, and SW_MAX equals the
        /// highest value.
        /// </summary>
        public enum ShowCommands : int
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11
        }

        #endregion
    }
}
