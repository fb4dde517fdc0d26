using Albatross.App;
using Albatross.App.ViewModels;
using Albatross.Core.Security;
using Albatross.Data;
using Albatross.Logging;

namespace Albatross.Tests.App;

public sealed class StartTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "albatross-start-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The shell's background start (the licence's ticket template) may still be writing the trial slots.
        for (var i = 0; Directory.Exists(_dir); i++)
            try { Directory.Delete(_dir, recursive: true); }
            catch (IOException) when (i < 20) { Thread.Sleep(100); }
    }

    [Fact]
    public async Task EmptySettingsFolderEntersAsTheInstallersAdministrator()
    {
        var dir = PesajeStart.PrepararCarpeta(_dir);

        await using var start = PesajeStart.Iniciar(dir, NullErrorLog.Instance, action => action());

        Assert.True(File.Exists(Path.Combine(dir, PesajeDatabase.FileName)));
        Assert.IsType<MainShellViewModel>(start.MainWindow.CurrentViewModel);
    }

    [Fact]
    public async Task ChangedAdministratorPasswordShowsTheLogin()
    {
        var dir = PesajeStart.PrepararCarpeta(_dir);
        using (var db = PesajeDatabase.Open(dir)())
        {
            db.Users.Single().SetPassword("otra-clave-segura", new Pbkdf2PasswordHasher());
            db.SaveChanges();
        }

        await using var start = PesajeStart.Iniciar(dir, NullErrorLog.Instance, action => action());

        Assert.IsType<LoginViewModel>(start.MainWindow.CurrentViewModel);
    }
}
