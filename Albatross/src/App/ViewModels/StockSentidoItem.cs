namespace Albatross.App.ViewModels;

/// <summary>Opción del filtro de sentido (entrada/salida) del listado de stock.</summary>
public sealed record StockSentidoItem(StockSentidoOpcion Value, string Label);
