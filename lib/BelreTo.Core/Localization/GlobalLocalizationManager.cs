/*
 * Keeps translation tables keyed by culture name and resolves text through them, with the Chinese
 * source text as the lookup key. LoadLanguagePacks fills the tables from JSON files named after
 * cultures; Translate then tries the requested or current language and then the fallback language;
 * L10n wraps this for UI text.
 */
using System.Text.Json;

namespace BelreTo.Localization
{
    /// <summary>
    /// 全局多语言管理：每个 &lt;culture&gt;.json 是 {原文: 译文} 映射，原文为中文（zh-CN）。
    /// </summary>
    public class GlobalLocalizationManager
    {
        public static GlobalLocalizationManager Instance { get; } = new GlobalLocalizationManager();

        /// <summary>
        /// Case-insensitive keys, so a file named "zh-cn.json" is found for a language of "zh-CN".
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _packs =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler LanguageChanged;

        public string FallbackLanguage { get; set; } = "zh-CN";

        private string _currentLanguage = "zh-CN";
        public string CurrentLanguage
        {
            get => _currentLanguage;
            set
            {
                if (_currentLanguage == value) return;
                _currentLanguage = value;
                LanguageChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>加载目录中的全部语言包；目录不存在时什么也不做。</summary>
        public void LoadLanguagePacks(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir, "*.json"))
            {
                var map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
                // A file for an already loaded culture replaces that pack; files that deserialize
                // to null are skipped.
                if (map != null) _packs[Path.GetFileNameWithoutExtension(file)] = map;
            }
        }

        /// <summary>先查 lang（null 为当前语言）的语言包，再查回退语言包，都没有则返回原文。</summary>
        public string Translate(string text, string lang)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // E.g. lang null with current "en-US": the en-US pack is tried first, then zh-CN, then
            // the source text is returned.
            foreach (var name in new[] { lang ?? CurrentLanguage, FallbackLanguage })
            {
                if (name != null && _packs.TryGetValue(name, out var pack) && pack.TryGetValue(text, out var translated))
                    return translated;
            }
            return text;
        }
    }

    /// <summary>界面文字翻译的简写。</summary>
    public static class L10n
    {
        public static string T(string text) => GlobalLocalizationManager.Instance.Translate(text, null);

        /// <summary>
        /// The format string is translated before the arguments are inserted, so translations must
        /// keep the placeholders.
        /// </summary>
        public static string F(string format, params object[] args) => string.Format(T(format), args);
    }
}
