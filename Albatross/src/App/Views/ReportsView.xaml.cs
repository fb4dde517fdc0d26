using System.Windows.Controls;

namespace Albatross.App.Views;

public partial class ReportsView : UserControl {
	/// <summary>
	/// Only builds the markup; searches run from the bound commands.
	/// </summary>
	public ReportsView() {
		InitializeComponent();
	}
}
