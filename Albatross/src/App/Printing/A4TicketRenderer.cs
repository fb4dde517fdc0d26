using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Albatross.Core.Tickets;
using Docnet.Core;
using Docnet.Core.Models;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace Albatross.App.Printing;

/// <summary>
/// Renderiza un ticket en una <em>hoja A4 vertical</em> (595,28 × 841,89 pt), o en la mitad superior
/// de la hoja cuando el ticket trae <see cref="TicketSheet.MediaHoja"/>. La hoja lleva un encabezado con
/// el logo, los datos de la empresa y un rótulo redondeado con el título + número; secciones
/// <b>Vehículo / Carga</b> en dos columnas; <b>Pesos</b> destacados; <b>Datos adicionales</b> y
/// <b>Exportación / Aduana</b>; Observaciones; firmas y un pie.
/// <para>Dos paletas: a color (azul/rojo) y <b>blanco y negro</b>. En blanco y negro los pesos
/// destacados no se rellenan: van con un filete negro más grueso.</para>
/// <para>El <see cref="DrawingVisual"/> (vista previa e impresión) es la misma página del PDF, rasterizada,
/// así el ajuste de líneas coincide en pantalla y en papel. Los textos largos se ajustan:
/// líneas partidas para los párrafos y <c>…</c> cuando un valor no entra en una sola línea.</para>
/// </summary>
public static class A4TicketRenderer
{
    /// <summary>Paleta corporativa (RGB #004773 / #ED3237).</summary>
    static readonly Paleta PaletaColor = new(
        XColor.FromArgb(0x00, 0x47, 0x73), XColor.FromArgb(0xED, 0x32, 0x37),
        XColor.FromArgb(0x60, 0x60, 0x62), XColor.FromArgb(0xBD, 0xBF, 0xC1),
        XColor.FromArgb(0xF3, 0xF5, 0xF7), XColor.FromArgb(0x1E, 0x1E, 0x20),
        true, XColor.FromArgb(0x46, 0xED, 0x32, 0x37));

    /// <summary>
    /// Paleta en blanco y negro: contraste fuerte y sin cajas rellenas. Los destacados
    /// ("Pesos efectuados") se marcan con filetes negros más gruesos en lugar de un relleno.
    /// </summary>
    static readonly Paleta PaletaBlancoYNegro = new(
        XColor.FromArgb(0x00, 0x00, 0x00), XColor.FromArgb(0x00, 0x00, 0x00),
        XColor.FromArgb(0x44, 0x44, 0x44), XColor.FromArgb(0x88, 0x88, 0x88),
        XColor.FromArgb(0xFF, 0xFF, 0xFF), XColor.FromArgb(0x00, 0x00, 0x00),
        false, XColor.FromArgb(0x3C, 0x00, 0x00, 0x00));

    public const double AnchoA4 = 595.28, AltoA4 = 841.89;
    const double Margen = 36, Ancho = AnchoA4 - 2 * Margen;

    /// <summary>Fuente del ticket, la misma en la vista previa y en la impresión.</summary>
    const string Fuente = "Arial";

    /// <summary>Alto de una fila de campos en la hoja completa.</summary>
    const double Fila = 17;

    /// <summary>Largo del ticket en medio formato: la mitad superior de la hoja A4.</summary>
    public const double AltoMediaHoja = AltoA4 / 2;
    /// <summary>Margen lateral del medio formato, más estrecho para que los campos entren en una línea.</summary>
    const double MargenMh = 28, AnchoMh = AnchoA4 - 2 * MargenMh;
    /// <summary>Alto de una fila de campos en medio formato.</summary>
    const double FilaMh = 12.5;

    static Paleta PaletaDe(TicketSheet h) =>
        h.Estilo == TicketSheetStyle.Color ? PaletaColor : PaletaBlancoYNegro;

    /// <summary>Renderiza la hoja a un PDF de una página.</summary>
    public static byte[] CrearPdf(TicketSheet hoja, string? logoPath)
    {
        using var doc = new PdfDocument();
        // Document title, for example "Ticket de pesaje N° 123" from a title in capitals.
        doc.Info.Title = $"{Capitalizar(hoja.Titulo)} N° {hoja.Numero}";
        // Programa generador que figura en las propiedades del documento.
        doc.Info.Creator = "Generado con Albatross — Mirerel Básculas";
        var page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        using (var gfx = XGraphics.FromPdfPage(page))
            Dibujar(gfx, hoja, logoPath);
        using var ms = new MemoryStream();
        // The document is saved to memory and returned as bytes; false leaves the stream open so
        // ToArray can read it.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>
    /// Renderiza la hoja a un <see cref="DrawingVisual"/> de 595,28 × 841,89 pt (a 96 dpi), con fondo
    /// blanco, para la vista previa.
    /// </summary>
    /// <remarks>
    /// Es la página de <see cref="CrearPdf"/> rasterizada a 300 dpi con PDFium (Docnet.Core): así
    /// coinciden el ajuste de líneas, las fuentes, el logo y la paleta.
    /// </remarks>
    public static DrawingVisual CrearVisual(TicketSheet hoja, string? logoPath)
    {
        const double Dpi = 300;
        BitmapSource imagen;
        using (var doc = DocLib.Instance.GetDocReader(CrearPdf(hoja, logoPath), new PageDimensions(Dpi / 72)))
        using (var pagina = doc.GetPageReader(0))
        {
            int ancho = pagina.GetPageWidth(), alto = pagina.GetPageHeight();
            imagen = BitmapSource.Create(ancho, alto, Dpi, Dpi, PixelFormats.Bgra32, null, pagina.GetImage(), ancho * 4);
        }
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var hojaA4 = new Rect(0, 0, AnchoA4 * 96.0 / 72, AltoA4 * 96.0 / 72);
            // La hoja se pinta blanca: el visual no queda transparente.
            dc.DrawRectangle(Brushes.White, null, hojaA4);
            dc.DrawImage(imagen, hojaA4);
        }
        return visual;
    }

