namespace Albatross.App.Licensing;

/// <summary>Produces the machine code that activation is bound to.</summary>
public interface IMachineFingerprint {
    /// <summary>The full fingerprint code.</summary>
    string CodigoEquipo { get; }

    /// <summary>The raw identifier sources behind the code.</summary>
    string Diagnostico { get; }
}
