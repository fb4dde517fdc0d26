using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

/// <summary>
/// Usuarios y perfiles. A PasswordBox offers no bindable text, so the new user's password is read
/// here and handed to the view model.
/// </summary>
public partial class UsersAndProfilesView : UserControl {
	public UsersAndProfilesView() {
		InitializeComponent();
		Loaded += (_, _) => (DataContext as UsersAndProfilesViewModel)?.LoadCommand.Execute(null);
	}

	private async void CrearUsuario_Click(object sender, RoutedEventArgs e) {
		if (DataContext is not UsersAndProfilesViewModel vm)
			return;
		await vm.CreateUserAsync(NewPasswordBox.Password);
		NewPasswordBox.Clear();
	}
}
