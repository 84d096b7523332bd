/*
 * Code-behind for a settings view that defers view-model loading until first display and opens a
 * property dialog when a robot or feeder grid row is double-clicked. Each edit works on a clone of
 * the selected item, which goes back to the view model only when the dialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BelreTo.ViewModels;

namespace BelreTo.Views
{
    public partial class SettingView : UserControl
    {
        private bool _hasLoaded = false;

        public SettingView()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            _hasLoaded = false;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree, so the flag limits
            // DelayedLoad to one call. If DataContext is not a SettingViewModel then, no load is
            // queued and later Loaded events skip it.
            if (_hasLoaded) return;
            _hasLoaded = true;

            // 界面显示完全稳定后再加载数据
            if (DataContext is SettingViewModel vm)
            {
                // Background priority runs the load after pending layout and render work.
                Dispatcher.CurrentDispatcher.BeginInvoke(
                    new Action(() => vm.DelayedLoad()),
                    DispatcherPriority.Background
                );
            }
        }

        private void RobotDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is SettingViewModel vm && vm.SelectedRobot != null)
            {
                var robot = vm.SelectedRobot.Clone();
                // A false result discards the clone, leaving the selected robot unchanged.
                if (DialogHelper.EditProperties(robot, "机器人属性"))
                    vm.ApplyRobotEdit(robot);
            }
        }

        private void FeederDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is SettingViewModel vm && vm.SelectedFeeder != null)
            {
                var feeder = vm.SelectedFeeder.Clone();
                if (DialogHelper.EditProperties(feeder, "供料器属性（含四个方向振动参数）"))
                    vm.ApplyFeederEdit(feeder);
            }
        }
    }
}
