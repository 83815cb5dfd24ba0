using System;
using System.IO;
using System.Reflection;
using VelmeTro.InternetUpdate.RuntimeBase;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;

namespace VelmeTro.InternetUpdate.Updater
{
    /// <summary>
    /// The updater updates itself from a copy of its folder, started for that.
    /// </summary>
    internal static class SelfUpdate
    {
        /// <summary>
        /// True in the copy started for a self-update.
        /// </summary>
        public static bool IsStillRunning { get; set; }

        public static bool Launch(string[] args, bool elevated)
        {
            string sourceFolder = Runtime.ExecutableDirectory;
            string copyFolder = Path.Combine(Path.GetTempPath(), Runtime.SelfUpdatableName + "-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(copyFolder, file.Substring(sourceFolder.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // The copy's self registration file names this installation, so the copy installs here.
            Installation self = Array.Find(Runtime.SearchInstallations(), i => i.Name == Runtime.SelfUpdatableName);
            File.WriteAllText(Path.Combine(copyFolder, Runtime.SelfUpdatableName + ".regupdater"), Installation.Render(self) + Environment.NewLine);
            return UAC.StartProcess(Path.Combine(copyFolder, Path.GetFileName(Assembly.GetEntryAssembly().Location)), args, elevated);
        }
    }
}
