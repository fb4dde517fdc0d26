using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Albatross.Core.Migracion.Galil;

/// <summary>
/// Una tabla del CSV: encabezados más filas de datos.
/// </summary>
public sealed class GalilCsvTabla
{
    public GalilCsvTabla(IReadOnlyList<string> encabezados, IReadOnlyList<GalilCsvFila> filas)
    {
        Encabezados = encabezados;
        Filas = filas;
    }

    public IReadOnlyList<string> Encabezados { get; }
    public IReadOnlyList<GalilCsvFila> Filas { get; }
}

/// <summary>
/// Una fila ya separada en columnas, accesible por nombre de encabezado.
/// Los valores vacíos o solo con espacios devuelven null: un desfasaje de columnas
/// no debe pasar a ser un transportista llamado "   ".
/// </summary>
public sealed class GalilCsvFila
{
    private readonly IReadOnlyList<string> _encabezados;
    private readonly IReadOnlyList<string> _valores;

    /// <summary>
    /// numeroLinea is the record's position counting the header as 1, not the physical line: a
    /// quoted field spanning lines counts once.
    /// </summary>
    public GalilCsvFila(IReadOnlyList<string> encabezados, IReadOnlyList<string> valores, int numeroLinea)
    {
        _encabezados = encabezados;
        _valores = valores;
        NumeroLinea = numeroLinea;
    }

    /// <summary>Número del registro en el archivo, para los reportes de error.</summary>
    public int NumeroLinea { get; }

    public IReadOnlyList<string> Valores => _valores;

    /// <summary>Valor del campo por su nombre, sin distinguir mayúsculas ni espacios de más.</summary>
    public string? this[string encabezado]
    {
        get
        {
            // The first header that matches wins, so with repeated headers the later columns are
            // never reachable by name.
            for (var i = 0; i < _encabezados.Count; i++)
            {
                if (!GalilCsvReader.MismoEncabezado(_encabezados[i], encabezado)) continue;
                // Short rows do not fail: a missing trailing column reads as null, like an empty
                // value.
                if (i >= _valores.Count) return null;
                var valor = _valores[i].Trim();
                return valor.Length == 0 ? null : valor;
            }
            return null;
        }
    }

    /// <summary>Una fila en la que todas las columnas están vacías no es un registro.</summary>
    public bool EstaVacia => _valores.All(string.IsNullOrWhiteSpace);
}

/// <summary>
/// Lector de los CSV que exporta Galil.
/// </summary>
/// <remarks>
/// Separa por coma y escapa la comilla duplicándola. Un campo entre comillas puede
/// contener comas, comillas y saltos de línea -- por eso esto es un parser real y no
/// un Split.
/// </remarks>
public static class GalilCsvReader
{
    public static GalilCsvTabla LeerArchivo(string ruta)
    {
        using var stream = File.OpenRead(ruta);
        return Leer(stream);
    }

    public static GalilCsvTabla Leer(Stream stream)
    {
        // The BOM check runs first, so a UTF-8 file with BOM does not get it glued to the first
        // header; without a BOM the text is read as UTF-8.
        using var reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return Leer(reader);
    }

    public static GalilCsvTabla Leer(TextReader reader)
    {
        var registros = ParsearRegistros(reader);
        // An empty file gives a table with no headers, which matches no known layout by headers.
        if (registros.Count == 0) return new GalilCsvTabla(Array.Empty<string>(), Array.Empty<GalilCsvFila>());

        var encabezados = registros[0].Select(e => e.Trim()).ToList();
        var primeraFilaDatos = 1;

        // Algunos catálogos traen DOS cabeceras: la de nombres y, debajo, una fila con
        // los tipos de dato del esquema (`letras_numeros`, `entero`, `decimal`). Sin
        // saltearla, esa fila se importaría como un registro falso. La fila se
        // reconoce por sus valores, no por su número.
        if (registros.Count > 1 && EsFilaPlantilla(registros[1]))
            primeraFilaDatos = 2;

        var filas = new List<GalilCsvFila>();
        for (var i = primeraFilaDatos; i < registros.Count; i++)
        {
            // Line numbers keep counting skipped rows, so reports still point at the right record
            // even after the type row.
            var fila = new GalilCsvFila(encabezados, registros[i], numeroLinea: i + 1);
            // Empty rows are dropped here, so mappers never see a row like ",,,".
            if (!fila.EstaVacia) filas.Add(fila);
        }
        return new GalilCsvTabla(encabezados, filas);
    }

