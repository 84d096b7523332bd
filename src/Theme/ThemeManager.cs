using System;
using System.Windows;
using System.Windows.Media;

namespace BelreTo.Theme
{
    /// <summary>浅色/深色主题与强调色：替换应用资源中的 App*Brush（视图以 DynamicResource 引用）。</summary>
    public static class ThemeManager
    {
        private static readonly Color DefaultAccent = Color.FromRgb(0x2D, 0x6C, 0xDF);

        /// <summary>主题或强调色变更后触发。</summary>
        public static event Action ThemeChanged;

        public static void ApplyTheme(bool dark, string accentHex)
        {
            SetBrush("AppBackgroundBrush", dark ? Color.FromRgb(0x1E, 0x1F, 0x22) : Color.FromRgb(0xF3, 0xF4, 0xF6));
            SetBrush("AppSurfaceBrush", dark ? Color.FromRgb(0x2B, 0x2D, 0x31) : Colors.White);
            SetBrush("AppForegroundBrush", dark ? Color.FromRgb(0xE6, 0xE6, 0xE6) : Color.FromRgb(0x1F, 0x23, 0x28));
            SetBrush("AppBorderBrush", dark ? Color.FromRgb(0x44, 0x47, 0x4D) : Color.FromRgb(0xD0, 0xD7, 0xDE));
            UpdateAccent(accentHex);
        }

        /// <summary>按十六进制色值更新强调色；无法解析时用默认蓝。</summary>
        public static void UpdateAccent(string accentHex)
        {
            Color color = DefaultAccent;
            try { if (!string.IsNullOrWhiteSpace(accentHex)) color = (Color)ColorConverter.ConvertFromString(accentHex); }
            catch (Exception) { }
            UpdateAccent(color);
        }

        public static void UpdateAccent(Color color)
        {
            SetBrush("AppAccentBrush", color);
            ThemeChanged?.Invoke();
        }

        private static void SetBrush(string key, Color color)
        {
            var resources = Application.Current?.Resources;
            if (resources == null) return;
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            resources[key] = brush;
        }
    }
}
