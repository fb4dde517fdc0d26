using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Albatross.App.Licensing
{
    /// <summary>
    /// Huella LIGADA AL DISCO Y LA PLACA: serial del disco + UUID de la placa madre.
    /// Son datos de HARDWARE, no del software instalado: el nombre de la máquina, el
    /// usuario logueado o la versión de Windows cambian solos con el uso y re-atarían
    /// la licencia firmada "sin motivo".
    /// <para>
    /// Si el WMI no responde o devuelve vacío, el campo queda vacío; si no se puede leer
    /// ni el disco ni la placa, se usa el nombre del equipo.
    /// </para>
    /// </summary>
    public sealed class WmiMachineFingerprint : IMachineFingerprint
    {
        /// <summary>
        /// Lazy means the WMI queries run once per instance, on first use, and both values come
        /// from the same reading.
        /// </summary>
        private readonly Lazy<(string codigo, string diagnostico)> _valor = new(Calcular);

        public string CodigoEquipo => _valor.Value.codigo;
        public string Diagnostico => _valor.Value.diagnostico;

        private static (string codigo, string diagnostico) Calcular()
        {
            // Disco: el serial del primer disco FIJO, después el primero que responda.
            var serial = PrimerValor("SELECT SerialNumber FROM Win32_DiskDrive WHERE MediaType LIKE 'Fixed%'", "SerialNumber");
            // Some machines report no media type, so the fallback takes any disk's serial instead
            // of leaving the field empty.
            if (string.IsNullOrWhiteSpace(serial))
                serial = PrimerValor("SELECT SerialNumber FROM Win32_DiskDrive", "SerialNumber");

            // Placa madre: el UUID de firmware (SMBIOS).
            var uuid = PrimerValor("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");

            // One empty field still gives a code from the other; the labels keep a serial from
            // being confused with a UUID of the same text.
            var material = "DISK:" + serial.Trim() + "|UUID:" + uuid.Trim();

            var sb = new StringBuilder();
            sb.AppendLine($"Disco: {Mostrar(serial)}");
            sb.Append($"UUID de placa: {Mostrar(uuid)}");

            // The host name is used only when both are empty, so renaming the machine does not
            // change the code while either can be read.
            if (string.IsNullOrWhiteSpace(serial) && string.IsNullOrWhiteSpace(uuid))
            {
                // Nada del hardware se pudo leer: último recurso, el nombre del equipo,
                // declarado como tal en el diagnóstico.
                material = "HOST:" + Environment.MachineName;
                sb.Append("\n(No se pudo leer disco ni placa; se usa el nombre del equipo, menos estable.)");
            }

            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
            // Only the first 8 hash bytes are kept, giving 16 hex characters.
            var hex = Convert.ToHexString(hash, 0, 8); // 64 bits
            // Groups of four, e.g. "1A2B3C4D5E6F7A8B" becomes "1A2B-3C4D-5E6F-7A8B".
            var codigo = string.Join('-', Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
            return (codigo, sb.ToString());
        }

        private static string PrimerValor(string wql, string propiedad)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(wql);
                foreach (var objeto in searcher.Get())
                    using (objeto)
                    {
                        var valor = objeto[propiedad]?.ToString();
                        // Blank values are skipped so that an empty first row does not hide a
                        // later real one.
                        if (!string.IsNullOrWhiteSpace(valor)) return valor;
                    }
            }
            catch
            {
                // WMI ausente / permisos bloqueados: se devuelve vacío.
            }
            return "";
        }

        private static string Mostrar(string valor)
            => string.IsNullOrWhiteSpace(valor) ? "(no disponible)" : valor.Trim();
    }
}
