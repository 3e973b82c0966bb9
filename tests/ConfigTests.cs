/*
 * Checks that Config.Load copies App and AppFilter from a sample config.xml and returns false on a
 * truncated file, and that an AppFilter wildcard matches bundle ids the way the app list uses it.
 */
using System.IO;
using System.Text.RegularExpressions;
using DocumentManager;
using Xunit;

namespace EDSExport.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void LoadReadsAppAndFilterAndFailsOnBrokenFile()
        {
            var config = new Config();
            Assert.True(config.Load(Path.Combine(TestEnv.Sample, "config.xml")));
            Assert.Equal("com.example.notes", config.App);
            Assert.Equal("ru.example.*|com.example.*", config.AppFilter);

            var broken = Path.Combine(TestEnv.NewDir("config"), "config.xml");
            File.WriteAllText(broken, "<Config><App>");
            // The truncated XML makes the load fail, and Load turns that failure into false.
            Assert.False(new Config().Load(broken));

            // A string with no XML declaration, in the default encoding.
            Assert.Equal("Заметки", XmlSerializerHelper<Config>.Parse("<Config><App>Заметки</App></Config>").App);
        }

        [Fact]
        public void AppFilterMatchesWholeBundleIdOfAnyAlternativeIgnoringCase()
        {
            // As MainForm.UpdateApps builds its filter.
            var regex = new Regex(MainForm.WildcardToRegex("ru.example.*|com.example.?otes").Replace("\\|", "|"), RegexOptions.IgnoreCase);

            Assert.Matches(regex, "ru.example.edelivery");
            Assert.Matches(regex, "COM.Example.Notes");
            Assert.DoesNotMatch(regex, "com.apple.mobilesafari");
            // This id contains a matching id only as a suffix, so the filter must cover the whole
            // bundle id.
            Assert.DoesNotMatch(regex, "org.com.example.notes");
        }
    }
}
