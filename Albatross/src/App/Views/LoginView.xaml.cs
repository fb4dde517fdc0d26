using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

/// <summary>
/// Pantalla de login. Code-behind mínimo: traduce el Enter y pasa la contraseña
/// al ViewModel (un <see cref="PasswordBox"/> no expone su texto como propiedad
/// de dependencia).
/// </summary>
public partial class LoginView : UserControl {
	public LoginView() {
		InitializeComponent();
	}

	/// <summary>
	/// async void is needed for an event handler; an exception from the login escapes to the
	/// dispatcher instead of a caller.
	/// </summary>
	private async void LoginButton_Click(object sender, RoutedEventArgs e) {
		await DoLoginAsync();
	}

	/// <summary>
	/// Enter in the username only moves focus; it never starts a login with an empty password.
	/// </summary>
	private void UsernameBox_KeyDown(object sender, KeyEventArgs e) {
		if (e.Key == Key.Enter)
			PasswordBox.Focus();
	}

	private async void PasswordBox_KeyDown(object sender, KeyEventArgs e) {
		if (e.Key == Key.Enter)
			await DoLoginAsync();
	}

	/// <summary>
	/// The password is read here at call time because PasswordBox offers no bindable text.
	/// </summary>
	private async Task DoLoginAsync() {
		if (DataContext is LoginViewModel vm) {
			await vm.LoginAsync(PasswordBox.Password);
		}
	}

	private void Recuperar_Click(object sender, RoutedEventArgs e) {
		(DataContext as LoginViewModel)?.AlternarRecuperacion();
	}

	/// <summary>
	/// A second click can start another reset while the first one is still awaited.
	/// </summary>
	private async void Restablecer_Click(object sender, RoutedEventArgs e) {
		if (DataContext is LoginViewModel vm)
			await vm.RestablecerAdminAsync();
	}
}
