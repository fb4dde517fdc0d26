using Albatross.Comm;

namespace Albatross.Core.Licensing;

/// <summary>
/// DiasRestantes and Licencia may be null.
/// </summary>
public sealed record LicenseState(LicenseStatus Estado, string Mensaje, int? DiasRestantes, LicenseData? Licencia)
{
    /// <summary>Indica si la app puede operar por completo (con o sin aviso de cercanía al vencimiento).</summary>
    public bool FuncionCompleta => Estado == LicenseStatus.Vigente || Estado == LicenseStatus.VencePronto;
}
