using System;

namespace Albatross.Core.Licensing;

/// Evalúa qué puede hacer la app según la licencia y el reloj.
/// El reloj y los datos vienen por parámetro para que sea predecible en tests y en la pantalla.
public static class LicenseEvaluator
{
    /// <summary>
    /// Only a Valida result activates the app. A Vencida result goes straight to demo with no trial
    /// fallback, even if trial days remain.
    /// </summary>
    public static LicenseState Evaluate(LicenseCheck? check, DateOnly inicioPrueba, DateOnly hoy, int diasPrueba)
    {
        if (check is { Resultado: LicenseCheckResult.Valida } ok)
        {
            var vence = ok.Datos.Vencimiento is { } f ? $"vigente hasta el {f:dd/MM/yyyy}" : "sin vencimiento";
            return new LicenseState(LicenseStatus.Activada, $"Licencia activada — {vence}.", DiasHasta(ok.Datos.Vencimiento, hoy), ok.Datos);
        }
        if (check is { Resultado: LicenseCheckResult.Vencida } v)
            return new LicenseState(LicenseStatus.Demo,
                $"La licencia venció el {v.Datos!.Vencimiento:dd/MM/yyyy}. La app quedó en modo demo.", 0, v.Datos);

        // A start date in the future counts as zero elapsed days, so the trial never gets longer
        // than diasPrueba.
        var diasTranscurridos = Math.Max(0, hoy.DayNumber - inicioPrueba.DayNumber);
        var restantes = diasPrueba - diasTranscurridos;
        var razon = check?.Resultado switch
        {
            LicenseCheckResult.OtroEquipo     => " (hay una licencia cargada, pero es de otro equipo)",
            LicenseCheckResult.FirmaInvalida  => " (la licencia cargada no es válida)",
            LicenseCheckResult.Malformada     => " (no se pudo leer la licencia cargada)",
            _ => "",
        };
        // Example: diasPrueba 30 and 30 days elapsed gives restantes 0, which is demo, not trial.
        if (restantes > 0)
            return new LicenseState(LicenseStatus.Prueba,
                $"Modo prueba: quedan {restantes} días.{razon}", restantes);
        return new LicenseState(LicenseStatus.Demo,
            "Terminó el período de prueba. La app quedó en modo demo." + razon, 0);
    }

    private static int? DiasHasta(DateOnly? vencimiento, DateOnly hoy)
        => vencimiento is { } f ? Math.Max(0, f.DayNumber - hoy.DayNumber) : null;
}
