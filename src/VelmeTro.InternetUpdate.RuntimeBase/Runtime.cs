/*
 * Static entry point that links update discovery to local registration data. DataDirectory should
 * be set first, because the cache folder and the installations file are both placed under it, and
 * RegistrationFile keeps the path it sees on first access. Update searches share one cached
 * Document per URL, while installation lookups merge several registration files into a caller's
 * collector and add a fallback entry for the updater itself when none is registered. The tracer
 * and exception collector are static properties that replace null with do-nothing implementations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;
using RegistrationFile = VelmeTro.InternetUpdate.RuntimeBase.Registration.RegistrationFile;
using Path = System.IO.Path;


namespace VelmeTro.InternetUpdate.RuntimeBase
{
    internal sealed class Runtime
    {
        /// <summary>
        /// Empty by default, which makes the derived paths relative to the current directory.
        /// </summary>
        private static string _dataDirectory = "";
        public static string DataDirectory { set => _dataDirectory = value; get => _dataDirectory; }
        internal static string CacheDirectory => Path.Combine(_dataDirectory, "Cache");

        /// <summary>
        /// Holds the last Document built; GetDocument replaces it whenever it is asked for a
        /// different URL.
        /// </summary>
        private static Document _document = null!;

        private static Document GetDocument(Url url, IUpdateObserver? observer)
        {
            Tracer.Add($"GetDocument {url}");
            // A repeated request for the same URL returns the existing Document, so the observer
            // passed now is used only when a new Document is created.
            if (_document != null && _document.DocumentUrl.Equals(url))
            {
                Tracer.Add("skipping - no new url change return cached one!");
            }
            else
            {
                _document = new(url, new LocalFiles(CacheDirectory), observer);
            }
            Tracer.Add("opening " + (url != null ? url.WithoutPassword : "<null>") + " - done");
            return _document;
        }

        public static IUpdatable[] SearchForUpdates(Url url, IUpdateObserver? observer)
        {
            return GetDocument(url, observer).Updatables.All;
        }

        public static IInstallationDetector[] SearchForDetectors(Url url, IUpdateObserver? observer)
        {
            return GetDocument(url, observer).Updatables.Detectors;
        }

        public static void DetectInstallations(IInstallationDetector[] detectors, RegistrationFile.ICollector collector,
            IUpdateObserver? observer)
        {
            // Cancellation is checked before each detector, so a Detect call already running still
            // finishes and its result is added.
            foreach (var detector in detectors)
            {
                if (observer?.Cancelable?.IsCanceled == true)
                {
                    return;
                }

                collector.Add(detector.Detect());
            }

            return;
        }

        public static void ClearCache(IUpdateObserver? observer)
        {
            try
            {
                // Deletes the cache folder with all its contents; any failure, such as the folder
                // not existing, is ignored.
                Directory.Delete(CacheDirectory, true);
            }
            catch (Exception)
            {
                
            }
        }

        private static RegistrationFile? _registrationFile = null;
        private static RegistrationFile? _selfRegistrationFile = null;

        internal static RegistrationFile RegistrationFile
        {
            get
            {
                // Created on first access as installations.updater under DataDirectory; a later
                // change of DataDirectory does not move it.
                if (_registrationFile == null)
                {
                    _registrationFile = new RegistrationFile(Path.Combine(_dataDirectory, "installations.updater"));
                }
                return _registrationFile;
            }
        }

        internal static void SetSelfRegistrationFileDirectory(string executableDirectory)
        {
            // The file name comes from SelfUpdatableName, giving Updater.regupdater in the given
            // folder, and the same folder goes to InstallationFolderCompletion.
            _selfRegistrationFile = new RegistrationFile(Path.Combine(executableDirectory, SelfUpdatableName + ".regupdater"),
                new RegistrationFile.InstallationFolderCompletion(executableDirectory));
        }
        internal static RegistrationFile SelfRegistrationFile
        {
            get
            {
                // Without an earlier call to SetSelfRegistrationFileDirectory, the folder of this
                // assembly is used.
                if (_selfRegistrationFile == null)
                {
                    SetSelfRegistrationFileDirectory(ExecutableDirectory);
                }
                return _selfRegistrationFile!;
            }
        }

        /// <summary>
        /// Forwards every installation to the wrapped collector while remembering the last one
        /// named SelfUpdatableName, so ReadInstallations can tell whether the updater itself is
        /// registered.
        /// </summary>
        private class SelfFilterCollector : RegistrationFile.ICollector
        {
            private RegistrationFile.ICollector collector;
            private Installation? selfInstallation;
            public SelfFilterCollector(RegistrationFile.ICollector collector)
            {
                this.collector = collector;
                selfInstallation = null;
            }
            /// <summary>
            /// A remembered entry marked Deleted counts as absent, so the fallback is still added
            /// when the last updater entry seen is deleted.
            /// </summary>
            public Installation? SelfInstallation => (selfInstallation == null) || selfInstallation.Deleted ? null : selfInstallation;
            public void Add(Installation? installation)
            {
                if (collector != null)
                {
                    if ((installation != null) && installation.Name == SelfUpdatableName)
                    {
                        selfInstallation = installation;
                    }
                    collector.Add(installation);
                }
            }
        }

        internal static string SelfVersionFallback => _selfVersionFallback;
        /// <summary>
        /// Set once from the assembly version when the type is initialised; null when the assembly
        /// carries no version.
        /// </summary>
        private static string? _selfVersionFallback = ExecutableVersion;

        public static Installation[] SearchInstallations()
        {
            RegistrationFile.StandardCollector collector = new RegistrationFile.StandardCollector();
            ReadInstallations(collector);
            return collector.ToArray();
        }

        /// <summary>
        /// Reads in a fixed order and leaves it to the collector what a later entry means for an
        /// earlier one: first the *.regupdater files in DataDirectory through
        /// DetectRegistrationFiles, then installations.updater, then the fallback if no live
        /// updater entry appeared, and last the updater's own registration file.
        /// </summary>
        public static void ReadInstallations(RegistrationFile.ICollector collector)
        {
            Installation? fallback = null;
            // The fallback describes the running updater with its own version and folder; it stays
            // null when the version is unknown or the collector is null.
            if (_selfVersionFallback != null && _selfVersionFallback.Length > 0 && collector != null)
            {
                fallback = new Installation(SelfUpdatableName)
                {
                    Version = _selfVersionFallback,
                    InstallationFolders = new string[] { ExecutableDirectory },
                    Registrar = "Fallback Updater"
                };
            }

            SelfFilterCollector selfCollector = new SelfFilterCollector(collector);

            // This step gets the caller's collector directly, so its entries are not seen by the
            // self filter.
            DetectRegistrationFiles.ReadInstallationsAndChanges(
                new RegistrationFile(Path.Combine(DataDirectory, "regupdaters.updater")),
                DataDirectory, "*.regupdater", collector,
                new RegistrationFile.RegistrationFileAdderCollector(RegistrationFile)
            );

            // From here on every entry goes through the filter, including the fallback added
            // below, whose name also matches.
            collector = selfCollector;
            // read from main user installation file
            RegistrationFile.ReadInstallations(collector);

            if (selfCollector != null && selfCollector.SelfInstallation == null)
            {
                // fallback may be null here; the filter passes null on to the wrapped collector.
                collector.Add(fallback);
            }

            // read from self registration - might override
            SelfRegistrationFile.ReadInstallations(collector);
        }

        public static IUpdatable[] SearchForUpdatesDummy(string url, IUpdateObserver? observer)
        {
            // Builds a fixed in-memory list: Dummy with one dummy file, and D2, version 1.7, with
            // two.
            Updatables updatables = new Updatables();
            Updatable updatable = new Updatable();

            updatable.Name = "Dummy";
            updatable.Installables.Add(new InstallableFile(new DummyDownloadableFile(128), null));

            updatables.Add(updatable);

            updatable = new Updatable() {Name = "D2", Version = "1.7" };
            updatable.Installables.Add(new InstallableFile(new DummyDownloadableFile(16), null));
            updatable.Installables.Add(new InstallableFile(new DummyDownloadableFile(8), null));

            updatables.Add(updatable);

            return updatables.All;
        }

        /// <summary>
        /// By default only each exception's message is written to the console.
        /// </summary>
        private static IExceptionCollector _exceptionCollector = new DumpExceptionCollector();
        public static IExceptionCollector ExceptionCollector
        {
            get
            {
                // A null set through the setter is replaced on the next read, so callers never get
                // null.
                if (_exceptionCollector == null)
                {
                    return _exceptionCollector = new NullExceptionCollector();
                }
                return _exceptionCollector;
            }
            set => _exceptionCollector = value;
        }

        private static ITracer _tracer = null!;
        public static ITracer Tracer
        {
            get
            {
                // Starts as null and is replaced by a tracer that discards text, so Tracer.Add
                // works before any tracer is set.
                if (_tracer == null)
                {
                    return _tracer = new NullTracer();
                }
                return _tracer;
            }
            set => _tracer = value;
        }

        internal class UpdateObserver : IUpdateObserver
        {
            private ICancelable? cancelable;
            private IProgressWatch? progressWatch;
            public UpdateObserver(ICancelable? cancelable)
            {
                this.cancelable = cancelable;
            }
            public UpdateObserver(IProgressWatch? progressWatch)
            {
                this.progressWatch = progressWatch;
            }
            public UpdateObserver(ICancelable? cancelable, IProgressWatch? progressWatch)
            {
                this.cancelable = cancelable;
                this.progressWatch = progressWatch;
            }
            public ICancelable? Cancelable => cancelable;
            public IProgressWatch? ProgressWatch => progressWatch;
        }

        /// <summary>
        /// Passes each byte count to all stored watchers in the order they were added; null
        /// watchers are never stored.
        /// </summary>
        internal class ProgressWatchers : IProgressWatch
        {
            public ProgressWatchers()
            {
                watchers = new List<IProgressWatch>();
            }
            public ProgressWatchers(IProgressWatch watch0): this()
            {
                Add(watch0);
            }
            public ProgressWatchers(IProgressWatch watch0, IProgressWatch watch1): this()
            {
                Add(watch0);
                Add(watch1);
            }
            public void Add(IProgressWatch? progressWatch)
            {
                if (progressWatch != null)
                {
                    watchers.Add(progressWatch);
                }
            }
            public void SetBytesDownloaded(long bytecount)
            {
                foreach (var progressWatch in watchers)
                {
                    progressWatch.SetBytesDownloaded(bytecount);
                }
            }
            private List<IProgressWatch> watchers;
        }

        private class NullExceptionCollector : IExceptionCollector
        {
            public void Add(Exception exception)
            {
                // nothing to collect here
            }
        }

        private class DumpExceptionCollector : IExceptionCollector
        {
            public void Add(Exception exception)
            {
                if (exception != null)
                {
                    Console.Out.WriteLine(exception.Message);
                }
            }
        }

        private class NullTracer : ITracer
        {
            public void Add(string text) { }
        }

        public static string SelfUpdatableName => "Updater";

        /// <summary>
        /// Uses the assembly that contains this class, not necessarily the process's entry
        /// assembly; Location is empty when the assembly was loaded from bytes.
        /// </summary>
        public static string ExecutableFileName => Assembly.GetExecutingAssembly() is { } executingAssembly ? executingAssembly.Location : string.Empty;
        public static string ExecutableDirectory => Path.GetDirectoryName(ExecutableFileName)!;
        public static string? ExecutableVersion => Assembly.GetExecutingAssembly().GetName().Version is { } version ? version.ToString() : null;

    }
}
