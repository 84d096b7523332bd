// Stand-in for Prism.DryIoc.PrismApplication (application base of Prism.DryIoc; Prism is not served by this machine's NuGet).
using System.Windows;
using System.Windows.Markup;
using Prism.Ioc;
using Prism.Regions;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.DryIoc")]

namespace Prism.DryIoc
{
    /// <summary>应用基类：启动时建容器、注册类型、创建主窗口并显示。</summary>
    public abstract class PrismApplication : Application
    {
        protected IContainerProvider Container { get; private set; }

        protected abstract Window CreateShell();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var container = new SimpleContainer();
            container.RegisterInstance(typeof(IContainerProvider), container);
            container.RegisterInstance(typeof(IContainerRegistry), container);
            // Prism also sets up modules, region adapters and view-model wiring here; this stub
            // registers only these three instances.
            container.RegisterInstance(typeof(IRegionManager), new RegionManager(container));
            Container = container;
            RegisterTypes(container);
            MainWindow = CreateShell();
            OnInitialized();
        }

        protected virtual void OnInitialized() => MainWindow?.Show();
    }
}
