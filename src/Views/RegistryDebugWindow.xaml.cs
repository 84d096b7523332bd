/*
 * Shows the Main and Debug result stores in two property grids. It re-reads them on the refresh
 * button or once per second while auto-refresh is checked. The timer is created after the first
 * refresh and stopped when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using HandyControl.Controls;
using BelreTo.FlowEngine.Execution;

namespace BelreTo.Views;

public partial class RegistryDebugWindow : HandyControl.Controls.Window
{
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    public RegistryDebugWindow()
    {
        InitializeComponent();
        UiScaler.Attach(this);
        RefreshAll();

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (s, e) => RefreshAll();
        // The timer's starting state follows the checkbox as loaded from XAML.
        if (ChkAutoRefresh.IsChecked == true) _timer.Start();

        Closed += (s, e) => _timer.Stop();
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => RefreshAll();

    private void ChkAutoRefresh_Changed(object sender, RoutedEventArgs e)
    {
        // Checkbox events can fire during InitializeComponent, before _timer is assigned; those
        // are skipped.
        if (_timer == null) return;
        if (ChkAutoRefresh.IsChecked == true) _timer.Start(); else _timer.Stop();
    }

    private void RefreshAll()
    {
        // Null-first to force UI reload
        GridMain.SelectedObject = null;
        GridMain.SelectedObject = BelreTo.FlowEditor.Execution.ResultRegistry.Main._store;

        GridDebug.SelectedObject = null;
        GridDebug.SelectedObject = BelreTo.FlowEditor.Execution.ResultRegistry.Debug._store;
    }
}
