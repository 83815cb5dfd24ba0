/*
 * Shared setup and fakes for the Runtime tests: a module initializer fixes a non-UTC time zone and
 * points Runtime.DataDirectory at a fresh temp folder before any test runs. Helpers make unique
 * folders, write files, build file URLs and wrap manifest bodies in an updates root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using VelmeTro.InternetUpdate.RuntimeBase;
using Xunit;

// Runtime keeps static state (data folder, cached document, registration files).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RuntimeBase.Tests
{
    internal static class TestData
    {
        public static string DataDirectory { get; private set; } = "";

        [ModuleInitializer]
        internal static void SetDataDirectory()
        {
            // A zone off UTC, so registration times are checked for their conversion.
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            // Makes TimeZoneInfo.Local be worked out again after TZ changes, instead of keeping a
            // zone cached earlier.
            TimeZoneInfo.ClearCachedData();
            DataDirectory = NewFolder();
            Runtime.DataDirectory = DataDirectory;
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call makes its own
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "runtimebase-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            // Lets name hold subfolders, such as "a/b.xml".
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters.
        /// </summary>
        public static string Key(string text) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

        /// <summary>
        /// The path must be absolute, because the Uri constructor rejects relative paths.
        /// </summary>
        public static Url FileUrl(string path) => new Url(new Uri(path).AbsoluteUri);

        /// <summary>
        /// Writes the manifest into a new folder and returns its address.
        /// </summary>
        public static Url Manifest(string body, out string folder)
        {
            folder = NewFolder();
            return FileUrl(Write(folder, "updates.xml", "<updates version=\"1.1\">" + body + "</updates>"));
        }
    }

    internal class ExceptionList : IExceptionCollector
    {
        public List<Exception> Exceptions { get; } = new List<Exception>();
        public void Add(Exception exception) => Exceptions.Add(exception);
    }

    internal class Progress : IProgressWatch, ICancelable
    {
        public long Bytes;
        public bool CancelAfterFirstChunk;
        /// <summary>
        /// Reports canceled only once the flag is set and at least one byte has been counted.
        /// </summary>
        public bool IsCanceled => CancelAfterFirstChunk && Bytes > 0;
        public void SetBytesDownloaded(long bytecount) => Bytes += bytecount;
    }
}
