using Albatross.Core.Security;

namespace Albatross.Core.Users;

/// <summary>
/// Usuario del sistema con autenticación local. Un usuario se autentica con
/// usuario + contraseña; cada usuario está ligado a un perfil que define su alcance.
/// </summary>
public sealed class User
{
    public Guid Id { get; private set; }
    public string Username { get; private set; } = string.Empty;
    public string DisplayName { get; private set; } = string.Empty;
    public string PasswordHash { get; private set; } = string.Empty;
    public Guid ProfileId { get; private set; }
    public bool IsActive { get; private set; }

    private User() { }

    public static User Create(string username, string displayName, string plainTextPassword, Guid profileId, IPasswordHasher hasher)
    {
        var cleanUsername = ValidateUsername(username);
        return new User
        {
            Id = Guid.NewGuid(),
            Username = cleanUsername,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? cleanUsername : displayName.Trim(),
            PasswordHash = hasher.Hash(ValidatePassword(plainTextPassword)),
            ProfileId = profileId,
            IsActive = true,
        };
    }

    /// <summary>Cambia la contraseña; guarda solo el hash, nunca el valor en claro.</summary>
    public void SetPassword(string plainTextPassword, IPasswordHasher hasher)
    {
        PasswordHash = hasher.Hash(ValidatePassword(plainTextPassword));
    }

    /// <summary>Devuelve <c>true</c> si el usuario está activo y la contraseña en claro coincide con el hash guardado.</summary>
    public bool VerifyPassword(string plainTextPassword, IPasswordHasher hasher)
        => IsActive && hasher.Verify(plainTextPassword, PasswordHash);

    public void ChangeProfile(Guid profileId)
    {
        // No check is made that the profile exists; authentication then returns null for this
        // user.
        ProfileId = profileId;
    }

    public void Rename(string displayName)
    {
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? Username : displayName.Trim();
    }

    public void Deactivate()
    {
        IsActive = false;
    }

    public void Activate()
    {
        IsActive = true;
    }

    private static string ValidateUsername(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentException("El usuario necesita un nombre de usuario.", nameof(username));
        return username.Trim();
    }

    private static string ValidatePassword(string plainTextPassword)
    {
        // Whitespace-only passwords are rejected. The length of at least 4 is counted on the raw
        // value, and the password is hashed untrimmed, so spaces are significant.
        if (string.IsNullOrWhiteSpace(plainTextPassword) || plainTextPassword.Length < 4)
            throw new ArgumentException("La contraseña debe tener al menos 4 caracteres.", nameof(plainTextPassword));
        return plainTextPassword;
    }
}
