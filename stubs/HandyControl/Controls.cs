// Stand-in for HandyControl (Window, LoadingCircle and the HandyControl.Data namespace; not served by this machine's NuGet).
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    /// <summary>窗口（沿用系统窗口外观）。</summary>
    public class Window : System.Windows.Window
    {
    }

    /// <summary>加载中指示：不确定进度条。</summary>
    public class LoadingCircle : ProgressBar
    {
        public LoadingCircle() => IsIndeterminate = true;
    }
}

namespace HandyControl.Data
{
    // Only makes the namespace exist, so that `using HandyControl.Data;` compiles in other assemblies (an internal type is enough).
    internal class NamespaceMarker
    {
    }
}
