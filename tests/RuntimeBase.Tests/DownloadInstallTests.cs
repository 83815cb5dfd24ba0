/*
 * Exercises downloading and installing through the runtime, using manifests made by TestData.
 * Source files are written into the manifest's folder, and results are looked up in the cache
 * folder. The tests cover progress totals, key mismatches, cancellation and the cache registration
 * shortcut. They also cover installing by copy and delete with version registration, and refusing
 * an install folder outside the allowed area.
 */
using System;
using System.IO;
using System.Linq;
using VelmeTro.InternetUpdate.RuntimeBase;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;
using Xunit;

namespace RuntimeBase.Tests
{
    public class DownloadInstallTests
    {
        private static IUpdatable Search(string body, out string folder)
        {
            var url = TestData.Manifest(body, out folder);
            // Single fails the test unless the manifest yields exactly one updatable.
            return Runtime.SearchForUpdates(url, null).Single();
        }

        private static string CachedFile(string name) =>
            Directory.GetFiles(Path.Combine(TestData.DataDirectory, "Cache"), name, SearchOption.AllDirectories).SingleOrDefault();

        [Fact]
        public void DownloadFillsTheCacheAndReportsProgress()
        {
            var updatable = Search(
                $"<updatable name=\"D\"><file name=\"d1.txt\" key=\"{TestData.Key("hello")}\" size=\"5\"/>" +
                $"<file name=\"sub/d2.txt\" key=\"{TestData.Key("world!")}\" size=\"6\"/></updatable>", out string folder);
            // The source files are written after the search and are read when downloading.
            TestData.Write(folder, "d1.txt", "hello");
            TestData.Write(folder, "sub/d2.txt", "world!");
            var progress = new Progress();

            updatable.Installable.Downloadable.Download(new Runtime.UpdateObserver((IProgressWatch)progress));

            Assert.True(updatable.Installable.Downloadable.IsDownloaded);
            // 5 plus 6 bytes: the per-chunk counts sum to 11, the same as TotalBytes.
            Assert.Equal(11, progress.Bytes);
            Assert.Equal(updatable.Installable.Downloadable.TotalBytes, progress.Bytes);
            Assert.Equal("world!", File.ReadAllText(CachedFile("d2.txt")));
        }

        [Fact]
        public void WrongKeyLeavesTheFileNotDownloaded()
        {
            var updatable = Search($"<updatable name=\"W\"><file name=\"w.txt\" key=\"{TestData.Key("other")}\"/></updatable>", out string folder);
            TestData.Write(folder, "w.txt", "content");

            // The fetched content fails the key check, so DownloadFile deletes it and throws.
            Assert.Throws<DocumentException>(() => updatable.Installable.Downloadable.Download(null));

            Assert.False(updatable.Installable.Downloadable.IsDownloaded);
            Assert.Null(CachedFile("w.txt"));
        }

        [Fact]
        public void CancelLeavesNothing()
        {
            // 300000 bytes take more than one 64 KiB read, so canceling after the first chunk
            // stops partway.
            string text = new string('x', 300000);
            var updatable = Search($"<updatable name=\"C\"><file name=\"big.txt\" key=\"{TestData.Key(text)}\"/></updatable>", out string folder);
            TestData.Write(folder, "big.txt", text);
            var progress = new Progress { CancelAfterFirstChunk = true };

            updatable.Installable.Downloadable.Download(new Runtime.UpdateObserver(progress, progress));

            // At least one chunk was reported, but not the whole file.
            Assert.InRange(progress.Bytes, 1, text.Length - 1);
            Assert.False(updatable.Installable.Downloadable.IsDownloaded);
            // The wildcard also matches a leftover big.txt.part file.
            Assert.Null(CachedFile("big.txt*"));
        }

        [Fact]
        public void CacheRegistrationSparesHashingAKnownFile()
        {
            var updatable = Search($"<updatable name=\"R\"><file name=\"r.txt\" key=\"{TestData.Key("abc")}\"/></updatable>", out string folder);
            TestData.Write(folder, "r.txt", "abc");
            updatable.Installable.Downloadable.Download(null);

            // Same size, other content: the registration's key and size still match.
            File.WriteAllText(CachedFile("r.txt"), "xyz");
            Assert.True(updatable.Installable.Downloadable.IsDownloaded);
            // Four bytes differ from the registered three, so the shortcut fails and the hash
            // check rejects the file.
            File.WriteAllText(CachedFile("r.txt"), "xyzw");
            Assert.False(updatable.Installable.Downloadable.IsDownloaded);

            // The download's registration time reads back as it was written.
            var registration = new CacheRegistration(Path.Combine(TestData.DataDirectory, "Cache", "cache.updater"));
            Assert.InRange(registration.Find(CachedFile("r.txt")).RegistrationTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void InstallCopiesDeletesAndRegistersTheVersion()
        {
            var updatable = Search(
                $"<updatable name=\"Tool\" version=\"1.5\" install-type=\"copy\"><file name=\"bin/tool.txt\" key=\"{TestData.Key("tool")}\"/>" +
                "<file name=\"old.txt\" install-type=\"delete\"/></updatable>", out string folder);
            TestData.Write(folder, "bin/tool.txt", "tool");
            string target = TestData.NewFolder();
            TestData.Write(target, "old.txt", "old");
            updatable.Installable.Downloadable.Download(null);

            updatable.Installable.Install(target, null);

            Assert.Equal("tool", File.ReadAllText(Path.Combine(target, "bin", "tool.txt")));
            Assert.False(File.Exists(Path.Combine(target, "old.txt")));
            var installation = Runtime.RegistrationFile.Installations.Single(i => i.Name == "Tool");
            Assert.Equal("1.5", installation.Version);
            // The registration holds the updatable's version and the target folder, written once
            // the files are installed.
            Assert.Equal(new[] { target }, installation.InstallationFolders);
        }

        [Fact]
        public void TargetOutsideTheSandboxIsRefusedBeforeCopying()
        {
            var updatable = Search(
                "<updatable name=\"Escape\" version=\"1\" install-type=\"copy\" install-folder=\"../outside\"><file name=\"e.txt\"/></updatable>", out string folder);
            TestData.Write(folder, "e.txt", "e");
            string target = TestData.NewFolder();
            // The outside folder exists, so only the sandbox check can stop the copy.
            Directory.CreateDirectory(Path.Combine(target, "..", "outside"));
            updatable.Installable.Downloadable.Download(null);

            Assert.Throws<UnauthorizedAccessException>(() => updatable.Installable.Install(target, null));

            Assert.False(File.Exists(Path.Combine(target, "..", "outside", "e.txt")));
            // The refused install registers nothing, because the throw comes before the version is
            // recorded.
            Assert.DoesNotContain(Runtime.RegistrationFile.Installations, i => i.Name == "Escape");
        }
    }
}
