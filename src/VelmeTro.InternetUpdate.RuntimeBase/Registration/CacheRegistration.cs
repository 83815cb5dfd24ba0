using VelmeTro.InternetUpdate.RuntimeBase;
using System;
using System.IO;

namespace VelmeTro.InternetUpdate.RuntimeBase.Registration
{
    /// <summary>
    /// Main class for access to a cache registration file. This is a file in the local cache folder where the contents
    /// of the cache folder are described
    /// </summary>
    public class CacheRegistration
    {
        /// <summary>
        /// regsitration file for cache registration entries
        /// </summary>
        private CacheRegistrationFile CacheRegistrationFile { get; set; }

        /// <summary>
        /// collect all entries into a StandardCollector to look up their names. (as usual)
        /// </summary>
        private CacheRegistrationFile.StandardCollector Collector { get; set; }
        /// <summary>
        /// open/create the registration file
        /// </summary>
        /// <param name="filename">filename of the config file</param>
        public CacheRegistration(string filename)
        {
            // Separators are normalised before the directory is taken, so BaseDir and lookups use
            // the same separator char.
            string normalizedFilename = filename.Replace('/', Path.DirectorySeparatorChar);

            this.CacheRegistrationFile = new CacheRegistrationFile(normalizedFilename);
            // read the file contents into the dictionary for easy lookup
            this.Collector = new CacheRegistrationFile.StandardCollector();
            // The dictionary is filled once here. Entries added later through Add keep it in step,
            // but changes other writers make to the file are not seen.
            this.CacheRegistrationFile.ReadCacheRegistrationEntries(this.Collector);
        }

        private static bool IsFilePathSeparatorChar(char ch)
        {
            return ch == '/' || ch == '\\';
        }

        private string BaseDir
        {
            get
            {
                if (this.CacheRegistrationFile.FileName != null)
                    return System.IO.Path.GetDirectoryName(this.CacheRegistrationFile.FileName);
                else
                    return String.Empty;
            }
        }

        private string GetRelPath0(string localFileName)
        {
            // remove multiple separators
            string[] splitted = localFileName.Split(new Char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // Collapsing repeated separators also drops a leading one, so "\\srv\x" becomes
            // "srv\x"; BaseDir is collapsed the same way, so such paths still match it.
            localFileName = String.Join(Path.DirectorySeparatorChar + "", splitted);
            string baseDir = String.Join(Path.DirectorySeparatorChar + "", this.BaseDir.Split(new Char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries));

            // BaseDir must be followed by a separator, so "C:\cache2\a" is not under "C:\cache".
            // Paths outside BaseDir give an empty string, which Add then rejects.
            if (localFileName.IndexOf(baseDir) == 0 && (baseDir.Length == 0 || localFileName.Length == baseDir.Length || IsFilePathSeparatorChar(localFileName[baseDir.Length])))
            {
                int ix = baseDir.Length;
                if (localFileName.Length > ix)
                {
                    // Skips the separator after the base dir, so "C:\cache\a\b.zip" gives
                    // "a\b.zip".
                    if (IsFilePathSeparatorChar(localFileName[ix]))
                        ix++;
                }

                return localFileName.Substring(ix);
            }
            else
            {
                return String.Empty;
            }
        }

        private string GetRelPath(string localFileName)
        {
            return GetRelPath0(localFileName.Replace('/', Path.DirectorySeparatorChar));
        }
        /// <summary>
        /// add a cache registration entry
        /// </summary>
        /// <param name="cacheRegistrationEntry"></param>
        public void Add(CacheRegistrationEntry cacheRegistrationEntry)
        {
            lock (this)
            {
                if (cacheRegistrationEntry != null)
                    cacheRegistrationEntry.File = GetRelPath(cacheRegistrationEntry.File);

                if (cacheRegistrationEntry != null && cacheRegistrationEntry.File != null && cacheRegistrationEntry.File.Length > 0)
                {
                    CacheRegistrationEntry currentCacheRegistrationEntry = this.Collector.Find(cacheRegistrationEntry.File);

                    // add only if we cannot find an entry with the same name, key and size
                    if (currentCacheRegistrationEntry == null || currentCacheRegistrationEntry.Key != cacheRegistrationEntry.Key || currentCacheRegistrationEntry.FileSize != cacheRegistrationEntry.FileSize)
                    {
                        // The collector is updated before the file write, so the lookup sees the
                        // entry even when the append fails.
                        this.Collector.Add(cacheRegistrationEntry);
                        this.CacheRegistrationFile.Add(cacheRegistrationEntry);
                    }
                }
            }
        }

        /// <summary>
        /// try find a registration record in the cache registration file. Used for find in cache>
        /// </summary>
        /// <param name="localFileName"></param>
        /// <returns></returns>
        internal CacheRegistrationEntry Find(string localFileName)
        {
            CacheRegistrationEntry cacheRegistrationEntry = null;

            lock (this)
            {
                localFileName = GetRelPath(localFileName);
                cacheRegistrationEntry = this.Collector.Find(localFileName);
            }            

            return cacheRegistrationEntry;
        }
    }
}
