/*
 * Lets the user pick a camera brand, discover that brand's devices off the UI thread, and add one
 * of them as a new camera. The constructor fills the brand list from the camera manager and
 * preselects the first installed brand. Search_Click runs discovery through Task.Run and fills an
 * observable list bound to the list box. Add_Click stores a copy of the chosen device in
 * SelectedDevices and closes. Window_Closing then sets DialogResult to whether anything was added.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelreTo.Camera;
using BelreTo.Camera.Models;

namespace BelreTo.Views;

/// <summary>UI 层展示用的相机品牌选项</summary>
public class BrandOption
{
    /// <summary>
    /// Key compared against the combo box's SelectedValue in Search_Click.
    /// </summary>
    public string Brand { get; set; }
    public string DisplayName { get; set; }
    /// <summary>
    /// Only installed brands can be searched.
    /// </summary>
    public bool Installed { get; set; }
}

public partial class SearchDeviceWindow : HandyControl.Controls.Window
{
    /// <summary>用户最终选择的设备列表（可多选）</summary>
    public List<CameraInfo> SelectedDevices { get; private set; } = new();

    /// <summary>
    /// Bound as the list box's ItemsSource, so adds and removes show in the list directly.
    /// </summary>
    private ObservableCollection<CameraInfo> _results = new();
    private List<BrandOption> _brands;

    public SearchDeviceWindow()
    {
        InitializeComponent();
        UiScaler.Attach(this);
        ResultListBox.ItemsSource = _results;

        // 填充品牌下拉框
        try
        {
            _brands = new List<BrandOption>();
            var available = CameraManager.Instance.GetAvailableBrands();
            foreach (var (brand, name, installed) in available)
            {
                _brands.Add(new BrandOption { Brand = brand, DisplayName = name, Installed = installed });
            }
            BrandComboBox.ItemsSource = _brands;

            // 优先选中第一个已安装的品牌
            foreach (var b in _brands)
            {
                if (b.Installed)
                {
                    // If no brand is installed, nothing is selected and Search_Click asks for a
                    // brand.
                    BrandComboBox.SelectedValue = b.Brand;
                    break;
                }
            }
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"加载品牌列表失败: {ex.Message}";
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        // A search already running (shown by the indicator) is not started twice.
        if (LoadingIndicator.Visibility == Visibility.Visible) return;
        if (BrandComboBox.SelectedValue == null)
        {
            StatusText.Text = "请先选择相机品牌";
            return;
        }

        // The selected value is a brand key; its option supplies the install flag and display
        // name.
        string brand = (string)BrandComboBox.SelectedValue;
        var brandInfo = _brands.Find(b => b.Brand == brand);
        if (!brandInfo.Installed)
        {
            StatusText.Text = $"⚠ {brandInfo.DisplayName} SDK 未安装，无法搜索";
            return;
        }

        LoadingIndicator.Visibility = Visibility.Visible;
        StatusText.Text = $"正在搜索 {brandInfo.DisplayName} 设备...";
        // Old results are cleared and Add is disabled before discovery, so a stale device cannot
        // be added.
        _results.Clear();
        AddButton.IsEnabled = false;

        try
        {
            // Discovery runs on a pool thread; the await resumes on the UI thread, so _results can
            // be changed afterwards.
            var devices = await Task.Run(() =>
            {
                return CameraManager.Instance.DiscoverByBrand(brand);
            });

            foreach (var d in devices)
            {
                _results.Add(d);
            }

            StatusText.Text = $"搜索完成，找到 {devices.Count} 个设备";
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"搜索失败: {ex.Message}";
        }
        finally
        {
            // Hidden in finally so the guard at the top reopens after a failure too.
            LoadingIndicator.Visibility = Visibility.Collapsed;
        }
    }

    private void Result_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Add is enabled only while a result is selected.
        AddButton.IsEnabled = ResultListBox.SelectedItem != null;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (ResultListBox.SelectedItem is CameraInfo info)
        {
            // Deep copy while selecting
            var copy = info.Copy();
            // Give it a new GUID so it doesn't collide with cameras already in the config
            copy.Id = System.Guid.NewGuid();
            if (string.IsNullOrEmpty(copy.CameraName))
            {
                // The fallback name is the brand display name and the serial number joined by a
                // hyphen, for example a serial of 123 gives "<brand>-123".
                copy.CameraName = $"{CameraManager.Instance.GetBrandDisplayName(copy.CameraBrand)}-{copy.SerialNumber}";
            }
            SelectedDevices.Add(copy);
            _results.Remove(info);
            Close();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing without adding anything gives false, which tells the caller nothing was chosen.
        this.DialogResult = SelectedDevices.Count > 0;
    }
}
