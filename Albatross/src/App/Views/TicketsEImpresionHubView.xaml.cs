using System.Windows.Controls;

namespace Albatross.App.Views;

public partial class TicketsEImpresionHubView : UserControl {
	/// <summary>
	/// Only builds the tabs; the printer tab must stay first (the designer switches to index 0).
	/// </summary>
	public TicketsEImpresionHubView() {
		InitializeComponent();
	}
}
