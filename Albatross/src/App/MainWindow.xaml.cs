using System.Windows;

namespace Albatross.App;

/// <summary>
/// Main window; its DataContext is the MainWindowViewModel and it shows CurrentViewModel (login or
/// shell) through the DataTemplates in App.xaml.
/// </summary>
public partial class MainWindow : Window {
	public MainWindow() {
		InitializeComponent();
	}
}
