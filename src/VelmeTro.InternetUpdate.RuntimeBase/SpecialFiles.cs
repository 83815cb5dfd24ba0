namespace VelmeTro.InternetUpdate.RuntimeBase
{
    /// <summary>
    /// A file that install type "delete" removes: there is nothing to fetch.
    /// </summary>
    internal class DeletableDownloadableFile : DownloadableBase, IDownloadableFile
    {
        private readonly Url url;

        public DeletableDownloadableFile(Url url, LocalFiles localFiles, BaseUrl baseUrl)
            : base(localFiles, baseUrl)
        {
            this.url = url;
        }

        public long TotalBytes => 0;
        public bool IsDownloaded => true;
        public void Download(IUpdateObserver observer) { }
        public string LocalFileName => localFiles.GetLocalFileName(url, baseUrl);
        public string GetLocalTargetFileName(string targetDirectory) => baseUrl.GetLocalFileName(url, targetDirectory);
    }

    /// <summary>
    /// A sample file of the given size; downloading it only reports the size.
    /// </summary>
    internal class DummyDownloadableFile : IDownloadableFile
    {
        private readonly long size;

        public DummyDownloadableFile(long size)
        {
            this.size = size;
        }

        public long TotalBytes => size;
        public bool IsDownloaded { get; private set; }

        public void Download(IUpdateObserver observer)
        {
            observer?.ProgressWatch?.SetBytesDownloaded(size);
            IsDownloaded = true;
        }

        public string LocalFileName => null;
        public string GetLocalTargetFileName(string targetDirectory) => null;
    }
}
