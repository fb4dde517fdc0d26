using System.Globalization;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Albatross.App.Company;
using Albatross.App.Config;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Core.Tickets;
using Albatross.Data;

namespace Albatross.App.Printing;

/// <summary>
/// Documentos de un ticket: los datos, su plantilla y los archivos que se guardan
/// para poder reimprimirlo o generarlo más tarde.
/// </summary>
public static class TicketDocuments
{
    public const string PdfFolder = "tickets-pdf";
    public const string ReimpresionesFolder = "reimpresiones";
    public const string TemplatesFolder = "templates";

    /// <summary>Nombre del archivo de un ticket, por su número de emisión.</summary>
    public static string NombreArchivo(Weighing weighing, string extension) =>
        $"ticket-{weighing.TicketNumber?.ToString(CultureInfo.InvariantCulture) ?? weighing.Id.ToString("N")[..8]}.{extension}";

    /// <summary>
    /// Genera y guarda el texto de un ticket con la plantilla de entrada o de salida.
    /// </summary>
    public static async Task<string> GuardarTextoAsync(PesajeDbContext db, Weighing weighing,
                                                       string operatorName, string settingsDirectory,
                                                       string templateFileName)
    {
        var company = CompanyInfoStore.Load(settingsDirectory);
        var data = await DataAsync(db, weighing, operatorName, company,
            RemitoDe(settingsDirectory, weighing));

        var templatePath = Path.Combine(settingsDirectory, TemplatesFolder, templateFileName);
        // A missing template renders from an empty string rather than failing, so the saved file
        // may come out empty.
        var template = File.Exists(templatePath) ? await File.ReadAllTextAsync(templatePath) : String.Empty;
        var text = TicketTemplateEngine.Render(template, data.ToPlaceholderValues());

        var folder = Path.Combine(settingsDirectory, ReimpresionesFolder);
        // Saving under the same file name overwrites any earlier copy of this ticket, so the
        // reprint folder keeps only the latest text.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, NombreArchivo(weighing, "txt"));
        await File.WriteAllTextAsync(path, text);
        return path;
    }

    /// <summary>Datos del ticket, incluidos producto, cliente y empresa de transporte.</summary>
    public static async Task<TicketData> DataAsync(PesajeDbContext db, Weighing weighing,
                                                   string? operatorName, CompanyInfo? company,
                                                   string? remito = null)
    {
        // Product, client and carrier that are unset or no longer exist are passed as null, not as
        // errors.
        var product = weighing.ProductId is { } productId
            ? await db.Products.FirstOrDefaultAsync(p => p.Id == productId) : null;
        var client = weighing.ClientId is { } clientId
            ? await db.Clients.FirstOrDefaultAsync(c => c.Id == clientId) : null;
        var carrier = weighing.CarrierId is { } carrierId
            ? await db.Carriers.FirstOrDefaultAsync(c => c.Id == carrierId) : null;
        return TicketData.From(weighing, product, operatorName, company, client, carrier,
            await CatalogPlaceholdersAsync(db, weighing), remito);
    }

    /// <summary>El remito que le tocó al ticket.</summary>
    private static string RemitoDe(string? settingsDirectory, Weighing weighing) =>
        NumeracionStore.Load(settingsDirectory!).Formatear(weighing.TicketNumber);

    /// <summary>
    /// Los registros de catálogo del pesaje, en clave y en campo, para poder
    /// imprimir los datos de la opción elegida en cada columna.
    /// </summary>
    public static async Task<Dictionary<string, string>> CatalogPlaceholdersAsync(PesajeDbContext db,
                                                                                  Weighing weighing)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Catalog data maps a catalog key to the selected record id; values that are not GUIDs or
        // point to deleted records are skipped silently.
        var values = CustomValues.Parse(weighing.CatalogData);
        if (values.Count == 0)
        {
            return result;
        }

