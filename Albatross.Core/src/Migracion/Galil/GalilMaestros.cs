/*
 * Turns a folder of Galil CSV exports into master data that has not been saved yet. LeerCarpeta
 * reads each .csv with GalilCsvReader, and Reconocer matches the file to a GalilTablas definition.
 * Mapear then sends the table to the builder for that definition's destination: a user catalog,
 * clients, carriers or products. Every builder appends to one shared MaestrosGalilLeidos, which
 * also collects rejected rows and the names of unrecognized files. A definition can be claimed by
 * only one file, because LeerCarpeta passes its set of used names to Reconocer. Values are trimmed
 * and cut to length limits before the entity factories see them, and duplicates are rejected
 * within each file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Pesaje.CustomFields;

namespace Albatross.Core.Migracion.Galil;

/// <summary>
/// Un catálogo de usuario ya armado, con sus columnas y filas, listo para que la
/// pantalla lo muestre y el usuario lo confirme. Todavía no se guardó nada.
/// </summary>
public sealed class CatalogoImportado
{
    /// <summary>
    /// The catalog, its columns and its records are linked through Catalogo.Id, which
    /// MapearCatalogo passes to every column and record it creates.
    /// </summary>
    public required Catalog Catalogo { get; init; }
    public required IReadOnlyList<CatalogColumn> Columnas { get; init; }
    public required IReadOnlyList<CatalogRecord> Registros { get; init; }
}

/// <summary>
/// Una fila de un CSV de Galil que no se pudo importar y por qué.
/// </summary>
public sealed record FilaInvalidaGalil(string Archivo, int Linea, string Motivo);

/// <summary>Resultado de leer la carpeta de migración completa, sin guardar nada.</summary>
public sealed class MaestrosGalilLeidos
{
    public List<CatalogoImportado> Catalogos { get; } = new();
    public List<Client> Clientes { get; } = new();
    public List<Carrier> Transportistas { get; } = new();
    public List<Product> Productos { get; } = new();
    public List<FilaInvalidaGalil> FilasInvalidas { get; } = new();
    public List<string> ArchivosNoReconocidos { get; } = new();
}

/// <summary>
/// Lee la carpeta donde Galil exportó sus listas y arma todos los maestros que contiene.
/// </summary>
public static class GalilMaestros
{
    public static MaestrosGalilLeidos LeerCarpeta(string carpeta)
    {
        var resultado = new MaestrosGalilLeidos();
        // A missing folder is not an error, and the caller gets an empty result.
        if (!Directory.Exists(carpeta)) return resultado;

        // Only the folder's own .csv files are listed, not subfolders. Their order is whatever the
        // file system returns, and that order decides which file claims a definition first.
        var archivos = Directory.GetFiles(carpeta, "*.csv");
        var usadas = new HashSet<string>(StringComparer.Ordinal);

        foreach (var archivo in archivos)
        {
            GalilCsvTabla tabla;
            try { tabla = GalilCsvReader.LeerArchivo(archivo); }
            catch (IOException ex)
            {
                resultado.FilasInvalidas.Add(new FilaInvalidaGalil(Path.GetFileName(archivo), 0, $"No se pudo leer el archivo: {ex.Message}"));
                continue;
            }

            var definicion = Reconocer(archivo, tabla, usadas);
            if (definicion is null)
            {
                resultado.ArchivosNoReconocidos.Add(Path.GetFileName(archivo));
                continue;
            }

            // The definition is marked only after a match, so later files can no longer be matched
            // to it, not even by file name.
            usadas.Add(definicion.Nombre);
            Mapear(definicion, tabla, Path.GetFileName(archivo), resultado);
        }
        return resultado;
    }

    private static GalilTabla? Reconocer(string archivo, GalilCsvTabla tabla, HashSet<string> yaUsadas)
    {
        // The file name is slugged like the keywords, so "Lista-Choferes" becomes "lista
        // choferes".
        var nombreArchivo = SlugArchivo(Path.GetFileNameWithoutExtension(archivo));

        // Coinciden los encabezados?
        var porEncabezados = GalilTablas.Todas
            .Where(t => !yaUsadas.Contains(t.Nombre))
            .Where(t => MismosEncabezados(t.Encabezados, tabla.Encabezados))
            .ToList();

        // Desempate por nombre si varias comparten el mismo layout.
        if (porEncabezados.Count == 1) return porEncabezados[0];
        // When several definitions share the layout and none matches by file name, the result is
        // null, and the name-only search below is not tried.
        if (porEncabezados.Count > 1)
            return porEncabezados.FirstOrDefault(t => CoincidePorNombre(t, nombreArchivo));

        // No coinciden los encabezados: quizás el archivo trae columnas de más o de
        // menos. Se intenta entonces por nombre de archivo.
        return GalilTablas.Todas
            .Where(t => !yaUsadas.Contains(t.Nombre))
            .FirstOrDefault(t => CoincidePorNombre(t, nombreArchivo));
    }

    /// <summary>
    /// Substring match between slugs: the keyword "choferes" matches the file slug "lista
    /// choferes".
    /// </summary>
    private static bool CoincidePorNombre(GalilTabla tabla, string nombreArchivoSlug) =>
        tabla.PalabrasClaveArchivo.Any(p => nombreArchivoSlug.Contains(SlugArchivo(p), StringComparison.Ordinal));

    /// <summary>
    /// Lowercases the text and turns every character that is not a letter or digit into a space;
    /// runs of spaces are not collapsed.
    /// </summary>
    private static string SlugArchivo(string s) =>
        new(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray());

    private static bool MismosEncabezados(IReadOnlyList<string> esperados, IReadOnlyList<string> reales)
    {
        // The comparison is positional: the counts must match and each header must equal the one
        // at the same index under MismoEncabezado, so reordered columns do not match.
        if (esperados.Count != reales.Count) return false;
        for (var i = 0; i < esperados.Count; i++)
            if (!GalilCsvReader.MismoEncabezado(esperados[i], reales[i])) return false;
        return true;
    }

    private static void Mapear(GalilTabla def, GalilCsvTabla tabla, string archivo, MaestrosGalilLeidos resultado)
    {
        // A destination value with no case here leaves the file counted as recognized but adds
        // nothing to the result.
        switch (def.Destino)
        {
            case DestinoGalil.CatalogoUsuario:
                MapearCatalogo(def, tabla, archivo, resultado);
                break;
            case DestinoGalil.Cliente:
                MapearEntidades(def, tabla, archivo, resultado, esCliente: true);
                break;
            case DestinoGalil.Transportista:
                MapearEntidades(def, tabla, archivo, resultado, esCliente: false);
                break;
            case DestinoGalil.Producto:
                MapearProductos(def, tabla, archivo, resultado);
                break;
        }
    }

    private static void MapearCatalogo(GalilTabla def, GalilCsvTabla tabla, string archivo, MaestrosGalilLeidos resultado)
    {
        var catalogo = Catalog.Create(def.Nombre, def.ColumnaClave, 0, def.AplicaAPesaje);

        // Encabezados que no son la clave pasan a ser columnas personalizadas de la tabla.
        var columnas = new List<CatalogColumn>();
        // Kept parallel to columnas by index: the original header is used to read each row, while
        // the value is stored under the column's Key.
        var encabezadoDeColumna = new List<string>();
        var orden = 0;
        // Each header other than the key becomes a column, in file order. CatalogColumn.Create
        // throws ArgumentException for a blank header or one over 60 characters.
        foreach (var encabezado in tabla.Encabezados)
        {
            if (GalilCsvReader.MismoEncabezado(encabezado, def.ColumnaClave)) continue;
            columnas.Add(CatalogColumn.Create(catalogo.Id, encabezado, InferirTipo(encabezado), order: orden++));
            encabezadoDeColumna.Add(encabezado);
        }

        var registros = new List<CatalogRecord>();
        var clavesVistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var fila in tabla.Filas)
        {
            // The row indexer already trims and returns null for blank cells, so a key made only
            // of spaces ends up here as null.
            var clave = fila[def.ColumnaClave];
            if (string.IsNullOrWhiteSpace(clave))
            {
                resultado.FilasInvalidas.Add(new FilaInvalidaGalil(archivo, fila.NumeroLinea, $"Falta la clave \"{def.ColumnaClave}\"."));
                continue;
            }
            // The key is cut to CatalogRecord.MaxCodeLength before the duplicate check, so
            // CatalogRecord.Create does not reject it for length. As a result, two keys that match
            // in their first 80 characters count as repeated.
            clave = Recortar(clave, CatalogRecord.MaxCodeLength);
            // The check ignores case: "A1" after "a1" is reported as a repeated key.
            if (!clavesVistas.Add(clave))
            {
                resultado.FilasInvalidas.Add(new FilaInvalidaGalil(archivo, fila.NumeroLinea, $"Clave repetida \"{clave}\" en el mismo archivo."));
                continue;
            }

            var valores = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var i = 0; i < columnas.Count; i++)
            {
                var valor = fila[encabezadoDeColumna[i]];
                // Empty cells are left out of the serialized values instead of being stored as
                // empty strings.
                if (!string.IsNullOrWhiteSpace(valor))
                    valores[columnas[i].Key] = valor;
            }
            var customData = CustomValues.Serialize(valores);
            registros.Add(CatalogRecord.Create(catalogo.Id, clave, customData));
        }

        resultado.Catalogos.Add(new CatalogoImportado
        {
            Catalogo = catalogo,
            Columnas = columnas,
            Registros = registros
        });
    }

    /// <summary>
    /// Tipo de la columna según su encabezado. Lo que no se reconoce queda como texto.
    /// </summary>
    private static CustomFieldType InferirTipo(string encabezado)
    {
        var normalizado = encabezado.Trim().ToLowerInvariant();
        // The date test runs first, so "Fecha de peso" becomes Fecha, not Numero. "Peso bruto"
        // gives Numero, while "tara" has to match the whole header.
        if (normalizado.Contains("vencimiento") || normalizado.StartsWith("fecha"))
            return CustomFieldType.Fecha;
        if (normalizado == "tara" || normalizado.Contains("peso") || normalizado.Contains("cantidad"))
            return CustomFieldType.Numero;
        if (normalizado == "sancionado" || normalizado == "bocina")
            return CustomFieldType.Booleano;
        return CustomFieldType.Texto;
    }

    private static void MapearEntidades(GalilTabla def, GalilCsvTabla tabla, string archivo, MaestrosGalilLeidos resultado, bool esCliente)
    {
        // Names are compared after trimming and cutting to 200 characters, ignoring case.
        var nombresVistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var fila in tabla.Filas)
        {
            var nombre = fila["Nombre"];
            if (string.IsNullOrWhiteSpace(nombre))
            {
                resultado.FilasInvalidas.Add(new FilaInvalidaGalil(archivo, fila.NumeroLinea, "Falta el Nombre."));
                continue;
            }
            nombre = Recortar(nombre, 200);
            if (!nombresVistos.Add(nombre))
            {
                resultado.FilasInvalidas.Add(new FilaInvalidaGalil(archivo, fila.NumeroLinea, $"Nombre repetido \"{nombre}\" en el mismo archivo."));
                continue;
            }

            // Recortar gives null for a missing or blank CUIT or address, and that null is what
            // Create receives.
            var cuit = Recortar(fila["CUIT"], 20);
            var direccion = Recortar(ComponerDireccion(fila), 300);
            var customData = ExtrasEntidad(fila);

            if (esCliente)
            {
                var c = Client.Create(nombre, cuit, direccion);
                c.SetCustomData(customData);
                resultado.Clientes.Add(c);
            }
            else
            {
                var t = Carrier.Create(nombre, cuit, direccion);
                t.SetCustomData(customData);
                resultado.Transportistas.Add(t);
            }
        }
    }

    private static string? ComponerDireccion(GalilCsvFila fila)
    {
        var calle = string.Join(" ", new[] { fila["Calle"], fila["Numero"] }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var piso = fila["Piso"];
        var depto = fila["Departamento"];
        // Blank parts are dropped together with their separators: Calle "A", Numero "10", Piso "3"
        // and Localidad "B" give "A 10, Piso 3, B". With no part filled in, the method returns
        // null.
        var partes = new[] { calle, piso is null ? null : $"Piso {piso}", depto is null ? null : $"Depto {depto}", fila["Localidad"], fila["Codigo Postal"], fila["Provincia"], fila["Pais"] };
        var resultado = string.Join(", ", partes.Where(s => !string.IsNullOrWhiteSpace(s)));
        return resultado.Length == 0 ? null : resultado;
    }

    /// <summary>
    /// Only filled-in contact fields are stored, under fixed lowercase keys, whatever the spelling
    /// of the CSV header that the indexer matched.
    /// </summary>
    private static string? ExtrasEntidad(GalilCsvFila fila)
    {
        var valores = new Dictionary<string, string>(StringComparer.Ordinal);
        AgregarSiHay(valores, "email", fila["Email"]);
        AgregarSiHay(valores, "telefono", fila["Telefono"]);
        AgregarSiHay(valores, "celular", fila["Celular"]);
        AgregarSiHay(valores, "fax", fila["Fax"]);
        AgregarSiHay(valores, "tipo", fila["Tipo"]);
        AgregarSiHay(valores, "info", fila["Info"]);
        return CustomValues.Serialize(valores);
    }

    private static void MapearProductos(GalilTabla def, GalilCsvTabla tabla, string archivo, MaestrosGalilLeidos resultado)
    {
        var codigosVistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var fila in tabla.Filas)
        {
            var nombre = fila["Nombre"];
            if (string.IsNullOrWhiteSpace(nombre))
            {
                resultado.FilasInvalidas.Add(new FilaInvalidaGalil(archivo, fila.NumeroLinea, "Falta el Nombre del producto."));
                continue;
            }
            // Without a Codigo, the name is used as the code, and uniqueness is checked on that
            // code ignoring case. So two uncoded products with the same name collide.
            var codigo = Recortar(fila["Codigo"] ?? nombre, 80);
            if (!codigosVistos.Add(codigo))
            {
                resultado.FilasInvalidas.Add(new FilaInvalidaGalil(archivo, fila.NumeroLinea, $"Código de producto repetido \"{codigo}\" en el mismo archivo."));
                continue;
            }
            // The name is not blank at this point, so Recortar cannot return null here. Every
            // product is created with "kg".
            var producto = Product.Create(codigo, Recortar(nombre, 200)!, "kg");
            producto.SetCustomData(ExtrasProducto(fila));
            resultado.Productos.Add(producto);
        }
    }

    private static string? ExtrasProducto(GalilCsvFila fila)
    {
        var valores = new Dictionary<string, string>(StringComparer.Ordinal);
        AgregarSiHay(valores, "info", fila["Info"]);
        return CustomValues.Serialize(valores);
    }

    private static void AgregarSiHay(Dictionary<string, string> dict, string clave, string? valor)
    {
        // The value is stored as given; values that come from rows are already trimmed by the
        // indexer.
        if (!string.IsNullOrWhiteSpace(valor)) dict[clave] = valor;
    }

    private static string? Recortar(string? valor, int max)
    {
        // A blank or null input gives null. Otherwise the value is trimmed, then truncated: with
        // max 80, an 85-character trimmed value keeps its first 80 characters.
        if (string.IsNullOrWhiteSpace(valor)) return null;
        var limpio = valor.Trim();
        return limpio.Length <= max ? limpio : limpio[..max];
    }
}
