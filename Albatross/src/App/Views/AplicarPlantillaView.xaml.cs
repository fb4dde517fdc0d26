using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class AplicarPlantillaView : UserControl {
	public AplicarPlantillaView() {
		InitializeComponent();
		// Loads the template list and its applied state each time the view is loaded.
		Loaded += (_, _) => (DataContext as AplicarPlantillaViewModel)?.LoadCommand.Execute(null);
	}
}
