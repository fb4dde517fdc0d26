using System.Windows.Controls;

namespace Albatross.App.Views;

/// <summary>
/// Hub inicial de "Configuración". La vista no tiene lógica propia.
/// </summary>
public partial class ConfiguracionHubView : UserControl {
	/// <summary>
	/// Only builds the markup; navigation from the hub is bound in XAML.
	/// </summary>
	public ConfiguracionHubView() {
		InitializeComponent();
	}
}
