using QuaneRa;

namespace QuaneRa.Tests;

/// <summary>LauncherText: switching the language through the program's own call, as the footer's
/// menu does, and reading the embedded texts back.</summary>
public class TextTests
{
    [Fact]
    public void UseSwitchesTheLanguageAndEachTranslationKeepsItsPlaceholders()
    {
        try
        {
            LauncherText.Use("lg_polish");
            Assert.Equal("lg_polish", LauncherText.Language);
            Assert.Equal("pl-PL", LauncherText.Culture.Name);
            Assert.Equal("START", LauncherText.T("tab_home"));
            // A translation that drops {0} loses the value the code passes.
            foreach (string id in new[] { "lg_portuguese", "lg_polish", "lg_spanish" })
            {
                LauncherText.Use(id);
                Assert.Contains("64%", LauncherText.F("detail_installing", "64%"));
                Assert.Contains("64%", LauncherText.F("detail_scanning", "64%"));
                Assert.Contains("0.7.1", LauncherText.F("detail_launcher", "0.7.1"));
            }
        }
        finally
        {
            // LauncherText is static, and the other tests expect English.
            LauncherText.Use("lg_english");
        }
        Assert.Equal("HOME", LauncherText.T("tab_home"));
    }
}
