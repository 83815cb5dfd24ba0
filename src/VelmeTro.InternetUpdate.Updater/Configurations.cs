using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelmeTro.InternetUpdate.RuntimeBase;

namespace VelmeTro.InternetUpdate.Updater
{
    /// <summary>
    /// The configured update addresses, one a line in Updater.urls beside the executable, and the
    /// user's own addresses, saved in the data folder.
    /// </summary>
    internal static class Configurations
    {
        private static string UrlsFileName => Path.Combine(Runtime.ExecutableDirectory, Runtime.SelfUpdatableName + ".urls");
        private static string MyUrlsFileName => Path.Combine(Runtime.DataDirectory, "myurls.updater");

        private static IEnumerable<Url> ReadUrls(string fileName)
        {
            return File.Exists(fileName)
                ? File.ReadAllLines(fileName).Select(line => line.Trim()).Where(line => line.Length > 0).Select(line => new Url(line))
                : new Url[0];
        }

        public static Url[] Urls => ReadUrls(UrlsFileName).ToArray();

        public static Url DefaultUrl => Urls.FirstOrDefault() ?? Url.Empty;

        /// <summary>
        /// Fills the collection with the saved addresses and returns the chosen one, or Url.Empty.
        /// </summary>
        public static Url ReadMyUrls(ICollection<Url> urls)
        {
            Url chosen = Url.Empty;
            foreach (Url url in ReadUrls(MyUrlsFileName))
            {
                // The first line is the chosen address, marked with a leading '*'.
                if (url.Value.StartsWith("*"))
                {
                    chosen = new Url(url.Value.Substring(1));
                }
                else
                {
                    urls.Add(url);
                }
            }
            return urls.FirstOrDefault(url => url.Equals(chosen)) ?? chosen;
        }

        public static void SaveMyUrls(Url chosen, Url[] all)
        {
            var lines = new List<string>();
            if (chosen != null && !chosen.IsEmpty)
            {
                lines.Add("*" + chosen.Value);
            }
            lines.AddRange(all.Select(url => url.Value));
            File.WriteAllLines(MyUrlsFileName, lines);
        }
    }
}
