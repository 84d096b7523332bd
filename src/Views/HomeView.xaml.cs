/*
 * Home page that creates its own HomeViewModel and, only while loaded, forwards theme changes and
 * flow run-state changes to it. Handlers are attached on Loaded and detached on Unloaded, so the
 * static event sources stop referencing the view.
 */
using System.Windows.Controls;
using BelreTo.FlowEngine.Execution;
using BelreTo.Theme;
using BelreTo.ViewModels;

namespace BelreTo.Views
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
            DataContext = new HomeViewModel();
            Loaded += (s, e) => {
                ThemeManager.ThemeChanged += App_ThemeChanged;
                FlowRunner.Instance.RunStateChanged += OnRunStateChanged;
                // 离开首页期间在别处改的主题/配色，回到首页时补上
                App_ThemeChanged();
            };
            Unloaded += (s, e) => {
                ThemeManager.ThemeChanged -= App_ThemeChanged;
                FlowRunner.Instance.RunStateChanged -= OnRunStateChanged;
            };
        }

        /// <summary>
        /// The cast makes both handlers do nothing if DataContext is not a HomeViewModel.
        /// </summary>
        private void App_ThemeChanged() => (DataContext as HomeViewModel)?.RefreshThemeState();
        private void OnRunStateChanged() => (DataContext as HomeViewModel)?.RefreshRunState();
    }
}
