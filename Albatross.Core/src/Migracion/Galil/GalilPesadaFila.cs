using Albatross.Core.Pesaje;

namespace Albatross.Core.Migracion.Galil;

/// <summary>Fila del Excel de pesadas con los encabezados ya normalizados.</summary>
public sealed record GalilPesadaFila(
    int NumeroFila,
    string? Ticket = null,
    string? Fecha = null,
    string? Hora = null,
    string? Balanza = null,
    string? Bruto = null,
    string? Tara = null,
    string? Neto = null,
    string? TaraManual = null,
    string? Usuario = null,
    string? Chasis = null,
    string? Acoplado = null,
    string? Chofer = null,
    string? Transporte = null,
    string? Cliente = null,
    string? Producto = null,
    string? Contenedor = null,
    string? IdBulto = null,
    string? CantidadBultos = null,
    string? TaraContenedor = null,
    string? PesoBrutoVgm = null,
    string? Observaciones = null)
{
    /// <summary>
    /// A row counts as empty only when ticket and all three weights are blank; other filled columns
    /// do not matter.
    /// </summary>
    public bool EstaVacia =>
        string.IsNullOrWhiteSpace(Ticket)
        && string.IsNullOrWhiteSpace(Bruto)
        && string.IsNullOrWhiteSpace(Tara)
        && string.IsNullOrWhiteSpace(Neto);
}

/// <summary>Resultado del mapeo de una fila: la pesada o el motivo por el que no pudo convertirse.</summary>
public sealed record ResultadoPesadaGalil(Weighing? Pesada, string? Error)
{
    /// <summary>
    /// Exactly one of Pesada and Error is set: Ok carries only the weighing and Invalida only the
    /// message.
    /// </summary>
    public static ResultadoPesadaGalil Ok(Weighing pesada) => new(pesada, null);
    public static ResultadoPesadaGalil Invalida(string error) => new(null, error);
}
