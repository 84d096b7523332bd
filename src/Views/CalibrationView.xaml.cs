/*
 * Code-behind for the calibration view. It creates its own view model from the robot and camera
 * manager singletons when none is present.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BelreTo.Camera;
using BelreTo.Robot;
using BelreTo.ViewModels;

namespace BelreTo.Views
{
    /// <summary>
    /// 标定视图 - 手眼标定配置和拍照示教
    /// </summary>
    public partial class CalibrationView : UserControl
    {
        public CalibrationView()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // 设置DataContext
            if (DataContext == null)
            {
                // Assigned only when DataContext is still null at initialization, so a value
                // already present, set directly or inherited, is kept.
                DataContext = new CalibrationViewModel(
                    RobotManager.Instance,
                    CameraManager.Instance);
            }
        }
    }
}
