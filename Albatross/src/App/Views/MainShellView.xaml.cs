/*
 * Shows the about window modally, owned by this control's window and bound to the same
 * MainShellViewModel, after asking it to refresh its about data.
 */
using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class MainShellView : UserControl {
	public MainShellView() {
		InitializeComponent();
	}

	private void AcercaDe_Click(object sender, RoutedEventArgs e) {
		if (DataContext is not MainShellViewModel vm) {
			return;
		}

		vm.RefrescarAcercaDe();
		var window = new AcercaDeWindow {
			DataContext = vm,
			Owner = Window.GetWindow(this)
		};
		window.ShowDialog();
	}
}
