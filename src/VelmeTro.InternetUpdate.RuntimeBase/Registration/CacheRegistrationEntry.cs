using VelmeTro.InternetUpdate.RuntimeBase;
using System;

namespace VelmeTro.InternetUpdate.RuntimeBase.Registration
{
    /// <summary>
    /// registration info for cache downloads. in contrast to an Installation these files have not been installed
    /// yet, hence the name CacheRegistration
    /// </summary>
    public class CacheRegistrationEntry
    {
        public string File { get; set; }
        public long FileSize { get; set; }
        public string Key { get; set; }
        public DateTime RegistrationTime { get; set; }

        /// <summary>
        /// constructor for a new entry with the given file name, registered now
        /// </summary>
        public CacheRegistrationEntry(string name)
        {
            File = name;        
            RegistrationTime = DateTime.Now;
        }

        /// <summary>
        /// constructor used when reading an entry from its attributes
        /// </summary>
        /// <param name="attributes"></param>
        public CacheRegistrationEntry(Attribute[] attributes)
        {
            foreach (Attribute attribute in attributes)
            {
                if (attribute == null)
                    continue;

                // Names are matched case-insensitively, so "File", "file" and "FILE" all set the
                // same property; unknown names are skipped without error.
                switch (attribute.AttributeName.ToLowerInvariant())
                {
                    case "file":
                        File = attribute.AttributeValue;
                        break;
                    case "size":
                        {
                            long parsedValue = 0;                        
                            // A size that does not parse leaves FileSize at 0 rather than failing
                            // the whole entry.
                            if (long.TryParse(attribute.AttributeValue, out parsedValue))
                                FileSize = parsedValue;
                        }
                        break;
                    case "key":
                        Key = attribute.AttributeValue;
                        break;
                    case "registrationtime":
                        {
                            DateTime parsedValue;
                            // An unparsable time leaves RegistrationTime at DateTime.MinValue,
                            // which CacheRegistrationTimeCompletion later replaces with a fallback
                            // time.
                            if (DateTime.TryParse(attribute.AttributeValue, out parsedValue))
                                RegistrationTime = parsedValue;
                        }
                        break;
                }
            }
        }

        // static fabric method. Could be non static, too
        public static CacheRegistrationEntry Factory(Attribute[] attributes)
        {
            // Entries with a null or empty file name yield null, so callers must check for null
            // before use.
            CacheRegistrationEntry entry = new CacheRegistrationEntry(attributes);

            // it has at least to have a file name
            if (entry.File == null || entry.File.Length <= 0)
                 return null;

            return entry;
        }

        public static string Render(CacheRegistrationEntry entry)
        {
            // The "u" format writes the time, converted to universal time, as "2020-01-02 03:04:05Z",
            // which DateTime.TryParse reads back as local time when the entry is loaded.
            if (entry != null)
                return Attributes.Render(new Attribute[] 
											{ new Attribute("File", entry.File), 
											  new Attribute("Size", entry.FileSize.ToString()), 
											  new Attribute("Key", entry.Key),
											  new Attribute("RegistrationTime", entry.RegistrationTime.ToUniversalTime().ToString("u")) }
											);

            return null;
        }
    }
}
