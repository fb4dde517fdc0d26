namespace Albatross.App.Config {
    /// <summary>
    /// The weighing mode a new weighing starts in, single or double.
    /// </summary>
    public enum ModoPesadaPorDefecto {
        /// <summary>Una única pesada.</summary>
        Simple,
        /// <summary>Doble pesada.</summary>
        Doble,
    }
}
