namespace Albatross.Core.Licensing;

/// <summary>
/// DiasRestantes and Licencia may be null.
/// </summary>
public sealed record LicenseState(LicenseStatus Estado, string Mensaje, int? DiasRestantes, LicenseData? Licencia = null)
{
    /// <summary>Indica si la app puede operar por completo: licencia activada o período de prueba.</summary>
    public bool FuncionCompleta => Estado is LicenseStatus.Activada or LicenseStatus.Prueba;
}
