/*
 * Holds the url, local file store and base url of one remote file, and passes downloading, the
 * downloaded check and local path lookups on to LocalFiles and BaseUrl. DownloadableBase keeps the
 * two shared references that Document and the files it parses use.
 */
using System.IO;


namespace VelmeTro.InternetUpdate.RuntimeBase
{
    internal class DownloadableBase
    {
        protected BaseUrl baseUrl;
        protected LocalFiles localFiles;
        internal DownloadableBase( LocalFiles localFiles, BaseUrl baseUrl)
        {
            this.baseUrl = baseUrl;
            this.localFiles = localFiles;
        }
    }

    internal class DownloadableFile : DownloadableBase, IDownloadableFile, IDownloadable
    {
        protected Url url;
        private IFileChecker fileChecker;
        private IFileInfo fileInfo;
        public DownloadableFile(Url url, LocalFiles localFiles, BaseUrl baseUrl, IFileChecker fileChecker)
            :base( localFiles, baseUrl)
        {

            // A null url becomes Url.Empty, so the members below get Url.Empty instead of null.
            this.url = (url != null ? url : Url.Empty);
            this.fileChecker = fileChecker;
        }

       
             
        // IDownloadable
        public string LocalFileName
        {
            get
            {
                return localFiles.GetLocalFileName(url, baseUrl);
            }
        }

        public Url FileUrl
        {
            get { return url; }
        }
        public IFileChecker FileChecker
        {
            get { return fileChecker; }
            set { fileChecker = value; }
        }

        public IFileInfo FileInfo
        {
            get { return fileInfo; }
            set { fileInfo = value; }
        }

        public long TotalBytes
        {
            get
            {
                // -1 means the size is unknown because no file info was set, e.g. when the
                // manifest gave neither a size nor dates.
                if (fileInfo == null) return -1;
                return fileInfo.FileSize;
            }
        }

        public bool IsDownloaded
        {
            get
            {
                return localFiles.IsDownloaded(url,baseUrl, fileChecker);
            }
        }
       

        // IDownloadableFile

        public  void Download(IUpdateObserver observer)
        {
            localFiles.DownloadFile(url, baseUrl, fileChecker, fileInfo, observer);
        }
        public string GetLocalTargetFileName( string targetDirectory)
        {
            // Maps the url beneath targetDirectory using the base url. Returns null when the url
            // is outside the base or the path would leave that directory.
            return baseUrl.GetLocalFileName(url,targetDirectory);
        }


    }

    
}
