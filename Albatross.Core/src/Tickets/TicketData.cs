/*
 * Turns a persisted weighing, with its optional product, issuer company, client and carrier, into
 * one record of ready-to-print strings, then flattens it into a placeholder map for the ticket
 * renderer. From formats every built-in value and gathers custom values through AddCustom under
 * prefixed keys. It then lays the catalog placeholders over them. ToPlaceholderValues maps the
 * fixed Spanish placeholder names onto the record's fields and applies the custom entries last, so
 * a custom entry with the same name replaces a built-in one.
 */
using System.Globalization;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.CustomFields;

namespace Albatross.Core.Tickets;

/// <summary>
/// Immutable view model of a ticket: every placeholder a template can reference.
/// Values are pre-formatted (weights with up to 2 decimals, "dd/MM/yyyy" dates, "HH:mm"
/// times) so the renderer only substitutes text.
/// </summary>
public sealed record TicketData(
    string TicketNumber,
    string Date,
    string EntryTime,
    string ExitTime,
    string BusinessName,
    string TaxId,
    string Address,
    string ScaleIdentifier,
    string TruckPlate,
    string TrailerPlate,
    string DriverName,
    string DriverDocument,
    string ClientName,
    string CarrierName,
    string ConsigneeName,
    string ProductCode,
    string ProductDescription,
    string CropOrQuality,
    string Gross,
    string Tare,
    string Net,
    string EntryWeight,
    string ExitWeight,
    string Unit,
    string CtgNumber,
    string Observations,
    string OperatorName,
    string Status,
    string AnnulmentReason,
    string CustomsCode,
    string TransitOperationPlaces,
    string ScaleCertificateNumber,
    string ScaleCertificateExpiration)
{
    /// <summary>Custom values of product/client/carrier/pesada, keyed as
    /// <c>Prefix_key</c>, plus the catalog placeholders, merged (the latter win).</summary>
    public IReadOnlyDictionary<string, string> CustomPlaceholders { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The reference number printed as the <c>Remito</c> placeholder;
    /// defaults to the ticket number.</summary>
    public string Remito { get; init; } = "";

    /// <summary>Builds the view model from a persisted weighing and its product,
    /// with weights formatted as <c>"0.##"</c> in the invariant culture. The
    /// optional company block fills the issuer placeholders (missing fields
    /// render empty).</summary>
    public static TicketData From(
        Weighing weighing,
        Product? product,
        string operatorName,
        CompanyInfo? company = null,
        Client? client = null,
        Carrier? carrier = null,
        IReadOnlyDictionary<string, string>? catalogPlaceholders = null,
        string? remito = null)
    {
        // Swapping in CompanyInfo.Empty lets the issuer fields below be read without null checks;
        // each one still falls back to "" through ??.
        company ??= CompanyInfo.Empty;
        // Keys are compared case-sensitively, so "Producto_Origen" and "producto_origen" are
        // separate placeholders.
        var custom = new Dictionary<string, string>(StringComparer.Ordinal);
        AddCustom(custom, "Producto", product?.CustomData);
        AddCustom(custom, "Cliente", client?.CustomData);
        AddCustom(custom, "Transportista", carrier?.CustomData);
        // Unlike the other sources, weighing is dereferenced directly, so it must not be null.
        AddCustom(custom, "Pesada", weighing.CustomData);
        // The catalog is applied after the four custom sources, so it wins on a clash: if
        // Producto_Origen is "A" from product data and "B" from the catalog, the ticket shows "B".
        if (catalogPlaceholders is not null)
            foreach (var (path, value) in catalogPlaceholders) custom[path] = value;

        // ExitTime falls back to Timestamp when ExitTimestamp is null, but EntryTime becomes ""
        // when missing. Times are converted to the machine's local zone. "0.##" with the invariant
        // culture uses a dot and no grouping: 1200 gives "1200", 1234.5 gives "1234.5" and 10.456
        // gives "10.46". Unit and operatorName are copied without a null fallback.
        return new TicketData(
            TicketNumber: weighing.TicketNumber?.ToString(CultureInfo.InvariantCulture) ?? "",
            Date: weighing.Timestamp.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            EntryTime: weighing.EntryTime?.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) ?? "",
            ExitTime: (weighing.ExitTimestamp ?? weighing.Timestamp).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
            BusinessName: company.BusinessName ?? "",
            TaxId: company.TaxId ?? "",
            Address: company.Address ?? "",
            ScaleIdentifier: company.ScaleIdentifier ?? "",
            TruckPlate: weighing.TruckPlate ?? "",
            TrailerPlate: weighing.TrailerPlate ?? "",
            DriverName: weighing.DriverName ?? "",
            DriverDocument: weighing.DriverDocument ?? "",
            ClientName: weighing.ClientName ?? "",
            CarrierName: weighing.CarrierName ?? "",
            ConsigneeName: weighing.ConsigneeName ?? "",
            ProductCode: product?.Code ?? "",
            ProductDescription: product?.Description ?? "",
            CropOrQuality: weighing.CropOrQuality ?? "",
            Gross: weighing.Gross.ToString("0.##", CultureInfo.InvariantCulture),
            Tare: weighing.Tare.ToString("0.##", CultureInfo.InvariantCulture),
            Net: weighing.Net.ToString("0.##", CultureInfo.InvariantCulture),
            EntryWeight: weighing.EntryWeight?.ToString("0.##", CultureInfo.InvariantCulture) ?? "",
            ExitWeight: weighing.ExitWeight?.ToString("0.##", CultureInfo.InvariantCulture) ?? "",
            Unit: weighing.Unit,
            CtgNumber: weighing.CtgNumber ?? "",
            Observations: weighing.Observations ?? "",
            OperatorName: operatorName,
            Status: weighing.Status.ToString(),
            AnnulmentReason: weighing.AnnulmentReason ?? "",
            CustomsCode: company.CustomsCode ?? "",
            TransitOperationPlaces: company.TransitOperationPlaces ?? "",
            ScaleCertificateNumber: company.ScaleCertificateNumber ?? "",
            ScaleCertificateExpiration: company.ScaleCertificateExpiration?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "")
        {
            // A null or empty remito falls back to the ticket number, for example 42 gives "42".
            // When the weighing has no ticket number it becomes "".
            CustomPlaceholders = custom,
            Remito = string.IsNullOrEmpty(remito) ? weighing.TicketNumber?.ToString(CultureInfo.InvariantCulture) ?? "" : remito,
        };
    }

    /// <summary>
    /// Stores each non-blank custom value as prefix + "_" + key, for example prefix "Cliente" and
    /// key "Zona" give "Cliente_Zona". A repeated key overwrites the earlier value.
    /// </summary>
    private static void AddCustom(Dictionary<string, string> target, string prefix, string? customDataJson)
    {
        // Null or whitespace JSON is skipped before the parser is called.
        if (string.IsNullOrWhiteSpace(customDataJson)) return;
        // Blank values are dropped, so those keys are absent from the map rather than present as
        // empty strings.
        foreach (var (key, value) in CustomValues.Parse(customDataJson))
            if (!string.IsNullOrWhiteSpace(value))
                target[prefix + "_" + key] = value;
    }

    /// <summary>Flat placeholder name → value map: the built-in top-level names
    /// plus <see cref="CustomPlaceholders"/>, ready for
    /// <see cref="TicketTemplateEngine.Render"/>.</summary>
    public IReadOnlyDictionary<string, string> ToPlaceholderValues()
    {
        // "Producto" carries the description and "CodigoProducto" the code. The built-in "Cliente"
        // and "Transportista" never clash with custom keys, because those always contain an
        // underscore after the prefix.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["NumeroTicket"] = TicketNumber,
            ["Remito"] = Remito,
            ["Fecha"] = Date,
            ["HoraEntrada"] = EntryTime,
            ["HoraSalida"] = ExitTime,
            ["RazonSocial"] = BusinessName,
            ["CUIT"] = TaxId,
            ["Direccion"] = Address,
            ["IdentificacionBascula"] = ScaleIdentifier,
            ["Patente"] = TruckPlate,
            ["PatenteAcoplado"] = TrailerPlate,
            ["Chofer"] = DriverName,
            ["DNIChofer"] = DriverDocument,
            ["Cliente"] = ClientName,
            ["Transportista"] = CarrierName,
            ["Destinatario"] = ConsigneeName,
            ["Producto"] = ProductDescription,
            ["CodigoProducto"] = ProductCode,
            ["CosechaCalidad"] = CropOrQuality,
            ["Bruto"] = Gross,
            ["Tara"] = Tare,
            ["Neto"] = Net,
            ["PesoEntrada"] = EntryWeight,
            ["PesoSalida"] = ExitWeight,
            ["Unidad"] = Unit,
            ["CTG"] = CtgNumber,
            ["Observaciones"] = Observations,
            ["Operador"] = OperatorName,
            ["Estado"] = Status,
            ["MotivoAnulacion"] = AnnulmentReason,
            ["CodigoAduana"] = CustomsCode,
            ["LugaresOperativosTransito"] = TransitOperationPlaces,
            ["CertificadoBalanza"] = ScaleCertificateNumber,
            ["CertificadoBalanzaVencimiento"] = ScaleCertificateExpiration,
        };
        // Custom entries are written after the built-ins, so a catalog placeholder named, for
        // example, "Remito" replaces the built-in value.
        foreach (var (path, value) in CustomPlaceholders) values[path] = value;
        // Each call builds and returns a fresh dictionary. CustomPlaceholders itself is only read.
        return values;
    }
}
