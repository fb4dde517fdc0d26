namespace Albatross.App.Licensing {
    /// <summary>One place a trial start date can be loaded from and saved to.</summary>
    public interface ITrialSlot {
        /// <summary>The recorded start date, or <c>null</c> when this slot has none.</summary>
        DateOnly? Leer();

        /// <summary>Records <paramref name="fecha"/> as this slot's trial start date, replacing any existing value.</summary>
        void Escribir(DateOnly fecha);
    }
}
