/*
 * Opens a file dialog to choose a license and passes the chosen path to the LicenseViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;
using Microsoft.Win32;

namespace Albatross.App.Views;

public partial class LicenseView : UserControl {
	public LicenseView() {
		InitializeComponent();
	}

	private void CargarLicencia_Click(object sender, RoutedEventArgs e) {
		if (DataContext is not LicenseViewModel vm)
			return;
		var dialog = new OpenFileDialog { Title = "Elegir archivo de licencia", Filter = "Licencia Albatross (*.lic)|*.lic|Todos los archivos (*.*)|*.*" };
		// Cancelling or closing the dialog leaves the view model untouched.
		if (dialog.ShowDialog() == true)
			vm.CargarLicencia(dialog.FileName);
	}
}
