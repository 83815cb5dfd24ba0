/*
 * Turns a url into a slash-terminated base address with a stable name, maps urls under that base
 * to local file paths, and builds new urls beneath it. When a parent is given and its address is a
 * prefix of this one, the name becomes the parent's name plus the extra path, so nested manifests
 * share one local folder tree.
 */
using System;
using System.IO;


namespace VelmeTro.InternetUpdate.RuntimeBase
{
    internal sealed class BaseUrl
    {
        private string name;
        private Url baseUrl;

        public BaseUrl( Url url)
            : this(null, url, null)
        {
        }

        public BaseUrl(BaseUrl parentBaseUrl, Url url0, string name)
        {
            string url = (url0 != null ? url0.Value : string.Empty);

            if (!url.EndsWith(@"/")) url += @"/";

            this.name = name;
            if (this.name == null || this.name.Length < 1)
            {
                // Without a given name, a hash of the url text is used, formatted as eight hex
                // digits; it is computed here, so the name stays the same between runs.
                int hash = 0;
                foreach (char c in url) hash = unchecked(hash * 31 + c);
                this.name = hash.ToString("x8");
            }

            this.baseUrl = new Url(url);
            if (parentBaseUrl != null && parentBaseUrl.IsParent(this.baseUrl))
            {
                this.name = parentBaseUrl.name;
                string additionalName = this.baseUrl.Value.Substring(parentBaseUrl.baseUrl.Value.Length);
                if (additionalName.Length > 0)
                {
                    this.name = this.name + @"/" + additionalName;
                }
            }
        }

        public Url Url
        {
            get
            {
                return baseUrl;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public bool IsParent(Url url)
        {
            return url.Value.StartsWith(baseUrl.Value);
        }

        public string GetLocalFileName(Url url)
        {
            return GetLocalFileName(url, name);
        }

        public string GetLocalFileName(Url url, string directory)
        {
            if (url.Value.StartsWith(baseUrl.Value))
            {
                string localFileName = Uri.UnescapeDataString(Path.Combine(directory, url.Value.Substring(baseUrl.Value.Length).Replace('/', Path.DirectorySeparatorChar)));
                if (IsInsideDirectory(localFileName, Uri.UnescapeDataString(directory)))
                {
                    return localFileName;
                }
            }

            // Also reached when the url lies outside this base.
            return null;
        }

        internal static bool IsInsideDirectory(string fileName, string directory)
        {
            // An empty directory means the current one. The separator appended below stops "C:\d"
            // from matching "C:\dx\f". The comparison ignores case.
            string root = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(fileName);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public Url Combine(string relativeUrl)
        {
            return new Url(baseUrl.Value + relativeUrl);
        }
    }
}
