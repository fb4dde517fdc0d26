namespace Albatross.Core.Tickets;

/// <summary>Opciones que el usuario elige en el diálogo "Imprimir planilla A4".</summary>
/// <param name="Titulo">Título arriba de la planilla (vacío = "TICKET DE PESAJE").</param>
/// <param name="MostrarFirmas">Mostrar el bloque de firmas al pie.</param>
/// <param name="MostrarExportacion">Mostrar los campos de exportación de la empresa, si se cargaron.</param>
/// <param name="MostrarPie">Mostrar el texto del pie de la configuración.</param>
/// <param name="Leyenda">Leyenda extra al pie de la planilla (vacío = ninguna).</param>
/// <param name="Estilo">Blanco y negro o a color.</param>
/// <param name="MediaHoja">True = media hoja A4 (148,5 × 210 mm); false = hoja A4 entera.</param>
public sealed record TicketSheetOptions(
    string? Titulo = null,
    bool MostrarFirmas = true,
    bool MostrarExportacion = true,
    bool MostrarPie = true,
    string? Leyenda = null,
    TicketSheetStyle Estilo = TicketSheetStyle.BlancoYNegro,
    bool MediaHoja = false)
{
    /// <summary>Las opciones con que el diálogo arranca por defecto.</summary>
    public static TicketSheetOptions Predeterminadas { get; } = new();
}
