/*
 * Builds the tags offered to the ticket designer, each with a category, a description and a sample
 * value. There are three sources: a fixed set, tags generated from custom field definitions, and
 * tags generated from catalogs with their columns. The class is static and holds no mutable state.
 * A caller can combine any of the returned lists and pass them to SampleValues to get a
 * name-to-sample lookup for the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Pesaje.CustomFields;

namespace Albatross.Core.Tickets;

/// <summary>Describe una etiqueta disponible para el diseñador del ticket.</summary>
public sealed record PlaceholderInfo(string Name, string Category, string Description, string SampleValue);

/// <summary>Catálogo de todas las etiquetas del ticket: las fijas, las de campos personalizados y las de catálogos.</summary>
public static class TicketPlaceholderCatalog
{
    /// <summary>
    /// These category names are the group headings shown for the fixed tags and are used only by
    /// FixedPlaceholders. The custom field and catalog methods build their category text at run
    /// time instead.
    /// </summary>
    private const string CategoriaTicket = "Ticket";
    private const string CategoriaEmpresa = "Empresa";
    private const string CategoriaCamion = "Camión";
    private const string CategoriaClienteTransportista = "Cliente y transportista";
    private const string CategoriaProducto = "Producto";
    private const string CategoriaPesos = "Pesos";
    private const string CategoriaOtros = "Otros";
    private const string CategoriaExportacion = "Exportación / Aduana";

    /// <summary>Las etiquetas fijas.</summary>
    public static IReadOnlyList<PlaceholderInfo> FixedPlaceholders { get; } = new[]
    {
        new PlaceholderInfo("NumeroTicket", CategoriaTicket, "Número correlativo del ticket", "1024"),
        new PlaceholderInfo("Remito", CategoriaTicket, "Número de remito con el formato de la numeración (prefijo + ceros)", "RA-001024"),
        new PlaceholderInfo("Fecha", CategoriaTicket, "Fecha de la pesada", "19/11/2026"),
        new PlaceholderInfo("HoraEntrada", CategoriaTicket, "Hora de entrada (si se cargó)", "08:15"),
        new PlaceholderInfo("HoraSalida", CategoriaTicket, "Hora de la pesada", "08:42"),

        new PlaceholderInfo("RazonSocial", CategoriaEmpresa, "Razón social de la empresa (dato de configuración)", "Acopio Ejemplo SA"),
        new PlaceholderInfo("CUIT", CategoriaEmpresa, "CUIT de la empresa (dato de configuración)", "30-12345678-9"),
        new PlaceholderInfo("Direccion", CategoriaEmpresa, "Dirección de la empresa (dato de configuración)", "Ruta 9 Km 100, Localidad"),
        new PlaceholderInfo("IdentificacionBascula", CategoriaEmpresa, "Identificación de la báscula/balanza (dato de configuración)", "Báscula 1"),

        new PlaceholderInfo("Patente", CategoriaCamion, "Patente del camión/chasis", "AB123CD"),
        new PlaceholderInfo("PatenteAcoplado", CategoriaCamion, "Patente del acoplado", "AC456EF"),
        new PlaceholderInfo("Chofer", CategoriaCamion, "Nombre del chofer", "Juan Pérez"),
        new PlaceholderInfo("DNIChofer", CategoriaCamion, "DNI del chofer", "30123456"),

        new PlaceholderInfo("Cliente", CategoriaClienteTransportista, "Cliente (dador de la carga)", "Acopio Ejemplo SA"),
        new PlaceholderInfo("Transportista", CategoriaClienteTransportista, "Transportista", "Transportes del Sur"),
        new PlaceholderInfo("Destinatario", CategoriaClienteTransportista, "Destinatario de la carga", "Puerto San Martín"),

        new PlaceholderInfo("Producto", CategoriaProducto, "Descripción del producto", "Soja"),
        new PlaceholderInfo("CodigoProducto", CategoriaProducto, "Código (PLU) del producto", "001"),
        new PlaceholderInfo("CosechaCalidad", CategoriaProducto, "Cosecha o calidad (uso agro)", "2025/26"),

        new PlaceholderInfo("Bruto", CategoriaPesos, "Peso bruto", "42500"),
        new PlaceholderInfo("Tara", CategoriaPesos, "Peso tara", "15000"),
        new PlaceholderInfo("Neto", CategoriaPesos, "Peso neto", "27500"),
        new PlaceholderInfo("PesoEntrada", CategoriaPesos, "Peso de entrada (flujo de doble pesada)", "42500"),
        new PlaceholderInfo("PesoSalida", CategoriaPesos, "Peso de salida (flujo de doble pesada)", "15000"),
        new PlaceholderInfo("Unidad", CategoriaPesos, "Unidad de peso", "kg"),

        new PlaceholderInfo("CTG", CategoriaOtros, "N.º de CTG / Carta de Porte, si se cargó", "12345678"),
        new PlaceholderInfo("Observaciones", CategoriaOtros, "Observaciones libres", "Sin novedad"),
        new PlaceholderInfo("Operador", CategoriaOtros, "Usuario que registró la pesada", "admin"),
        new PlaceholderInfo("Estado", CategoriaOtros, "Registrada, Anulada o PendienteDeSalida", "Registrada"),
        new PlaceholderInfo("MotivoAnulacion", CategoriaOtros, "Motivo, si la pesada está anulada", ""),

        new PlaceholderInfo("CodigoAduana", CategoriaExportacion, "Código de aduana (dato de configuración)", "AR001"),
        new PlaceholderInfo("LugaresOperativosTransito", CategoriaExportacion, "Lugares Operativos Tránsito habilitados (dato de configuración)", "Depósito Fiscal X"),
        new PlaceholderInfo("CertificadoBalanza", CategoriaExportacion, "N.º del certificado de calibración/habilitación de la báscula", "CB-2026-0045"),
        new PlaceholderInfo("CertificadoBalanzaVencimiento", CategoriaExportacion, "Vencimiento del certificado de la báscula", "31/12/2026"),
    };

    /// <summary>Arma las etiquetas de los campos personalizados activos.</summary>
    public static IReadOnlyList<PlaceholderInfo> ForCustomFields(IEnumerable<CustomFieldDefinition> activeDefinitions)
    {
        // Inactive definitions are filtered out here even though the caller passes "active" ones,
        // so an unfiltered list is also accepted. Sorting by Target and then Order keeps each
        // target's fields together and in their configured order.
        var result = new List<PlaceholderInfo>();
        foreach (var definition in activeDefinitions
                     .Where(f => f.IsActive)
                     .OrderBy(f => f.Target)
                     .ThenBy(f => f.Order))
        {
            // The Target's string form becomes both the name prefix and the category. For example,
            // a Target printing "Cliente" with Key "Zona" gives the tag "Cliente_Zona" in the
            // category "Campos de Cliente".
            var targetLabel = definition.Target.ToString();
            // Every custom field gets the same sample text, "Ejemplo", because the field's type is
            // not consulted here.
            result.Add(new PlaceholderInfo(
                Name: targetLabel + "_" + definition.Key,
                Category: "Campos de " + targetLabel,
                Description: "Campo personalizado \"" + definition.Label + "\"",
                SampleValue: "Ejemplo"));
        }

        // The list keeps the sorted order and is empty when no definition is active.
        return result;
    }

    /// <summary>Arma las etiquetas de los catálogos activos: el código y cada columna.</summary>
    public static IReadOnlyList<PlaceholderInfo> ForCatalogs(IEnumerable<(Catalog Catalog, IReadOnlyList<CatalogColumn> Columns)> activeCatalogs)
    {
        var result = new List<PlaceholderInfo>();
        // Catalogs are filtered on their own IsActive flag and ordered by Order. Within each
        // catalog, the code tag is added before the column tags, so a catalog's tags stay
        // contiguous.
        foreach (var (catalog, columns) in activeCatalogs.Where(c => c.Catalog.IsActive).OrderBy(c => c.Catalog.Order))
        {
            // The code tag and all column tags of one catalog share this category, so they appear
            // grouped under the catalog name.
            var category = "Tabla \"" + catalog.Name + "\"";
            // The tag for the chosen row's code is the catalog Key with a "Catalogo_" prefix. For
            // example, Key "Silos" gives "Catalogo_Silos".
            result.Add(new PlaceholderInfo(
                Name: "Catalogo_" + catalog.Key,
                Category: category,
                Description: "Código de la fila elegida (" + catalog.CodeLabel + ")",
                SampleValue: "EJ-001"));

            // A column is skipped when it is inactive, even if its catalog is active. Column Order
            // is applied only within this catalog.
            foreach (var column in columns.Where(c => c.IsActive).OrderBy(c => c.Order))
            {
                // A column tag appends the column Key to the catalog tag. For example, catalog
                // "Silos" with column "Capacidad" gives "Catalogo_Silos_Capacidad".
                result.Add(new PlaceholderInfo(
                    Name: "Catalogo_" + catalog.Key + "_" + column.Key,
                    Category: category,
                    Description: "Columna \"" + column.Label + "\"",
                    SampleValue: "Ejemplo"));
            }
        }

        // The list is empty when no catalog is active.
        return result;
    }

    /// <summary>Devuelve un valor de ejemplo para cada nombre de etiqueta, para la vista previa.</summary>
    public static IReadOnlyDictionary<string, string> SampleValues(IEnumerable<PlaceholderInfo> placeholders)
    {
        // The comparison is ordinal, so names are case-sensitive and "Neto" and "neto" are
        // separate keys.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var placeholder in placeholders)
        {
            // Assigning through the indexer means a repeated name does not throw. The later
            // placeholder's sample replaces the earlier one, so the order in which the caller
            // concatenates lists decides which sample wins.
            result[placeholder.Name] = placeholder.SampleValue;
        }

        // An empty input yields an empty dictionary.
        return result;
    }
}
