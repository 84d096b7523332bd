/*
 * Checks GlobalLocalizationManager's lookup order against language packs written to a temporary
 * folder. It also covers formatting through L10n.F, the LanguageChanged event, and PluginLoader's
 * handling of a folder that does not exist.
 */
using BelreTo.Core;
using BelreTo.Localization;

namespace BelreTo.Tests
{
    public class FoundationTests
    {
        private static string WritePacks()
        {
            string dir = Path.Combine(Path.GetTempPath(), "belreto-l10n-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Each pack is a JSON file named by culture that maps source text to translated text.
            // The ja-JP pack lacks the memory line, so lookup must fall back to en-US for it.
            File.WriteAllText(Path.Combine(dir, "en-US.json"), "{\"相机\":\"Camera\",\"内存: {0} MB\":\"Memory: {0} MB\"}");
            File.WriteAllText(Path.Combine(dir, "ja-JP.json"), "{\"相机\":\"カメラ\"}");
            return dir;
        }

        [Fact]
        public void TranslateTakesCurrentPackThenFallbackThenText()
        {
            var mgr = new GlobalLocalizationManager();
            mgr.LoadLanguagePacks(WritePacks());
            mgr.FallbackLanguage = "en-US";
            mgr.CurrentLanguage = "ja-JP";

            // Lookup tries the current pack, then the fallback pack, then returns the source text
            // unchanged. An explicit language argument picks that pack instead of the current one.
            Assert.Equal("カメラ", mgr.Translate("相机", null));
            Assert.Equal("Memory: {0} MB", mgr.Translate("内存: {0} MB", null));
            Assert.Equal("机器人", mgr.Translate("机器人", null));
            Assert.Equal("Camera", mgr.Translate("相机", "en-US"));
        }

        [Fact]
        public void FormatTranslatesTemplateAndLanguageChangeIsRaised()
        {
            // The shared Instance is used because L10n.F translates through it.
            var mgr = GlobalLocalizationManager.Instance;
            mgr.LoadLanguagePacks(WritePacks());
            int raised = 0;
            EventHandler handler = (s, e) => raised++;
            mgr.LanguageChanged += handler;
            try
            {
                mgr.CurrentLanguage = "en-US";
                Assert.Equal("Memory: 150 MB", L10n.F("内存: {0} MB", 150));
                // Setting the same language again raises nothing, so the count stays at one.
                mgr.CurrentLanguage = "en-US";
                Assert.Equal(1, raised);
            }
            finally
            {
                // The language is reset and the handler removed so the shared instance does not
                // carry this test's state.
                mgr.CurrentLanguage = "zh-CN";
                mgr.LanguageChanged -= handler;
            }
        }

        [Fact]
        public void LoadFromMissingFolderLoadsNothing()
        {
            var loader = new PluginLoader();
            loader.LoadFrom(Path.Combine(Path.GetTempPath(), "belreto-missing-" + Guid.NewGuid().ToString("N")));
            Assert.Empty(loader.Assemblies);
        }
    }
}
