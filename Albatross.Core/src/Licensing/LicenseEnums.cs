namespace Albatross.Core.Licensing;

/// <summary>
/// Resultado de validar una clave de licencia localmente.
/// </summary>
public enum LicenseCheckResult
{
    Valida,
    FirmaInvalida,
    Malformada,
    OtroEquipo,
    Vencida,
}

/// <summary>
/// These are the states of an issued licence record, not the outcome of checking a key.
/// </summary>
public enum LicenseRecordStatus
{
    Generada,
    Revocada,
}
