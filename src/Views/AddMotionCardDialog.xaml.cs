/*
 * Modal dialog that lists the motion manager's plugin factories as brands. On OK it builds a
 * MotionDeviceConfig from the chosen brand key and the typed name. Callers should read Result only
 * after DialogResult is true.
 */
using HandyControl.Controls;
using System;
using System.Windows;
using System.Collections.Generic;
using BelreTo.Motion;
using BelreTo.Motion.AdapterFactorys;
using BelreTo.Motion.Models;
using Window = HandyControl.Controls.Window;

namespace BelreTo.Views
{
    /// <summary>
    /// AddMotionCardDialog.xaml 的交互逻辑
    /// </summary>
    public partial class AddMotionCardDialog : Window
    {
        #region 绑定属性
        public MotionDeviceConfig Result { get; private set; }
        #endregion


        public AddMotionCardDialog(MotionManager motionManager)
        {
            InitializeComponent();

            // The items are key/value pairs, so the combo shows each key and its SelectedValue is
            // the factory.
            cbBrand.ItemsSource = motionManager.DevicePluginManager.Factories;
            cbBrand.DisplayMemberPath = "Key";
            cbBrand.SelectedValuePath = "Value";
        }


        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {

            string brand = "";
            // With no brand selected, the dialog closes with false and Result stays null.
            if (cbBrand.SelectedItem is KeyValuePair<string, IDeviceAdapterFactory> selected)
            {
                brand = selected.Key;
            }
            else
            {
                DialogResult = false;
                return;
            }

            // A blank or whitespace-only name falls back to a default label, and any other name is
            // trimmed. The axis count is fixed at 4 and the board index at 0.
            Result = new MotionDeviceConfig
            {
                Name = string.IsNullOrWhiteSpace(txtName.Text) ? "未命名控制卡" : txtName.Text.Trim(),
                AdapterKey = brand,
                AxisCount = 4,
                BoardIndex = 0,
            };

            DialogResult = true;
        }

        private void cbBrand_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }
    }
}
