/*
 * Reads and appends a plain-text file of installation records, one per line, each parsed from
 * attributes into an Installation. Reading applies an optional validator to each parsed record and
 * then passes it to a collector. The nested collectors keep all records, keep the last record per
 * name, fan out to several collectors, or append to a registration file. DetectRegistrationFiles
 * uses these pieces to compare the recorded installations with those found on disk and to append
 * each difference through RegistrationFileAdderCollector. Unlike reading, Add lets file errors
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VelmeTro.InternetUpdate.RuntimeBase;

namespace VelmeTro.InternetUpdate.RuntimeBase.Registration
{
    public class RegistrationFile
    {
        /// <summary>
        /// handler interface to return the collected entries
        /// </summary>
        public interface ICollector
        {
            /// <summary>
            /// Called once for each parsed record, after the validator has run.
            /// </summary>
            void Add(Installation installation);
        }

        /// <summary>
        /// validator interface to observe registartion entries as they are read
        /// </summary>
        public interface IValidator
        {
            /// <summary>
            /// called for all entries read
            /// </summary>
            /// <param name="installation"></param>
            void Validate(Installation installation);
        }

        /// <summary>
        /// collects all entries names into an array
        /// </summary>
        private class AllCollector : RegistrationFile.ICollector
        {
            private List<Installation> list;

            public AllCollector()
            {
                list = new List<Installation>();
            }

            public void Add(Installation installation)
            {
                // Null records are dropped, so ToArray never contains null.
                if (installation != null)
                    list.Add(installation);
            }

            public Installation[] ToArray()
            {
                return list.ToArray();
            }
        }

        /// <summary>
        /// collects all entries names into a Dictionaty
        /// </summary>
        internal class StandardCollector : RegistrationFile.ICollector
        {
            /// <summary>
            /// Keyed by Name with case-sensitive comparison; DetectRegistrationFiles looks up and
            /// removes entries through the Dictionary property while comparing.
            /// </summary>
            private Dictionary<string, Installation> dictionary = new Dictionary<string, Installation>();

            public StandardCollector()
            {
            }

            public void Add(Installation installation)
            {
                if (installation == null)
                    return;
                // Records without a name are dropped, since they cannot be keyed.
                if (installation.Name == null || installation.Name.Length <= 0)
                    return;

                // The last record read for a name replaces earlier ones, so appending a newer line
                // updates an installation. Example: two lines for the same name with versions 1
                // and 2 leave only the version 2 record.
                if (dictionary.ContainsKey(installation.Name))
                    dictionary[installation.Name] = installation;
                else
                    dictionary.Add(installation.Name, installation);
            }

            /// <summary>
            /// Order follows dictionary enumeration, not file order.
            /// </summary>
            public Installation[] ToArray()
            {
                Installation[] entries = new Installation[dictionary.Values.Count];
                dictionary.Values.CopyTo(entries, 0);
                return entries;
            }

            /// <summary>
            /// The name must not be null, because ContainsKey throws on a null key.
            /// </summary>
            public Installation Find(string name)
            {
                if (!dictionary.ContainsKey(name))
                    return null;

                return dictionary[name];
            }

            /// <summary>
            /// The live dictionary is returned, so removing entries through it, as
            /// DetectRegistrationFiles does, changes this collector itself.
            /// </summary>
            public Dictionary<string, Installation> Dictionary
            {
                get
                {
                    return dictionary;
                }
            }

            /// <summary>
            /// Passes each kept record on, for example from SubscriberFilter to the caller's
            /// collector; a null target does nothing.
            /// </summary>
            public void Collect(RegistrationFile.ICollector collector)
            {
                if (collector == null)
                    return;

                foreach (Installation installation in dictionary.Values)
                {
                    collector.Add(installation);
                }
            }
        }

        /// <summary>
        /// collector that has multiple implemenetations inside, all of which are called
        /// </summary>
        internal class MultiCollector : RegistrationFile.ICollector
        {
            private List<RegistrationFile.ICollector> collectors;

            // default constructor starts with an empty list
            internal MultiCollector()
            {
                this.collectors = new List<RegistrationFile.ICollector>();
            }

            // construct with 2 collectors
            internal MultiCollector(RegistrationFile.ICollector collector1, RegistrationFile.ICollector collector2)
                : this()
            {
                this.AddCollector(collector1);
                this.AddCollector(collector2);
            }

            // add another collector, add is called for all added collectors as they are added
            public void AddCollector(RegistrationFile.ICollector collector)
            {
                if (collector != null)
                    collectors.Add(collector);
            }

            /// <summary>
            /// Forwards to the collectors in the order they were added; DetectRegistrationFiles
            /// uses this to send each change both to its caller and to the file.
            /// </summary>
            public void Add(Installation installation)
            {
                foreach (RegistrationFile.ICollector collector in this.collectors)
                {
                    collector.Add(installation);
                }
            }
        }

        internal class InstallationFolderCompletion : RegistrationFile.IValidator
        {
            private string _defaultInstallationFolder;

            internal InstallationFolderCompletion(string defaultInstallationFolder)
            {
                _defaultInstallationFolder = defaultInstallationFolder;
            }

            public void Validate(Installation installation)
            {
                if (installation != null)
                {
                    // A record with no folder array, or an empty one, gets a one-element array
                    // holding the default folder; records that already list folders are left as
                    // they are.
                    if (installation.InstallationFolders == null || installation.InstallationFolders.Length < 1)
                        installation.InstallationFolders = new string[] { _defaultInstallationFolder };
                }
            }
        }

        internal class InstallationTimeCompletion : RegistrationFile.IValidator
        {
            private DateTime _installationTime;

            internal InstallationTimeCompletion(DateTime installationTime)
            {
                _installationTime = installationTime;
            }

            /// <summary>
            /// DetectRegistrationFiles builds this with the file's last write time in UTC, so
            /// records without a readable registration time are dated by when their file was last
            /// written.
            /// </summary>
            public void Validate(Installation installation)
            {
                if (installation != null)
                {
                    if (installation.RegistrationTime == DateTime.MinValue)
                    {
                        installation.RegistrationTime = _installationTime;
                    }
                }
            }
        }

        /// <summary>
        /// adds entries to this registration file
        /// </summary>
        internal class RegistrationFileAdderCollector : RegistrationFile.ICollector
        {
            private RegistrationFile registrationFile;

            public RegistrationFileAdderCollector(RegistrationFile registrationFile)
            {
                this.registrationFile = registrationFile;
            }

            /// <summary>
            /// Each change becomes an appended line, and any exception from the file write reaches
            /// whoever called Add on this collector.
            /// </summary>
            public void Add(Installation installation)
            {
                this.registrationFile.Add(installation);
            }
        }

        /// <summary>
        /// the file to read/write
        /// </summary>
        private string filename;

        /// <summary>
        /// optional validator that will be called for all entries found
        /// </summary>
        private RegistrationFile.IValidator validator;

        /// <summary>
        /// constructor without validator
        /// </summary>
        /// <param name="filename"></param>
        public RegistrationFile(string filename)
            : this(filename, null)
        {
        }

        // validator allows to postprocess entries as they are read from the file
        public RegistrationFile(string filename, RegistrationFile.IValidator validator)
        {
            // The validator is kept for the one-argument ReadInstallations overload and may be
            // null.
            this.filename = filename;
            this.validator = validator;
        }

        /// <summary>
        /// read access to the underlying file name
        /// </summary>
        internal string FileName
        {
            get
            {
                return this.filename;
            }
        }

        /// <summary>
        /// the real workhorse method: read all entries into the passed collector
        /// </summary>
        /// <param name="collector"></param>
        internal void ReadInstallations(RegistrationFile.ICollector collector)
        {
            this.ReadInstallations(collector, this.validator);
        }

        /// <summary>
        /// the real workhorse method: read all entries into the passed collector
        /// </summary>
        /// <param name="collector"></param>
        internal void ReadInstallations(RegistrationFile.ICollector collector, RegistrationFile.IValidator validatorParameter)
        {
            // A missing file yields no records and no error.
            if (File.Exists(this.filename))
            {
                try
                {
                    using (StreamReader streamReader = File.OpenText(this.filename))
                    {
                        int lineNumber = 0;
                        string streamLine;

                        while ((streamLine = streamReader.ReadLine()) != null)
                        {
                            lineNumber++;

                            try
                            {
                                // Each line is parsed on its own, so one bad line does not stop
                                // the others.
                                Installation installation = Installation.Factory(Attributes.Parse(streamLine));

                                if (installation != null)
                                {
                                    if (validatorParameter != null)
                                        validatorParameter.Validate(installation);
 
                                    collector.Add(installation);
                                }
                            }
                            catch (Exception e)
                            {
                                // The wrapped exception carries the one-based line number and file
                                // name and keeps the original as the inner exception; reading then
                                // moves to the next line.
                                e = new Exception("registration file error in line " + lineNumber + " in file " + this.filename + ": " + e.Message, e);
                                Runtime.ExceptionCollector.Add(e);
                            }
                        }

                        streamReader.Close();
                    }

                }
                catch (Exception e)
                {
                    // ignore any errors. a corrupted registration file is simply ignored.
                    Runtime.ExceptionCollector.Add(e);
                }
            }
        }

        /// <summary>
        /// Reads the whole file again on each access, keeping records with duplicate names in file
        /// order.
        /// </summary>
        private Installation[] AllInstallations
        {
            get
            {
                RegistrationFile.AllCollector collector = new RegistrationFile.AllCollector();
                ReadInstallations(collector);
                return collector.ToArray();
            }
        }

        /// <summary>
        /// Reads the whole file again on each access and returns only the last record for each
        /// name.
        /// </summary>
        public Installation[] Installations
        {
            get
            {
                RegistrationFile.StandardCollector collector = new RegistrationFile.StandardCollector();
                ReadInstallations(collector);
                return collector.ToArray();
            }
        }

        /// <summary>
        /// add an installation registration to the file
        /// </summary>
        /// <param name="installation"></param>
        public void Add(Installation installation)
        {
            if (installation != null)
            {
                // AppendText creates the file when it is missing; nothing here catches exceptions,
                // so a failure to create or append reaches the caller.
                using (StreamWriter streamWriter = File.AppendText(this.filename))
                {
                    streamWriter.WriteLine(Installation.Render(installation));
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }
        }
    }
}
