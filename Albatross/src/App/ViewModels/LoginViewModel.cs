using System.Reflection;
using Albatross.App.Mvvm;
using Albatross.App.Updates;
using Albatross.Core.Abstractions;
using Albatross.Core.Security;
using Albatross.Core.Users;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// Pantalla de acceso. La contraseña no vive acá como string observable: el code-behind la lee
/// del PasswordBox en el momento del login, para que no quede colgada en un binding.
/// </summary>
public sealed class LoginViewModel : ObservableObject
{
    private readonly Func<PesajeDbContext> _createDbContext;
    private readonly IPasswordHasher _hasher;
    private readonly string _codigoEquipo;
    private readonly string _clavePublica;
    private bool _isBusy;
    private string _username = string.Empty;
    private string _errorMessage = string.Empty;
    private bool _recuperacionVisible;
    private string _codigoReseteo = string.Empty;
    private string _mensajeRecuperacion = string.Empty;
    private string _avisoActualizacion = "";

    public LoginViewModel(
        Func<PesajeDbContext> createDbContext,
        IPasswordHasher hasher,
        ServicioActualizaciones? actualizaciones = null,
        Action<Action>? invokeOnUiThread = null,
        string? codigoEquipo = null,
        string? clavePublica = null)
    {
        _createDbContext = createDbContext;
        _hasher = hasher;
        _codigoEquipo = codigoEquipo ?? string.Empty;
        // Public key used to verify reset codes when the caller passes none.
        _clavePublica = clavePublica ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZunM4ON7pCIN7YO3/K1pPt13sNipDRd672Ksgh618nSkeqYwFw9x3pS8bspK904rthT+jZYM4Ar2xKRVFDq9TQ==";

        if (actualizaciones is not null)
        {
            // The update check runs fire-and-forget; its exceptions are swallowed inside
            // BuscarActualizacionAsync.
            _ = BuscarActualizacionAsync(actualizaciones, invokeOnUiThread);
        }
    }

