/*
 * Routes plugin messages to the application log under a "Plugin:" source, gated by the configured
 * plugin log settings.
 */
using BelreTo.Models;

namespace BelreTo.Logging
{
    /// <summary>插件日志：按 SystemConfig.PluginLog 的设置经 AppLogger 写出。</summary>
    public static class PluginLogger
    {
        private static PluginLogSettings _settings = new PluginLogSettings();

        /// <summary>
        /// Null resets to defaults (enabled, Info), so Log never reads a null settings object.
        /// </summary>
        public static void Configure(PluginLogSettings settings) => _settings = settings ?? new PluginLogSettings();

        /// <summary>写一条 Info 级插件日志；关闭或最低级别为 Error 时不写。</summary>
        public static void Log(string source, string message)
        {
            if (!_settings.Enabled || string.Equals(_settings.MinLevel, "Error", StringComparison.OrdinalIgnoreCase)) return;
            AppLogger.Info(message, "Plugin:" + source);
        }
    }
}
