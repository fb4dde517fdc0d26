using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;
using Microsoft.Win32;

namespace Albatross.App.Views;

/// <summary>
/// Code-behind mínimo: abre el <see cref="OpenFolderDialog"/> del sistema para
/// elegir la carpeta con los archivos exportados y se la pasa al ViewModel.
/// </summary>
public partial class ImportarGalilView : UserControl {
	public ImportarGalilView() {
		InitializeComponent();
	}

	/// <summary>
	/// Without an ImportarGalilViewModel the dialog is never opened; only a confirmed folder path
	/// is passed on.
	/// </summary>
	private void ElegirCarpeta_Click(object sender, RoutedEventArgs e) {
		if (DataContext is not ImportarGalilViewModel vm)
			return;
		var dialog = new OpenFolderDialog { Title = "Elegí la carpeta con los archivos exportados del Galil" };
		if (dialog.ShowDialog() == true)
			vm.ElegirCarpeta(dialog.FolderName);
	}
}
