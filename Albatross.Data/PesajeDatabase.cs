using Albatross.Core.Security;
using Albatross.Core.Users;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Albatross.Data;

/// <summary>
/// The weighing program's SQLite file, <see cref="FileName"/> in its settings directory.
/// </summary>
public static class PesajeDatabase
{
    public const string FileName = "pesaje.db";

    /// <summary>
    /// For the program's start: opens the database, creates the schema when it is missing and,
    /// when there is no user at all, adds the installer's administrator ("admin", password
    /// "cambiar-ahora"). Returns a factory that gives a new context per call.
    /// </summary>
    public static Func<PesajeDbContext> Open(string settingsDirectory)
    {
        Directory.CreateDirectory(settingsDirectory);
        var connection = new SqliteConnectionStringBuilder { DataSource = Path.Combine(settingsDirectory, FileName) };
        var options = new DbContextOptionsBuilder<PesajeDbContext>().UseSqlite(connection.ToString()).Options;

        using (var db = new PesajeDbContext(options))
        {
            db.Database.EnsureCreated();
            if (!db.Users.Any())
            {
                var profile = db.Profiles.FirstOrDefault(p => p.Name == Profile.AdministradoresName);
                if (profile is null)
                {
                    profile = Profile.CreateAdministradores();
                    db.Profiles.Add(profile);
                }
                db.Users.Add(User.Create("admin", "Administrador", "cambiar-ahora", profile.Id, new Pbkdf2PasswordHasher()));
                db.SaveChanges();
            }
        }
        return () => new PesajeDbContext(options);
    }
}
