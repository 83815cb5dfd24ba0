/*
 * Groups the downloadable files of one updatable behind a single download and install. Sizes and
 * download state are combined over all files. Downloads run one file after another. Installation
 * hands each file to the installer chosen by its definition and then asks the owner to record the
 * installation. Updatables is a plain list holder that hands out array copies.
 */
using System.Collections.Generic;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    /// <summary>
    /// The files of one updatable: downloaded together, then installed each by its definition.
    /// </summary>
    internal class Installables : IInstallable, IDownloadable
    {
        private readonly Updatable owner;
        private readonly List<InstallableFile> files = new List<InstallableFile>();

        public Installables(Updatable owner)
        {
            this.owner = owner;
        }

        public void Add(InstallableFile installableFile)
        {
            files.Add(installableFile);
        }

        public IDownloadable Downloadable => this;

        public long TotalBytes
        {
            get
            {
                long total = 0;
                foreach (var file in files)
                {
                    // Unknown sizes (-1) are skipped. For example, sizes 5, -1 and 6 give 11, so
                    // an unknown size lowers the total instead of subtracting from it.
                    if (file.DownloadableFile.TotalBytes > 0) total += file.DownloadableFile.TotalBytes;
                }
                return total;
            }
        }

        /// <summary>
        /// An empty list counts as downloaded, because TrueForAll holds for no elements.
        /// </summary>
        public bool IsDownloaded => files.TrueForAll(file => file.DownloadableFile.IsDownloaded);

        public void Download(IUpdateObserver observer)
        {
            foreach (var file in files)
            {
                // Cancellation is checked only between files; while a file downloads, it checks
                // the observer itself.
                if (observer?.Cancelable?.IsCanceled == true) return;
                file.DownloadableFile.Download(observer);
            }
        }

        /// <summary>
        /// A file without install type is only downloaded. Afterwards the installations file
        /// records the owner's version in the folder.
        /// </summary>
        public void Install(string installationFolder, IUpdateObserver observer)
        {
            foreach (var file in files)
            {
                FileInstaller.Factory(file.InstallDef)?.InstallFile(installationFolder, file.DownloadableFile, observer);
            }
            // Reached only if no installer threw, so a failed install records no version.
            owner.MarkInstalled(installationFolder);
        }
    }

    internal class Updatables
    {
        private readonly List<IUpdatable> updatables = new List<IUpdatable>();
        private readonly List<IInstallationDetector> detectors = new List<IInstallationDetector>();

        public void Add(IUpdatable updatable) => updatables.Add(updatable);
        public void Add(IInstallationDetector detector) => detectors.Add(detector);

        public IUpdatable[] All => updatables.ToArray();
        public IInstallationDetector[] Detectors => detectors.ToArray();
    }
}
