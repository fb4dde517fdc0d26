using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Albatross.App.Licensing
{
    /// <summary>
    /// Conversión fecha ↔ cadena del casillero de la prueba de instalación.
    /// La fecha no se guarda legible: un XOR simple (no es seguridad —cualquiera
    /// con un editor hexa podría leerla—, es para que a primera vista no se vea
    /// hecho a mano).
    /// </summary>
    public static class TrialToken
    {
        private static readonly byte[] Key = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];

        /// <summary>Codifica una fecha (día de la marca de inicio) como cadena base64.</summary>
        public static string Codificar(DateOnly fecha)
        {
            // The date is always eight ASCII digits, so the key cycles exactly once.
            var bytes = Encoding.ASCII.GetBytes(fecha.ToString("yyyyMMdd"));
            for (var i = 0; i < bytes.Length; i++) bytes[i] ^= Key[i % Key.Length];
            return Convert.ToBase64String(bytes);
        }

        /// <summary>null si el token no es reconocible (o falta: primer uso).</summary>
        public static DateOnly? Decodificar(string? token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            try
            {
                var bytes = Convert.FromBase64String(token);
                for (var i = 0; i < bytes.Length; i++) bytes[i] ^= Key[i % Key.Length];
                // The exact format rejects anything that does not decode to eight digits forming a
                // real date, so that slot reads as empty.
                return DateOnly.TryParseExact(Encoding.ASCII.GetString(bytes), "yyyyMMdd",
                    null, System.Globalization.DateTimeStyles.None, out var fecha) ? fecha : null;
            }
            catch (FormatException) { return null; }
        }
    }

    /// <summary>Casillero registro (HKCU\Software\MirerelPesaje) con la marca de inicio.</summary>
    public sealed class RegistryTrialSlot : ITrialSlot
    {
        private readonly string _valueName;
        private const string SubKey = @"Software\MirerelPesaje";

        public RegistryTrialSlot(string valueName = "st") => _valueName = valueName;

        public DateOnly? Leer()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(SubKey);
                // A missing subkey or a non-string value reads as no mark rather than an error.
                return TrialToken.Decodificar(key?.GetValue(_valueName) as string);
            }
            catch { return null; }
        }

        public void Escribir(DateOnly fecha)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(SubKey);
                key.SetValue(_valueName, TrialToken.Codificar(fecha));
            }
            catch { /* best-effort: sin permisos queda el registro anterior */ }
        }
    }

    /// <summary>Casillero archivo (archivo oculto), espejo del registro.</summary>
    public sealed class FileTrialSlot : ITrialSlot
    {
        private readonly string _filePath;

        public FileTrialSlot(string filePath) => _filePath = filePath;

        public DateOnly? Leer()
        {
            try
            {
                if (!File.Exists(_filePath)) return null;
                // Trimming removes newlines added when the file was edited by hand, so the token
                // still decodes.
                return TrialToken.Decodificar(File.ReadAllText(_filePath).Trim());
            }
            catch { return null; }
        }

        public void Escribir(DateOnly fecha)
        {
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The file is written before the hidden attribute is set; a file that already
                // exists as hidden can make the write fail, and the catch keeps that silent.
                File.WriteAllText(_filePath, TrialToken.Codificar(fecha));
                File.SetAttributes(_filePath, FileAttributes.Hidden);
            }
            catch { }
        }
    }

    /// <summary>
    /// Inicio de la prueba de instalación (60 días). Arma la marca la primera vez y la
    /// refleja en TODOS los casilleros (registro + archivo). El mínimo de las marcas
    /// leídas es el inicio: borrar un casillero no reinicia la prueba (queda el otro,
    /// y se escribe de vuelta en ambos). Es best-effort: nunca tira excepción.
    /// </summary>
    public sealed class TrialTracker
    {
        private readonly IReadOnlyList<ITrialSlot> _slots;
        private readonly Func<DateOnly> _hoy;

        /// <param name="slots">Casilleros donde se guarda la marca de inicio.</param>
        /// <param name="hoy">Reloj inyectable (tests).</param>
        public TrialTracker(IReadOnlyList<ITrialSlot> slots, Func<DateOnly> hoy)
        {
            _slots = slots;
            _hoy = hoy;
        }

        /// <summary>
        /// Fecha de inicio de la prueba. Lee todos los casilleros, adopta el mínimo y
        /// reescribe los restantes. Siempre hay una marca: si ninguno tiene nada (primer
        /// uso absoluto, o borraron todo), arranca la prueba hoy.
        /// </summary>
        public DateOnly ObtenerInicio()
        {
            DateOnly? mejor = null;
            foreach (var slot in _slots)
            {
                var f = slot.Leer();
                // The earliest mark wins, so deleting or rewriting one slot with a later date
                // cannot restart the trial.
                if (f is { } fecha && (mejor is null || fecha < mejor)) mejor = fecha;
            }
            var inicio = mejor ?? _hoy();
            foreach (var slot in _slots)
            {
                // Every slot that disagrees is rewritten with the chosen start, so a slot that was
                // deleted or changed gets the start back.
                if (slot.Leer() != inicio) slot.Escribir(inicio);
            }
            return inicio;
        }

        /// <summary>Mínimo de todos los casilleros, o null si ninguno tiene marca — sin escribir nada (a diferencia de <see cref="ObtenerInicio"/>).</summary>
        public DateOnly? Peek()
        {
            DateOnly? mejor = null;
            foreach (var slot in _slots)
            {
                var f = slot.Leer();
                if (f is { } fecha && (mejor is null || fecha < mejor)) mejor = fecha;
            }
            return mejor;
        }

        /// <summary>Casilleros reales, en orden registro → carpeta común → carpeta del
        /// usuario → carpeta de la app.</summary>
        public static TrialTracker Predeterminado(string appFolder, Func<DateOnly> hoy)
        {
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new TrialTracker([
                new RegistryTrialSlot(),
                new FileTrialSlot(Path.Combine(common, "MirerelPesaje", ".st")),
                new FileTrialSlot(Path.Combine(local, "MirerelPesaje", ".st")),
                new FileTrialSlot(Path.Combine(appFolder, ".st")),
            ], hoy);
        }
    }

    /// <summary>
    /// Reloj antirregresión: guarda la fecha más reciente que se vio como "hoy". Si el
    /// reloj de la PC va detrás de esa marca, se usa la marca, para no aceptar un reloj
    /// hacia atrás en la verificación de la prueba ni de la licencia.
    /// </summary>
    public sealed class ClockGuard
    {
        private readonly IReadOnlyList<ITrialSlot> _slots;

        public ClockGuard(IReadOnlyList<ITrialSlot> slots) => _slots = slots;

        /// <summary>
        /// Fecha efectiva para cálculos de prueba / verificación de licencia:
        /// la más reciente entre <paramref name="hoyReal"/> y cualquier marca
        /// registrada. Escribe la marca efectiva de vuelta en todos los casilleros
        /// (best-effort) para que ningún casillero quede atrás.
        /// </summary>
        public DateOnly HoyEfectivo(DateOnly hoyReal)
        {
            DateOnly? mejor = null;
            foreach (var slot in _slots)
            {
                var f = slot.Leer();
                // The latest mark wins here, the opposite of TrialTracker, because this records
                // how far the clock has gone.
                if (f is { } fecha && (mejor is null || fecha > mejor)) mejor = fecha;
            }
            // E.g. with a mark of 10 May and a clock reading 2 May, 10 May is used; once the clock
            // passes the mark, the real date is used again.
            var efectivo = mejor is { } m && m > hoyReal ? m : hoyReal;
            foreach (var slot in _slots)
            {
                // Moving the mark forward on every call means the guard rises with normal use and
                // no slot is left behind.
                if (slot.Leer() != efectivo) slot.Escribir(efectivo);
            }
            return efectivo;
        }

        /// <summary>Casilleros reales, en el mismo orden que <see cref="TrialTracker.Predeterminado"/>:
        /// registro → carpeta común → carpeta del usuario → carpeta de la app.</summary>
        public static ClockGuard Predeterminado(string appFolder)
        {
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new ClockGuard([
                new RegistryTrialSlot("ls"),
                new FileTrialSlot(Path.Combine(common, "MirerelPesaje", ".ls")),
                new FileTrialSlot(Path.Combine(local, "MirerelPesaje", ".ls")),
                new FileTrialSlot(Path.Combine(appFolder, ".ls")),
            ]);
        }
    }
}