    /// <summary>
    /// Dibuja la hoja en el área lógica de 595,28 × 841,89 pt de <paramref name="gfx"/>. El ticket de
    /// media hoja ocupa sólo la mitad superior y deja marcada la línea de corte; la mitad inferior
    /// queda en blanco.
    /// </summary>
    public static void Dibujar(XGraphics gfx, TicketSheet h, string? logoPath)
    {
        var pal = PaletaDe(h);
        // The half-sheet ticket has its own layout and its own void stamp, so the full-page steps
        // are skipped.
        if (h.MediaHoja) { DibujarMediaHoja(gfx, pal, h, logoPath); return; }

        var y = Margen;
        y = Encabezado(gfx, pal, h, logoPath, y);

        const double wCaja = (Ancho - 12) / 2;
        // Both boxes take the height of the longer list, so Vehículo and Carga stay aligned side
        // by side.
        var alto = Math.Max(AltoSeccion(h.Vehiculo.Count), AltoSeccion(h.Carga.Count));
        // Vehicle and load boxes are left out only when both lists are empty; if just one is empty
        // it shows "Sin datos".
        if (h.Vehiculo.Count + h.Carga.Count > 0)
        {
            Seccion(gfx, pal, "VEHÍCULO", h.Vehiculo, Margen, y, wCaja, alto);
            Seccion(gfx, pal, "CARGA", h.Carga, Margen + wCaja + 12, y, wCaja, alto);
            y += alto + 14;
        }

        y = Pesos(gfx, pal, h, y);

        if (h.Adicionales.Count > 0) y = SeccionEnDosColumnas(gfx, pal, "DATOS ADICIONALES", h.Adicionales, y);
        if (h.Exportacion.Count > 0) y = SeccionEnDosColumnas(gfx, pal, "EXPORTACIÓN / ADUANA", h.Exportacion, y);
        if (h.Observaciones.Length > 0) y = Observaciones(gfx, pal, h.Observaciones, y);

        if (h.Operador.Length > 0)
        {
            gfx.DrawString("Operador: " + h.Operador, new XFont(Fuente, 8.5), new XSolidBrush(pal.Gris),
                new XPoint(Margen, y + 8));
            y += 18;
        }

        if (h.MostrarFirmas)
        {
            // Signatures go near the bottom of the page, above the legend (96 pt) or footer (64
            // pt). If the content already runs lower, they go 46 pt below it.
            var firmasY = Math.Max(y + 46, AltoA4 - Margen - (h.Leyenda.Length > 0 ? 96 : 64));
            y = Firmas(gfx, pal, firmasY);
        }

        Pie(gfx, pal, h);
        // The void stamp is drawn last so it lies over all the content, centred on the page at 96
        // pt.
        if (h.Anulada) MarcaAnulado(gfx, pal, h.MotivoAnulacion, AltoA4 / 2, 96);
    }

