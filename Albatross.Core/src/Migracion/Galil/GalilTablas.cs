/*
 * Builds a fixed, read-only catalog of Galil export tables. Each entry pairs a table name with its
 * key column, its Albatross destination, its expected headers and the keywords that identify its
 * file. The two header arrays below are shared by pairs of entries, so their contents apply to
 * more than one table.
 */
using System.Collections.Generic;

namespace Albatross.Core.Migracion.Galil;

/// <summary>
/// Catalogo de las tablas de Galil soportadas por la migracion. Las columnas difieren por tabla
/// (CUIT en clientes y transportistas, DNI en choferes).
/// </summary>
public static class GalilTablas
{
    /// <summary>
    /// Shared by Chasis and Acoplado, so a change here alters the expected headers of both tables;
    /// both are keyed on Matricula, its first column.
    /// </summary>
    private static readonly string[] EncabezadosVehiculo =
    [
        "Matricula", "Marca", "Modelo", "Tara", "Seguro", "Poliza", "Tipo",
        "Vencimiento Poliza", "Vencimiento Recibo", "Vencimiento R. Tecnica", "Bocina", "Info"
    ];

    /// <summary>
    /// Shared by Transporte and Cliente, which both use Nombre as their key column even though CUIT
    /// is also present.
    /// </summary>
    private static readonly string[] EncabezadosEntidad =
    [
        "Nombre", "CUIT", "Calle", "Numero", "Piso", "Departamento", "Localidad", "Codigo Postal",
        "Provincia", "Codigo Provincia", "Pais", "Tipo", "Email", "Telefono", "Fax", "Celular", "Info"
    ];

    /// <summary>
    /// In each entry the key column also appears in its header list. Only Chasis, Acoplado and
    /// Chofer set AplicaAPesaje; the rest take the record's false default. The single-column
    /// entries use one string for the table name, key and header, and several list spelling
    /// variants (underscore, space, joined) as file keywords.
    /// </summary>
    public static IReadOnlyList<GalilTabla> Todas { get; } =
    [
        new GalilTabla(
            "Chasis", "Matricula", DestinoGalil.CatalogoUsuario, EncabezadosVehiculo,
            PalabrasClaveArchivo: ["chasis"],
            AplicaAPesaje: true),
        new GalilTabla(
            "Acoplado", "Matricula", DestinoGalil.CatalogoUsuario, EncabezadosVehiculo,
            PalabrasClaveArchivo: ["acoplado"],
            AplicaAPesaje: true),
        new GalilTabla(
            "Chofer", "DNI", DestinoGalil.CatalogoUsuario,
            [
                "DNI", "Nombre", "Apellido", "Seguro", "Poliza", "Vencimiento Poliza",
                "Vencimiento Recibo", "Vencimiento Carnet", "Sancionado", "Info"
            ],
            PalabrasClaveArchivo: ["chofer"],
            AplicaAPesaje: true),
        new GalilTabla(
            "Transporte", "Nombre", DestinoGalil.Transportista, EncabezadosEntidad,
            PalabrasClaveArchivo: ["transporte", "transportista"]),
        new GalilTabla(
            "Cliente", "Nombre", DestinoGalil.Cliente, EncabezadosEntidad,
            PalabrasClaveArchivo: ["cliente"]),
        new GalilTabla(
            "Producto", "Nombre", DestinoGalil.Producto,
            ["Nombre", "Codigo", "Info"],
            PalabrasClaveArchivo: ["producto"]),
        new GalilTabla("Contenedor", "Contenedor", DestinoGalil.CatalogoUsuario, ["Contenedor"], PalabrasClaveArchivo: ["contenedor"]),
        new GalilTabla("ID Bulto", "ID Bulto", DestinoGalil.CatalogoUsuario, ["ID Bulto"], PalabrasClaveArchivo: ["id_bulto", "id bulto", "idbulto"]),
        new GalilTabla("Cantidad de bultos", "Cantidad de bultos", DestinoGalil.CatalogoUsuario, ["Cantidad de bultos"], PalabrasClaveArchivo: ["cantidad"]),
        new GalilTabla("Tara Contenedor", "Tara Contenedor", DestinoGalil.CatalogoUsuario, ["Tara Contenedor"], PalabrasClaveArchivo: ["tara_contenedor", "tara contenedor"]),
        new GalilTabla("Peso Bruto (MBV/VGM)", "Peso Bruto (MBV/VGM)", DestinoGalil.CatalogoUsuario, ["Peso Bruto (MBV/VGM)"], PalabrasClaveArchivo: ["peso_bruto", "peso bruto", "vgm", "mbv"]),
        new GalilTabla("Observaciones", "Observaciones", DestinoGalil.CatalogoUsuario, ["Observaciones"], PalabrasClaveArchivo: ["observacion"]),
    ];
}
