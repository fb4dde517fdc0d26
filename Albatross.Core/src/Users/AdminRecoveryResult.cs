/*
 * Gives five outcomes of an admin recovery check, matching LicenseCheckResult's cases.
 */
namespace Albatross.Core.Users;

public enum AdminRecoveryResult
{
    Valido,
    FirmaInvalida,
    Malformado,
    OtroEquipo,
    Vencido,
}
