// Ayudante de actualización de la app de pesaje. LanzadorActualizacion lo copia a una carpeta
// temporal y lo inicia con (--zip <pendiente.zip> | --carpeta <pendiente-nueva>) --destino <instalación>
// --pid <proceso de la app> --relanzar <Albatross.exe> --log <updater.log> [--manifiesto <json firmado>].
// Espera que la app termine, reemplaza la instalación con AplicadorActualizacion (que deja la anterior
// en <instalación>.bak o la restaura si algo falla) y vuelve a abrir la app.
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using Albatross.App.Licensing;
using Albatross.Core.Licensing;
using Albatross.Core.Updates;

var opciones = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2)
    opciones[args[i]] = args[i + 1];
string? Opcion(string nombre) => opciones.GetValueOrDefault("--" + nombre);

var log = Opcion("log");
void Log(string texto)
{
    var linea = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {texto}";
    Console.WriteLine(linea);
    if (log is not null) File.AppendAllText(log, linea + Environment.NewLine);
}

var zip = Opcion("zip");
var carpeta = Opcion("carpeta");
var destino = Opcion("destino");
if (destino is null || (zip is null) == (carpeta is null))
{
    Log("Uso: AlbatrossUpdater (--zip <paquete.zip> | --carpeta <carpeta>) --destino <instalación> "
        + "[--pid <id>] [--relanzar <exe>] [--log <archivo>] [--manifiesto <json>]");
    return 2;
}

// The app exits right after starting the helper; its files stay locked until it does.
if (int.TryParse(Opcion("pid"), out var pid))
{
    Log($"Esperando que termine el proceso {pid}.");
    try
    {
        using var app = Process.GetProcessById(pid);
        app.WaitForExit();
    }
    catch (ArgumentException) { /* ya terminó */ }
}

ResultadoAplicacion resultado;
if (zip is not null)
{
    Log($"Instalando el paquete {zip} en {destino}.");
    // The signed manifest that ServicioActualizaciones wrote beside the verified zip is checked
    // again here, so a package swapped after the download is not installed.
    var rechazo = Opcion("manifiesto") is { } manifiesto ? VerificarPaquete(zip, manifiesto) : null;
    resultado = rechazo is null
        ? AplicadorActualizacion.Aplicar(zip, destino)
        : new ResultadoAplicacion(false, "No se pudo instalar la actualización: " + rechazo + " No se tocó la instalación.");
}
else
{
    Log($"Instalando la carpeta {carpeta} en {destino}.");
    resultado = AplicadorActualizacion.AplicarDesdeCarpeta(carpeta!, destino);
}
Log(resultado.Mensaje);

// After a failure the previous version is back in place, unless restoring it failed too; then
// there is nothing to start and the backup is left for manual recovery.
var relanzar = Opcion("relanzar");
if (relanzar is not null)
{
    if (!File.Exists(relanzar))
        Log("No se encontró " + relanzar + "; la app no se vuelve a abrir.");
    else
    {
        try
        {
            Process.Start(new ProcessStartInfo(relanzar) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(relanzar)! });
            Log("Se abrió " + relanzar + ".");
        }
        catch (Win32Exception ex) { Log("No se pudo abrir " + relanzar + ": " + ex.Message); }
    }
}
return resultado.Ok ? 0 : 1;

// Null when the zip matches the signed manifest; otherwise the reason it is refused. A missing
// zip is left to AplicadorActualizacion, which reports it.
string? VerificarPaquete(string rutaZip, string rutaManifiesto)
{
    if (!File.Exists(rutaManifiesto))
        return "No se encontró el manifiesto firmado " + rutaManifiesto + ".";
    var m = ManifestVerifier.Verify(File.ReadAllText(rutaManifiesto), EmbeddedLicenseKey.PublicKeyBase64);
    if (m is null)
        return "El manifiesto no tiene una firma válida.";
    if (!File.Exists(rutaZip)) return null;
    using (var fs = File.OpenRead(rutaZip))
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(fs)), m.Sha256, StringComparison.OrdinalIgnoreCase))
            return $"El paquete no coincide con el hash firmado de la versión {m.Version}.";
    Log($"Paquete de la versión {m.Version} verificado contra el manifiesto firmado.");
    return null;
}
