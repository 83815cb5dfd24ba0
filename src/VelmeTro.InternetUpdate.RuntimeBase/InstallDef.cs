using System.IO;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    /// <summary>
    /// How files are installed; every setting left unset is taken from the enclosing definition.
    /// </summary>
    internal class InstallDef
    {
        private readonly InstallDef parent;
        private string installType;
        private string[] installArgs;
        private string targetDirectory;
        private LocalFiles.SandBox sandBox;

        public InstallDef(InstallDef parent)
        {
            this.parent = parent;
        }

        public string InstallType { set => installType = value; get => installType ?? parent?.InstallType; }
        public string[] InstallArgs { set => installArgs = value; get => installArgs ?? parent?.InstallArgs; }
        public string TargetDirectory { set => targetDirectory = value; get => targetDirectory ?? parent?.TargetDirectory; }
        public LocalFiles.SandBox SandBox { set => sandBox = value; get => sandBox ?? parent?.SandBox; }

        /// <summary>
        /// The folder, or the target directory inside it; an absolute target directory replaces it.
        /// </summary>
        public string ResolveTargetDirectory(string folder)
        {
            return TargetDirectory == null ? folder : Path.Combine(folder, TargetDirectory);
        }
    }

    internal class InstallableFile
    {
        public InstallableFile(IDownloadableFile downloadableFile, InstallDef installDef)
        {
            DownloadableFile = downloadableFile;
            InstallDef = installDef;
        }

        public IDownloadableFile DownloadableFile { get; }
        public InstallDef InstallDef { get; }
    }
}
