namespace Albatross.App.Printing {
    /// <summary>How a weighing ticket is printed: as a text listing, or as an A4 sheet with a logo.</summary>
    public enum TicketFormat {
        /// <summary>Texto plano monoespaciado.</summary>
        Texto,
        /// <summary>Hoja A4 con título, logo y líneas rotuladas.</summary>
        A4,
    }
}