    /// <summary>Versión del ejecutable mostrada en la pantalla de acceso, como "v2.0.0".</summary>
    public string VersionApp
    {
        get
        {
            Version? v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "" : $"v{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>Aviso de nueva versión disponible. Se llena cuando el chequeo en segundo plano
    /// termina; si no se puede consultar (sin internet, error) queda vacío en silencio.</summary>
    public string AvisoActualizacion
    {
        get => _avisoActualizacion;
        private set => SetProperty(ref _avisoActualizacion, value);
    }

    private async Task BuscarActualizacionAsync(ServicioActualizaciones actualizaciones, Action<Action>? invoke)
    {
        try
        {
            ActualizacionDisponible? actualizacion = await actualizaciones.BuscarAsync();
            if (actualizacion is not null)
            {
                if (invoke is not null)
                {
                    // The check resumes off the UI thread, so the caller-provided dispatcher sets
                    // the property when given.
                    invoke(() => AvisoActualizacion = $"Hay una actualización disponible: v{actualizacion.Manifiesto.Version}");
                }
                else
                {
                    AvisoActualizacion = $"Hay una actualización disponible: v{actualizacion.Manifiesto.Version}";
                }
            }
        }
        catch
        {
            // Sin internet o el archivo no está publicado: se ignora, no es un error del usuario.
        }
    }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    /// <summary>Se dispara cuando las credenciales son válidas. La ventana cambia al shell.</summary>
    public event EventHandler<(User User, Profile Profile)>? LoginSucceeded;

    /// <summary>Código del equipo, para mostrar (y poder copiar) en la pantalla de acceso.</summary>
    public string CodigoEquipo => _codigoEquipo;

    /// <summary>Panel de "olvidé la contraseña" desplegado o no.</summary>
    public bool RecuperacionVisible
    {
        get => _recuperacionVisible;
        private set => SetProperty(ref _recuperacionVisible, value);
    }

    /// <summary>Código de reseteo que pega el cliente, firmado por Mirerel.</summary>
    public string CodigoReseteo
    {
        get => _codigoReseteo;
        set => SetProperty(ref _codigoReseteo, value);
    }

    public string MensajeRecuperacion
    {
        get => _mensajeRecuperacion;
        private set => SetProperty(ref _mensajeRecuperacion, value);
    }

    /// <summary>Despliega o pliega el panel de recuperación y limpia cualquier mensaje viejo.</summary>
    public void AlternarRecuperacion()
    {
        RecuperacionVisible = !RecuperacionVisible;
        MensajeRecuperacion = string.Empty;
    }

    /// <summary>
    /// Verifica el código de reseteo y, si sirve, deja a "admin" con la contraseña provisoria
    /// "cambiar-ahora" y lo deja entrar al sistema.
    /// </summary>
    public async Task RestablecerAdminAsync()
    {
        // Shares IsBusy with login so a reset and a login cannot overlap.
        if (IsBusy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(CodigoReseteo))
        {
            MensajeRecuperacion = "Pegá el código de reseteo que te pasó Mirerel.";
            return;
        }

        // Local date, used to check the code's expiry.
        DateOnly hoy = DateOnly.FromDateTime(DateTime.Now);
        // The code must match this machine's code and verify against the public key; it is trimmed
        // to tolerate pasted whitespace.
        AdminRecoveryCheck verificacion = AdminRecovery.Verificar(CodigoReseteo.Trim(), _codigoEquipo, hoy, _clavePublica);
        if (!verificacion.EsValido)
        {
            MensajeRecuperacion = verificacion.Resultado switch
            {
                AdminRecoveryResult.OtroEquipo => "Ese código es para otra PC (no coincide el código de equipo).",
                AdminRecoveryResult.Vencido => "El código venció. Pedile a Mirerel uno nuevo.",
                _ => "El código no es válido. Revisá que lo hayas pegado completo.",
            };
            return;
        }

        // IsBusy is set only after verification, so an invalid code never blocks the screen.
        IsBusy = true;
        try
        {
            (User Admin, Profile Perfil) = await RestablecerUsuarioAdminAsync();
            LoginSucceeded?.Invoke(this, (Admin, Perfil));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task<(User Admin, Profile Perfil)> RestablecerUsuarioAdminAsync()
    {
        await using PesajeDbContext db = _createDbContext();

        // If the Administradores profile was removed, it is recreated before assigning it to
        // admin.
        Profile? perfil = await db.Profiles.FirstOrDefaultAsync(p => p.Name == "Administradores");
        perfil ??= await AgregarPerfilAdministradoresAsync(db);

        User? admin = await db.Users.FirstOrDefaultAsync(u => u.Username == "admin");
        if (admin is null)
        {
            // Creates admin if missing; otherwise resets password, reactivates and reassigns the
            // profile, so a disabled or demoted admin regains access.
            admin = User.Create("admin", "Administrador", "cambiar-ahora", perfil.Id, _hasher);
            db.Users.Add(admin);
        }
        else
        {
            admin.SetPassword("cambiar-ahora", _hasher);
            admin.Activate();
            admin.ChangeProfile(perfil.Id);
        }

        await db.SaveChangesAsync();

        return (admin, perfil);
    }

    private static async Task<Profile> AgregarPerfilAdministradoresAsync(PesajeDbContext db)
    {
        Profile perfil = Profile.CreateAdministradores();
        db.Profiles.Add(perfil);
        // Saved here so the profile has its Id committed before the user references it.
        await db.SaveChangesAsync();
        return perfil;
    }

    public async Task LoginAsync(string password)
    {
        if (IsBusy)
        {
            return;
        }

        // An empty password is not rejected here; AuthenticationService decides.
        if (string.IsNullOrWhiteSpace(Username))
        {
            ErrorMessage = "Ingresá el usuario.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            await using PesajeDbContext db = _createDbContext();
            var usuarios = new EfUserRepository(db);
            var perfiles = new EfProfileRepository(db);
            var service = new AuthenticationService(usuarios, perfiles, _hasher);

            (User User, Profile Profile)? result = await service.AuthenticateAsync(Username, password);

            if (result is null)
            {
                // A single message for unknown user and wrong password, so the reply does not
                // reveal which one failed.
                ErrorMessage = "Usuario o contraseña incorrectos.";
                return;
            }

            LoginSucceeded?.Invoke(this, (result.Value.User, result.Value.Profile));
        }
        finally
        {
            IsBusy = false;
        }
    }
}
