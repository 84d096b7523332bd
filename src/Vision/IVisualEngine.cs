using System.Windows;

namespace BelreTo.Vision
{
    /// <summary>视觉引擎（插件）：首页画面与标定画面。</summary>
    public interface IVisualEngine
    {
        string EngineName { get; }
        /// <summary>按画面数量与排列方式（ProductMeta.HomeFrameArrange）重建首页画面。</summary>
        void ApplyHomeLayout(int count, int arrange);
        void SetFrameCaption(int index, string caption);
        void SetFrameDotVisible(int index, bool visible);
        object GetMainView();
        FrameworkElement GetCalibrationView();
    }
}
