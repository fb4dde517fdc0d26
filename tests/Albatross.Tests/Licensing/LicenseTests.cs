using System.Text;
using Albatross.Core.Licensing;

namespace Albatross.Tests.Licensing;

/// <summary>What the app may do from the licence check and the trial clock, and what the verifier
/// makes of licence text that is not a licence signed for the embedded public key.</summary>
public class LicenseTests {
    /// <summary>The public key the weighing program embeds (EmbeddedLicenseKey.PublicKeyBase64).</summary>
    internal const string EmbeddedPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZunM4ON7pCIN7YO3/K1pPt13sNipDRd672Ksgh618nSkeqYwFw9x3pS8bspK904rthT+jZYM4Ar2xKRVFDq9TQ==";

    private static readonly DateOnly Hoy = new(2026, 6, 15);
    private static readonly LicenseData Datos = new("SOS-1", "EQUIPO-1", "Acopio SA", "Balanza 1", new(2025, 1, 1), new(2026, 1, 1), ["pesaje"]);

    [Fact]
    public void TrialRunning_GivesFullFunctionWithTheDaysLeft() {
        var state = LicenseEvaluator.Evaluate(null, Hoy.AddDays(-10), Hoy, 30);
        Assert.Equal((LicenseStatus.Prueba, 20, true), (state.Estado, state.DiasRestantes, state.FuncionCompleta));
    }

    [Fact]
    public void TrialOver_IsDemoWithoutFullFunction() {
        var state = LicenseEvaluator.Evaluate(null, Hoy.AddDays(-30), Hoy, 30);
        Assert.Equal((LicenseStatus.Demo, 0, false), (state.Estado, state.DiasRestantes, state.FuncionCompleta));
    }

    [Fact]
    public void ExpiredLicence_IsDemoEvenWithTrialDaysLeft() {
        var state = LicenseEvaluator.Evaluate(new LicenseCheck(LicenseCheckResult.Vencida, Datos), Hoy, Hoy, 30);
        Assert.Equal(LicenseStatus.Demo, state.Estado);
        Assert.False(state.FuncionCompleta);
        Assert.Same(Datos, state.Licencia);
    }

    [Fact]
    public void LicenceOfAnotherMachine_FallsBackToTheTrialAndSaysWhy() {
        var state = LicenseEvaluator.Evaluate(new LicenseCheck(LicenseCheckResult.OtroEquipo, Datos), Hoy.AddDays(-1), Hoy, 30);
        Assert.Equal(LicenseStatus.Prueba, state.Estado);
        Assert.Contains("otro equipo", state.Mensaje);
        Assert.Null(state.Licencia);
    }

    [Theory]
    [InlineData("esto no es una licencia")]
    [InlineData("{\"alg\":\"ES256\",\"datos\":\"@@no-base64@@\",\"firma\":\"AAAA\"}")]
    [InlineData("{\"alg\":\"RS256\",\"datos\":\"e30=\",\"firma\":\"AAAA\"}")]
    [InlineData("{\"alg\":\"ES256\",\"datos\":\"e30=\"}")]
    public void MalformedText_IsMalformada(string text) {
        using var verifier = LicenseVerifier.FromPublicKeyBase64(EmbeddedPublicKey);
        Assert.Equal(LicenseCheckResult.Malformada, verifier.Verify(text, "EQUIPO-1", Hoy).Resultado);
    }

    [Fact]
    public void WellFormedLicence_NotSignedByTheEmbeddedKey_IsFirmaInvalidaWithoutData() {
        var text = LicenseFormat.WriteEnvelope(LicenseFormat.SerializePayload(Datos with { Vencimiento = null }), Enumerable.Repeat((byte)1, 64).ToArray());
        using var verifier = LicenseVerifier.FromPublicKeyBase64(EmbeddedPublicKey);
        var check = verifier.Verify(text, "EQUIPO-1", Hoy);
        Assert.Equal(LicenseCheckResult.FirmaInvalida, check.Resultado);
        Assert.Null(check.Datos);
        Assert.Equal(LicenseStatus.Demo, LicenseEvaluator.Evaluate(check, Hoy.AddDays(-40), Hoy, 30).Estado);
    }
}
