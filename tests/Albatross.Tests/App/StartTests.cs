using Albatross.App;
using Albatross.App.ViewModels;
using Albatross.Core.Security;
using Albatross.Data;
using Albatross.Logging;

namespace Albatross.Tests.App;

public sealed class StartTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so tests running side by side never share settings
    /// or a database.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "albatross-start-" + Guid.NewGuid().ToString("N"));

    public StartTests()
    {
        // The shell searches for updates in the background: point the server at this machine.
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "servidor-licencias.txt"), "http://127.0.0.1:9/");
    }

    public void Dispose()
    {
        // The shell's background work may still be writing in the folder.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task EmptySettingsFolderEntersAsTheInstallersAdministrator()
    {
        // The database file is expected in the folder PrepararCarpeta returns, which need not be
        // _dir itself.
        var dir = PesajeStart.PrepararCarpeta(_dir);

        // The dispatcher runs each action inline, so the start's view changes are visible as soon
        // as Iniciar returns.
        await using var start = PesajeStart.Iniciar(dir, NullErrorLog.Instance, action => action());

        Assert.True(File.Exists(Path.Combine(dir, PesajeDatabase.FileName)));
        // While the installer's administrator keeps the password "cambiar-ahora", start goes
        // straight to the shell with no login page.
        Assert.IsType<MainShellViewModel>(start.MainWindow.CurrentViewModel);
    }

    [Fact]
    public async Task ChangedAdministratorPasswordShowsTheLogin_WhichRefusesAWrongPasswordAndSignsIn()
    {
        var dir = PesajeStart.PrepararCarpeta(_dir);
        using (var db = PesajeDatabase.Open(dir)())
        {
            // Once the administrator's password changes, start can no longer sign in by itself and
            // must show the login.
            db.Users.Single().SetPassword("otra-clave-segura", new Pbkdf2PasswordHasher());
            db.SaveChanges();
        }

        await using var start = PesajeStart.Iniciar(dir, NullErrorLog.Instance, action => action());

        var login = Assert.IsType<LoginViewModel>(start.MainWindow.CurrentViewModel);
        login.Username = "admin";
        // The installer's password "cambiar-ahora" is refused after the change.
        await login.LoginAsync("cambiar-ahora");
        Assert.Equal("Usuario o contraseña incorrectos.", login.ErrorMessage);
        // A refused sign-in keeps the same login view model on screen.
        Assert.Same(login, start.MainWindow.CurrentViewModel);

        await login.LoginAsync("otra-clave-segura");
        Assert.IsType<MainShellViewModel>(start.MainWindow.CurrentViewModel);
    }

    [Fact]
    public async Task RefusedLicenceFile_LeavesTheShellOnTheLicencePageWithItsMessage()
    {
        var dir = PesajeStart.PrepararCarpeta(_dir);
        var basura = Path.Combine(_dir, "inventada.lic");
        File.WriteAllText(basura, "no es una licencia");
        await using var start = PesajeStart.Iniciar(dir, NullErrorLog.Instance, action => action());
        var shell = Assert.IsType<MainShellViewModel>(start.MainWindow.CurrentViewModel);

        shell.ShowLicenseCommand.Execute(null);
        var licencia = Assert.IsType<LicenseViewModel>(shell.CurrentPage);
        licencia.CargarLicencia(basura);

        // A refused file leaves the licence page in place, so its message stays visible.
        Assert.Same(licencia, shell.CurrentPage);
        Assert.Equal("El archivo no es una licencia válida.", licencia.StatusMessage);
    }
}
