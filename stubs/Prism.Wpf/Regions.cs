// Stand-in for Prism.Regions (region navigation of Prism.Wpf; Prism is not served by this machine's NuGet).
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;

namespace Prism.Regions
{
    /// <summary>导航结果：Result 为 true 表示成功，失败时 Error 说明原因。</summary>
    public class NavigationResult
    {
        /// <summary>
        /// Prism's NavigationResult also carries the NavigationContext; this one holds only the
        /// outcome and error.
        /// </summary>
        public NavigationResult(bool? result, Exception error) { Result = result; Error = error; }
        public bool? Result { get; }
        public Exception Error { get; }
    }

    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback);
    }

    /// <summary>区域管理：附加属性 RegionName 把 ContentControl 登记为区域；导航时在区域中显示目标视图。</summary>
    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static string GetRegionName(DependencyObject obj) => (string)obj.GetValue(RegionNameProperty);
        public static void SetRegionName(DependencyObject obj, string value) => obj.SetValue(RegionNameProperty, value);

        private static readonly Dictionary<string, ContentControl> Regions = new Dictionary<string, ContentControl>();

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Any ContentControl is registered at once in one static table for all RegionManagers;
            // Prism also adapts ItemsControl and Selector hosts.
            if (d is ContentControl host && e.NewValue is string name) Regions[name] = host;
        }

        private readonly SimpleContainer _container;
        /// <summary>(区域, 导航名) → 已创建的视图，再次导航时复用。</summary>
        private readonly Dictionary<(string, string), object> _views = new Dictionary<(string, string), object>();

        internal RegionManager(SimpleContainer container) => _container = container;

        public void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback)
        {
            NavigationResult result;
            try
            {
                if (!Regions.TryGetValue(regionName, out var host))
                    throw new InvalidOperationException($"区域 {regionName} 不存在");
                if (!_container.NavigationTargets.TryGetValue(target, out var entry))
                    throw new InvalidOperationException($"导航目标 {target} 未注册");
                if (!_views.TryGetValue((regionName, target), out var view))
                {
                    view = _container.Resolve(entry.View);
                    // 视图自己没有设置 DataContext 时，配上为它注册的视图模型
                    if (entry.ViewModel != null && view is FrameworkElement fe && fe.DataContext == null)
                        fe.DataContext = _container.Resolve(entry.ViewModel);
                    _views[(regionName, target)] = view;
                }
                // No INavigationAware or confirm-navigation callbacks run before or after the
                // switch, unlike Prism.
                host.Content = view;
                result = new NavigationResult(true, null);
            }
            catch (Exception ex)
            {
                result = new NavigationResult(false, ex);
            }
            navigationCallback?.Invoke(result);
        }
    }
}
