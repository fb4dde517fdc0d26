using System.Collections.Generic;

namespace Albatross.App.Config;

/// <summary>
/// Claves de los campos opcionales de la plantilla de pesada, con la etiqueta que
/// se muestra en el selector (ver <see cref="Todos"/>).
/// </summary>
public static class CamposPesadaCatalogo
{
    /// <summary>Clave del campo "Patente acoplado" en la plantilla de pesada.</summary>
    public const string PatenteAcoplado = "patenteAcoplado";
    /// <summary>
    /// These keys are stored in ticket templates; renaming a value would leave saved templates
    /// pointing at a key that no longer exists.
    /// </summary>
    public const string Chofer = "chofer";
    public const string DniChofer = "dniChofer";
    public const string Cliente = "cliente";
    public const string Transportista = "transportista";
    public const string Destinatario = "destinatario";
    public const string Producto = "producto";
    public const string CosechaCalidad = "cosechaCalidad";
    public const string Ctg = "ctg";
    public const string Observaciones = "observaciones";

    /// <summary>
    /// The order of this list is the order the selector shows, which differs from the order of the
    /// constants.
    /// </summary>
    public static IReadOnlyList<CampoPesadaInfo> Todos { get; } =
    [
        new(PatenteAcoplado, "Patente acoplado"),
        new(Cliente, "Cliente"),
        new(Transportista, "Transportista"),
        new(Producto, "Producto"),
        new(Chofer, "Chofer"),
        new(DniChofer, "DNI chofer"),
        new(Destinatario, "Destinatario"),
        new(CosechaCalidad, "Cosecha / calidad"),
        new(Ctg, "N° CTG / Carta de Porte"),
        new(Observaciones, "Observaciones"),
    ];
}
