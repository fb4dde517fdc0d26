/*
 * Hashes plain-text passwords and checks plain text against a stored hash.
 */
namespace Albatross.Core.Security;

public interface IPasswordHasher
{
    string Hash(string plainTextPassword);

    bool Verify(string plainTextPassword, string hash);
}
