/*
 * Turns a weighing ticket's raw data into a sheet ready to render. Build first decides whether the
 * ticket still awaits its exit weighing, and that choice sets the time line and the weight block.
 * It then fills the field lists through Campos and CamposAdicionales, which drop blank values and
 * trim the rest. Weights pass through Peso, which reads them with the invariant culture and writes
 * them with es-AR separators. When no options are given, the defaults are used, and their display
 * flags are copied onto the sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Albatross.Core.Tickets;

/// <summary>
/// Modelo de datos para generar la hoja de un ticket de balanza (PDF/impresión): el mismo contenido
/// en dos formatos — el predeterminado (impresora común) o el <see cref="TicketSheetStyle.Mirerel"/>
/// (cupón compacto, media hoja).
/// </summary>
public sealed record TicketSheet
{
    public required string Titulo { get; init; }
    public required string Numero { get; init; }
    public required string Fecha { get; init; }
    public required string Horario { get; init; }
    public required string Empresa { get; init; }
    /// <summary>CUIT, domicilio y báscula de la empresa, en líneas independientes (cada uno queda en su propia línea al renderizar).</summary>
    public required IReadOnlyList<string> EmpresaDetalle { get; init; }
    public required IReadOnlyList<SheetField> Vehiculo { get; init; }
    public required IReadOnlyList<SheetField> Carga { get; init; }
    public required IReadOnlyList<SheetWeight> Pesos { get; init; }
    public required string DetallePesos { get; init; }
    /// <summary>Cada placeholder personalizado con valor, como campo (etiqueta desde el diccionario de etiquetas, o la derivada del nombre del placeholder).</summary>
    public required IReadOnlyList<SheetField> Adicionales { get; init; }
    public required IReadOnlyList<SheetField> Exportacion { get; init; }
    public required string Observaciones { get; init; }
    public required string Operador { get; init; }
    public required bool Anulada { get; init; }
    public required string MotivoAnulacion { get; init; }
    public required bool MostrarFirmas { get; init; }
    public required string Leyenda { get; init; }
    public required string Pie { get; init; }
    public bool MediaHoja { get; init; }
    public TicketSheetStyle Estilo { get; init; } = TicketSheetStyle.BlancoYNegro;
    // MARK: - Construcción

    /// <summary>Crea la hoja del ticket desde sus datos (<paramref name="labels"/> = etiquetas de los campos adicionales, placeholder -> texto, ya resueltas por la capa superior).</summary>
    public static TicketSheet Build(
        TicketData d,
        TicketKind kind,
        TicketSheetOptions? options = null,
        IReadOnlyDictionary<string, string>? labels = null)
    {
        options ??= TicketSheetOptions.Predeterminadas;
        var unidad = string.IsNullOrWhiteSpace(d.Unit) ? "kg" : d.Unit;
        // An entry ticket, or any ticket whose status is exactly "PendienteDeSalida", counts as
        // still awaiting exit and shows only the entry weight and entry time.
        var fasePendienteDeSalida = kind == TicketKind.Entrada || d.Status == "PendienteDeSalida";

        // A custom title wins whenever it has non-blank text, trimmed and upper-cased, so " ticket
        // a " becomes "TICKET A". Otherwise the kind picks the title.
        var titulo = !string.IsNullOrWhiteSpace(options.Titulo)
            ? options.Titulo!.Trim().ToUpperInvariant()
            : kind switch
            {
                TicketKind.Entrada => "TICKET DE ENTRADA",
                TicketKind.Salida => "TICKET DE SALIDA",
                _ => "TICKET DE PESAJE",
            };

        var entrada = d.EntryTime;
        var salida = d.ExitTime;
        string horario;
        // Both times appear only for a finished weighing whose times differ. For example, entry
        // "08:10" and exit "09:40" give "Entrada 08:10 · Salida 09:40". Equal times fall through
        // to the single "Hora" line.
        if (!string.IsNullOrEmpty(entrada) && !string.IsNullOrEmpty(salida) && !fasePendienteDeSalida && entrada != salida)
        {
            horario = $"Entrada {entrada} · Salida {salida}";
        }
        else if (!string.IsNullOrEmpty(entrada) && fasePendienteDeSalida)
        {
            horario = $"Entrada {entrada}";
        }
        else if (!string.IsNullOrEmpty(salida))
        {
            // When there is no entry time, a pending ticket labels the exit time as its entry.
            horario = fasePendienteDeSalida ? $"Entrada {salida}" : $"Hora {salida}";
        }
        else
        {
            horario = "";
        }

        string detallePesos = "";
        List<SheetWeight> pesos;
        if (fasePendienteDeSalida)
        {
            // Falls back to the gross weight when no separate entry weight was recorded. Tare and
            // net are left out until exit.
            var brutoEntrada = d.EntryWeight.Length > 0 ? d.EntryWeight : d.Gross;
            pesos = [ new SheetWeight("PESO DE ENTRADA", Peso(brutoEntrada, unidad), Destacado: true) ];
            detallePesos = "La tara y el neto se completan en el ticket de salida.";
        }
        else
        {
            pesos =
            [
                new SheetWeight("BRUTO", Peso(d.Gross, unidad)),
                new SheetWeight("TARA", Peso(d.Tare, unidad)),
                new SheetWeight("NETO", Peso(d.Net, unidad), Destacado: true),
            ];
            // The detail line needs both weights, for example "Peso de entrada 30.000 kg · Peso de
            // salida 12.000 kg".
            if (d.EntryWeight.Length > 0 && d.ExitWeight.Length > 0)
                detallePesos = $"Peso de entrada {Peso(d.EntryWeight, unidad)} · Peso de salida {Peso(d.ExitWeight, unidad)}";
        }

        var rawProducto = d.ProductDescription;
        var rawCodigo = d.ProductCode;
        string producto;
        // Gives "Soja (S01)" when both are present, otherwise whichever one exists. An empty
        // result is later dropped by Campos.
        if (!string.IsNullOrEmpty(rawProducto) && !string.IsNullOrEmpty(rawCodigo))
            producto = $"{rawProducto} ({rawCodigo})";
        else if (!string.IsNullOrEmpty(rawProducto))
            producto = rawProducto!;
        else if (!string.IsNullOrEmpty(rawCodigo))
            producto = rawCodigo!;
        else
            producto = "";

        // Each company line is added only when it is non-empty, so the list may end up empty.
        var empresaDetalle = new List<string>();
        if (d.TaxId.Length > 0) empresaDetalle.Add($"CUIT {d.TaxId}");
        if (d.Address.Length > 0) empresaDetalle.Add(d.Address);
        if (d.ScaleIdentifier.Length > 0) empresaDetalle.Add($"Báscula: {d.ScaleIdentifier}");

        // Each field list keeps the label order given here, minus blank values. Export fields stay
        // empty unless the options ask for them.
        return new TicketSheet
        {
            Titulo = titulo,
            Numero = d.TicketNumber,
            Fecha = d.Date,
            Horario = horario,
            Empresa = d.BusinessName,
            EmpresaDetalle = empresaDetalle,
            Vehiculo = Campos(
                ("Chasis", d.TruckPlate), ("Acoplado", d.TrailerPlate), ("Chofer", d.DriverName),
                ("DNI chofer", d.DriverDocument), ("Transportista", d.CarrierName)),
            Carga = Campos(
                ("Cliente", d.ClientName), ("Destinatario", d.ConsigneeName), ("Producto", producto),
                ("Cosecha / calidad", d.CropOrQuality), ("CTG / C. de Porte", d.CtgNumber)),
            Pesos = pesos,
            DetallePesos = detallePesos,
            Adicionales = CamposAdicionales(d.CustomPlaceholders, labels),
            Exportacion = options.MostrarExportacion
                ? Campos(
                    ("Código Aduana", d.CustomsCode), ("Lugares Op. Tránsito", d.TransitOperationPlaces),
                    ("Certificado balanza", d.ScaleCertificateNumber), ("Vencimiento certificado", d.ScaleCertificateExpiration))
                : [],
            Observaciones = d.Observations,
            Operador = d.OperatorName,
            Anulada = d.Status == "Anulada",
            MotivoAnulacion = d.AnnulmentReason,
            MostrarFirmas = options.MostrarFirmas,
            Leyenda = options.Leyenda?.Trim() ?? "",
            Pie = options.MostrarPie ? PieAlbatross : "",
            Estilo = options.Estilo,
            MediaHoja = options.MediaHoja,
        };
    }

    public const string PieAlbatross = "Generado con Albatross — Mirerel Básculas";

    // Cultura es-AR para el formato de los pesos.
    private static readonly System.Globalization.CultureInfo Argentina =
        System.Globalization.CultureInfo.GetCultureInfo("es-AR");

    // MARK: - Formato de valores

    /// <summary>Número (de kilogramos, o de la unidad que sea) con separador de miles y la unidad: "12.345 kg" o, con fracciones, "12.345,5 kg".</summary>
    public static string Peso(string? valor, string unidad)
    {
        // A missing weight prints as a dash with no unit.
        if (string.IsNullOrWhiteSpace(valor)) return "—";
        // Se interpreta con la cultura invariante y se formatea con es-AR:
        // nunca con la cultura del thread.
        if (!decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
            return $"{valor} {unidad}";
        // "12345.5" with "kg" gives "12.345,5 kg", showing at most two decimals. Text that does
        // not parse, such as "n/d", is kept as "n/d kg".
        return n.ToString("#,##0.##", Argentina) + $" {unidad}";
    }

    /// <summary>
    /// Drops null or whitespace values and trims the rest, keeping the order of the arguments.
    /// </summary>
    private static List<SheetField> Campos(params (string Etiqueta, string? Valor)[] campos)
        => campos.Where(c => !string.IsNullOrWhiteSpace(c.Valor))
                 .Select(c => new SheetField(c.Etiqueta, c.Valor!.Trim())).ToList();

    /// <summary>Campos adicionales con valor, agrupados por su prefijo de tipo (Producto/Cliente/Transportista) y ordenados por placeholder.</summary>
    private static List<SheetField> CamposAdicionales(
        IReadOnlyDictionary<string, string> valores,
        IReadOnlyDictionary<string, string>? labels)
    {
        // Blank values are dropped. The rest are ranked by prefix through Orden, then by key in
        // ordinal order, so the result does not depend on the dictionary's order.
        return valores
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .OrderBy(kv => Orden(kv.Key))
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv =>
            {
                // A supplied label is used only when it exists and is non-blank. Otherwise the
                // label is derived, so "Cliente_Nombre" becomes "Nombre".
                var etiqueta = labels is not null
                               && labels.TryGetValue(kv.Key, out var lbl)
                               && !string.IsNullOrWhiteSpace(lbl)
                    ? lbl
                    : EtiquetaPorDefecto(kv.Key);
                return new SheetField(etiqueta, kv.Value.Trim());
            })
            .ToList();
    }

    /// <summary>
    /// The match is case-sensitive. Keys with none of these prefixes, including "Catalogo_" keys,
    /// get rank 3 and come last.
    /// </summary>
    private static int Orden(string key)
    {
        if (key.StartsWith("Producto_", System.StringComparison.Ordinal)) return 0;
        if (key.StartsWith("Cliente_", System.StringComparison.Ordinal)) return 1;
        if (key.StartsWith("Transportista_", System.StringComparison.Ordinal)) return 2;
        return 3;
    }

    /// <summary>"Producto_Codigo" -> "Codigo", "Cliente_Nombre" -> "Nombre", "peso_bruto" -> "Peso bruto".</summary>
    public static string EtiquetaPorDefecto(string placeholder)
    {
        var s = placeholder;
        foreach (var prefijo in new[] { "Producto_", "Cliente_", "Transportista_", "Catalogo_" })
        {
            // At most one prefix is stripped, the first that matches. "Catalogo_" is stripped here
            // even though it does not affect ordering.
            if (s.StartsWith(prefijo, System.StringComparison.Ordinal)) { s = s[prefijo.Length..]; break; }
        }
        s = s.Replace('_', ' ').Trim();
        // When nothing is left, as with "Cliente_" or "__", the placeholder is returned unchanged.
        if (s.Length == 0) return placeholder;
        // Only the first character is upper-cased and the rest is kept, so "peso_bruto" becomes
        // "Peso bruto".
        return char.ToUpper(s[0], CultureInfo.InvariantCulture) + s[1..];
    }

}