    static double Encabezado(XGraphics gfx, Paleta c, TicketSheet h, string? logoPath, double y)
    {
        var x = Margen;
        // — logo a la izquierda, escalado a lo alto —
        if (logoPath != null && File.Exists(logoPath))
        {
            try
            {
                using var img = XImage.FromFile(logoPath);
                // The logo is scaled to fit within 140 × 70 pt keeping its aspect ratio, and
                // centred vertically in the 82 pt header band.
                var scale = Math.Min(140d / img.PointWidth, 70d / img.PointHeight);
                var w = img.PointWidth * scale;
                var hgt = img.PointHeight * scale;
                gfx.DrawImage(img, x, y + (82 - hgt) / 2, w, hgt);
                x += w + 14;
            }
            catch (Exception) { }
        }

        // — datos de la empresa (máx 4 líneas) —
        var anchoTexto = AnchoA4 - Margen - 178 - 14 - x;
        var ty = y + 6;
        var empresa = h.Empresa.Length > 0 ? h.Empresa : "—";
        var empresaFont = new XFont(Fuente, 15, XFontStyleEx.Bold);
        gfx.DrawString(Ajustar(gfx, empresa, empresaFont, anchoTexto), empresaFont, new XSolidBrush(c.Principal),
            new XRect(x, ty, anchoTexto, 20), XStringFormats.TopLeft);
        ty += 22;
        var fuente = new XFont(Fuente, 9);
        var lineas = 0;
        foreach (var linea in h.EmpresaDetalle)
        {
            foreach (var parte in Partir(gfx, linea, fuente, anchoTexto, 2))
            {
                // At most 4 detail lines are drawn in total across all EmpresaDetalle entries,
                // each entry limited to two wrapped lines.
                if (lineas++ >= 4) break;
                gfx.DrawString(parte, fuente, new XSolidBrush(c.Gris), new XRect(x, ty, anchoTexto, 12), XStringFormats.TopLeft);
                ty += 12;
            }
        }

        // — rótulo redondeado: título + número (+ fecha y horario en la franja inferior) —
        var caja = new XRect(AnchoA4 - Margen - 178, y, 178, 82);
        XBrush txt;
        if (c.CajasLlenas)
        {
            gfx.DrawRoundedRectangle(new XSolidBrush(c.Principal), caja, new XSize(10, 10));
            txt = XBrushes.White;
        }
        else
        {
            gfx.DrawRoundedRectangle(new XPen(c.Principal, 2), caja, new XSize(10, 10));
            txt = new XSolidBrush(c.Texto);
        }
        gfx.DrawString(h.Titulo, new XFont(Fuente, 10.5, XFontStyleEx.Bold), txt,
            new XRect(caja.X, caja.Y + 9, caja.Width, 14), XStringFormats.TopCenter);
        gfx.DrawString($"N° {(h.Numero.Length > 0 ? h.Numero : "—")}", new XFont(Fuente, 21, XFontStyleEx.Bold), txt,
            new XRect(caja.X, caja.Y + 24, caja.Width, 26), XStringFormats.TopCenter);
        gfx.DrawString(h.Fecha, new XFont(Fuente, 9.5), txt, new XRect(caja.X, caja.Y + 51, caja.Width, 12), XStringFormats.TopCenter);
        if (h.Horario.Length > 0)
            gfx.DrawString(h.Horario, new XFont(Fuente, 8.5), txt,
                new XRect(caja.X, caja.Y + 64, caja.Width, 12), XStringFormats.TopCenter);

        y = y + 92;
        // línea de acento bajo el encabezado (más fina en blanco y negro)
        gfx.DrawLine(new XPen(c.Acento, c.CajasLlenas ? 2.2 : 1.6), Margen, y, AnchoA4 - Margen, y);
        return y + 14;
    }

    /// <summary>
    /// Section height: 24 pt header, 17 pt per row (at least one, for "Sin datos") and 6 pt bottom
    /// padding. Three rows give 24 + 51 + 6 = 81 pt.
    /// </summary>
    static double AltoSeccion(int filas) => 24 + Math.Max(filas, 1) * Fila + 6;

    static void Seccion(XGraphics gfx, Paleta c, string titulo, IReadOnlyList<SheetField> campos, double x, double y, double w, double alto)
    {
        Marco(gfx, c, titulo, x, y, w, alto);
        var py = y + 24;
        // The label column takes 34% of the box, at most 84 pt; the value gets the rest minus 20
        // pt of padding.
        var anchoEtiqueta = Math.Min(84, w * 0.34);
        foreach (var campo in campos)
        {
            Campo(gfx, c, campo, x + 10, py, anchoEtiqueta, w - 20 - anchoEtiqueta);
            py += Fila;
        }
        if (campos.Count == 0)
            gfx.DrawString("Sin datos", new XFont(Fuente, 9, XFontStyleEx.Italic), new XSolidBrush(c.GrisClaro),
                new XPoint(x + 10, py + 11));
    }

    static double SeccionEnDosColumnas(XGraphics gfx, Paleta c, string titulo, IReadOnlyList<SheetField> campos, double y)
    {
        // Fields alternate left and right, and the row count rounds up: 5 fields give 3 rows.
        var filasPorColumna = (campos.Count + 1) / 2;
        var alto = AltoSeccion(filasPorColumna);
        Marco(gfx, c, titulo, Margen, y, Ancho, alto);
        var wCol = (Ancho - 20) / 2;
        for (var i = 0; i < campos.Count; i++)
        {
            var col = i % 2;
            var fila = i / 2;
            var x = Margen + 10 + col * (wCol + 10);
            var fy = y + 24 + fila * Fila;
            var etiqueta = Math.Min(110, wCol * 0.45);
            Campo(gfx, c, campos[i], x, fy, etiqueta, wCol - etiqueta - 4);
        }
        return y + alto + 12;
    }

    static void Marco(XGraphics gfx, Paleta c, string titulo, double x, double y, double w, double alto)
    {
        gfx.DrawRoundedRectangle(new XPen(c.GrisClaro, 0.8), XBrushes.White, new XRect(x, y, w, alto), new XSize(8, 8));
        gfx.DrawString(titulo, new XFont(Fuente, 8.5, XFontStyleEx.Bold), new XSolidBrush(c.Principal), new XPoint(x + 10, y + 15));
        // The accent underline matches the measured title width.
        gfx.DrawLine(new XPen(c.Acento, c.CajasLlenas ? 1.2 : 0.8), x + 10, y + 18.5, x + 10 + gfx.MeasureString(titulo,
            new XFont(Fuente, 8.5, XFontStyleEx.Bold)).Width, y + 18.5);
    }

