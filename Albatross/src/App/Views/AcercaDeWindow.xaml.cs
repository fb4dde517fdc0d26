using System.Windows;

namespace Albatross.App.Views;

/// <summary>
/// "Acerca de": versión, código del equipo, estado de la licencia y búsqueda manual de
/// actualizaciones. Its DataContext is the shell's view model, set by MainShellView.
/// </summary>
public partial class AcercaDeWindow : Window {
	public AcercaDeWindow() {
		InitializeComponent();
	}
}
