namespace Albatross.App.ViewModels;

/// <summary>
/// Cómo una recepción o un despacho afecta a un depósito.
/// </summary>
public enum StockSentidoOpcion {
    /// <summary>
    /// NoAfecta leaves the depósito's stock unchanged.
    /// </summary>
    NoAfecta,
    Ingreso,
    Egreso,
}
