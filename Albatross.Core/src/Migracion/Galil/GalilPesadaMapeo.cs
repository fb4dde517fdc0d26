using System.Globalization;
using System.Text.RegularExpressions;
using Albatross.Core.Pesaje;

namespace Albatross.Core.Migracion.Galil;

/// <summary>
/// <para>
/// Convierte una fila normalizada del Excel "Galilea Movimientos" en una <see cref="Weighing"/> lista
/// para persistir como importación.
/// </para>
/// <para>
/// <b>Reglas de importación — deliberadamente más sueltas que el servicio de pesada manual, porque se
/// está reconstruyendo historia y no operando en tiempo real:</b>
/// </para>
/// <list type="bullet">
/// <item><description>No se rechaza nada por dígito verificador, chasis, cliente ni transporte inexistentes.</description></item>
/// <item><description>Los pesos vacíos se guardan como 0; un peso que no sea un número invalida la fila.</description></item>
/// <item><description>Status: PendienteDeSalida si solo hay bruto (>0) y tara y neto son 0; Registrada en cualquier otro caso.</description></item>
/// </list>
/// </summary>
public static class GalilPesadaMapeo
{
    /// <summary>
    /// Formats are tried in order against the trimmed text with the invariant culture, so day-first
    /// input like "05/03/2024" is read as 5 March, never as May 3.
    /// </summary>
    private static readonly string[] FormatosFecha = { "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "yyyy-MM-dd" };
    /// <summary>
    /// Seconds are optional and the hour may lack a leading zero; only the time of day is kept from
    /// the parsed value.
    /// </summary>
    private static readonly string[] FormatosHora = { "HH:mm:ss", "HH:mm", "H:mm:ss", "H:mm" };

    public static ResultadoPesadaGalil Mapear(
        GalilPesadaFila fila,
        Guid userId,
        Guid? productId = null,
        string? driverName = null,
        string unidad = "kg")
    {
        if (!TryParseLong(fila.Ticket, out var ticket))
        {
            return ResultadoPesadaGalil.Invalida($"Ticket inválido o vacío (\"{fila.Ticket}\").");
        }

        if (!TryParseFechaHora(fila.Fecha, fila.Hora, out var movimiento))
        {
            return ResultadoPesadaGalil.Invalida($"Fecha/hora inválida (\"{fila.Fecha} {fila.Hora}\").");
        }

        if (!TryParseDecimal(fila.Bruto, out var bruto)
            || !TryParseDecimal(fila.Tara, out var tara)
            || !TryParseDecimal(fila.Neto, out var neto))
        {
            return ResultadoPesadaGalil.Invalida(
                $"Peso inválido (bruto \"{fila.Bruto}\", tara \"{fila.Tara}\", neto \"{fila.Neto}\").");
        }

        // A row with only a gross weight (for example bruto 12500, tara 0, neto 0) is taken as a
        // first pass still waiting for tare, so it is PendienteDeSalida; any other combination,
        // including all zeros, is Registrada.
        var status = bruto > 0m && tara == 0m && neto == 0m
            ? WeighingStatus.PendienteDeSalida
            : WeighingStatus.Registrada;

        // The composed notes are cut to 1000 characters, so labelled packing fields at the end may
        // be lost when OBSERVACION is long.
        var observaciones = Limpiar(ComponerObservaciones(fila), 1000);

        // Product and customer ids stay null here; the source text is kept only as trimmed
        // strings, each truncated to its column limit.
        var detalles = new WeighingDetails(
            EntryTime: movimiento,
            TruckPlate: Limpiar(fila.Chasis, 20),
            TrailerPlate: Limpiar(fila.Acoplado, 20),
            DriverName: Limpiar(driverName, 200),
            DriverDocument: Limpiar(fila.Chofer, 50),
            ClientId: null,
            ClientName: Limpiar(fila.Cliente, 200),
            CarrierId: null,
            CarrierName: Limpiar(fila.Transporte, 200),
            null,
            null,
            null,
            observaciones);

        // The scale name becomes the ticket origin, limited to 60 characters; a blank cell gives
        // null.
        var origen = Limpiar(fila.Balanza, 60);

        return ResultadoPesadaGalil.Ok(
            Weighing.Importada(
                ticketNumber: ticket,
                timestamp: movimiento,
                userId: userId,
                gross: bruto,
                tare: tara,
                net: neto,
                unit: unidad,
                status: status,
                details: detalles,
                scaleName: origen,
                productId: productId));
    }

    /// <summary>Combina fecha + hora en un <see cref="DateTimeOffset"/>. La hora es opcional.</summary>
    private static bool TryParseFechaHora(string? fecha, string? hora, out DateTimeOffset resultado)
    {
        // Assigned first because every early return must leave the out value set.
        resultado = default;
        if (string.IsNullOrWhiteSpace(fecha) || !DateTime.TryParseExact(
                fecha.Trim(),
                FormatosFecha,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var fechaDt))
        {
            return false;
        }

        // A missing time yields midnight of the given date rather than rejecting the row.
        var tiempo = TimeSpan.Zero;
        if (!string.IsNullOrWhiteSpace(hora))
        {
            if (!DateTime.TryParseExact(
                    hora.Trim(),
                    FormatosHora,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var horaDt))
            {
                return false;
            }

            tiempo = horaDt.TimeOfDay;
        }

        // The wall-clock time is taken as the local time of the machine running the import, so the
        // stored offset depends on that machine's time zone.
        var combinado = DateTime.SpecifyKind(fechaDt.Date + tiempo, DateTimeKind.Local);
        resultado = new DateTimeOffset(combinado);
        return true;
    }

    /// <summary>
    /// Compone las observaciones: el texto de la columna OBSERVACION más los campos de etiquetado
    /// (contenedor, bulto, cantidad de bultos, tara del contenedor, peso bruto MBV/VGM), que no tienen
    /// columna propia en el modelo y se guardan como texto para que el dato exista.
    /// </summary>
    private static string? ComponerObservaciones(GalilPesadaFila fila)
    {
        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(fila.Observaciones))
        {
            partes.Add(fila.Observaciones.Trim());
        }

        AgregarEtiquetado(partes, "Contenedor", fila.Contenedor);
        AgregarEtiquetado(partes, "ID Bulto", fila.IdBulto);
        AgregarEtiquetado(partes, "Cantidad de bultos", fila.CantidadBultos);
        AgregarEtiquetado(partes, "Tara Contenedor", fila.TaraContenedor);
        AgregarEtiquetado(partes, "Peso Bruto (MBV/VGM)", fila.PesoBrutoVgm);

        // Returns null rather than an empty string when nothing was found, so details carry no
        // empty notes.
        return partes.Count == 0 ? null : string.Join(" · ", partes);
    }

