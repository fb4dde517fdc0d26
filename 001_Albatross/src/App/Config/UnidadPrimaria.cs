namespace Albatross.App.Config {
    /// <summary>
    /// The unit quantities are primarily shown in.
    /// </summary>
    public enum UnidadPrimaria {
        Kg,
        Tonelada,
        MetroCubico,
    }
}
