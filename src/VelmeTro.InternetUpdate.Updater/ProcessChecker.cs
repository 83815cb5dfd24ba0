using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using VelmeTro.InternetUpdate.RuntimeBase;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;

namespace VelmeTro.InternetUpdate.Updater
{
    internal static class ProcessChecker
    {
        /// <summary>
        /// True when none of the caution's processes runs; otherwise asks the user to close them
        /// and checks again, until the user cancels.
        /// </summary>
        public static bool CheckRunning(IUpdateCautions cautions, Installation installation)
        {
            while (true)
            {
                string[] running = cautions.ProcessNames
                    .Where(name => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)).Length > 0).ToArray();
                if (running.Length == 0)
                {
                    return true;
                }
                string product = installation != null ? " to update " + installation.Name : "";
                if (MessageBox.Show("Please close " + string.Join(", ", running) + product + ", then press OK to check again.",
                    "Programs running", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                {
                    return false;
                }
            }
        }
    }
}
