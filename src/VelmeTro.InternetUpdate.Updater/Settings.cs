using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using VelmeTro.InternetUpdate.RuntimeBase;

namespace VelmeTro.InternetUpdate.Updater
{
    /// <summary>
    /// The main window's settings: the address the updates are searched at.
    /// </summary>
    public class Settings : MTNotificationBase
    {
        private Url _url = Url.Empty;

        public Url Url
        {
            get { return _url; }
            set
            {
                if (!Equals(value, _url))
                {
                    _url = value;
                    NotifyPropertyChanged("Url");
                }
            }
        }
    }

    /// <summary>
    /// The user's own update addresses and the one chosen of them, in Url.
    /// </summary>
    public class MyUrls : Settings
    {
        public ObservableCollection<Url> Urls { get; } = new ObservableCollection<Url>();

        public bool IsDirty { get; set; }

        /// <summary>
        /// Empty text selects Url.Empty; other text selects the listed address of that text or of
        /// that shown text (without its password), or a new one added to the list.
        /// </summary>
        public void SelectUrl(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0)
            {
                Url = Url.Empty;
                return;
            }
            Url url = Urls.FirstOrDefault(u => u.Value == text) ?? Urls.FirstOrDefault(u => u.ToString() == text);
            if (url == null)
            {
                Urls.Add(url = new Url(text));
            }
            Url = url;
        }

        public Url[] UrlsToArray()
        {
            return Urls.ToArray();
        }
    }

    /// <summary>
    /// How many files and bytes the download cache holds.
    /// </summary>
    public class CacheInfo : MTNotificationBase
    {
        public string Text { get; private set; } = "";

        public void Update()
        {
            string[] files = Directory.Exists(Runtime.CacheDirectory)
                ? Directory.GetFiles(Runtime.CacheDirectory, "*", SearchOption.AllDirectories)
                : new string[0];
            Text = $"{files.Length} files, {files.Sum(f => new FileInfo(f).Length)} bytes in the cache";
            NotifyPropertyChanged("Text");
        }
    }
}
