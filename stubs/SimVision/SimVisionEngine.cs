// Stand-in for the vision engine: home frames (caption + status dot, grid/horizontal/vertical), a calibration view showing
// the last image it processed, and the calibration-mark work delegated to SimDevices.SimCalibrationVision.
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using BelreTo.Camera.Models;
using BelreTo.Vision;
using BelreTo.Vision.Calibration.Interfaces;
using SimDevices;

namespace SimVision
{
    public class SimVisionEngine : IVisualEngine, ICalibrationVisionProvider
    {
        private readonly SimCalibrationVision _vision = new SimCalibrationVision();
        private readonly List<(TextBlock caption, Ellipse dot)> _frames = new List<(TextBlock, Ellipse)>();
        private ContentControl _mainView;
        private Image _calibImage;
        private BitmapSource _lastImage;

        public string EngineName => "SimVision";

        #region 首页画面

        /// <summary>arrange：0 网格，1 横排，2 竖排。</summary>
        public void ApplyHomeLayout(int count, int arrange)
        {
            var panel = arrange == 1 ? new UniformGrid { Rows = 1 }
                      : arrange == 2 ? new UniformGrid { Columns = 1 }
                      : new UniformGrid();
            _frames.Clear();
            for (int i = 0; i < count; i++)
            {
                var caption = new TextBlock { Text = $"画面{i + 1}", Foreground = Brushes.White, Margin = new Thickness(6, 4, 0, 0) };
                var dot = new Ellipse { Width = 10, Height = 10, Fill = Brushes.LimeGreen, Margin = new Thickness(0, 6, 6, 0),
                                        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
                var frame = new Grid();
                frame.Children.Add(caption);
                frame.Children.Add(dot);
                panel.Children.Add(new Border { Background = Brushes.Black, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                                                Margin = new Thickness(2), Child = frame });
                _frames.Add((caption, dot));
            }
            MainView.Content = panel;
        }

        public void SetFrameCaption(int index, string caption)
        {
            if (index >= 0 && index < _frames.Count) _frames[index].caption.Text = caption;
        }

        public void SetFrameDotVisible(int index, bool visible)
        {
            if (index >= 0 && index < _frames.Count) _frames[index].dot.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object GetMainView() => MainView;

        private ContentControl MainView => _mainView ??= new ContentControl();

        #endregion

        #region 标定画面与取点

        public FrameworkElement GetCalibrationView()
        {
            if (_calibImage == null)
                _calibImage = new Image { Stretch = Stretch.Uniform, Source = _lastImage };
            return _calibImage;
        }

        public object CurrentTool => _vision.CurrentTool;

        public void LoadTool(string path) => _vision.LoadTool(path);

        public string SaveTool(string basePath) => _vision.SaveTool(basePath);

        public Task<ImageData> Undistort(ImageData image) => _vision.Undistort(image);

        public Task<(bool success, double pixelX, double pixelY, double angle)> FindCalibPoint(ImageData image)
        {
            Show(image);
            return _vision.FindCalibPoint(image);
        }

        /// <summary>Gray8 → BitmapSource（冻结后可跨线程），在界面线程上显示。</summary>
        private void Show(ImageData image)
        {
            if (image?.Pixels == null) return;
            var bmp = BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Gray8, null, image.Pixels, image.Width);
            bmp.Freeze();
            _lastImage = bmp;
            Application.Current?.Dispatcher.BeginInvoke(() => { if (_calibImage != null) _calibImage.Source = bmp; });
        }

        #endregion
    }
}
