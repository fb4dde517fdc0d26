namespace Albatross.App.Config {

    /// <summary>Claves de parámetros para rótulos configurables en la UI.</summary>
    public static class TextosUiClaves {
        /// <summary>Rótulo configurable del documento.</summary>
        public const string DocumentoNombre = "DocumentoNombre";
    }
}
