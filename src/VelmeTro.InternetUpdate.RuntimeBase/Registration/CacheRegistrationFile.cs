/*
 * Reads and appends a plain-text registry of cached download entries, one per line, each parsed
 * from attributes into a CacheRegistrationEntry. Reading passes every entry that has a file name
 * through an optional validator and then into a collector. The nested collectors decide what is
 * kept, from every line in order to only the last line per file name, and can be chained or made
 * to write back to a file. Writing only appends, so an entry is updated by adding a newer line,
 * which StandardCollector then prefers over earlier ones. Read and write errors go to
 * Runtime.ExceptionCollector instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VelmeTro.InternetUpdate.RuntimeBase;

namespace VelmeTro.InternetUpdate.RuntimeBase.Registration
{
    public class CacheRegistrationFile
    {
        /// <summary>
        /// handler interface to return the collected entries
        /// </summary>
        public interface ICollector
        {
            /// <summary>
            /// called for all found entries
            /// </summary>
            /// <param name="cacheRegistrationEntry"></param>
            void Add(CacheRegistrationEntry cacheRegistrationEntry);
        }

        /// <summary>
        /// validator interface to observe registartion entries as they are read
        /// </summary>
        public interface IValidator
        {
            /// <summary>
            /// called for all entries read
            /// </summary>
            /// <param name="cacheRegistrationEntry"></param>
            void Validate(CacheRegistrationEntry cacheRegistrationEntry);
        }

        /// <summary>
        /// collects all entries into an array
        /// </summary>
        private class AllCollector : CacheRegistrationFile.ICollector
        {
            /// <summary>
            /// Keeps duplicates and file order, unlike StandardCollector.
            /// </summary>
            private List<CacheRegistrationEntry> list;

            public AllCollector()
            {
                list = new List<CacheRegistrationEntry>();
            }

            public void Add(CacheRegistrationEntry cacheRegistrationEntry)
            {
                // Null entries are dropped, so ToArray never contains null.
                if (cacheRegistrationEntry == null)
                    return;

                list.Add(cacheRegistrationEntry);
            }

            public CacheRegistrationEntry[] ToArray()
            {
                return list.ToArray();
            }
        }


        /// <summary>
        /// collects all entries names into a hashtable
        /// </summary>
        internal class StandardCollector : CacheRegistrationFile.ICollector
        {
            /// <summary>
            /// Keyed by the entry's File value with the default case-sensitive string comparison,
            /// so "A.dll" and "a.dll" are separate entries.
            /// </summary>
            private Dictionary<string, CacheRegistrationEntry> dictionary = new Dictionary<string, CacheRegistrationEntry>();

            public StandardCollector()
            {
            }

            public void Add(CacheRegistrationEntry cacheRegistrationEntry)
            {
                if (cacheRegistrationEntry == null)
                    return;
                if (cacheRegistrationEntry.File == null || cacheRegistrationEntry.File.Length <= 0)
                    return;

                // A later entry with the same file name replaces the earlier one; since lines are
                // read in order, the last line in the file wins. Example: lines for "x.zip" with
                // size 10 and then size 20 leave only the size 20 entry.
                if (dictionary.ContainsKey(cacheRegistrationEntry.File))
                    dictionary[cacheRegistrationEntry.File] = cacheRegistrationEntry;
                else
                    dictionary.Add(cacheRegistrationEntry.File, cacheRegistrationEntry);
            }

            /// <summary>
            /// The returned order follows dictionary enumeration, not file order.
            /// </summary>
            public CacheRegistrationEntry[] ToArray()
            {
                CacheRegistrationEntry[] entries = new CacheRegistrationEntry[dictionary.Values.Count];
                dictionary.Values.CopyTo(entries, 0);
                return entries;
            }

            /// <summary>
            /// Looks up by exact key; CacheRegistration converts paths to this relative form before
            /// calling. The name must not be null, because Dictionary.ContainsKey throws on a null
            /// key.
            /// </summary>
            public CacheRegistrationEntry Find(string name)
            {
                if (!dictionary.ContainsKey(name))
                    return null;

                return dictionary[name];
            }

            /// <summary>
            /// Returns the live dictionary rather than a copy, so changes made through it change
            /// what Find and ToArray see.
            /// </summary>
            public Dictionary<string, CacheRegistrationEntry> Dictionary
            {
                get
                {
                    return this.dictionary;
                }
            }

            /// <summary>
            /// Forwards every kept entry to another collector, and does nothing when that collector
            /// is null.
            /// </summary>
            public void Collect(CacheRegistrationFile.ICollector collector)
            {
                if (collector == null)
                    return;

                foreach (CacheRegistrationEntry record in dictionary.Values)
                {
                    collector.Add(record);
                }
            }
        }

        /// <summary>
        /// collector that has multiple implemenetations inside, all of which are called
        /// </summary>
        internal class MultiCollector : CacheRegistrationFile.ICollector
        {
            /// <summary>
            /// Null collectors are never stored, so Add can call each element without a check.
            /// </summary>
            private List<CacheRegistrationFile.ICollector> collectors;

            // default constructor starts with an empty list
            internal MultiCollector()
            {
                this.collectors = new List<CacheRegistrationFile.ICollector>();
            }

            // construct with 2 collectors
            internal MultiCollector(CacheRegistrationFile.ICollector collector1, CacheRegistrationFile.ICollector collector2)
                : this()
            {
                this.AddCollector(collector1);
                this.AddCollector(collector2);
            }

            // add another collector, add is called for all added collectors as they are added
            public void AddCollector(CacheRegistrationFile.ICollector collector)
            {
                if (collector != null)
                    this.collectors.Add(collector);
            }

            /// <summary>
            /// Each collector receives the same entry object, so a change made by one is visible to
            /// the next.
            /// </summary>
            public void Add(CacheRegistrationEntry cacheRegistrationEntry)
            {
                foreach (CacheRegistrationFile.ICollector collector in this.collectors)
                {
                    collector.Add(cacheRegistrationEntry);
                }
            }
        }

        internal class CacheRegistrationTimeCompletion : CacheRegistrationFile.IValidator
        {
            private DateTime _installationTime;

            internal CacheRegistrationTimeCompletion(DateTime installationTime)
            {
                _installationTime = installationTime;
            }

            /// <summary>
            /// Fills in the registration time only when the entry has none, which happens when the
            /// line had no RegistrationTime attribute or it did not parse; an existing time is
            /// never overwritten.
            /// </summary>
            public void Validate(CacheRegistrationEntry cacheRegistrationEntry)
            {
                if (cacheRegistrationEntry != null)
                {
                    if (cacheRegistrationEntry.RegistrationTime == DateTime.MinValue)
                    {
                        cacheRegistrationEntry.RegistrationTime = _installationTime;
                    }
                }
            }
        }

        /// <summary>
        /// adds entries to this registration file
        /// </summary>
        internal class CacheRegistrationFileAdderCollector : CacheRegistrationFile.ICollector
        {
            private CacheRegistrationFile registrationFile;

            public CacheRegistrationFileAdderCollector(CacheRegistrationFile registrationFile)
            {
                this.registrationFile = registrationFile;
            }

            /// <summary>
            /// Appends each received entry as a new line to the wrapped file.
            /// </summary>
            public void Add(CacheRegistrationEntry cacheRegistrationEntry)
            {
                this.registrationFile.Add(cacheRegistrationEntry);
            }
        }


        /// <summary>
        /// the file to read/write
        /// </summary>
        private string filename;

        /// <summary>
        /// optional validator that will be called for all entries found
        /// </summary>
        private CacheRegistrationFile.IValidator validator;

        /// <summary>
        /// constructor without validator
        /// </summary>
        /// <param name="filename"></param>
        public CacheRegistrationFile(string filename)
            : this(filename, null)
        {
        }

        /// <summary>
        /// The validator given here is used by the one-argument read overload and may be null.
        /// </summary>
        public CacheRegistrationFile(string filename, CacheRegistrationFile.IValidator validator)
        {
            this.filename = filename;
            this.validator = validator;
        }

        /// <summary>
        /// read access to the underlying file nmae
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
        internal void ReadCacheRegistrationEntries(CacheRegistrationFile.ICollector collector)
        {
            // Uses the validator supplied at construction.
            this.ReadCacheRegistrationEntries(collector, this.validator);
        }

        /// <summary>
        /// the real workhorse method: read all entries into the passed collector
        /// </summary>
        /// <param name="collector"></param>
        internal void ReadCacheRegistrationEntries(CacheRegistrationFile.ICollector collector, CacheRegistrationFile.IValidator validatorParameter)
        {
            // A missing file yields no entries and no error.
            if (File.Exists(this.filename))
            {
                try
                {
                    using (StreamReader streamReader = File.OpenText(this.filename))
                    {
                        string streamLine = "";
                        int lineNumber = 0;

                        while ((streamLine = streamReader.ReadLine()) != null)
                        {
                            lineNumber++;

                            try
                            {
                                // Lines whose entry has no file name come back as null and are
                                // skipped without an error.
                                CacheRegistrationEntry record = CacheRegistrationEntry.Factory(Attributes.Parse(streamLine));

                                if (record != null)
                                {
                                    // The validator runs before the collector, so the collector
                                    // sees completed values such as a filled-in registration time.
                                    if (validatorParameter != null)
                                        validatorParameter.Validate(record);

                                    collector.Add(record);
                                }
                            }
                            catch (Exception e)
                            {
                                // A bad line is reported with its one-based line number, keeping
                                // the original exception as the inner exception, and reading
                                // continues with the next line.
                                e = new Exception("cache registration file error in line " + lineNumber + " in file " + this.filename + ": " + e.Message, e);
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
        /// Reads the file again on each access and returns all entries, duplicates included.
        /// </summary>
        private CacheRegistrationEntry[] AllCacheRegistrationEntries
        {
            get
            {
                CacheRegistrationFile.AllCollector collector = new CacheRegistrationFile.AllCollector();
                ReadCacheRegistrationEntries(collector);
                return collector.ToArray();
            }
        }

        /// <summary>
        /// the cache registration entries read from the file
        /// </summary>
        public CacheRegistrationEntry[] CacheRegistrationEntries
        {
            // Reads the file again on each access and returns one entry per file name, the last
            // one written.
            get
            {
                CacheRegistrationFile.StandardCollector collector = new CacheRegistrationFile.StandardCollector();
                ReadCacheRegistrationEntries(collector);
                return collector.ToArray();
            }
        }

        /// <summary>
        /// add a cache registration entry to the file
        /// </summary>
        /// <param name="cacheRegistrationEntry"></param>
        public void Add(CacheRegistrationEntry cacheRegistrationEntry)
        {
            // A null entry is ignored.
            if (cacheRegistrationEntry != null)
            {
                try
                {
                    // AppendText creates the file if it does not exist, so the first Add also
                    // creates the registration file.
                    using (StreamWriter streamWriter = File.AppendText(this.filename))
                    {
                        streamWriter.WriteLine(CacheRegistrationEntry.Render(cacheRegistrationEntry));

                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                }
                catch (Exception e)
                {
                    // Write failures are recorded and not rethrown, so callers cannot tell from
                    // this method whether the line was written.
                    Runtime.ExceptionCollector.Add(e);
                }
            }
        }
    }
}
