using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;
using Microsoft.Win32;

namespace Albatross.App.Views;

/// <summary>
/// Información de la empresa (Ajustes → Información de la empresa).
/// Code-behind mínimo: carga al entrar y abre el explorador de archivos para
/// elegir el logo.
/// </summary>
public partial class CompanyInfoView : UserControl {
	public CompanyInfoView() {
		InitializeComponent();
		// Loads the saved company data on each Loaded event, before the user edits anything.
		Loaded += (_, _) => (DataContext as CompanyInfoViewModel)?.LoadCommand.Execute(null);
	}

	/// <summary>
	/// Only the chosen path goes to the view model; cancelling the dialog leaves the current logo
	/// unchanged.
	/// </summary>
	private void ElegirLogo_Click(object sender, RoutedEventArgs e) {
		if (DataContext is not CompanyInfoViewModel vm)
			return;
		var dialog = new OpenFileDialog {
			Title = "Elegir el logo de la empresa", Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
		};
		// ShowDialog returns a nullable bool, so only an explicit true counts as a choice.
		if (dialog.ShowDialog() == true)
			vm.ChooseLogo(dialog.FileName);
	}
}