    static void Campo(XGraphics gfx, Paleta p, SheetField c, double x, double y, double anchoEtiqueta, double anchoValor)
    {
        var fEtq = new XFont(Fuente, 8.5);
        var fVal = new XFont(Fuente, 10, XFontStyleEx.Bold);
        gfx.DrawString(Ajustar(gfx, c.Label, fEtq, anchoEtiqueta - 4), fEtq, new XSolidBrush(p.Gris), new XPoint(x, y + 11));
        gfx.DrawString(Ajustar(gfx, c.Value, fVal, anchoValor), fVal, new XSolidBrush(p.Texto), new XPoint(x + anchoEtiqueta, y + 11));
    }

    static double Pesos(XGraphics gfx, Paleta c, TicketSheet h, double y)
    {
        const double altoCaja = 74;
        if (c.CajasLlenas)
            gfx.DrawRoundedRectangle(new XSolidBrush(c.Fondo), new XRect(Margen, y, Ancho, altoCaja), new XSize(10, 10));
        else
            gfx.DrawRoundedRectangle(new XPen(c.GrisClaro, 0.8), new XRect(Margen, y, Ancho, altoCaja), new XSize(10, 10));
        var n = h.Pesos.Count;
        // Weight cells split the width evenly. Math.Max avoids dividing by zero when there are no
        // weights; the background box is still drawn.
        var colW = Ancho / Math.Max(n, 1);
        for (var i = 0; i < n; i++)
        {
            var peso = h.Pesos[i];
            var celda = new XRect(Margen + i * colW, y, colW, altoCaja);
            if (peso.Destacado)
            {
                var caja = new XRect(celda.X + 8, celda.Y + 8, celda.Width - 16, celda.Height - 16);
                XBrush txt;
                if (c.CajasLlenas)
                {
                    gfx.DrawRoundedRectangle(new XSolidBrush(c.Principal), caja, new XSize(8, 8));
                    txt = XBrushes.White;
                }
                else
                {
                    gfx.DrawRoundedRectangle(new XPen(c.Principal, 2.2), caja, new XSize(8, 8));
                    txt = new XSolidBrush(c.Texto);
                }
                gfx.DrawString(peso.Label, new XFont(Fuente, 9, XFontStyleEx.Bold), txt,
                    new XRect(celda.X, celda.Y + 16, celda.Width, 12), XStringFormats.TopCenter);
                // La fuente del valor se reduce hasta que entre en la caja.
                var fValor = TamañoQueEntra(gfx, peso.Value, 24, caja.Width - 12, XFontStyleEx.Bold);
                gfx.DrawString(peso.Value, fValor, txt, new XRect(celda.X, celda.Y + 32, celda.Width, 30), XStringFormats.TopCenter);
            }
            else
            {
                gfx.DrawString(peso.Label, new XFont(Fuente, 9, XFontStyleEx.Bold), new XSolidBrush(c.Gris),
                    new XRect(celda.X, celda.Y + 16, celda.Width, 12), XStringFormats.TopCenter);
                var fValor = TamañoQueEntra(gfx, peso.Value, 19, celda.Width - 16, XFontStyleEx.Bold);
                gfx.DrawString(peso.Value, fValor, new XSolidBrush(c.Texto), new XRect(celda.X, celda.Y + 34, celda.Width, 26), XStringFormats.TopCenter);
            }
        }
        y += altoCaja + 4;
        if (h.DetallePesos.Length > 0)
        {
            gfx.DrawString(h.DetallePesos, new XFont(Fuente, 8.5), new XSolidBrush(c.Gris),
                new XRect(Margen, y, Ancho, 12), XStringFormats.TopCenter);
            y += 14;
        }
        return y + 10;
    }

    static double Observaciones(XGraphics gfx, Paleta c, string texto, double y)
    {
        var fuente = new XFont(Fuente, 9.5);
        // XTextFormatter ajusta por palabras y respeta los \n del texto.
        var formatter = new XTextFormatter(gfx);
        var anchoTexto = Ancho - 20;
        // Estimated line count: measured width over the box width, plus one per \n, kept between 1
        // and 5. The box height follows from it at 12.5 pt per line, so text beyond five lines is
        // clipped by the formatter.
        var lineas = Math.Min(5, Math.Max(1,
            (int)Math.Ceiling(gfx.MeasureString(texto, fuente).Width / anchoTexto) + texto.Count(ch => ch == '\n')));
        var altoTexto = lineas * FilaMh;
        var altoSeccion = 24 + altoTexto + 8;
        Marco(gfx, c, "OBSERVACIONES", Margen, y, Ancho, altoSeccion);
        formatter.DrawString(texto, fuente, new XSolidBrush(c.Texto), new XRect(Margen + 10, y + 24, Ancho - 20, altoTexto), XStringFormats.TopLeft);
        return y + altoSeccion + 10;
    }

