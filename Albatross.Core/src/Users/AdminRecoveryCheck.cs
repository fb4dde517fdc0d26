namespace Albatross.Core.Users;

/// <summary>Lo que firma un código de recuperación del admin: el equipo y hasta qué día (inclusive) vale.</summary>
public sealed record AdminRecoveryToken(string CodigoEquipo, DateOnly Vence);

/// <summary>Resultado de comprobar un código de recuperación, con el token leído si la firma fue válida.</summary>
public sealed record AdminRecoveryCheck(AdminRecoveryResult Resultado, AdminRecoveryToken? Token = null)
{
    /// <summary>Only Valido counts. OtroEquipo and Vencido still carry the token.</summary>
    public bool EsValido => Resultado == AdminRecoveryResult.Valido;
}
