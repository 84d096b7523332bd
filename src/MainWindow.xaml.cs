/*
 * Hosts the main shell: it takes a view model as DataContext, asks it to initialize once the
 * window has loaded, and on closing shuts down all cameras and then the whole application. A
 * settings toggle and a theme popup are kept in step, so checking the toggle opens the popup with
 * the window's DataContext and closing the popup unchecks the toggle. A debug button opens at most
 * one registry monitor window at a time. That window is tracked in a field that is cleared when it
 * closes.
 */
using HandyControl.Controls;
using MahApps.Metro.IconPacks;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BelreTo.Camera;
using BelreTo.ViewModels;
using BelreTo.Views;
using static BelreTo.Views.TabNavigator;
using Window = HandyControl.Controls.Window;

namespace BelreTo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 是否显示寄存器监控（调试）按钮。
        /// </summary>
        private const bool EnableRegistryMonitorButton = true;

        /// <summary>
        /// Holds the open monitor window. Null means none is open, and the Closed handler resets it
        /// to null.
        /// </summary>
        private BelreTo.Views.RegistryDebugWindow _registryMonitorWindow;

        public MainWindow(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            BelreTo.UiScaler.AttachMain(this, 1600, 900);
            RegistryMonitorIcon.Kind = IconKindConverter.ToKind("BugOutline");
            RegistryMonitorButton.Visibility = EnableRegistryMonitorButton
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Errors while closing cameras are swallowed so that Shutdown below still runs and the
            // process exits.
            try { CameraManager.Instance.CloseAll(); } catch { /* ignore */ }
            Application.Current.Shutdown();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // A failure in the view model's startup is shown in an error dialog instead of
            // escaping the Loaded event.
            try { (DataContext as MainWindowViewModel)?.OnLoaded(); }
            catch (Exception ex) { DialogHelper.ShowError("导航初始化失败", ex); }
        }

        private void SettingsToggle_Click(object sender, RoutedEventArgs e)
        {
            var isChecked = SettingsToggle.IsChecked == true;
            AppLogger.Info($"SettingsToggle_Click: IsChecked={isChecked}", "MainWindow");
            if (ThemePopup == null) return;
            if (isChecked)
            {
                // The popup gets the window's DataContext each time it opens, so its bindings
                // reach the same view model.
                ThemePopup.DataContext = DataContext;
                ThemePopup.IsOpen = true;
            }
            else ThemePopup.IsOpen = false;
        }

        private void ThemePopup_Closed(object sender, EventArgs e)
        {
            // SetCurrentValue unchecks the toggle without replacing any binding on IsChecked. A
            // popup dismissed by clicking elsewhere therefore leaves the toggle unchecked, and the
            // next click opens the popup again.
            SettingsToggle.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, false);
        }

        private void RegistryMonitor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A second click brings the existing window to the front instead of creating
                // another one.
                if (_registryMonitorWindow != null)
                {
                    _registryMonitorWindow.Activate();
                    return;
                }

                // Owner keeps the monitor tied to the main window, for example minimizing and
                // closing along with it.
                _registryMonitorWindow = new RegistryDebugWindow
                {
                    Owner = this
                };


                // Clearing the field on Closed lets the next click create a new window.
                _registryMonitorWindow.Closed += (s, args) => _registryMonitorWindow = null;
                _registryMonitorWindow.Show();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("打开注册表监控失败", ex);
            }
        }
    }
}