    static double Firmas(XGraphics gfx, Paleta c, double y)
    {
        const double ancho = 190;
        var pen = new XPen(c.Gris, 0.7);
        var fuente = new XFont(Fuente, 8.5);
        foreach (var (x, rotulo) in new[] { (Margen + 20, "Firma y aclaración — Operador"), (AnchoA4 - Margen - 20 - ancho, "Firma y aclaración — Chofer / Transportista") })
        {
            gfx.DrawLine(pen, x, y, x + ancho, y);
            gfx.DrawString(rotulo, fuente, new XSolidBrush(c.Gris), new XRect(x, y + 4, ancho, 12), XStringFormats.TopCenter);
        }
        return y + 22;
    }

    static void Pie(XGraphics gfx, Paleta c, TicketSheet h)
    {
        // The footer baseline is at the bottom margin. The legend sits in a 32 pt box starting 44
        // pt above it, and the footer line is 10 pt above it.
        var yPie = AltoA4 - Margen;
        if (h.Leyenda.Length > 0)
        {
            var fLeyenda = new XFont(Fuente, 8, XFontStyleEx.Italic);
            var tf = new XTextFormatter(gfx) { Alignment = XParagraphAlignment.Center };
            tf.DrawString(h.Leyenda, fLeyenda, new XSolidBrush(c.Gris), new XRect(Margen, yPie - 44, Ancho, 32), XStringFormats.TopLeft);
        }
        if (h.Pie.Length > 0)
        {
            gfx.DrawLine(new XPen(c.GrisClaro, 0.5), Margen, yPie - 10, AnchoA4 - Margen, yPie - 10);
            gfx.DrawString(h.Pie, new XFont(Fuente, 7.5), new XSolidBrush(c.GrisClaro),
                new XRect(Margen, yPie - 6, Ancho, 10), XStringFormats.TopCenter);
        }
    }

    static void MarcaAnulado(XGraphics gfx, Paleta c, string motivo, double centroY, double letra)
    {
        // Con letra menor (media hoja) la marca va menos inclinada.
        var state = gfx.Save();
        var escala = letra / 96.0;
        // Tilt is -30° at full size and -15° for smaller lettering; the rotation is about the
        // stamp centre so it stays in place.
        gfx.RotateAtTransform(escala < 1 ? -15 : -30, new XPoint(AnchoA4 / 2, centroY));
        var brocha = new XSolidBrush(c.MarcaAnulado);
        gfx.DrawString("ANULADO", new XFont(Fuente, letra, XFontStyleEx.Bold), brocha,
            new XRect(0, centroY - 60 * escala, AnchoA4, 110 * escala), XStringFormats.Center);
        if (motivo.Length > 0)
            gfx.DrawString($"Motivo: {motivo}", new XFont(Fuente, 16 * Math.Max(escala, 0.8), XFontStyleEx.Bold), brocha,
                new XRect(0, centroY + 50 * escala, AnchoA4, 24), XStringFormats.Center);
        gfx.Restore(state);
    }