        foreach (var (catalogKey, raw) in values)
        {
            if (!Guid.TryParse(raw, out var recordId))
            {
                continue;
            }

            var record = await db.CatalogRecords.FirstOrDefaultAsync(r => r.Id == recordId);
            if (record is null)
            {
                continue;
            }

            // Keys are "Catalogo_<key>" for the record code and "Catalogo_<key>_<column>" for each
            // column, matching the names LabelsAsync produces.
            result["Catalogo_" + catalogKey] = record.Code;
            var recordValues = CustomValues.Parse(record.CustomData);
            // One column query per selected record; blank column values are left out so their
            // placeholders stay unfilled.
            var columns = await db.CatalogColumns.Where(c => c.CatalogId == record.CatalogId)
                                                 .ToListAsync();
            foreach (var column in columns)
            {
                if (recordValues.TryGetValue(column.Key, out var value) && !String.IsNullOrWhiteSpace(value))
                {
                    result["Catalogo_" + catalogKey + "_" + column.Key] = value;
                }
            }
        }

        return result;
    }

    /// <summary>Los nombres bajo los que aparecen los datos de campos y catálogos.</summary>
    public static async Task<Dictionary<string, string>> LabelsAsync(PesajeDbContext db)
    {
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        var fields = await db.CustomFieldDefinitions.ToListAsync();
        foreach (var field in fields)
        {
            // Keys use the field's target and key, e.g. target "Client" with key "rut" gives
            // "Client_rut". A repeated key keeps the last label.
            labels[$"{field.Target}_{field.Key}"] = field.Label;
        }

        var catalogs = await db.Catalogs.ToListAsync();
        var columns = await db.CatalogColumns.ToListAsync();
        foreach (var catalog in catalogs)
        {
            labels["Catalogo_" + catalog.Key] = catalog.Name;
            foreach (var column in columns.Where(c => c.CatalogId == catalog.Id))
            {
                // Column labels join catalog name and column label, e.g. "Cereales — Humedad".
                labels["Catalogo_" + catalog.Key + "_" + column.Key] =
                    catalog.Name + " — " + column.Label;
            }
        }

        return labels;
    }

    /// <summary>
    /// A closed double weighing (entry and exit weights) prints as Salida, an entry still waiting
    /// for its exit (only the entry weight) as Entrada, and a single weighing as Pesada; null as Entrada.
    /// </summary>
    public static TicketKind KindOf(Weighing weighing) => weighing is null ? TicketKind.Entrada
        : weighing.ExitWeight.HasValue ? TicketKind.Salida
        : weighing.EntryWeight.HasValue ? TicketKind.Entrada
        : TicketKind.Pesada;

    /// <summary>Hoja A4 del ticket, con su logo.</summary>
    public static async Task<(TicketSheet Sheet, string? LogoPath)> SheetAsync(PesajeDbContext db,
                                                                               Weighing weighing,
                                                                               string? operatorName,
                                                                               string? settingsDirectory,
                                                                               TicketKind? kind = null)
    {
        var company = CompanyInfoStore.Load(settingsDirectory!);
        var data = await DataAsync(db, weighing, operatorName, company,
            RemitoDe(settingsDirectory, weighing));
        var options = PrinterSettingsStore.Load(settingsDirectory!).A4;
        // The kind given by the caller overrides the one derived from the weighing status.
        var sheet = TicketSheet.Build(data, kind ?? KindOf(weighing), options, await LabelsAsync(db));
        return (sheet, CompanyLogo.FullPath(settingsDirectory!, company));
    }

    /// <summary>Guarda el PDF de un ticket y devuelve su ruta.</summary>
    public static string SavePdf(string? settingsDirectory, TicketSheet sheet,
                                 string? logoPath, string fileName)
    {
        var folder = Path.Combine(settingsDirectory!, PdfFolder);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        // Replaces any existing PDF with the same name.
        File.WriteAllBytes(path, A4TicketRenderer.CrearPdf(sheet, logoPath));
        return path;
    }
}
