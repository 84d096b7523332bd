/*
 * Hosts a sidebar that collapses or expands to follow the view model's IsSidebarCollapsed flag,
 * and passes the flow runner's run-state changes on to the view model. HookViewModel moves the
 * PropertyChanged subscription to whichever view model the DataContext holds. It applies the
 * current sidebar state at once, and later flag changes animate it. The runner subscription lasts
 * from Loaded to Unloaded, and each load refreshes the run state. Context-menu handlers pass the
 * clicked product's name to the view model.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using BelreTo.FlowEngine.Execution;
using BelreTo.ViewModels;

namespace BelreTo.Views;

public partial class ProductView : UserControl
{
    /// <summary>
    /// Sidebar widths in device-independent units; ApplySidebarState picks one of the two from the
    /// collapsed flag.
    /// </summary>
    private const double ExpandedWidth = 280;
    private const double CollapsedWidth = 56;
    /// <summary>
    /// Width animation length; the content cross-fade uses its own 120 ms fade-out plus 130 ms
    /// fade-in, which also total 250.
    /// </summary>
    private const double AnimationMs = 250;

    /// <summary>
    /// The view model currently subscribed to, kept so its handler can be removed when the
    /// DataContext changes.
    /// </summary>
    private ProductViewModel? _vm;

    public ProductView()
    {
        InitializeComponent();
        DataContext = new ProductViewModel();   // 兜底: 确保 Border 拿到 VM
        // Registered after the assignment above, so the constructor's view model is hooked in
        // OnLoaded rather than here.
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Hooks the current DataContext, including the one set in the constructor; HookViewModel
        // unhooks first, so reloading with the same instance leaves one subscription.
        HookViewModel(DataContext as ProductViewModel);
        // Subscribed per load and removed on unload, so the singleton runner holds no handler for
        // this view while it is unloaded.
        FlowRunner.Instance.RunStateChanged += OnRunStateChanged;
        // Reads the current state at once, since changes made while unloaded were not heard.
        _vm?.RefreshRunState();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        FlowRunner.Instance.RunStateChanged -= OnRunStateChanged;
    }

    private void OnRunStateChanged()
    {
        _vm?.RefreshRunState();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A DataContext that is not a ProductViewModel passes null, which unhooks the old model
        // and leaves _vm null.
        HookViewModel(e.NewValue as ProductViewModel);
    }

    private void HookViewModel(ProductViewModel? vm)
    {
        // Detach from the previous model first, so a replaced view model no longer drives this
        // view.
        if (_vm != null)
            _vm.PropertyChanged -= OnVmPropertyChanged;

        _vm = vm;

        if (_vm != null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            // The initial state is applied instantly; only later property changes animate.
            ApplySidebarState(_vm.IsSidebarCollapsed, animate: false);
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ProductViewModel.IsSidebarCollapsed))
        {
            // Other property names are ignored; _vm is non-null here because the handler is
            // attached only to a non-null _vm.
            ApplySidebarState(_vm!.IsSidebarCollapsed, animate: true);
        }
    }

    // ─── 右键菜单 Click ────────────────────────────────────
    // Window.ContextMenu 是独立弹窗，不继承 visual tree DataContext，用 PlacementTarget 取。
    private void ProductProperties_Click(object sender, RoutedEventArgs e)
    {
        // The menu lives in a separate popup, so the product name comes from the clicked item's
        // DataContext via PlacementTarget; a non-string or empty item is ignored.
        if (DataContext is not ProductViewModel vm) return;
        string? productName = null;
        if (sender is MenuItem mi && mi.Parent is ContextMenu cm &&
            cm.PlacementTarget is FrameworkElement fe)
            productName = fe.DataContext as string;
        if (string.IsNullOrEmpty(productName)) return;
        vm.ShowProductProperties(productName);
    }

    /// <summary>
    /// Same product-name lookup as ProductProperties_Click, but opens the product's global
    /// variables.
    /// </summary>
    private void ProductGlobalVars_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ProductViewModel vm) return;
        string? productName = null;
        if (sender is MenuItem mi && mi.Parent is ContextMenu cm &&
            cm.PlacementTarget is FrameworkElement fe)
            productName = fe.DataContext as string;
        if (string.IsNullOrEmpty(productName)) return;
        vm.ShowProductGlobalVars(productName);
    }

    private void ApplySidebarState(bool collapsed, bool animate)
    {
        // For example, collapsed=true gives 56 and false gives 280.
        double targetWidth = collapsed ? CollapsedWidth : ExpandedWidth;

        if (animate)
        {
            // Only a target is given, so the animation starts from the current width, even partway
            // through an earlier animation, and eases at both ends.
            var widthAnim = new DoubleAnimation(targetWidth, TimeSpan.FromMilliseconds(AnimationMs))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            // The animation holds Width after it ends and takes precedence over a plain
            // assignment, so the non-animated branch removes it first.
            SidebarPanel.BeginAnimation(FrameworkElement.WidthProperty, widthAnim);
        }
        else
        {
            SidebarPanel.BeginAnimation(FrameworkElement.WidthProperty, null);
            SidebarPanel.Width = targetWidth;
        }

        // 内容切换
        if (collapsed)
        {
            // 展开 → 折叠
            if (animate)
            {
                // Two-step cross-fade: the expanded content fades out over 120 ms, then the
                // Completed handler swaps visibility and fades the collapsed content in over 130
                // ms.
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
                fadeOut.Completed += (_, _) =>
                {
                    SidebarExpanded.Visibility = Visibility.Collapsed;
                    SidebarCollapsed.Visibility = Visibility.Visible;
                    SidebarCollapsed.Opacity = 0;
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(130));
                    SidebarCollapsed.BeginAnimation(OpacityProperty, fadeIn);
                };
                // The finished fade-out holds SidebarExpanded at opacity 0 until a later fade-in
                // or the non-animated branch replaces that animation.
                SidebarExpanded.BeginAnimation(OpacityProperty, fadeOut);
            }
            else
            {
                SidebarExpanded.Visibility = Visibility.Collapsed;
                SidebarCollapsed.Visibility = Visibility.Visible;
                // Opacity is reset to 1 in case an earlier animated toggle left it at 0; the held
                // fade-out is removed first, or it would keep the opacity at 0.
                SidebarCollapsed.BeginAnimation(OpacityProperty, null);
                SidebarCollapsed.Opacity = 1;
            }
        }
        else
        {
            // 折叠 → 展开
            if (animate)
            {
                // Mirror of the collapse path, with the two panels' roles swapped.
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
                fadeOut.Completed += (_, _) =>
                {
                    SidebarCollapsed.Visibility = Visibility.Collapsed;
                    SidebarExpanded.Visibility = Visibility.Visible;
                    SidebarExpanded.Opacity = 0;
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(130));
                    SidebarExpanded.BeginAnimation(OpacityProperty, fadeIn);
                };
                SidebarCollapsed.BeginAnimation(OpacityProperty, fadeOut);
            }
            else
            {
                SidebarCollapsed.Visibility = Visibility.Collapsed;
                SidebarExpanded.Visibility = Visibility.Visible;
                // Clears any held fade-out so the assignment below takes effect.
                SidebarExpanded.BeginAnimation(OpacityProperty, null);
                SidebarExpanded.Opacity = 1;
            }
        }
    }
}
