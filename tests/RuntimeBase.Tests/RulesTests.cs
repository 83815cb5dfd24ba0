using System;
using VelmeTro.InternetUpdate.RuntimeBase;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;
using Xunit;
using Attribute = VelmeTro.InternetUpdate.RuntimeBase.Registration.Attribute;

namespace RuntimeBase.Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData("1.2", "1.2.0", 0)]
        [InlineData("v1.10", "1.9", 1)]
        [InlineData("1,2", "1.3", -1)]
        [InlineData("", "0", 0)]
        public void VersionsCompareByNumericParts(string version0, string version1, int expected)
        {
            Assert.Equal(expected, UpdatableVersion.Compare(version0, version1));
        }

        [Fact]
        public void VersionRulesCheckTheInstalledVersion()
        {
            var installed = new Installation("Base") { Version = "2.0" };
            Assert.True(new UpdateRuleMinVersionRequired("2").RulesChecked(installed));
            Assert.False(new UpdateRuleMinVersionRequired("2.1").RulesChecked(installed));
            Assert.True(new UpdateRuleMaxVersionRequired("2.0.1").RulesChecked(installed));
            Assert.False(new UpdateRuleMaxVersionRequired("1.9").RulesChecked(installed));
            Assert.True(new UpdateRuleVersionRequired("2.0.0").RulesChecked(installed));
            Assert.False(new UpdateRuleVersionRequired("2.0.0").RulesChecked(null));
            Assert.True(new ExpansionUpdateRule("Base").RulesChecked(installed));
            Assert.False(new ExpansionUpdateRule("Other").RulesChecked(installed));

            var rules = new UpdateRules();
            rules.Add(new UpdateRuleMinVersionRequired("1.0"));
            rules.Add(new ExpansionUpdateRule("Base"));
            Assert.Equal("Base", rules.ExpandsName);
            Assert.True(rules.RulesChecked(installed));
            rules.Add(new UpdateRuleMaxVersionRequired("1.5"));
            Assert.False(rules.RulesChecked(installed));
            Assert.Equal("min. 1.0\r\nexpands \"Base\"\r\nmax. 1.5", rules.RulesText);
        }

        [Fact]
        public void AttributesParseAndRenderBack()
        {
            var attributes = Attributes.Parse("Name:\"a \\\"b\\\"\" Folders:@\"C:\\x\", \"y\\\\z\" // comment Version:\"1\"");

            Assert.Equal(2, attributes.Length);
            Assert.Equal("a \"b\"", attributes[0].AttributeValue);
            Assert.Equal(new[] { "C:\\x", "y\\z" }, attributes[1].AttributeValues);
            var again = Attributes.Parse(Attributes.Render(attributes));
            Assert.Equal(attributes[0].AttributeValue, again[0].AttributeValue);
            Assert.Equal(attributes[1].AttributeValues, again[1].AttributeValues);
            Assert.Throws<ArgumentException>(() => Attributes.Parse("Name \"x\""));
        }

        private class Resolver : RuntimeTools.IVariableResolver
        {
            public string ResolveVariable(string variable) => "<" + variable + ">";
        }

        [Fact]
        public void ResolvePathReplacesVariables()
        {
            Assert.Equal("<AppData>\\x\\<Y>", RuntimeTools.ResolvePath("%AppData%\\x\\%Y%", new Resolver()));
            Assert.Equal("a", RuntimeTools.ResolvePath("a%", new Resolver()));
            Assert.Throws<ArgumentException>(() => RuntimeTools.ResolvePath("a%b", new Resolver()));
        }

        [Fact]
        public void UrlComparesByValueAndHidesPassword()
        {
            var url = new Url("https://user:secret@host/updates.xml");
            Assert.Equal(new Url("https://user:secret@host/updates.xml"), url);
            Assert.Equal("https://user@host/updates.xml", url.ToString());
            Assert.True(new Url(null).IsEmpty);
        }
    }
}
