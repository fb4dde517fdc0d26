/*
 * Loads the log view's markup; the code-behind adds no behavior.
 */
using System.Windows.Controls;

namespace Albatross.App.Views;

public partial class LogsView : UserControl {
	public LogsView() {
		InitializeComponent();
	}
}
