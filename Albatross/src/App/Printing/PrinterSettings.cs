using Albatross.Core.Tickets;

namespace Albatross.App.Printing;

/// <summary>
/// Impresora del puesto y formato del ticket.
/// </summary>
public sealed record PrinterSettings(string? PrinterName = null,
                                     TicketFormat Formato = TicketFormat.Texto,
                                     TicketSheetOptions? OpcionesA4 = null,
                                     string? PlantillaEntrada = null,
                                     string? PlantillaSalida = null)
{
    /// <summary>
    /// An empty or whitespace-only template name on either kind of ticket falls back to these file
    /// names, which are looked up in the templates folder.
    /// </summary>
    public const string PlantillaEntradaPredeterminada = "ticket-entrada.txt";
    public const string PlantillaSalidaPredeterminada = "ticket-salida.txt";

    /// <summary>
    /// A settings file written without A4 options still yields a usable sheet layout, so callers
    /// never see null here.
    /// </summary>
    public TicketSheetOptions A4 => OpcionesA4 ?? TicketSheetOptions.Predeterminadas;

    /// <summary>Plantilla de entrada configurada o la predeterminada.</summary>
    public string ArchivoEntrada => !string.IsNullOrWhiteSpace(PlantillaEntrada)
        ? PlantillaEntrada! : PlantillaEntradaPredeterminada;

    /// <summary>Plantilla de salida configurada o la predeterminada.</summary>
    public string ArchivoSalida => !string.IsNullOrWhiteSpace(PlantillaSalida)
        ? PlantillaSalida! : PlantillaSalidaPredeterminada;
}
