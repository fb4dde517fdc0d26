namespace Albatross.App.ViewModels;

/// <summary>Modo de pesada.</summary>
public enum WeighingMode {
    /// <summary>
    /// Entrada and Salida are the two halves of a double weighing.
    /// </summary>
    Simple,
    Entrada,
    Salida,
    BalanzaPublica,
}
