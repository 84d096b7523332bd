using System.Windows.Controls;

namespace BelreTo.Views
{
    /// <summary>统计页：运行统计（总数、OK、NG、良率）。</summary>
    public partial class StatisticsView : UserControl
    {
        public StatisticsView()
        {
            InitializeComponent();
        }
    }
}
