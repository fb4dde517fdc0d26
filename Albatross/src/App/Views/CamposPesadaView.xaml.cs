using System.Windows.Controls;

namespace Albatross.App.Views;

public partial class CamposPesadaView : UserControl {
	/// <summary>
	/// Only builds the markup; the view model loads the fields when it is created.
	/// </summary>
	public CamposPesadaView() {
		InitializeComponent();
	}
}
