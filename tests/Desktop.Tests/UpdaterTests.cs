using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using VelmeTro.InternetUpdate.RuntimeBase;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;
using VelmeTro.InternetUpdate.Updater;
using Xunit;

namespace Desktop.Tests
{
    public class UpdaterTests
    {
        private class ExceptionList : IExceptionCollector
        {
            public List<Exception> Exceptions { get; } = new List<Exception>();
            public void Add(Exception exception) => Exceptions.Add(exception);
        }

        [Fact]
        public void CommandLineIsReadAndWrittenBack()
        {
            var exceptions = new ExceptionList();
            Runtime.ExceptionCollector = exceptions;

            var args = new UpdaterArgs(new[] { "file:///srv/updates.xml", "UPDATE=A", "update=B", "PRESEL=C", "/AUTO", "-self", "LANGUAGE=de", "/bogus" });

            Assert.Equal("file:///srv/updates.xml", args.Url.Value);
            Assert.Equal(new[] { "A", "B" }, args.WantedUpdates);
            Assert.Equal(new[] { "C" }, args.PreSelectedUpdates);
            Assert.True(args.Automatic);
            Assert.True(args.SelfUpdate);
            Assert.False(args.Elevated);
            Assert.Equal("de", args.Language);
            Assert.Contains("/bogus", Assert.Single(exceptions.Exceptions).Message);

            var again = new UpdaterArgs(args.ToArgs());
            Assert.Equal(args.Url, again.Url);
            Assert.Equal(args.WantedUpdates, again.WantedUpdates);
            Assert.Equal(args.PreSelectedUpdates, again.PreSelectedUpdates);
            Assert.True(again.Automatic && again.SelfUpdate);
        }

        [Fact]
        public void ConfiguredAddressIsUsedWhenNoneIsGiven()
        {
            string urlsFile = Path.Combine(Runtime.ExecutableDirectory, "Updater.urls");
            File.WriteAllText(urlsFile, "\nfile:///configured/updates.xml\nfile:///second/updates.xml\n");
            try
            {
                Assert.Equal("file:///configured/updates.xml", new UpdaterArgs(new string[0]).Url.Value);
                Assert.Equal("file:///configured/updates.xml", Configurations.DefaultUrl.Value);
            }
            finally
            {
                File.Delete(urlsFile);
            }
            Assert.Null(new UpdaterArgs(new string[0]).Url);
            Assert.Equal(Url.Empty, Configurations.DefaultUrl);
        }

        [Fact]
        public void SavedAddressesReadBackWithTheChoice()
        {
            Runtime.DataDirectory = Path.Combine(Path.GetTempPath(), "desktop-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Runtime.DataDirectory);
            var myUrls = new MyUrls();
            myUrls.SelectUrl("http://a/updates.xml");
            myUrls.SelectUrl("http://b/updates.xml");
            myUrls.SelectUrl(" http://a/updates.xml ");
            Assert.Equal(2, myUrls.Urls.Count);
            Assert.Same(myUrls.Urls[0], myUrls.Url);
            myUrls.SelectUrl("http://user:secret@c/updates.xml");
            myUrls.SelectUrl("http://user@c/updates.xml");
            Assert.Equal(3, myUrls.Urls.Count);
            Assert.Same(myUrls.Urls[2], myUrls.Url);
            myUrls.SelectUrl("");
            Assert.Equal(Url.Empty, myUrls.Url);
            myUrls.SelectUrl("http://b/updates.xml");

            Configurations.SaveMyUrls(myUrls.Url, myUrls.UrlsToArray());
            var read = new ObservableCollection<Url>();
            Url chosen = Configurations.ReadMyUrls(read);

            Assert.Equal(new[] { "http://a/updates.xml", "http://b/updates.xml", "http://user:secret@c/updates.xml" }, read.Select(u => u.Value));
            Assert.Same(read[1], chosen);
            Configurations.SaveMyUrls(Url.Empty, myUrls.UrlsToArray());
            Assert.Equal(Url.Empty, Configurations.ReadMyUrls(new List<Url>()));
        }

        private static UIUpdatable Row(string installedVersion, IUpdateRules rules = null, bool deleted = false)
        {
            var row = new UIUpdatable(new Updatable { Name = "A", Version = "2.0", Rules = rules });
            row.Installation = new Installation("A") { Version = installedVersion, Deleted = deleted };
            return row;
        }

        [Fact]
        public void RowStateFollowsInstalledVersionAndRules()
        {
            Assert.Equal(UpdatableState.Have, Row("2.0").CurrentState);
            Assert.Equal(UpdatableState.New, Row("1.0").CurrentState);
            Assert.Equal(UpdatableState.Older, Row("3.0").CurrentState);
            Assert.True(Row("1.0").IsUpdatePossible);
            Assert.Equal(UpdatableState.ExceptNew, Row("1.0", new UpdateRuleMinVersionRequired("1.5")).CurrentState);
            Assert.Equal(UpdatableState.ExceptHave, Row("2.0", new UpdateRuleVersionRequired("1.0")).CurrentState);
            Assert.False(Row("1.0", new UpdateRuleMinVersionRequired("1.5")).IsUpdatePossible);
            Assert.Equal(UpdatableState.None, Row("1.0", deleted: true).CurrentState);
        }

        [Fact]
        public void MapFindsAllVersionsByName()
        {
            var map = new MapUIUpdatable();
            map.Add(new UIUpdatable(new Updatable { Name = "A", Version = "1" }));
            map.Add(new UIUpdatable(new Updatable { Name = "A", Version = "2" }));
            map.Add(new UIUpdatable(new Updatable { Name = "A", Version = "2" }));
            map.Add(new UIUpdatable(new Updatable { Name = "B", Version = "1" }));

            Assert.Equal(new[] { "1", "2" }, map.FindAll("A").Select(u => u.Version));
            Assert.Empty(map.FindAll("C"));
        }
    }
}
