using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using PropertyGridLib.Localization;

namespace PropertyGridLib
{
    /// <summary>
    /// 属性表：SelectedObject 的每个公共可读属性一行（标签 + 按类型选的编辑器）；
    /// SelectedObject 是字典时每个条目一行只读的 键: 值。
    /// </summary>
    public class PropertyGrid : UserControl
    {
        /// <summary>嵌套层数上限，防止对象互相引用时无限展开。</summary>
        private const int MaxDepth = 4;
        private int _depth;

        public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register(
            nameof(SelectedObject), typeof(object), typeof(PropertyGrid),
            new PropertyMetadata(null, (d, e) => ((PropertyGrid)d).Rebuild()));

        public object SelectedObject
        {
            get => GetValue(SelectedObjectProperty);
            set => SetValue(SelectedObjectProperty, value);
        }

        private void Rebuild()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            object obj = SelectedObject;
            if (obj is IDictionary dict)
            {
                foreach (DictionaryEntry entry in dict)
                    AddRow(grid, Convert.ToString(entry.Key), new TextBox { Text = Convert.ToString(entry.Value), IsReadOnly = true });
            }
            else if (obj != null)
            {
                foreach (var p in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!p.CanRead || p.GetIndexParameters().Length > 0) continue;
                    string label = p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? p.Name;
                    AddRow(grid, LocalizationManager.Resolve(label), CreateEditor(obj, p));
                }
            }
            // 只有最外层带滚动条（重建时沿用，保留滚动位置），嵌套的属性表随外层滚动
            if (_depth > 0) Content = grid;
            else if (Content is ScrollViewer viewer) viewer.Content = grid;
            else Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        private static void AddRow(Grid grid, string label, FrameworkElement editor)
        {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var text = new TextBlock { Text = label, Margin = new Thickness(4, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(text, row);
            editor.Margin = new Thickness(0, 2, 4, 2);
            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, 1);
            grid.Children.Add(text);
            grid.Children.Add(editor);
        }

        /// <summary>按属性类型选编辑器：文本/数字→文本框，bool→复选框，枚举→下拉框，列表→表格，其他类→嵌套属性表。</summary>
        private FrameworkElement CreateEditor(object obj, PropertyInfo p)
        {
            bool readOnly = p.SetMethod?.IsPublic != true || p.GetCustomAttribute<ReadOnlyAttribute>()?.IsReadOnly == true;
            var binding = new Binding(p.Name) { Source = obj, Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay };
            Type type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            FrameworkElement editor;
            DependencyProperty target;
            if (type == typeof(bool))
            {
                editor = new CheckBox { IsEnabled = !readOnly };
                target = ToggleButton.IsCheckedProperty;
            }
            else if (type.IsEnum)
            {
                editor = new ComboBox { ItemsSource = Enum.GetValues(type), IsEnabled = !readOnly };
                target = Selector.SelectedItemProperty;
            }
            else if (typeof(IList).IsAssignableFrom(type))
            {
                // 列表本身由属性给出，表格编辑的是其中的元素
                binding.Mode = BindingMode.OneWay;
                editor = new DataGrid { AutoGenerateColumns = true, MaxHeight = 300 };
                target = ItemsControl.ItemsSourceProperty;
            }
            else if (type != typeof(string) && (type.IsClass || type.IsInterface) && _depth < MaxDepth)
            {
                binding.Mode = BindingMode.OneWay;
                editor = new PropertyGrid { _depth = _depth + 1 };
                target = SelectedObjectProperty;
            }
            else
            {
                editor = new TextBox { IsReadOnly = readOnly };
                target = TextBox.TextProperty;
            }
            editor.SetBinding(target, binding);
            return editor;
        }
    }
}
