/*
 * Prints tickets through WPF's XPS pipeline, either as plain text laid out in a monospaced
 * FlowDocument or as a prebuilt A4 visual. Each call rereads the printer name from the stored
 * settings and first tries that queue without asking the user. It falls back to the system print
 * dialog when no name is set or the queue cannot be opened. Both public methods return true once a
 * job is handed off, and false only when the dialog is not confirmed.
 */
using System;
using System.Printing;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Serialization;
using Albatross.Core.Tickets;

namespace Albatross.App.Printing;

/// <summary>
/// Imprime tickets por WPF/XPS. Usa la impresora configurada del puesto o,
/// si no hay ninguna o no responde, pregunta cuál usar.
/// </summary>
public sealed class WpfTicketPrinter : ITicketPrinter
{
    private readonly string? settingsDirectory;

    public WpfTicketPrinter(string? settingsDirectory) => this.settingsDirectory = settingsDirectory;

    public bool TryPrint(string ticketText, string documentTitle)
    {
        // Settings are reloaded on every call, so a printer saved through
        // PrinterSettingsStore.Save takes effect on the next print without recreating this object.
        var printerName = PrinterSettingsStore.Load(this.settingsDirectory!).PrinterName;
        if (!String.IsNullOrWhiteSpace(printerName) &&
            TryPrintSilently(printerName, ticketText, documentTitle))
        {
            return true;
        }

        // Reached when no printer is configured or its queue could not be opened.
        return TryPrintWithDialog(ticketText, documentTitle);
    }

    /// <summary>
    /// Imprime la hoja A4 del ticket, en la impresora del puesto o, si no hay
    /// ninguna configurada, preguntando cuál usar.
    /// </summary>
    public bool TryPrintA4(TicketSheet sheet, string? logoPath, string documentTitle)
    {
        // The visual is built once, before the printer is chosen, so the silent path and the
        // dialog path print the same content.
        var visual = A4TicketRenderer.CrearVisual(sheet, logoPath);
        var printerName = PrinterSettingsStore.Load(this.settingsDirectory!).PrinterName;

        if (!String.IsNullOrWhiteSpace(printerName))
        {
            try
            {
                using var server = new PrintServer();
                using var queue = server.GetPrintQueue(printerName);
                // Working on a clone leaves the queue's own default ticket unchanged while this
                // job is forced to portrait A4.
                var ticket = queue.DefaultPrintTicket.Clone();
                ticket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                ticket.PageOrientation = PageOrientation.Portrait;
                // Only PrintQueueException is caught, and it sends control on to the dialog below.
                // Other failures propagate to the caller.
                PrintQueue.CreateXpsDocumentWriter(queue).Write(visual, ticket);
                return true;
            }
            catch (PrintQueueException)
            {
            }
        }

        var dialog = new System.Windows.Controls.PrintDialog();
        // Preselects A4 so the user only has to pick a printer.
        dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        dialog.PrintVisual(visual, documentTitle);
        return true;
    }

    private static bool TryPrintSilently(string printerName, string ticketText, string documentTitle)
    {
        // The queue is declared outside the try so that it can be disposed afterwards. Only a
        // failed lookup counts as an unavailable printer, and errors while writing propagate.
        PrintQueue queue;
        using var server = new PrintServer();
        try
        {
            queue = server.GetPrintQueue(printerName);
        }
        catch (PrintQueueException)
        {
            return false;
        }

        using (queue)
        {
            // The width comes from the queue's default paper, with 816 used when no media size is
            // known.
            var document = BuildDocument(ticketText, queue.DefaultPrintTicket.PageMediaSize?.Width ?? 816);
            PrintQueue.CreateXpsDocumentWriter(queue).Write(((IDocumentPaginatorSource)document).DocumentPaginator);
        }

        return true;
    }

    private static bool TryPrintWithDialog(string ticketText, string documentTitle)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        // The printable width of the chosen printer sets the page width, so text wraps to the
        // selected paper.
        var paginator = ((IDocumentPaginatorSource)BuildDocument(ticketText,
            dialog.PrintableAreaWidth)).DocumentPaginator;
        dialog.PrintDocument(paginator, documentTitle);
        return true;
    }

    /// <summary>Formatea el ticket de texto plano como documento de impresión.</summary>
    private static FlowDocument BuildDocument(string ticketText, double pageWidth)
    {
        var paragraph = new Paragraph(new Run(ticketText))
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11
        };

        // Setting ColumnWidth equal to PageWidth keeps the ticket in a single column. Without it,
        // WPF may split a wide page into several columns.
        return new FlowDocument(paragraph)
        {
            PageWidth = pageWidth,
            PagePadding = new System.Windows.Thickness(20),
            ColumnWidth = pageWidth
        };
    }
}