    public static bool MismoEncabezado(string a, string b) =>
        string.Equals(Normalizar(a), Normalizar(b), StringComparison.Ordinal);

    /// <summary>
    /// "Codigo  Postal " and "codigo postal" compare equal; accents are kept, so "Código" and
    /// "Codigo" do not.
    /// </summary>
    private static string Normalizar(string s)
    {
        var sb = new StringBuilder(s.Length);
        var previoEspacio = false;
        // Por caracter, sin distinguir mayúsculas y colapsando los espacios.
        foreach (var c in s.Trim().ToLowerInvariant())
        {
            if (char.IsWhiteSpace(c))
            {
                if (!previoEspacio) { sb.Append(' '); previoEspacio = true; }
                continue;
            }
            sb.Append(c);
            previoEspacio = false;
        }
        return sb.ToString();
    }

    private static readonly HashSet<string> TokensPlantilla = new(StringComparer.OrdinalIgnoreCase)
    {
        "letras_numeros", "alfanumerico", "alfanumérico", "entero", "decimal", "fecha"
    };

    private static bool EsFilaPlantilla(List<string> fila)
    {
        if (fila.Count == 0) return false;
        // Alcanza con el primer campo: una fila de datos de estos catálogos jamás
        // empieza con la palabra "decimal" o "entero".
        var primero = fila[0].Trim();
        return TokensPlantilla.Contains(primero);
    }

    /// <summary>
    /// Parser carácter por carácter. Devuelve todos los registros, incluida la cabecera.
    /// </summary>
    private static List<List<string>> ParsearRegistros(TextReader reader)
    {
        var registros = new List<List<string>>();
        var campo = new StringBuilder();
        var registro = new List<string>();
        var enComillas = false;
        var huboContenido = false;

        int c;
        // Quoting is honored only as a state, not only at field start: a quote in the middle of a
        // field also opens quoted mode.
        while ((c = reader.Read()) != -1)
        {
            var ch = (char)c;

            if (enComillas)
            {
                if (ch == '"')
                {
                    // A closing quote followed by another quote is the escaped form, so "a""b"
                    // yields a"b.
                    if (reader.Peek() == '"')
                    {
                        // Comilla escapada ("") -> una comilla literal.
                        reader.Read();
                        campo.Append('"');
                    }
                    else
                    {
                        enComillas = false;
                    }
                }
                else
                {
                    // Inside quotes, commas, '\r' and '\n' are kept as field text, so a field can
                    // span lines.
                    campo.Append(ch);
                }
                continue;
            }

            switch (ch)
            {
                case '\r':
                    // Se descarta: el registro termina en el \n.
                    continue;
                case '"':
                    enComillas = true;
                    huboContenido = true;
                    break;
                case ',':
                    registro.Add(campo.ToString());
                    campo.Clear();
                    huboContenido = true;
                    break;
                case '\n':
                    registro.Add(campo.ToString());
                    campo.Clear();
                    registros.Add(registro);
                    registro = new List<string>();
                    // A bare "\n" line still yields a record with one empty field; the reader
                    // later drops it as empty.
                    huboContenido = false;
                    break;
                default:
                    campo.Append(ch);
                    huboContenido = true;
                    break;
            }
        }

        // Último registro sin salto de línea final.
        if (huboContenido || campo.Length > 0 || registro.Count > 0)
        {
            registro.Add(campo.ToString());
            registros.Add(registro);
        }
        return registros;
    }
}
