using System.ComponentModel;

namespace BelreTo.FlowEditor.ProductModels
{
    /// <summary>首页画面的排列方式（按 int 交给视觉引擎布局）。</summary>
    public enum HomeFrameArrange
    {
        Grid,
        Horizontal,
        Vertical,
    }

    /// <summary>首页的一个画面。</summary>
    public class HomeFrameInfo
    {
        [DisplayName("名称")]
        public string Name { get; set; } = "";

        [DisplayName("显示状态点")]
        public bool ShowDot { get; set; } = true;
    }

    /// <summary>产品元数据（Products/&lt;name&gt;/Meta.json），在属性表中编辑。</summary>
    public class ProductMeta
    {
        [DisplayName("产品名称"), ReadOnly(true)]
        public string ProductName { get; set; } = "";

        [DisplayName("首页画面")]
        public List<HomeFrameInfo> HomeFrames { get; set; } = new List<HomeFrameInfo> { new HomeFrameInfo() };

        [DisplayName("画面排列")]
        public HomeFrameArrange HomeFrameArrange { get; set; }

        /// <summary>第 i 个画面的标题；未命名时为 "画面{i+1}"。</summary>
        public string GetFrameName(int i)
        {
            string name = HomeFrames != null && i < HomeFrames.Count ? HomeFrames[i]?.Name : null;
            return string.IsNullOrWhiteSpace(name) ? $"画面{i + 1}" : name;
        }

        public bool GetFrameShowDot(int i) => HomeFrames != null && i < HomeFrames.Count && HomeFrames[i] != null && HomeFrames[i].ShowDot;
    }

    /// <summary>流程步骤类型。</summary>
    public enum FlowStepKind
    {
        /// <summary>Target 命名的相机采集一帧。</summary>
        Grab,
        /// <summary>在图像中找标记，用 Target 命名的标定换算为机器人 X/Y。</summary>
        Locate,
        /// <summary>Target 命名的机器人移动到定位结果，速度 Value。</summary>
        Move,
        /// <summary>等待 Value 毫秒。</summary>
        Delay,
    }

    /// <summary>一个流程（Flows.json 中的一项）。</summary>
    public class FlowModel
    {
        public string Name { get; set; } = "";
        public List<FlowStep> Steps { get; set; } = new List<FlowStep>();
    }

    /// <summary>流程中的一步。</summary>
    public class FlowStep : BindableBase
    {
        private FlowStepKind _kind;
        public FlowStepKind Kind { get => _kind; set => SetProperty(ref _kind, value); }

        private string _target = "";
        public string Target { get => _target; set => SetProperty(ref _target, value); }

        private double _value;
        public double Value { get => _value; set => SetProperty(ref _value, value); }
    }
}
