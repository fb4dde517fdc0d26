global using System;
global using System.Collections.Generic;
global using System.IO;

namespace Albatross.App.Telemetry;

/// <summary>
/// Consentimiento de envío automático de errores. El <b>default es OFF</b>.
/// <para>El archivo <b>flag</b> <c>enviar-errores.txt</c> (on/off) indica si se envían;
/// el archivo de <b>consentimiento</b> guarda qué/cuándo decidió el dueño y permite
/// preguntar una sola vez.</para>
/// </summary>
public sealed class ConfiguracionTelemetria
{
    /// <summary>
    /// The flag file decides sending; the consent file only records that the owner was asked.
    /// </summary>
    public const string FlagFileName = "enviar-errores.txt";
    public const string ConsentFileName = "errores-consentimiento.txt";

    private readonly string _dir;

    public ConfiguracionTelemetria(string datosDirectory) => _dir = datosDirectory;

    /// <summary>¿Se enviarían los errores? Solo si el flag dice afirmativo; ausente o ilegible → false.</summary>
    public bool EnvioHabilitado => LeerFlag();

    /// <summary>¿El dueño ya decidió (existe el registro de consentimiento)?</summary>
    public bool YaSeConsintio => Existe(ConsentFileName);

    /// <summary>Persiste la decisión: flag (lo lee la telemetría) + registro de consentimiento
    /// con la fecha local para la constancia. En error de E/S se ignora (se repregunta luego).</summary>
    public void Guardar(bool habilitado)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            // The flag is written before the record; if writing the record fails, the owner is
            // asked again while the flag still holds the choice.
            File.WriteAllText(Path.Combine(_dir, FlagFileName), habilitado ? "on" : "off");
            var registro = Path.Combine(_dir, ConsentFileName);
            // Example record: "on 2024-…T…+hh:mm". The round-trip "O" format keeps the local
            // offset.
            File.WriteAllText(registro, $"{(habilitado ? "on" : "off")} {DateTimeOffset.Now:O}");
        }
        catch (IOException) { /* sin persistencia: se repregunta luego */ }
    }

    private bool LeerFlag()
    {
        try
        {
            var path = Path.Combine(_dir, FlagFileName);
            if (File.Exists(path))
            {
                var valor = File.ReadAllText(path).Trim().ToLowerInvariant();
                // Matched after trim and lowercase: "Sí", " TRUE " and "1" enable sending;
                // anything else, including an empty file, disables it.
                return Array.IndexOf(Afirmativos, valor) >= 0;
            }
        }
        catch (IOException) { /* ante la duda, no enviar */ }
        return false;
    }

    private bool Existe(string archivo)
    {
        // Only existence counts; the contents of the consent record are never read here.
        try { return File.Exists(Path.Combine(_dir, archivo)); }
        catch (IOException) { return false; }
    }

    private static readonly string[] Afirmativos = ["on", "si", "sí", "true", "1", "activado"];
}