    /// <summary>
    /// La mitad superior de la hoja (ver <see cref="Dibujar"/>): encabezado con logo, empresa y rótulo,
    /// y debajo los datos del ticket en formato compacto. Termina con la línea de corte.
    /// </summary>
    static void DibujarMediaHoja(XGraphics gfx, Paleta c, TicketSheet h, string? logoPath)
    {
        var x = MargenMh;
        var y = 22.0;

        // — fila superior: logo + datos de la empresa (izq.) y rótulo (der.) —
        if (logoPath != null && File.Exists(logoPath))
        {
            try
            {
                using var img = XImage.FromFile(logoPath);
                // Half-sheet logo box: at most 100 × 48 pt, centred in the 54 pt header band.
                var scale = Math.Min(100d / img.PointWidth, 48d / img.PointHeight);
                var w = img.PointWidth * scale;
                var hgt = img.PointHeight * scale;
                gfx.DrawImage(img, x, y + (54 - hgt) / 2, w, hgt);
                x += w + 10;
            }
            catch (Exception) { }
        }
        var anchoF = AnchoA4 - MargenMh - 150 - 10 - x;
        var empresa = h.Empresa.Length > 0 ? h.Empresa : "—";
        var empresaFont = new XFont(Fuente, FilaMh, XFontStyleEx.Bold);
        gfx.DrawString(Ajustar(gfx, empresa, empresaFont, anchoF), empresaFont, new XSolidBrush(c.Principal),
            new XRect(x, y + 2, anchoF, 16), XStringFormats.TopLeft);
        var ty = y + 19;
        var fuente = new XFont(Fuente, 7.5);
        foreach (var linea in h.EmpresaDetalle.Take(3))
        {
            gfx.DrawString(Ajustar(gfx, linea, fuente, anchoF), fuente, new XSolidBrush(c.Gris),
                new XRect(x, ty, anchoF, 10), XStringFormats.TopLeft);
            ty += 10;
        }

        var caja = new XRect(AnchoA4 - MargenMh - 150, y, 150, 54);
        XBrush txt;
        if (c.CajasLlenas)
        {
            gfx.DrawRoundedRectangle(new XSolidBrush(c.Principal), caja, new XSize(8, 8));
            txt = XBrushes.White;
        }
        else
        {
            gfx.DrawRoundedRectangle(new XPen(c.Principal, 1.6), caja, new XSize(8, 8));
            txt = new XSolidBrush(c.Texto);
        }
        gfx.DrawString(h.Titulo, new XFont(Fuente, 8, XFontStyleEx.Bold), txt, new XRect(caja.X, caja.Y + 5, caja.Width, 11), XStringFormats.TopCenter);
        gfx.DrawString($"N° {(h.Numero.Length > 0 ? h.Numero : "—")}", new XFont(Fuente, 15, XFontStyleEx.Bold), txt,
            new XRect(caja.X, caja.Y + 16, caja.Width, 19), XStringFormats.TopCenter);
        // In half-sheet format date and time share one line, cut with "…" to fit the title box.
        var info = h.Horario.Length > 0 ? $"{h.Fecha} · {h.Horario}" : h.Fecha;
        var infoFont = new XFont(Fuente, 7);
        gfx.DrawString(Ajustar(gfx, info, infoFont, caja.Width - 8), infoFont, txt,
            new XRect(caja.X, caja.Y + 38, caja.Width, 10), XStringFormats.TopCenter);

        y += 59;
        gfx.DrawLine(new XPen(c.Acento, c.CajasLlenas ? 1.6 : 1.2), MargenMh, y, AnchoA4 - MargenMh, y);
        y += 7;

        // — Vehículo / Carga (dos columnas) —
        var totalVeh = Math.Max(h.Vehiculo.Count, h.Carga.Count);
        if (totalVeh > 0)
        {
            var wVeh = (AnchoMh - 10) / 2;
            // Half-sheet height for the vehicle and load boxes: 17 pt header, 12.5 pt per row and
            // 3 pt padding. Four rows give 17 + 50 + 3 = 70 pt.
            var altoV = Fila + totalVeh * FilaMh + 3;
            SeccionMh(gfx, c, "VEHÍCULO", h.Vehiculo, MargenMh, y, wVeh, altoV, 1);
            SeccionMh(gfx, c, "CARGA", h.Carga, MargenMh + wVeh + 10, y, wVeh, altoV, 1);
            y += altoV + 6;
        }

        // — cajas de pesos —
        const double altoCajas = 42;
        if (c.CajasLlenas)
            gfx.DrawRoundedRectangle(new XSolidBrush(c.Fondo), new XRect(MargenMh, y, AnchoMh, altoCajas), new XSize(8, 8));
        else
            gfx.DrawRoundedRectangle(new XPen(c.GrisClaro, 0.8), new XRect(MargenMh, y, AnchoMh, altoCajas), new XSize(8, 8));
        var nPesos = h.Pesos.Count;
        var colW = AnchoMh / Math.Max(nPesos, 1);
        for (var i = 0; i < nPesos; i++)
        {
            var peso = h.Pesos[i];
            var celda = new XRect(MargenMh + i * colW, y, colW, altoCajas);
            XBrush tinta = new XSolidBrush(c.Texto), sub = new XSolidBrush(c.Gris);
            if (peso.Destacado)
            {
                var cajaPeso = new XRect(celda.X + 5, celda.Y + 3, celda.Width - 10, celda.Height - 6);
                if (c.CajasLlenas)
                {
                    gfx.DrawRoundedRectangle(new XSolidBrush(c.Principal), cajaPeso, new XSize(6, 6));
                    // On a filled highlight both label and value turn white; with outlines they
                    // stay in the text colour.
                    sub = tinta = XBrushes.White;
                }
                else
                {
                    gfx.DrawRoundedRectangle(new XPen(c.Principal, 1.8), cajaPeso, new XSize(6, 6));
                    sub = tinta;
                }
            }
            gfx.DrawString(peso.Label, new XFont(Fuente, 7.5, XFontStyleEx.Bold), sub,
                new XRect(celda.X, celda.Y + 6, celda.Width, 10), XStringFormats.TopCenter);
            var fVal = TamañoQueEntra(gfx, peso.Value, peso.Destacado ? 16 : 15, celda.Width - 16, XFontStyleEx.Bold);
            gfx.DrawString(peso.Value, fVal, tinta, new XRect(celda.X, celda.Y + 16, celda.Width, 20), XStringFormats.TopCenter);
        }
        y += altoCajas + 2;
        if (h.DetallePesos.Length > 0)
        {
            gfx.DrawString(h.DetallePesos, new XFont(Fuente, 7), new XSolidBrush(c.Gris),
                new XRect(MargenMh, y, AnchoMh, 10), XStringFormats.TopCenter);
            y += 10;
        }
        y += 5;

        // Bottom of the usable area: 32 pt above the cut line are kept for the legend and footer,
        // or 20 pt for the footer alone.
        var limite = AltoMediaHoja - (h.Leyenda.Length > 0 ? 32 : 20);
        var hayNotas = h.Observaciones.Length > 0 || h.Operador.Length > 0;

        // — Adicionales + Exportación en una sección de tres columnas (Adicionales primero). Si no
        //   caben todos, se quedan los primeros y se agrega el resumen "+N datos más". —
        var restantes = h.Adicionales.Concat(h.Exportacion).ToList();
        if (restantes.Count > 0)
        {
            // Rows that fit between the current y and the limit, after reserving 14 pt for the
            // notes line and 20 pt for the section header and padding. A negative result makes
            // filas zero or less and skips the section.
            var topeFilas = (int)Math.Floor((limite - (hayNotas ? 14 : 0) - y - 20) / FilaMh);
            // filas is the row count of the three-column grid: 7 fields need
            // (7 + 2) / 3 = 3 rows, capped by the rows that fit.
            var filas = Math.Min((restantes.Count + 2) / 3, topeFilas);
            if (filas > 0)
            {
                // tope is how many fields the grid holds. When there are more, the last cell
                // becomes the "+N datos más" summary, so tope - 1 real fields are shown: 11 fields
                // with tope 9 show 8 and "+3 datos más".
                var tope = filas * 3;
                if (restantes.Count > tope)
                {
                    restantes = restantes.Take(tope - 1).ToList();
                    restantes.Add(new SheetField("…", $"+{h.Adicionales.Count + h.Exportacion.Count - tope + 1} datos más"));
                }
                // The title names whichever lists contributed fields.
                var tituloSecc = h.Adicionales.Count == 0 ? "EXPORTACIÓN / ADUANA"
                    : h.Exportacion.Count > 0 ? "DATOS ADICIONALES / ADUANA" : "DATOS ADICIONALES";
                var alturaSecc = Fila + filas * FilaMh + 3;
                SeccionMh(gfx, c, tituloSecc, restantes, MargenMh, y, AnchoMh, alturaSecc, 3);
                y += alturaSecc + 5;
            }
        }

        // — Observaciones (izq.) y operador (der.) en una línea, si caben —
        if (hayNotas && y + 10 <= limite)
        {
            var fPie = new XFont(Fuente, 7.5);
            var operador = h.Operador.Length > 0 ? $"Operador: {h.Operador}" : "";
            // The operator text is measured first so that the observations are cut with "…" before
            // they reach it; the 12 pt is the gap between the two.
            var anchoOpe = operador.Length > 0 ? gfx.MeasureString(operador, fPie).Width + 12 : 0;
            if (h.Observaciones.Length > 0)
            {
                // Line breaks become spaces because this line holds a single line of text.
                var texto = $"Observaciones: {h.Observaciones.Replace("\r", "").Replace('\n', ' ')}";
                gfx.DrawString(Ajustar(gfx, texto, fPie, AnchoMh - anchoOpe), fPie,
                    new XSolidBrush(c.Texto), new XPoint(MargenMh, y + 8));
            }
            if (operador.Length > 0)
                gfx.DrawString(operador, fPie, new XSolidBrush(c.Gris),
                    new XRect(MargenMh, y, AnchoMh, 10), XStringFormats.TopRight);
        }

        if (h.Leyenda.Length > 0)
        {
            var fLeyenda = new XFont(Fuente, 7, XFontStyleEx.Italic);
            var bruta = h.Leyenda.Replace("\r", "").Replace('\n', ' ');
            var tf = new XTextFormatter(gfx) { Alignment = XParagraphAlignment.Center };
            // The legend is limited to two measured lines and then rejoined, so XTextFormatter
            // rewraps it centred inside the 18 pt box without running into the footer.
            tf.DrawString(string.Join(" ", Partir(gfx, bruta, fLeyenda, AnchoMh, 2)), fLeyenda, new XSolidBrush(c.Gris),
                new XRect(MargenMh, AltoMediaHoja - 31, AnchoMh, 18), XStringFormats.TopLeft);
        }
        if (h.Pie.Length > 0)
            gfx.DrawString(h.Pie, new XFont(Fuente, 6.5), new XSolidBrush(c.GrisClaro),
                new XRect(MargenMh, AltoMediaHoja - 12, AnchoMh, 9), XStringFormats.TopCenter);

        // — línea de corte en la mitad de la hoja —
        var corte = new XPen(c.GrisClaro, 0.6) { DashStyle = XDashStyle.Dash };
        gfx.DrawLine(corte, 0, AltoMediaHoja, AnchoA4, AltoMediaHoja);
        var cf = new XFont(Fuente, 6);
        var cw = gfx.MeasureString("  cortar aquí  ", cf).Width;
        // A white rectangle under the label interrupts the dashed line so "cortar aquí" reads on
        // top of it.
        gfx.DrawRectangle(XBrushes.White, new XRect((AnchoA4 - cw) / 2, AltoMediaHoja - 4, cw, 8));
        gfx.DrawString("  cortar aquí  ", cf, new XSolidBrush(c.GrisClaro), new XRect(0, AltoMediaHoja - 4, AnchoA4, 8), XStringFormats.Center);

        // In half-sheet format the stamp is centred on the upper half and uses 64 pt, which also
        // lowers its tilt.
        if (h.Anulada) MarcaAnulado(gfx, c, h.MotivoAnulacion, AltoMediaHoja / 2, 64);
    }

