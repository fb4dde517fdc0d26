/*
 * Creates and checks salted PBKDF2-SHA256 password hashes, stored as one string of the form
 * "iterations.salt.hash" with the salt and hash in base64. Hash draws a fresh 16-byte random salt
 * on each call, so hashing one password twice gives two different strings. Verify splits the
 * stored string, derives the hash again with its salt, and compares the result in fixed time.
 */
using System;
using System.Security.Cryptography;

namespace Albatross.Core.Security;

public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    private const int SaltSizeBytes = 16;
    private const int HashSizeBytes = 32;
    private const int Iterations = 210_000;

    public string Hash(string plainTextPassword)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(plainTextPassword);

        var salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            plainTextPassword,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            HashSizeBytes);

        return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
    }

    public bool Verify(string plainTextPassword, string hash)
    {
        var parts = hash.Split('.');
        // Verify takes the iteration count and hash length from the stored string rather than the
        // constants, so strings written with other settings still verify.
        if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations))
        {
            return false;
        }

        var salt = Convert.FromBase64String(parts[1]);
        var expectedHash = Convert.FromBase64String(parts[2]);
        var actualHash = Rfc2898DeriveBytes.Pbkdf2(
            plainTextPassword,
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            expectedHash.Length);

        return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
    }
}
