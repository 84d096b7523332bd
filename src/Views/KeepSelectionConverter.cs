using System;
using System.Globalization;
using System.Windows.Data;

namespace BelreTo.Views
{
    /// <summary>
    /// 选中项绑定用：视图模型清空再重填列表时，列表控件会把 null 写回选中项；
    /// 这里不回写 null，选中项保持原值（视图模型按原值决定保留或切换选择）。
    /// 多值绑定时第一个值是选中项，其余值（如列表项数）变化时把它重新显示到控件上。
    /// </summary>
    public class KeepSelectionConverter : IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value ?? Binding.DoNothing;

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => values[0];

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => new[] { value ?? Binding.DoNothing, Binding.DoNothing };
    }
}
