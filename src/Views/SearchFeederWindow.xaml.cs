/*
 * Scans the network for feeders, lists them, and lets the user either return one to the caller or
 * give it a new IP address. A scan starts on load and from the search button, and the loading
 * indicator stops a second scan from starting. One FeederIpScanner serves both scanning and IP
 * setting and is disposed when the window closes. Fill_Click returns the selection through
 * SelectedResult with DialogResult true; any other close ends with false.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelreTo.Feeder.Network;

namespace BelreTo.Views;

public partial class SearchFeederWindow : HandyControl.Controls.Window
{
    public FeederNetworkInfo SelectedResult { get; private set; }

    private readonly ObservableCollection<FeederNetworkInfo> _results = new();
    private readonly FeederIpScanner _scanner = new();

    public SearchFeederWindow()
    {
        InitializeComponent();
        UiScaler.Attach(this);
        ResultListBox.ItemsSource = _results;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Not awaited; exceptions from the scan itself are caught inside ScanAsync.
        ScanAsync();
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        await ScanAsync();
    }

    private async Task ScanAsync()
    {
        // A scan already running (shown by the indicator) is not started twice.
        if (LoadingIndicator.Visibility == Visibility.Visible) return;
        LoadingIndicator.Visibility = Visibility.Visible;
        StatusText.Text = "正在搜索 Feeder...";
        _results.Clear();
        // Both actions need a selection, and the list is being emptied.
        FillButton.IsEnabled = false;
        SetIpButton.IsEnabled = false;

        try
        {
            var list = await _scanner.ScanAsync();
            foreach (var item in list)
                _results.Add(item);

            StatusText.Text = $"搜索完成，找到 {list.Count} 个 Feeder";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"搜索失败: {ex.Message}";
        }
        finally
        {
            // Hidden in finally so a failed scan does not block the next one.
            LoadingIndicator.Visibility = Visibility.Collapsed;
        }
    }

    private void Result_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var hasSel = ResultListBox.SelectedItem != null;
        FillButton.IsEnabled = hasSel;
        SetIpButton.IsEnabled = hasSel;
    }

    private void Fill_Click(object sender, RoutedEventArgs e)
    {
        SelectedResult = ResultListBox.SelectedItem as FeederNetworkInfo;
        if (SelectedResult == null) return;
        DialogResult = true;
        Close();
    }

    private async void SetIp_Click(object sender, RoutedEventArgs e)
    {
        if (ResultListBox.SelectedItem is not FeederNetworkInfo feeder) return;

        // Prefilled with the feeder's current IP; a null or blank result aborts.
        var newIp = DialogHelper.Input("新 IP 地址", "设置 Feeder IP", feeder.IP, "请输入...");
        if (string.IsNullOrWhiteSpace(newIp)) return;
        newIp = newIp.Trim();

        StatusText.Text = $"正在设置 {feeder.MAC} -> {newIp} ...";
        // The MAC identifies the device, and the port, subnet and network found by the scan are
        // passed along.
        bool ok = await _scanner.SetFeederIpAsync(feeder.MAC, newIp, feeder.Port, feeder.Subnet, feeder.Network);
        StatusText.Text = ok
            ? $"设置成功: {newIp}"
            : $"设置失败(设备未回应)";

        if (ok)
        {
            feeder.IP = newIp;
            if (feeder.Network?.IPv4Address != null && IPAddress.TryParse(newIp, out var nip))
                feeder.IsAccessible = _scanner.AreFirstThreeOctetsEqual(nip, feeder.Network.IPv4Address);
            // Re-renders the rows so the new IP and accessibility show.
            ResultListBox.Items.Refresh();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // The scanner is disposed here, so no scan or IP change can run afterwards.
        _scanner.Dispose();
        // 若未明确关闭对话框，则显式设 false（关闭按钮/X/Esc）
        if (!DialogResult.HasValue) DialogResult = false;
    }
}