    /// <summary>Sección de medio formato (con una o varias columnas de campos).</summary>
    static void SeccionMh(XGraphics gfx, Paleta c, string titulo, IReadOnlyList<SheetField> campos, double x, double y, double w, double alto, int columnas)
    {
        var fTit = new XFont(Fuente, 7, XFontStyleEx.Bold);
        gfx.DrawRoundedRectangle(new XPen(c.GrisClaro, 0.7), XBrushes.White, new XRect(x, y, w, alto), new XSize(6, 6));
        gfx.DrawString(titulo, fTit, new XSolidBrush(c.Principal), new XPoint(x + 8, y + 11));
        gfx.DrawLine(new XPen(c.Acento, c.CajasLlenas ? 1 : 0.7), x + 8, y + 13.5, x + 8 + gfx.MeasureString(titulo, fTit).Width, y + 13.5);

        // Rows per column round up and never drop below 1, so an empty section keeps room for "Sin
        // datos": 7 fields in 3 columns gives (7 + 2) / 3 = 3 rows.
        var filas = Math.Max((campos.Count + columnas - 1) / columnas, 1);
        var wCol = (w - 16 - (columnas - 1) * 8) / columnas;
        var anchoEtiqueta = Math.Min(columnas == 1 ? 74 : 80, wCol * (columnas == 1 ? 0.42 : 0.47));
        var fEtq = new XFont(Fuente, 7);
        var fVal = new XFont(Fuente, 8.5, XFontStyleEx.Bold);
        for (var i = 0; i < campos.Count; i++)
        {
            // Fields fill down one column before moving right, so with 3 columns and 7 fields
            // there are 3 rows and field 4 starts the second column; i % filas is the row and i /
            // filas the column.
            var fila = i % filas;
            var col = i / filas;
            var cx = x + 8 + col * (wCol + 8);
            var cy = y + 17 + fila * FilaMh;
            var campo = campos[i];
            gfx.DrawString(Ajustar(gfx, campo.Label, fEtq, anchoEtiqueta - 3), fEtq, new XSolidBrush(c.Gris), new XPoint(cx, cy + 9));
            gfx.DrawString(Ajustar(gfx, campo.Value, fVal, wCol - anchoEtiqueta), fVal, new XSolidBrush(c.Texto), new XPoint(cx + anchoEtiqueta, cy + 9));
        }
        if (campos.Count == 0)
            gfx.DrawString("Sin datos", new XFont(Fuente, 7.5, XFontStyleEx.Italic), new XSolidBrush(c.GrisClaro),
                new XPoint(x + 8, y + 26));
    }

