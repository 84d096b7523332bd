using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace BelreTo
{
    /// <summary>窗体自适应缩放：主窗口按参考尺寸缩放内容，其余窗口沿用主窗口当前比例。重复挂接无副作用。</summary>
    public static class UiScaler
    {
        private static readonly HashSet<Window> _attached = new HashSet<Window>();
        private static double _mainScale = 1.0;

        public static void AttachMain(Window window, double refW, double refH, double minScale = 0.6, double maxScale = 2)
        {
            if (window == null || !_attached.Add(window)) return;
            window.Closed += (s, e) => _attached.Remove(window);
            void Update()
            {
                if (window.ActualWidth <= 0 || window.ActualHeight <= 0) return;
                double scale = Math.Min(window.ActualWidth / refW, window.ActualHeight / refH);
                _mainScale = Math.Max(minScale, Math.Min(maxScale, scale));
                Apply(window, _mainScale);
            }
            window.SizeChanged += (s, e) => Update();
            Update();
        }

        public static void Attach(Window window)
        {
            if (window == null || !_attached.Add(window)) return;
            window.Closed += (s, e) => _attached.Remove(window);
            // 固定尺寸的窗口按同一比例放大/缩小外框
            if (!double.IsNaN(window.Width)) window.Width *= _mainScale;
            if (!double.IsNaN(window.Height)) window.Height *= _mainScale;
            Apply(window, _mainScale);
        }

        private static void Apply(Window window, double scale)
        {
            if (window.Content is FrameworkElement content)
                content.LayoutTransform = new ScaleTransform(scale, scale);
        }
    }
}
