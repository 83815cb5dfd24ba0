/*
 * Decides whether an updatable is installed by looking at files on disk. A single-file detector
 * resolves one path. If that file exists and its optional checker accepts it, the detector reports
 * an installation in the file's folder. A detection-only updatable owns a collection of file names
 * and checkers, and every one of those files must be present in its folder. That collection is
 * itself the detector. It reads name, version and folder from its owner only when Detect runs, so
 * these may be set after files are added.
 */
using System.Collections.Generic;
using System.IO;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    /// <summary>
    /// Finds an installation of an updatable by one file that exists and passes its checker.
    /// </summary>
    internal class DetectInstalledFile : IInstallationDetector
    {
        private readonly string fileName;
        private readonly string updatableName;
        private readonly string version;
        private readonly IFileChecker fileChecker;

        public DetectInstalledFile(string fileName, string updatableName, string version, IFileChecker fileChecker)
        {
            this.fileName = fileName;
            this.updatableName = updatableName;
            this.version = version;
            this.fileChecker = fileChecker;
        }

        public Installation Detect()
        {
            // The name is resolved first and then made absolute, so the reported folder is always
            // a full path.
            string path = Path.GetFullPath(RuntimeTools.ResolvePath(fileName));
            // A null checker means the file only has to exist.
            if (!File.Exists(path) || (fileChecker != null && !fileChecker.CheckFile(path))) return null;
            return new Installation(updatableName)
            {
                Version = version,
                InstallationFolders = new string[] { Path.GetDirectoryName(path) }
            };
        }
    }

    /// <summary>
    /// An updatable that is only detected in its folder by its files; it offers nothing to install.
    /// </summary>
    internal class DetectUpdatable : IUpdatable
    {
        public DetectUpdatable()
        {
            DetectInstalledFiles = new DetectInstalledFilesCollection(this);
        }

        public string Name { get; set; }
        public string Version { get; set; }
        public string Folder { get; set; }
        public DetectInstalledFilesCollection DetectInstalledFiles { get; }

        /// <summary>
        /// These null members mark an updatable that offers no installation, rules, description or
        /// cautions.
        /// </summary>
        public string DisplayName => null;
        public bool IsOptional => false;
        public IInstallable Installable => null;
        public IUpdateRules Rules => null;
        public IUpdateRules ExpansionRules => null;
        public IUpdateDescription Description => null;
        public IUpdateCautions Cautions => null;

        /// <summary>
        /// Detects the owner in its folder when every listed file there exists and passes.
        /// </summary>
        internal class DetectInstalledFilesCollection : IInstallationDetector
        {
            private readonly DetectUpdatable owner;
            /// <summary>
            /// A list, so files are checked in the order they were added, and a name may appear
            /// twice.
            /// </summary>
            private readonly List<KeyValuePair<string, IFileChecker>> files = new List<KeyValuePair<string, IFileChecker>>();

            public DetectInstalledFilesCollection(DetectUpdatable owner)
            {
                this.owner = owner;
            }

            public void Add(string fileName, IFileChecker fileChecker)
            {
                files.Add(new KeyValuePair<string, IFileChecker>(fileName, fileChecker));
            }

            public Installation Detect()
            {
                string folder = Path.GetFullPath(RuntimeTools.ResolvePath(owner.Folder ?? ""));
                // With no files added the loop is skipped, and the folder is reported without any
                // check.
                foreach (var file in files)
                {
                    // A rooted file name makes Path.Combine drop the folder, so such a file is
                    // checked where it is.
                    string path = Path.Combine(folder, RuntimeTools.ResolvePath(file.Key));
                    if (!File.Exists(path) || (file.Value != null && !file.Value.CheckFile(path))) return null;
                }
                return new Installation(owner.Name)
                {
                    Version = owner.Version,
                    InstallationFolders = new string[] { folder }
                };
            }
        }
    }
}
