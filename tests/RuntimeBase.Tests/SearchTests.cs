using System.Linq;
using VelmeTro.InternetUpdate.RuntimeBase;
using Xunit;

namespace RuntimeBase.Tests
{
    public class SearchTests
    {
        [Fact]
        public void ManifestWithIncludesGivesItsUpdatablesOnce()
        {
            var url = TestData.Manifest(
                "<include name=\"more.xml\"/>" +
                "<update-group name=\"Tools\">" +
                "<updatable name=\"App\" version=\"2.0\" display-name=\"The App\">" +
                "<update-rules><update-rule min-version=\"1.0\"/><update-rule max-version=\"3.0\"/></update-rules>" +
                "<description>line one\r\nline two</description>" +
                "<caution names=\"app|helper\"/>" +
                "<file name=\"bin/app.txt\" size=\"5\"/>" +
                "</updatable></update-group>" +
                "<updatable name=\"Plugin\" version=\"1.0\"><update-rule expands=\"App\"/></updatable>" +
                "<updatable name=\"Opt\" version=\"1.0\" optional=\"yes\"><update-rules><update-rule min-version=\"1.0\"/></update-rules></updatable>", out string folder);
            TestData.Write(folder, "more.xml", "<updates><include name=\"updates.xml\"/><updatable name=\"Extra\" version=\"3\"/></updates>");

            var updatables = Runtime.SearchForUpdates(url, null);

            Assert.Equal(new[] { "Extra", "App", "Plugin", "Opt" }, updatables.Select(u => u.Name));
            var app = updatables[1];
            Assert.Equal("The App", app.DisplayName);
            Assert.Equal("Tools", ((Updatable)app).Group!.GroupName);
            Assert.Equal("min. 1.0\r\nmax. 3.0", app.Rules.RulesText);
            Assert.Equal(new[] { "line one", "line two" }, app.Description.Lines);
            Assert.Equal(new[] { "app", "helper" }, app.Cautions.ProcessNames);
            Assert.Equal(5, app.Installable.Downloadable.TotalBytes);
            Assert.False(app.IsOptional);
            var plugin = updatables[2];
            Assert.Equal("App", plugin.ExpansionRules.ExpandsName);
            Assert.True(plugin.IsOptional);
            Assert.True(updatables[3].IsOptional);
            Assert.Equal("min. 1.0", updatables[3].Rules.RulesText);
        }

        [Theory]
        [InlineData("<manifest/>")]
        [InlineData("<updates version=\"2.0\"><updatable name=\"A\"/></updates>")]
        public void WrongRootOrFormatVersionGivesNothing(string xml)
        {
            string folder = TestData.NewFolder();
            var url = TestData.FileUrl(TestData.Write(folder, "updates.xml", xml));
            var exceptions = new ExceptionList();
            Runtime.ExceptionCollector = exceptions;

            Assert.Empty(Runtime.SearchForUpdates(url, null));
            Assert.IsType<DocumentException>(Assert.Single(exceptions.Exceptions));
        }
    }
}
