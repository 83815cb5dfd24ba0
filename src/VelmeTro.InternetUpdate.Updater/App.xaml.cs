using System;
using System.IO;
using System.Windows;
using VelmeTro.InternetUpdate.RuntimeBase;

namespace VelmeTro.InternetUpdate.Updater
{
    public partial class App : Application
    {
        /// <summary>
        /// The registration files and the cache live in the common data folder, where other
        /// programs' installers drop their *.regupdater files too.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelmeTro", "InternetUpdate");
            Directory.CreateDirectory(dataDirectory);
            Runtime.DataDirectory = dataDirectory;

            var args = new UpdaterArgs(e.Args);
            SelfUpdate.IsStillRunning = args.SelfUpdate;
            new UpdaterMainWindow(args).Show();
        }
    }
}
