using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class VehiculosView : UserControl {
	public VehiculosView() {
		InitializeComponent();
		// Loads the vehicle list each time the view is loaded.
		Loaded += (_, _) => (DataContext as VehiculosViewModel)?.LoadCommand.Execute(null);
	}
}
