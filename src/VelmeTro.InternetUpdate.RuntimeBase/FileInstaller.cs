/*
 * Turns an install definition into an installer object and carries out one install step for a
 * downloaded file: copying it into a target directory, deleting the matching target file, or
 * running it as an executable. Factory picks the strategy from the definition's install type. It
 * wraps the copy and delete strategies in FileInstallerShield, which resolves the target directory
 * and checks the target path against a sandbox before handing over. Callers then call InstallFile
 * with the local target directory and the downloaded file. The executable strategy is returned
 * unwrapped, so it gets neither the sandbox check nor the directory resolution, and it reads a
 * static elevation flag shared by every instance.
 */
using System.IO;
using System.Diagnostics;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    internal class FileInstaller
    {
        /// <summary>
        /// Returns null for a null definition or for any install type other than the three literal,
        /// case-sensitive strings below, so callers must handle a null installer.
        /// </summary>
        public static IFileInstaller Factory(InstallDef installDef)
        {
            if (installDef != null)
            {
                string installType = installDef.InstallType;

                switch (installType)
                {
                    case "copy":
                        return new FileInstallerShield(new FileCopyInstaller(), installDef);
                    case "installer":
                        return new InstallerExecutable(installDef.InstallArgs);
                    case "delete":
                        return new FileInstallerShield(new FileDeleteInstaller(), installDef);
                }
            }

            return null;
        }

        private class FileCopyInstaller : IFileInstaller
        {
            #region IFileInstaller Members

            /// <summary>
            /// Returns false only when no file is given; a missing target directory throws instead,
            /// and failures from File.Copy propagate because nothing here catches them.
            /// </summary>
            public bool InstallFile(string localTargetDir, IDownloadableFile downloadableFile, IUpdateObserver observer)
            {
                if (downloadableFile != null)
                {
                    Runtime.Tracer.Add("  copying to " + downloadableFile.GetLocalTargetFileName(localTargetDir));

                    if (Directory.Exists(localTargetDir))
                    {
                        // The target file name may include subfolders below localTargetDir, so its
                        // parent folder is created before copying; localTargetDir itself must
                        // already exist.
                        CheckTargetSubDirectory(downloadableFile.GetLocalTargetFileName(localTargetDir));

                        CopyFile(downloadableFile.LocalFileName, downloadableFile.GetLocalTargetFileName(localTargetDir));

                        return true;
                    }
                    else
                    {
                        throw new DirectoryNotFoundException("installation directory not found: " + localTargetDir);
                    }
                }

                return false;
            }


            /// <summary>
            /// create a subdirectory inside the local target dir, if necessary
            /// </summary>
            /// <param name="localTargetFileName"></param>
            static private void CheckTargetSubDirectory(string localTargetFileName)
            {
                // For a target such as "C:\app\plugins\a.dll" this yields "C:\app\plugins", and
                // CreateDirectory also creates any missing intermediate folders.
                string localTargetSubDir = System.IO.Path.GetDirectoryName(localTargetFileName);

                if (!Directory.Exists(localTargetSubDir))
                {
                    Runtime.Tracer.Add("  creating subdirectory " + localTargetSubDir);

                    Directory.CreateDirectory(localTargetSubDir);
                }
            }

            /// <summary>
            /// File.Copy with overwrite rejects a read-only or hidden target, so those two flags
            /// are cleared first and the saved attributes are put back afterwards. Example: a
            /// target with ReadOnly|Archive is set to Archive, overwritten, then set back to
            /// ReadOnly|Archive. If File.Copy throws, the flags stay cleared.
            /// </summary>
            static private void CopyFile(string sourceFileName, string targetFileName)
            {
                FileAttributes targetFileAttributes = FileAttributes.Normal;
                bool targetFileWasReadOnly = false;
                bool targetFileWasHidden = false;

                // if target file exists remove any hidden/readonly attributes
                if (File.Exists(targetFileName))
                {
                    targetFileAttributes = File.GetAttributes(targetFileName);
                    targetFileWasHidden = (targetFileAttributes & FileAttributes.Hidden) == FileAttributes.Hidden;
                    targetFileWasReadOnly = (targetFileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;

                    if (targetFileWasHidden || targetFileWasReadOnly)
                    {
                        Runtime.Tracer.Add("removing readonly/hidden attribute " + targetFileName);

                        File.SetAttributes(targetFileName, targetFileAttributes & ~(FileAttributes.Hidden | FileAttributes.ReadOnly));
                    }
                }

                // copy source file
                File.Copy(sourceFileName, targetFileName, true);

                // restore hidden/readonly attribute
                if (targetFileWasHidden || targetFileWasReadOnly)
                {
                    Runtime.Tracer.Add("restoring file attributes " + targetFileName);

                    // Restores the attributes read before the copy, not those of the source file,
                    // so the overwritten file keeps its earlier flags.
                    File.SetAttributes(targetFileName, targetFileAttributes);
                }
            }
            #endregion
        }

        private class FileDeleteInstaller : IFileInstaller
        {
            #region IFileInstaller Members

            /// <summary>
            /// Returns true whenever the directory exists, even if the file was already absent, and
            /// false only for a null file; a missing directory throws.
            /// </summary>
            public bool InstallFile(string localTargetDir, IDownloadableFile downloadableFile, IUpdateObserver observer)
            {
                if (downloadableFile != null)
                {
                    string localTargetFileName = downloadableFile.GetLocalTargetFileName(localTargetDir);
                    Runtime.Tracer.Add("  deleting file " + localTargetFileName);

                    if (Directory.Exists(localTargetDir))
                    {
                        // if target file exists remove any readonly attribute
                        if (File.Exists(localTargetFileName))
                        {
                            FileAttributes targetFileAttributes = File.GetAttributes(localTargetFileName);
                            if ((targetFileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                            {
                                Runtime.Tracer.Add("removing readonly attribute " + localTargetFileName);
                                // XOR only clears the flag here, because this line runs only when
                                // ReadOnly is set; File.Delete fails on a read-only file.
                                File.SetAttributes(localTargetFileName, targetFileAttributes ^ FileAttributes.ReadOnly);
                            }
                            
                            File.Delete(localTargetFileName);
                        }

                        return true;
                    }
                    else
                    {
                        throw new DirectoryNotFoundException("installation directory not found: " + localTargetDir);
                    }
                }

                return false;
            }

            #endregion
        }

        internal class InstallerExecutable : IFileInstaller
        {
            /// <summary>
            /// Static, so setting PolicyForceElevated affects every InstallerExecutable in the
            /// process, including ones already created.
            /// </summary>
            private static bool _policyForceElevated = false;

            private string _arguments = "";

            internal InstallerExecutable(string[] arguments)
            {
                // The argument array is joined into one command-line string once, at construction.
                _arguments = RuntimeTools.ToArgumentsString(arguments);
            }

            internal InstallerExecutable()
                : this(null)
            {
            }


            internal static bool PolicyForceElevated
            {
                get
                {
                    return FileInstaller.InstallerExecutable._policyForceElevated;
                }
                set
                {
                    FileInstaller.InstallerExecutable._policyForceElevated = value;
                }
            }


            #region IFileInstaller Members

            /// <summary>
            /// Runs the downloaded file itself with the stored arguments and blocks until that
            /// process exits; the result is false on every path.
            /// </summary>
            public bool InstallFile(string localTargetDir, IDownloadableFile downloadableFile, IUpdateObserver observer)
            {
                if (downloadableFile != null)
                {
                    Runtime.Tracer.Add("  executing " + downloadableFile.LocalFileName);

                    ProcessStartInfo processStartInfo = new ProcessStartInfo();

                    if (_policyForceElevated)
                        processStartInfo.Verb = "runas";

                    processStartInfo.FileName = downloadableFile.LocalFileName;
                    processStartInfo.Arguments = _arguments;
                    // Process.Start can return null when no new process is started, in which case
                    // there is nothing to wait for.
                    using (Process process = Process.Start(processStartInfo))
                        if(process != null)
                            process.WaitForExit();
                }
                
                return false;
            }
            #endregion
        }

        private class FileInstallerShield : IFileInstaller
        {
            private InstallDef installDef = null;
            private IFileInstaller fileInstaller = null;

            public FileInstallerShield(IFileInstaller fileInstaller, InstallDef installDef)
            {
                this.fileInstaller = fileInstaller;
                this.installDef = installDef;
            }

            #region IFileInstaller Members

            public bool InstallFile(string localTargetDir, IDownloadableFile downloadableFile, IUpdateObserver observer)
            {
                // The sandbox starts from the caller's directory and, when the definition names
                // its own sandbox, is combined with it.
                LocalFiles.SandBox sandBox = new LocalFiles.SandBox(localTargetDir);

                if (this.installDef != null)
                {
                    if (this.installDef.SandBox != null)
                        sandBox = new LocalFiles.SandBox(sandBox, this.installDef.SandBox);

                    // The directory is resolved after the sandbox is built, so the sandbox keeps
                    // the caller's original directory while the path checked and handed on uses
                    // the resolved one.
                    localTargetDir = this.installDef.ResolveTargetDirectory(localTargetDir);
                }
                
                // The check runs before any file is touched, and nothing here catches what it
                // throws, so an exception from it stops the install.
                sandBox.Validate(downloadableFile.GetLocalTargetFileName(localTargetDir));

                // A null inner installer yields false instead of an exception.
                return this.fileInstaller != null && this.fileInstaller.InstallFile(localTargetDir, downloadableFile, observer);
            }

            #endregion
        }
    }
}
