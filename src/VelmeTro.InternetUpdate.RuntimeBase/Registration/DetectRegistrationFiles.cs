using System;
using System.Collections.Generic;
using System.IO;
using VelmeTro.InternetUpdate.RuntimeBase;

namespace VelmeTro.InternetUpdate.RuntimeBase.Registration
{
    public class DetectRegistrationFiles
    {
        /// <summary>
        /// static read up the registration files sp far as they are known
        /// </summary>
        /// <param name="localBaseDir"></param>
        internal static void ReadInstallations(string localBaseDir, string pattern, RegistrationFile.ICollector collector)
        {
            // Every registration file matching the pattern goes to the same collector, so with a
            // name-keyed collector a later file replaces an earlier file's entry of the same name.
            string[] registrationFiles = RuntimeTools.FindMatchingFiles(localBaseDir, pattern, null);

            if (registrationFiles != null)
            {
                foreach (string name in registrationFiles)
                {
                    RegistrationFile.IValidator validator = null;

                    try
                    {
                        FileInfo fileInfo = new FileInfo(name);
                        // Entries with no registration time take the file's last write time, in
                        // UTC.
                        if (fileInfo.LastWriteTimeUtc > DateTime.MinValue)
                            validator = new RegistrationFile.InstallationTimeCompletion(fileInfo.LastWriteTimeUtc);
                    }
                    catch (Exception e)
                    {
                        Runtime.ExceptionCollector.Add(e);
                    }

                    RegistrationFile registrationFile = new RegistrationFile(name, validator);

                    registrationFile.ReadInstallations(collector);
                }
            }
        }

        /// <summary>
        /// compares two string arrays element by element
        /// </summary>
        /// <param name="arr1"></param>
        /// <param name="arr2"></param>
        /// <returns></returns>
        private static bool Equals(string[] arr1, string[] arr2)
        {
            if (arr1 == arr2)   // same object or both null
                return true;

            // The length test comes first, so the loop below only needs one bound.
            if (arr1 == null || arr2 == null || arr1.Length != arr2.Length)    // one of them null or not same length
                return false;

            for (int i = 0; i < arr1.Length && i < arr2.Length; i++)
            {
                if (arr1[i] != arr2[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// read entries from registration file and compare them against installed files.
        /// </summary>
        /// Checks for new installations, updates, removed installations
        /// <param name="registrationFile"></param>
        /// <param name="localBaseDir"></param>
        internal static void ReadInstallationsAndChanges(RegistrationFile registrationFile, string localBaseDir, string pattern, RegistrationFile.ICollector collector, RegistrationFile.ICollector collectorChanges)
        {
            if (registrationFile == null)
            {
                // With no registration file there is nothing to compare against, so only current
                // installations are collected and no changes are reported.
                SubscriberFilter.ReadInstallations(localBaseDir, pattern, collector);

                return;
            }

            // read in the installations registered up to now
            RegistrationFile.StandardCollector installedFiles = new RegistrationFile.StandardCollector();
            registrationFile.ReadInstallations(installedFiles);

            // read in currently installed files
            RegistrationFile.StandardCollector installedPackages = new RegistrationFile.StandardCollector();
            // One scan fills both the caller's collector and the local lookup used for the
            // comparison.
            SubscriberFilter.ReadInstallations(localBaseDir, pattern, new RegistrationFile.MultiCollector(collector, installedPackages));

            // every change is added here
            collectorChanges = new RegistrationFile.MultiCollector(
                collectorChanges,
                new RegistrationFile.RegistrationFileAdderCollector(registrationFile));

            foreach (Installation installedPackage in installedPackages.Dictionary.Values)
            {
                Installation internalPackage = null;
                // A name known on both sides is a change only if its version, folders or deleted
                // flag differ.
                if (installedFiles.Dictionary.TryGetValue(installedPackage.Name, out internalPackage))
                {
                    if (installedPackage.Version != internalPackage.Version ||
                        !Equals(installedPackage.InstallationFolders, internalPackage.InstallationFolders) ||
                        installedPackage.Deleted != internalPackage.Deleted)
                        collectorChanges.Add(installedPackage);
                    
                    // Known names are removed here, so only registrations with no current
                    // installation are left for the loop below.
                    installedFiles.Dictionary.Remove(installedPackage.Name);
                }
                else
                {
                    collectorChanges.Add(installedPackage);
                }
            }

            foreach (Installation installedfile in installedFiles.Dictionary.Values)
            {
                // Entries already marked deleted are not reported again, so a removal is reported
                // only once.
                if (!installedfile.Deleted)
                {
                    // The flag is set on the object read from the registration file and then
                    // appended, which records the removal.
                    installedfile.Deleted = true;
                    collectorChanges.Add(installedfile);
                }
            }
        }

        /// <summary>
        /// A collector used to find installers that registered themselves in a previous run with (registrar=UpdateSubscriber)
        /// Those are removed from Collector to avoid collecting them twice
        /// </summary>
        private class SubscriberFilter : RegistrationFile.ICollector
        {
            RegistrationFile.StandardCollector collector;

            public SubscriberFilter()
            {
                this.collector = new RegistrationFile.StandardCollector();
            }

            private static bool IsRegisteredBySubscriber(Installation installation)
            {
                return installation != null && installation.Registrar != null && installation.Registrar == "UpdateSubscriber";
            }

            public void Add(Installation installation)
            {
                if (installation == null || installation.Name == null)
                    return;

                // add only if we cannot find an entry with the same name or this registration did not come from the update subscriber
                if (this.collector.Find(installation.Name) == null || !IsRegisteredBySubscriber(installation))
                    this.collector.Add(installation);
            }

            public void Collect(RegistrationFile.ICollector collector)
            {
                this.collector.Collect(collector);
            }

            internal static void ReadInstallations(string localBaseDir, string pattern, RegistrationFile.ICollector collector)
            {
                SubscriberFilter filter = new SubscriberFilter();

                DetectRegistrationFiles.ReadInstallations(localBaseDir, pattern, filter);

                filter.Collect(collector);
            }
        }
    }
}
