/*
 * Defines the shape and default values of the system configuration, so a missing JSON file or a
 * missing property yields these defaults.
 */
namespace BelreTo.Models
{
    /// <summary>系统配置（Configuration/SystemConfig.json）。</summary>
    public class SystemConfiguration
    {
        public string Language { get; set; } = "zh-CN";
        public string Title { get; set; } = "BelreTo";
        public string Theme { get; set; } = "Light";
        public string AccentColor { get; set; } = "#2D6CDF";
        /// <summary>
        /// Nested sections are initialised, so a configuration without them still has non-null
        /// settings objects.
        /// </summary>
        public FontSizeSettings Font { get; set; } = new FontSizeSettings();
        public VisionSettings Vision { get; set; } = new VisionSettings();
        public PluginLogSettings PluginLog { get; set; } = new PluginLogSettings();
        public List<BelreTo.Feeder.FeederInfo> Feeders { get; set; } = new();
    }

    /// <summary>界面字号与尺寸（App.UpdateFontResources 写入应用资源）。</summary>
    public class FontSizeSettings
    {
        public double NavButtonFont { get; set; } = 14;
        public double NavButtonWidth { get; set; } = 96;
        public double NavButtonHeight { get; set; } = 40;
        public double NavIconSize { get; set; } = 18;
        public double TopBarHeight { get; set; } = 56;
        public double CenterTitleFont { get; set; } = 22;
        public double ThemeIconSize { get; set; } = 18;
        public double StatusBarHeight { get; set; } = 28;
        public double StatusBarFont { get; set; } = 12;
    }

    /// <summary>视觉引擎选择：空名称表示第一个发现的引擎。</summary>
    public class VisionSettings
    {
        public string EngineName { get; set; } = "";
    }

    /// <summary>插件日志开关与最低级别（Info 或 Error）。</summary>
    public class PluginLogSettings
    {
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// PluginLogger compares this case-insensitively with "Error"; any other value, including
        /// "Info", lets Info messages through.
        /// </summary>
        public string MinLevel { get; set; } = "Info";
    }
}
