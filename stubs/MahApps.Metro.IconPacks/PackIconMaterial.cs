// Stand-in for MahApps.Metro.IconPacks' PackIconMaterial (not served by this machine's NuGet); draws a plain shape of its own.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.IconPacks
{
    /// <summary>图标种类（只含代码用到的）。</summary>
    public enum PackIconMaterialKind
    {
        None,
        BugOutline,
    }

    /// <summary>图标控件：按 Kind 用前景色画一个简单图形。</summary>
    public class PackIconMaterial : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconMaterialKind), typeof(PackIconMaterial),
            new FrameworkPropertyMetadata(PackIconMaterialKind.None, FrameworkPropertyMetadataOptions.AffectsRender));

        static PackIconMaterial()
        {
            // 前景色变化（如切换主题）时重画
            ForegroundProperty.OverrideMetadata(typeof(PackIconMaterial), new FrameworkPropertyMetadata(
                SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
        }

        public PackIconMaterialKind Kind
        {
            get => (PackIconMaterialKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        /// <summary>未指定宽高时取 16x16。</summary>
        protected override Size MeasureOverride(Size constraint) => new Size(16, 16);

        protected override void OnRender(DrawingContext dc)
        {
            if (Kind == PackIconMaterialKind.None) return;
            double w = ActualWidth, h = ActualHeight;
            var pen = new Pen(Foreground, Math.Max(1, Math.Min(w, h) / 12));
            // 虫子轮廓：头、身体、左右各三条腿
            dc.DrawEllipse(null, pen, new Point(w / 2, h * 0.2), w * 0.14, h * 0.1);
            dc.DrawEllipse(null, pen, new Point(w / 2, h * 0.58), w * 0.24, h * 0.3);
            for (int i = 0; i < 3; i++)
            {
                double y = h * (0.42 + i * 0.16);
                dc.DrawLine(pen, new Point(w * 0.08, y - h * 0.06), new Point(w * 0.27, y));
                dc.DrawLine(pen, new Point(w * 0.92, y - h * 0.06), new Point(w * 0.73, y));
            }
        }
    }
}
