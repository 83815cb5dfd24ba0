/*
 * Downloads files into a local cache and tells whether a cached file is already good. A file's
 * cache path comes from its base url and from a folder under the cache named after that base url.
 * A checker, usually a hash key, decides whether a cached or fresh file is valid. Every completed
 * download is recorded with its size and key, so later checks can skip hashing. SandBox tests
 * whether a path lies inside allowed folders and throws if it does not.
 */
using System;
using System.IO;
using System.Net;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    /// <summary>
    /// The download cache: each base url has a folder named after it, and every completed download
    /// is recorded in a cache registration file in the cache folder.
    /// </summary>
    internal class LocalFiles
    {
        private readonly string cacheDirectory;
        private readonly CacheRegistration cacheRegistration;

        public LocalFiles(string cacheDirectory)
        {
            // Made absolute once, so cache paths stay fixed if the current directory changes
            // later.
            this.cacheDirectory = Path.GetFullPath(cacheDirectory);
            this.cacheRegistration = new CacheRegistration(Path.Combine(this.cacheDirectory, "cache.updater"));
        }

        public string GetLocalFileName(Url url, BaseUrl baseUrl)
        {
            // Null means the url does not lie under the base url, which DownloadFile treats as an
            // error.
            return baseUrl.GetLocalFileName(url, Path.Combine(cacheDirectory, baseUrl.Name));
        }

        public bool IsDownloaded(Url url, BaseUrl baseUrl, IFileChecker fileChecker)
        {
            string localFileName = GetLocalFileName(url, baseUrl);
            if (localFileName == null || !File.Exists(localFileName)) return false;
            // Without a checker, existence is the only test.
            if (fileChecker == null) return true;

            // A registration with the checker's key and the file's size spares hashing it again.
            CacheRegistrationEntry entry = cacheRegistration.Find(localFileName);
            if (entry != null && fileChecker is FileHashChecker hashChecker && entry.Key == hashChecker.Key
                && entry.FileSize == new FileInfo(localFileName).Length)
            {
                return true;
            }
            return fileChecker.CheckFile(localFileName);
        }

        /// <summary>
        /// Keeps a cached file that passes its checker; anything else is fetched again. A canceled
        /// download leaves no partial file, and a result that fails its checker is removed.
        /// </summary>
        public void DownloadFile(Url url, BaseUrl baseUrl, IFileChecker fileChecker, IFileInfo fileInfo, IUpdateObserver observer)
        {
            string localFileName = GetLocalFileName(url, baseUrl);
            if (localFileName == null)
            {
                throw new DocumentException("file outside of its base url: " + url);
            }
            // Without a checker the cached file is never reused and is always fetched again.
            if (fileChecker != null && IsDownloaded(url, baseUrl, fileChecker))
            {
                return;
            }

            Runtime.Tracer.Add("downloading " + url);
            Directory.CreateDirectory(Path.GetDirectoryName(localFileName));
            // Data goes into a separate .part file, so the final name only ever holds a finished
            // download.
            string partFileName = localFileName + ".part";

            WebRequest request = WebRequest.Create(url.Value);
            Uri uri = new Uri(url.Value);
            if (uri.UserInfo.Length > 0)
            {
                // Splits at the first colon only: user info u:p:q gives user u and password p:q,
                // each unescaped. Without a colon the password is empty.
                string[] userInfo = uri.UserInfo.Split(new[] { ':' }, 2);
                request.Credentials = new NetworkCredential(Uri.UnescapeDataString(userInfo[0]),
                    userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : "");
            }

            bool canceled = false;
            // The using blocks close the response and the part file before that file is deleted or
            // moved.
            using (WebResponse response = request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (Stream output = File.Create(partFileName))
            {
                byte[] buffer = new byte[64 * 1024];
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked after each read and before writing, so the chunk read when the
                    // cancel is seen is neither written nor reported.
                    if (observer?.Cancelable?.IsCanceled == true)
                    {
                        canceled = true;
                        break;
                    }
                    output.Write(buffer, 0, count);
                    // Reports only this chunk's byte count, because IProgressWatch expects the
                    // bytes since the last call.
                    observer?.ProgressWatch?.SetBytesDownloaded(count);
                }
            }
            if (canceled)
            {
                File.Delete(partFileName);
                return;
            }

            // Removes an older copy first, since File.Move fails when the target exists;
            // File.Delete does nothing for a missing file.
            File.Delete(localFileName);
            File.Move(partFileName, localFileName);
            // Timestamps are copied only when a creation time was given.
            if (fileInfo != null && fileInfo.CreationTimeUtc != default)
            {
                File.SetCreationTimeUtc(localFileName, fileInfo.CreationTimeUtc);
                File.SetLastWriteTimeUtc(localFileName, fileInfo.LastWriteTimeUtc);
            }

            // The check runs on the moved file, so a failed check deletes the final file and the
            // cache keeps nothing.
            if (fileChecker != null && !fileChecker.CheckFile(localFileName))
            {
                File.Delete(localFileName);
                throw new DocumentException("downloaded file does not match its key: " + url);
            }

            // Recorded only after the check passes; the key is stored only when the checker is a
            // FileHashChecker, otherwise it is null.
            cacheRegistration.Add(new CacheRegistrationEntry(localFileName)
            {
                FileSize = new FileInfo(localFileName).Length,
                Key = (fileChecker as FileHashChecker)?.Key
            });
        }

        /// <summary>
        /// The folders a path must lie in; a box made of an outer and an inner box needs both.
        /// </summary>
        internal class SandBox
        {
            /// <summary>
            /// Set for a plain folder list; null in a box built from an outer and an inner box.
            /// </summary>
            private readonly string[] folders;
            private readonly SandBox outer;
            private readonly SandBox inner;

            public SandBox(string folder)
                : this(new[] { folder })
            {
            }

            public SandBox(string[] folders)
            {
                this.folders = folders;
            }

            public SandBox(SandBox outer, SandBox inner)
            {
                this.outer = outer;
                this.inner = inner;
            }

            private bool Contains(string path)
            {
                if (folders == null)
                {
                    // A combined box needs the path to lie in both, so nesting boxes narrows the
                    // allowed area.
                    return outer.Contains(path) && inner.Contains(path);
                }
                foreach (string folder in folders)
                {
                    // One matching folder is enough.
                    if (BaseUrl.IsInsideDirectory(path, folder)) return true;
                }
                return false;
            }

            public void Validate(string path)
            {
                // A null path is rejected in the same way as a path outside the box.
                if (path == null || !Contains(path))
                {
                    throw new UnauthorizedAccessException("path outside of the sandbox: " + path);
                }
            }
        }
    }
}
