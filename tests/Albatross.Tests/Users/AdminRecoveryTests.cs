using System.Text;
using Albatross.App.Licensing;
using Albatross.Core.Users;

namespace Albatross.Tests.Users;

/// <summary>Admin reset codes checked against the embedded public key: none of these opens the login.</summary>
public class AdminRecoveryTests {
    /// <summary>
    /// A fixed day keeps expiry checks independent of the clock.
    /// </summary>
    private static readonly DateOnly Hoy = new(2026, 6, 15);

    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Theory]
    [InlineData("no es un código")]
    [InlineData("{\"Alg\":\"ES256-RESET-ADMIN\",\"Datos\":\"%%\",\"Firma\":\"AAAA\"}")]
    // A licence-style envelope (another algorithm, same keys) is not a reset code.
    [InlineData("{\"Alg\":\"ES256\",\"Datos\":\"e30=\",\"Firma\":\"AAAA\"}")]
    public void MalformedCode_IsMalformado(string code) {
        var check = AdminRecovery.Verificar(code, "EQUIPO-1", Hoy, EmbeddedLicenseKey.PublicKeyBase64);
        Assert.Equal(AdminRecoveryResult.Malformado, check.Resultado);
        Assert.False(check.EsValido);
    }

    [Fact]
    public void WellFormedCode_NotSignedByTheEmbeddedKey_IsFirmaInvalidaWithoutToken() {
        var payload = B64("{\"Equipo\":\"EQUIPO-1\",\"Vence\":\"2030-01-01\"}");
        // 64 bytes is the raw ES256 signature size, so only verification can reject it.
        var code = $"{{\"Alg\":\"{AdminRecovery.Algorithm}\",\"Datos\":\"{payload}\",\"Firma\":\"{Convert.ToBase64String(Enumerable.Repeat((byte)1, 64).ToArray())}\"}}";
        var check = AdminRecovery.Verificar(code, "EQUIPO-1", Hoy, EmbeddedLicenseKey.PublicKeyBase64);
        Assert.Equal(AdminRecoveryResult.FirmaInvalida, check.Resultado);
        // No token is issued when the signature fails.
        Assert.Null(check.Token);
        Assert.False(check.EsValido);
    }

    [Fact]
    public void UnreadablePublicKey_IsMalformado()
        => Assert.Equal(AdminRecoveryResult.Malformado, AdminRecovery.Verificar("{}", "EQUIPO-1", Hoy, "no-es-una-clave").Resultado);
}
