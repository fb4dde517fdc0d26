using Albatross.App.Licensing;
using Albatross.Core.Licensing;

namespace Albatross.Tests.Licensing;

/// <summary>What the app may do from a licence check that is not valid, and what the verifier makes
/// of an envelope of another algorithm. The trial clock and unreadable or foreign-signed licence
/// files are in LicenseServiceTests.</summary>
public class LicenseTests {
    private static readonly DateOnly Hoy = new(2026, 6, 15);
    private static readonly LicenseData Datos = new("SOS-1", "EQUIPO-1", "Acopio SA", "Balanza 1", new(2025, 1, 1), new(2026, 1, 1), ["pesaje"]);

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

    [Fact]
    public void EnvelopeOfAnotherAlgorithm_IsMalformada() {
        using var verifier = LicenseVerifier.FromPublicKeyBase64(EmbeddedLicenseKey.PublicKeyBase64);
        Assert.Equal(LicenseCheckResult.Malformada, verifier.Verify("{\"alg\":\"RS256\",\"datos\":\"e30=\",\"firma\":\"AAAA\"}", "EQUIPO-1", Hoy).Resultado);
    }
}
