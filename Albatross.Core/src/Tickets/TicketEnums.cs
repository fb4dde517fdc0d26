/*
 * Chooses the ticket kind and the sheet style: black-and-white or color.
 */
namespace Albatross.Core.Tickets;

public enum TicketKind
{
    Pesada,
    Entrada,
    Salida,
}

public enum TicketSheetStyle
{
    BlancoYNegro,
    Color,
}
