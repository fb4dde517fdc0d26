/*
 * Looks up the user by name, checks the password with the injected hasher, then loads the linked
 * profile; a failure at any step returns null, not an exception.
 */
using Albatross.Core.Abstractions;
using Albatross.Core.Security;

namespace Albatross.Core.Users;

/// <summary>Verifica usuario y contraseña y devuelve el usuario junto con su perfil.</summary>
public sealed class AuthenticationService(IUserRepository users, IProfileRepository profiles, IPasswordHasher hasher)
{
    public async Task<(User User, Profile Profile)?> AuthenticateAsync(
        string username, string password, CancellationToken cancellationToken = default)
    {
        var user = await users.FindByUsernameAsync(username, cancellationToken);
        // Inactive users also fail here, because VerifyPassword checks IsActive first.
        if (user is null || !user.VerifyPassword(password, hasher))
            return null;

        var profile = await profiles.FindByIdAsync(user.ProfileId, cancellationToken);
        // A missing profile also gives null.
        return profile is null ? null : (user, profile);
    }
}
