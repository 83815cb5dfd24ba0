/*
 * Declares the contracts shared by the update runtime and its callers. An updatable names its
 * installable, rules, description and cautions. An installable exposes its download and installs
 * into a folder. Observers carry cancellation and progress, and detectors report installations
 * found on disk.
 */
using System;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    public interface IUpdatableBase
    {
        string Name { get; }
        string Version { get; }
    }

    /// <summary>
    /// Members other than Name and Version may be null; a detection-only updatable returns null for
    /// all of them.
    /// </summary>
    public interface IUpdatable : IUpdatableBase
    {
        string DisplayName { get; }
        bool IsOptional { get; }
        IInstallable Installable { get; }
        IUpdateRules Rules { get; }
        IUpdateRules ExpansionRules { get; }
        IUpdateDescription Description { get; }
        IUpdateCautions Cautions { get; }
    }

    public interface IInstallable
    {
        /// <summary>
        /// Callers download through this before calling Install, as the tests do.
        /// </summary>
        IDownloadable Downloadable { get; }
        void Install(string installationFolder, IUpdateObserver observer);
    }

    public interface IDownloadable
    {
        /// <summary>
        /// -1 when the size is unknown.
        /// </summary>
        long TotalBytes { get; }
        bool IsDownloaded { get; }
        void Download(IUpdateObserver observer);
    }

    public interface IDownloadableFile : IDownloadable
    {
        string LocalFileName { get; }
        string GetLocalTargetFileName(string targetDirectory);
    }

    public interface IFileChecker
    {
        /// <summary>
        /// Returns whether the file passes; on false, detection and cache lookups treat the file as
        /// absent.
        /// </summary>
        bool CheckFile(string filename);
    }

    public interface IFileInfo
    {
        long FileSize { get; }
        DateTime CreationTimeUtc { get; }
        DateTime LastWriteTimeUtc { get; }
    }

    /// <summary>
    /// Either member may be null; the callers shown test each one with the null-conditional
    /// operator.
    /// </summary>
    public interface IUpdateObserver
    {
        ICancelable Cancelable { get; }
        IProgressWatch ProgressWatch { get; }
    }

    public interface ICancelable
    {
        bool IsCanceled { get; }
    }

    public interface IProgressWatch
    {
        /// <summary>
        /// Called with the bytes received since the last call.
        /// </summary>
        void SetBytesDownloaded(long bytecount);
    }

    public interface IExceptionCollector
    {
        void Add(Exception exception);
    }

    public interface ITracer
    {
        void Add(string text);
    }

    public interface IUpdateRules
    {
        bool RulesChecked(IUpdatableBase installation);
        string ExpandsName { get; }
        string RulesText { get; }
    }

    public interface IUpdateGroup
    {
        string GroupName { get; }
    }

    public interface IUpdateDescription
    {
        string[] Lines { get; }
        string ImagePath { get; }
    }

    /// <summary>
    /// Processes that must not run while the updatable is installed.
    /// </summary>
    public interface IUpdateCautions
    {
        string[] ProcessNames { get; }
    }

    public interface IInstallationDetector
    {
        /// <summary>
        /// Null when nothing is found.
        /// </summary>
        Installation Detect();
    }

    public interface IFileInstaller
    {
        bool InstallFile(string localTargetDir, IDownloadableFile downloadableFile, IUpdateObserver observer);
    }
}
