using System.Windows.Controls;

namespace Albatross.App.Views;

public partial class CatalogosHubView : UserControl {
	/// <summary>
	/// Only builds the tabs; each tab's view loads its own data.
	/// </summary>
	public CatalogosHubView() {
		InitializeComponent();
	}
}