    private static void AgregarEtiquetado(List<string> partes, string etiqueta, string? valor)
    {
        if (!string.IsNullOrWhiteSpace(valor))
        {
            partes.Add($"{etiqueta}: {valor.Trim()}");
        }
    }

    private static string? Limpiar(string? valor, int max = int.MaxValue)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return null;
        }

        var limpio = valor.Trim();
        // Values are trimmed before the length check, so surrounding spaces never count toward the
        // limit.
        return limpio.Length <= max ? limpio : limpio[..max];
    }

    private static bool TryParseLong(string? valor, out long resultado)
    {
        resultado = 0L;
        // NumberStyles.Integer refuses thousands separators and decimals, so "1.234" fails as a
        // ticket.
        return !string.IsNullOrWhiteSpace(valor) && long.TryParse(valor.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out resultado);
    }

    /// <summary>Acepta punto o coma decimal; un punto antes de grupos de tres cifras ("12.500") separa miles.</summary>
    private static bool TryParseDecimal(string? valor, out decimal resultado)
    {
        resultado = 0m;
        if (string.IsNullOrWhiteSpace(valor))
        {
            // A blank weight counts as valid and leaves 0; only text that is not a number rejects
            // the row.
            return true; // vacío se tolera: best effort, queda en 0.
        }

        var normalizado = valor.Trim();
        // The invariant culture goes first, with no thousands separator, so "18000.5" keeps its
        // decimal point; "1,5", "30.000,5" and dot-grouped thousands such as "12.500" are left to
        // es-AR, where they read 1.5, 30000.5 and 12500.
        if (!Regex.IsMatch(normalizado, @"^-?[1-9]\d{0,2}(\.\d{3})+$")
            && decimal.TryParse(normalizado, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out resultado))
        {
            return true;
        }

        return decimal.TryParse(normalizado, NumberStyles.Number, new CultureInfo("es-AR"), out resultado);
    }
}
