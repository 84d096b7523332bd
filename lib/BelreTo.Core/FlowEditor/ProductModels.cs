/*
 * Defines the data saved for each product: home-frame layout settings in the meta, and flows made
 * of steps whose Kind, Target and Value raise change notifications for the editor.
 */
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

    public class HomeFrameInfo
    {
        public string Name { get; set; } = "";

        public bool ShowDot { get; set; } = true;
    }

    /// <summary>产品元数据（Products/&lt;name&gt;/Meta.json），在属性表中编辑。</summary>
    public class ProductMeta
    {
        [ReadOnly(true)]
        public string ProductName { get; set; } = "";

        /// <summary>
        /// A new meta starts with one unnamed frame that shows a dot.
        /// </summary>
        public List<HomeFrameInfo> HomeFrames { get; set; } = new List<HomeFrameInfo> { new HomeFrameInfo() };

        public HomeFrameArrange HomeFrameArrange { get; set; }

        /// <summary>第 i 个画面的标题；未命名时为 "画面{i+1}"。</summary>
        public string GetFrameName(int i)
        {
            // Indexes past the end, null entries and blank names fall back to the default: with
            // one frame named "Top", GetFrameName(0) is "Top" and GetFrameName(2) is "画面3".
            string name = HomeFrames != null && i < HomeFrames.Count ? HomeFrames[i]?.Name : null;
            return string.IsNullOrWhiteSpace(name) ? $"画面{i + 1}" : name;
        }

        /// <summary>
        /// Returns false, not the frame default of true, when the index is past the end or the
        /// entry is null.
        /// </summary>
        public bool GetFrameShowDot(int i) => HomeFrames != null && i < HomeFrames.Count && HomeFrames[i] != null && HomeFrames[i].ShowDot;
    }

    /// <summary>Grab: Target 相机采图；Locate: 找标记并用 Target 标定换算；Move: Target 机器人移到定位点（速度 Value）；Delay: Value 毫秒。</summary>
    public enum FlowStepKind
    {
        Grab,
        Locate,
        Move,
        Delay,
    }

    public class FlowModel
    {
        public string Name { get; set; } = "";
        public List<FlowStep> Steps { get; set; } = new List<FlowStep>();
    }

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