    /// <summary>Recorta <paramref name="texto"/> con <c>…</c> hasta que entre en <paramref name="ancho"/>.</summary>
    static string Ajustar(XGraphics gfx, string texto, XFont fuente, double ancho)
    {
        // A zero or negative width returns the text unchanged, because the loop could not fit any
        // text and would cut it down to one character.
        if (ancho <= 0 || gfx.MeasureString(texto, fuente).Width <= ancho) return texto;
        var sb = texto;
        // Characters are removed one at a time until the text plus "…" fits. At least one
        // character is always kept, even when that still overflows.
        while (sb.Length > 1 && gfx.MeasureString($"{sb}…", fuente).Width > ancho)
            sb = sb[..^1];
        return sb.TrimEnd() + "…";
    }

    /// <summary>Parte <paramref name="texto"/> en líneas de hasta <paramref name="ancho"/> pt (máx. <paramref name="maxLineas"/>); excedente → última línea con "…".</summary>
    static List<string> Partir(XGraphics gfx, string texto, XFont fuente, double ancho, int maxLineas)
    {
        var lineas = new List<string>();
        var actual = "";
        // Splitting only on spaces means a \n inside a word stays in the text and is measured as
        // part of it.
        var palabras = texto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < palabras.Length; i++)
        {
            var prueba = actual.Length == 0 ? palabras[i] : $"{actual} {palabras[i]}";
            // The first word of a line is always taken, even when it is wider than the line; the
            // final Ajustar trims it.
            if (actual.Length > 0 && gfx.MeasureString(prueba, fuente).Width > ancho)
            {
                // On the last allowed line the rest of the words are joined to it and cut with
                // "…", so the result never has more than maxLineas entries.
                if (lineas.Count == maxLineas - 1)
                {
                    lineas.Add(Ajustar(gfx, string.Join(' ', new[] { actual }.Concat(palabras[i..])), fuente, ancho));
                    return lineas;
                }
                lineas.Add(actual);
                actual = palabras[i];
            }
            else actual = prueba;
        }
        if (actual.Length > 0) lineas.Add(Ajustar(gfx, actual, fuente, ancho));
        return lineas;
    }

    /// <summary>La fuente más grande (sin bajar de 10 pt) en la que <paramref name="texto"/> entra en <paramref name="ancho"/>.</summary>
    static XFont TamañoQueEntra(XGraphics gfx, string texto, double tamaño, double ancho, XFontStyleEx estilo)
    {
        var f = new XFont(Fuente, tamaño, estilo);
        // The size drops 1 pt at a time and stops at 10 pt, so a very long value can still
        // overflow its cell.
        while (tamaño > 10 && gfx.MeasureString(texto, f).Width > ancho)
            f = new XFont(Fuente, --tamaño, estilo);
        return f;
    }

    static string Capitalizar(string s) =>
        s.Length == 0 ? s : s[0] + s[1..].ToLowerInvariant();

    sealed record Paleta(
        XColor Principal, XColor Acento, XColor Gris, XColor GrisClaro,
        XColor Fondo, XColor Texto, bool CajasLlenas, XColor MarcaAnulado);
}
