namespace Albatross.App.Stock {

    /// <summary>Perfil de un depósito.</summary>
    public enum PerfilDeDeposito {
        /// <summary>
        /// The kind of site a depósito is.
        /// </summary>
        Cantera,
        Acopio,
        Planta,
    }
}
