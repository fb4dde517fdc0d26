using Albatross.Core.Security;
using Albatross.Core.Users;

namespace Albatross.Tests.Users;

public class PasswordHashingTests {
    private static readonly Pbkdf2PasswordHasher Hasher = new();

    [Fact]
    public void HashedPassword_VerifiesOnlyWithTheSamePassword_AndIsSalted() {
        var hash = Hasher.Hash("cambiar-ahora");
        Assert.True(Hasher.Verify("cambiar-ahora", hash));
        // Verification is case-sensitive.
        Assert.False(Hasher.Verify("Cambiar-ahora", hash));
        // Two hashes of one password differ, so each hash carries its own salt.
        Assert.NotEqual(hash, Hasher.Hash("cambiar-ahora"));
    }

    [Fact]
    public void StoredValueNotInTheThreePartForm_NeverVerifies()
        => Assert.False(Hasher.Verify("x", "sin-partes"));

    [Fact]
    public void BlankPassword_IsRejected()
        => Assert.ThrowsAny<ArgumentException>(() => Hasher.Hash("  "));

    [Fact]
    public void User_KeepsOnlyTheHash_AndADeactivatedUserCannotLogIn() {
        var user = User.Create("admin", "Administrador", "cambiar-ahora", Guid.NewGuid(), Hasher);
        Assert.DoesNotContain("cambiar-ahora", user.PasswordHash);
        Assert.True(user.VerifyPassword("cambiar-ahora", Hasher));
        user.Deactivate();
        // Deactivation blocks login even with the correct password.
        Assert.False(user.VerifyPassword("cambiar-ahora", Hasher));
    }
}
