/*
 * Checks how installations are gathered from several sources. These are registrations written by
 * the runtime, .regupdater files placed in the data directory, the updater's own entry, and
 * installations found by manifest detectors. A change in a registration file is recorded in
 * regupdaters.updater only when something differs. A registration file that disappears leaves its
 * installation marked deleted.
 */
using System;
using System.IO;
using System.Linq;
using VelmeTro.InternetUpdate.RuntimeBase;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;
using Xunit;

namespace RuntimeBase.Tests
{
    public class InstallationsTests
    {
        private static Installation[] Read()
        {
            var collector = new RegistrationFile.StandardCollector();
            Runtime.ReadInstallations(collector);
            return collector.ToArray();
        }

        /// <summary>
        /// Counts the recorded lines for a name, to show when a change is written again.
        /// </summary>
        private static int Recorded(string name) =>
            File.ReadAllLines(Path.Combine(TestData.DataDirectory, "regupdaters.updater")).Count(l => l.Contains($"Name:\"{name}\""));

        [Fact]
        public void ReadInstallationsMergesRegistrationFilesAndSelf()
        {
            string selfFolder = TestData.NewFolder();
            Runtime.SetSelfRegistrationFileDirectory(selfFolder);
            Runtime.RegistrationFile.Add(new Installation("Main") { Version = "1" });
            // A registration file as another installer would write it, with a trailing # comment.
            string other = TestData.Write(TestData.DataDirectory, "Other.regupdater", "Name:\"Other\" Version:\"2\" InstallationFolders:@\"C:\\Other\" # from its installer");

            var installations = Read();
            Assert.Equal("1", installations.Single(i => i.Name == "Main").Version);
            Assert.InRange(installations.Single(i => i.Name == "Main").RegistrationTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal("2", installations.Single(i => i.Name == "Other").Version);
            // With no self file in selfFolder, the updater's own entry uses the fallback version
            // and registrar.
            var self = installations.Single(i => i.Name == Runtime.SelfUpdatableName);
            Assert.Equal(Runtime.SelfVersionFallback, self.Version);
            Assert.Equal("Fallback Updater", self.Registrar);
            Assert.Equal(1, Recorded("Other"));

            // Reading unchanged files records nothing new.
            Read();
            Assert.Equal(1, Recorded("Other"));

            // The changed version is recorded once more, which makes two lines.
            File.WriteAllText(other, "Name:\"Other\" Version:\"3\" InstallationFolders:@\"C:\\Other\"");
            Assert.Equal("3", Read().Single(i => i.Name == "Other").Version);
            Assert.Equal(2, Recorded("Other"));

            File.Delete(other);
            // The deleted file's installation remains but is marked Deleted; that is the third
            // record, and reading again adds none.
            Assert.True(Read().Single(i => i.Name == "Other").Deleted);
            Read();
            Assert.Equal(3, Recorded("Other"));

            // A self file in the self folder replaces the fallback entry and gives that folder as
            // the installation folder.
            TestData.Write(selfFolder, "Updater.regupdater", "Name:\"Updater\" Version:\"9.9\"");
            self = Read().Single(i => i.Name == Runtime.SelfUpdatableName);
            Assert.Equal("9.9", self.Version);
            Assert.Equal(new[] { selfFolder }, self.InstallationFolders);
        }

        [Fact]
        public void DetectorsFindInstalledFilesAndFolders()
        {
            string installed = TestData.NewFolder();
            string found = TestData.Write(installed, "found.txt", "f");
            TestData.Write(installed, "a.txt", "a");
            TestData.Write(installed, "b.txt", "b");
            // Found exists and has no key; Missing does not exist; Suite has both files and b's
            // key matches; Broken's key was made from other content.
            var url = TestData.Manifest(
                $"<detect-file name=\"{found}\" updatable-name=\"Found\" version=\"4.2\"/>" +
                $"<detect-file name=\"{installed}/missing.txt\" updatable-name=\"Missing\"/>" +
                $"<detect-updatable name=\"Suite\" version=\"7\" folder=\"{installed}\"><detect-file name=\"a.txt\"/><detect-file name=\"b.txt\" key=\"{TestData.Key("b")}\"/></detect-updatable>" +
                $"<detect-updatable name=\"Broken\" version=\"1\" folder=\"{installed}\"><detect-file name=\"b.txt\" key=\"{TestData.Key("c")}\"/></detect-updatable>", out _);
            var collector = new RegistrationFile.StandardCollector();

            Runtime.DetectInstallations(Runtime.SearchForDetectors(url, null), collector, null);

            // Only Found and Suite are reported, because the detectors return null for Missing and
            // Broken.
            Assert.Equal(new[] { "Found", "Suite" }, collector.ToArray().Select(i => i.Name).OrderBy(n => n));
            Assert.Equal("4.2", collector.Find("Found").Version);
            // The single-file detector reports the folder that holds the file.
            Assert.Equal(new[] { installed }, collector.Find("Found").InstallationFolders);
            Assert.Equal("7", collector.Find("Suite").Version);
            Assert.Equal(new[] { installed }, collector.Find("Suite").InstallationFolders);
            // The manifest holds only detectors, so it offers no updates.
            Assert.Empty(Runtime.SearchForUpdates(url, null));
        }
    }
}
