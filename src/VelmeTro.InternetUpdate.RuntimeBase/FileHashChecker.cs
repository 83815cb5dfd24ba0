namespace VelmeTro.InternetUpdate.RuntimeBase
{
    /// <summary>
    /// A checker which checks files by their hash value.
    /// </summary>
    class FileHashChecker : IFileChecker
    {
        private string key;

        /// <summary>
        /// Initializes a new instance of the FileHashChecker class.
        /// </summary>
        /// <param name="key">
        /// The valid key for the hash value of the files under consideration.
        /// </param>
        public FileHashChecker(string key)
        {
            // The key is kept as given, without trimming or case change, and CheckFile compares
            // against it unchanged.
            this.key = key;
        }

        /// <summary>
        /// Checks a file.
        /// </summary>
        /// <param name="filename">The file to be checked.</param>
        /// <returns><c>true</c> if the file is valid.</returns>
        public bool CheckFile(string filename)
        {
            Hash hash = new Hash(filename);
            // The comparison is ordinal and case-sensitive, so the key must match the text of
            // Hash.ToString() exactly, letter case included.
            return hash.ToString() == key;
        }

        /// <summary>
        /// Gets the key with which files will be checked.
        /// </summary>
        public string Key
        {
            get
            {
                return key;
            }
        }
    }
}
