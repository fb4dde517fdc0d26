using System;
using System.Linq;
using Albatross.App.Licensing;
using Albatross.App.Mvvm;
using Albatross.App.Updates;
using Albatross.Core.Security;
using Albatross.Data;
using Albatross.Logging;

namespace Albatross.App.ViewModels;

/// <summary>
/// Root view model that swaps between the login screen and the main shell through CurrentViewModel;
/// the view binds to that single property to decide what to show.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    private readonly Func<PesajeDbContext> _createDbContext;
    private readonly string _settingsDirectory;
    private readonly Action<Action> _invokeOnUiThread;
    private readonly IErrorLog _errorLog;
    private readonly LicenseService? _license;
    private readonly ServicioActualizaciones? _updates;
    private object? _currentViewModel;

    public object? CurrentViewModel
    {
        get => _currentViewModel;
        private set => SetProperty(ref _currentViewModel, value);
    }

    public MainWindowViewModel(
        Func<PesajeDbContext> createDbContext,
        string settingsDirectory,
        Action<Action> invokeOnUiThread,
        IErrorLog? errorLog = null,
        LicenseService? license = null,
        ServicioActualizaciones? updates = null)
    {
        _createDbContext = createDbContext;
        _settingsDirectory = settingsDirectory;
        _invokeOnUiThread = invokeOnUiThread;
        _errorLog = errorLog ?? NullErrorLog.Instance;
        _license = license;
        _updates = updates;

        // Runs from the constructor, so the database is queried before the window exists; when the
        // shortcut succeeds the login view model is never created.
        if (!IntentarEntradaDirectaComoAdmin())
            ShowLogin();
    }

    // Atajo instalador: si el administrador todavía es el usuario sin contraseña que crea el
    // instalador (base de datos sin usuarios propios, contraseña aún "cambiar-ahora"), se entra
    // sin pasar por la pantalla de login: el escritorio se abre directo. Como el administrador
    // tiene todos los permisos, cada menú que se abre lo trata como super admin y se muestra
    // completo. En cuanto se crea un usuario real o se cambia la contraseña o el nombre de
    // usuario, la pantalla de login vuelve a aparecer en el próximo arranque.
    private bool IntentarEntradaDirectaComoAdmin()
    {
        try
        {
            using var db = _createDbContext();
            // Loads every user, but the shortcut only applies when exactly one exists; zero or two
            // or more users always fall through to the login.
            var usuarios = db.Users.ToList();
            if (usuarios.Count != 1)
                return false;
            var admin = usuarios[0];
            // Both the username (case-insensitive) and the default password must still match;
            // changing either one sends every later start through the login.
            if (!string.Equals(admin.Username, "admin", StringComparison.OrdinalIgnoreCase)
                || !admin.VerifyPassword("cambiar-ahora", new Pbkdf2PasswordHasher()))
                return false;
            var profile = db.Profiles.FirstOrDefault(p => p.Id == admin.ProfileId);
            // A user whose profile row is missing cannot build a shell, so this case also falls
            // back to the login instead of failing.
            if (profile is null)
                return false;
            ShowShell(admin, profile);
            return true;
        }
        catch
        {
            // Por las dudas: si algo falla, cae al login normal y se sigue como hasta ahora.
            return false;
        }
    }

    private void ShowLogin()
    {
        var loginViewModel = new LoginViewModel(
            _createDbContext,
            new Pbkdf2PasswordHasher(),
            _updates,
            _invokeOnUiThread,
            codigoEquipo: _license?.CodigoEquipo);

        // The shell replaces the login view model once its event fires, so the login instance is
        // dropped after a successful sign-in.
        loginViewModel.LoginSucceeded += (_, result) =>
            ShowShell(result.User, result.Profile);

        CurrentViewModel = loginViewModel;
    }

    private void ShowShell(Albatross.Core.Users.User user, Albatross.Core.Users.Profile profile)
    {
        var shell = new MainShellViewModel(
            user,
            profile,
            _createDbContext,
            _invokeOnUiThread,
            _settingsDirectory,
            _errorLog,
            licenseService: _license);

        // The shell is set as current before the background tasks start, so anything they report
        // back already has a visible shell to reach.
        CurrentViewModel = shell;

        // Recién ahora, con la licencia ya confirmada y con una sesión iniciada de verdad,
        // arranca la búsqueda de versiones nuevas y la aplicación de la plantilla de ticket
        // que el dueño haya cargado en el sitio.
        shell.IniciarBusquedaDeActualizaciones();
        shell.IniciarAplicacionPlantillaDeLicencia();
    }
}
