/*
 * Code-behind that only loads the spinner control's XAML markup.
 */
using System.Windows.Controls;

namespace Fine.Proxima.GuiTest
{
	public partial class SpinnerSwirl : UserControl
	{
		public SpinnerSwirl()
		{
			InitializeComponent();
		}
	}
}
