namespace Albatross.Core.Licensing;

/// <summary>Resultado de verificar una licencia, con los datos leídos si la firma fue válida.</summary>
public sealed record LicenseCheck(LicenseCheckResult Resultado, LicenseData? Datos)
{
    /// <summary>
    /// Only Valida counts. OtroEquipo and Vencida still carry Datos.
    /// </summary>
    public bool EsValida => Resultado == LicenseCheckResult.Valida;
}
