/*
 * Derives every program folder and configuration path from BaseDir on each access, so changing
 * BaseDir redirects all of them at once.
 */
namespace BelreTo
{
    /// <summary>程序文件夹与配置文件路径：全部由 BaseDir 推出（测试可指向临时文件夹）。</summary>
    public static class PathHelper
    {
        public static string BaseDir { get; set; } = AppContext.BaseDirectory;

        public static string RuntimeDir => Path.Combine(BaseDir, "Runtime");
        public static string PluginsDir => Path.Combine(RuntimeDir, "Plugins");
        /// <summary>
        /// Configuration sits beside Runtime rather than inside it, e.g.
        /// BaseDir/Configuration/SystemConfig.json.
        /// </summary>
        public static string ConfigurationDir => Path.Combine(BaseDir, "Configuration");
        public static string SystemConfigurationFile => Path.Combine(ConfigurationDir, "SystemConfig.json");
        public static string ProductsDir => Path.Combine(BaseDir, "Products");
        public static string LogsDir => Path.Combine(BaseDir, "Logs");

        /// <summary>Configuration 下的配置文件，如 Cameras.json。</summary>
        public static string ConfigurationFile(string fileName) => Path.Combine(ConfigurationDir, fileName);

        /// <summary>
        /// Locale files live under BaseDir/Resources/Locales, outside the Configuration folder.
        /// </summary>
        public static string ResolveLocalizationDir() => Path.Combine(BaseDir, "Resources", "Locales");
    }
}
