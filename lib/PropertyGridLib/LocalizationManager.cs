namespace PropertyGridLib.Localization
{
    /// <summary>属性表的多语言入口：宿主程序接入翻译委托与当前语言。</summary>
    public static class LocalizationManager
    {
        /// <summary>标签翻译委托；为 null 时原样显示。</summary>
        public static Func<string, string> TextResolver { get; set; }

        /// <summary>当前语言（如 zh-CN）。</summary>
        public static string CurrentCulture { get; set; }

        internal static string Resolve(string text) => TextResolver == null ? text : TextResolver(text);
    }
}
