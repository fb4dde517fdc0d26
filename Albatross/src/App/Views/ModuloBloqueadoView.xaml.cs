/*
 * Only loads the control's markup; no behavior is added here.
 */
using System.Windows.Controls;

namespace Albatross.App.Views;

public partial class ModuloBloqueadoView : UserControl {
	public ModuloBloqueadoView() {
		InitializeComponent();
	}
}
