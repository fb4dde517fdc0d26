using System;

namespace Albatross.Core.Licensing;

/// Registro de licencias generadas.
public sealed class LicenseRecord
{
    /// <summary>SOS que origina la licencia (trazabilidad: no se «inventan» licencias sueltas).</summary>
    public string Sos { get; set; } = "";
    public string Referencia { get; set; } = "";
    public string Cliente { get; set; } = "";
    public string RazonSocial { get; set; } = "";
    public string Estacion { get; set; } = "";
    public string CodigoEquipo { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>
    /// Unlike LicenseData, Vencimiento here is not nullable, so a perpetual license cannot be
    /// recorded with a null expiry.
    /// </summary>
    public DateOnly Emision { get; set; }
    public DateOnly Vencimiento { get; set; }
    /// <summary>
    /// New records default to the weighing module only, using its literal code.
    /// </summary>
    public string[] Modulos { get; set; } = ["pesaje"];
    public LicenseRecordStatus Estado { get; set; }
    public DateTimeOffset FechaGenerada { get; set; }

    /// Días que faltan hasta el vencimiento, a partir de la fecha dada (negativo si ya venció).
    public int DiasRestantes(DateOnly hoy) => Vencimiento.DayNumber - hoy.DayNumber;

    /// <summary>
    /// The expiry day itself still counts as valid; DiasRestantes is 0 on that day and EstaVencida
    /// is false.
    /// </summary>
    public bool EstaVencida(DateOnly hoy) => hoy > Vencimiento;
}
