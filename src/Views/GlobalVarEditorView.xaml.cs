/*
 * Code-behind for the global variable editor view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BelreTo.Views
{
	/// <summary>
	/// GlobalVarEditorView.xaml 的交互逻辑
	/// </summary>
	public partial class GlobalVarEditorView : UserControl
	{
		public GlobalVarEditorView()
		{
			InitializeComponent();
		}
	}
}
