using Albatross.Core.Tickets;

namespace Albatross.App.Printing {
    /// <summary>Prints weighing tickets, as a text listing or as an A4 sheet with a logo.</summary>
    public interface ITicketPrinter {
        /// <summary>Prints <paramref name="ticketText"/> as plain text. <see langword="true"/> when it was printed.</summary>
        bool TryPrint(string ticketText, string documentTitle);

        /// <summary>Prints <paramref name="sheet"/> as an A4 page with the logo at <paramref name="logoPath"/>. <see langword="true"/> when it was printed.</summary>
        bool TryPrintA4(TicketSheet sheet, string? logoPath, string documentTitle);
    }
}
