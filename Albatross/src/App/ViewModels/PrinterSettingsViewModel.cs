/*
 * Backs the ticket-printer settings screen. Load fills the printer list from the catalog and
 * copies the stored settings into bindable properties. Save writes those properties back into the
 * stored record. Example renders a sample A4 PDF from the current form and opens it. Each
 * radio-button pair (A4/text, color/black-and-white, half/full sheet) is one field with an
 * inverted partner property, and a change raises notification for both. The printer catalog and
 * the file opener can be injected; the defaults query Windows and open files through the shell.
 */
namespace Albatross.App.ViewModels;

using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;

using Albatross.App.Company;
using Albatross.App.Mvvm;
using Albatross.App.Printing;

using Microsoft.Win32;

/// <summary>
/// Configuración de impresoras del escritorio: impresora fija, formato del ticket y diseño del A4 (título,
/// firmas, exportación, pie).
/// </summary>
public sealed class PrinterSettingsViewModel : ObservableObject
{
    /// <summary>Opción que delega la elección de impresora al diálogo de Windows en cada ticket.</summary>
    public const string AskEachTimeOption = "(Preguntar cada vez)";

    private readonly string _settingsDirectory;
    private readonly IPrinterCatalog _printerCatalog;
    private readonly Action<string> _openFile;
    private bool _formatoA4;
    private bool _estiloColor;
    private bool _mediaHoja;
    /// <summary>
    /// Starts on the sentinel, so a Save before any Load stores no fixed printer.
    /// </summary>
    private string _selectedPrinter = AskEachTimeOption;
    private string _titulo = "";
    private string _leyenda = "";
    private bool _mostrarFirmas = true;
    private bool _mostrarExportacion = true;
    private bool _mostrarPie = true;
    private string _statusMessage = "";

    public PrinterSettingsViewModel(string settingsDirectory, IPrinterCatalog? printerCatalog = null, Action<string>? openFile = null)
    {
        _settingsDirectory = settingsDirectory;
        _printerCatalog = printerCatalog ?? new WindowsPrinterCatalog();
        // With UseShellExecute the path opens in whatever application the shell associates with
        // it, such as the system PDF viewer; callers can pass their own action instead.
        _openFile = openFile ?? (path => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));
        LoadCommand = new RelayCommand(Load);
        SaveCommand = new RelayCommand(Save);
        ExampleCommand = new RelayCommand(Example);
    }

    public ObservableCollection<string> AvailablePrinters { get; } = [];

    public string SelectedPrinter
    {
        get => _selectedPrinter;
        set => SetProperty(ref _selectedPrinter, value);
    }

    public bool FormatoA4
    {
        get => _formatoA4;
        set
        {
            // The partner is notified only when SetProperty reports a change, so assigning the
            // same value raises nothing extra.
            if (SetProperty(ref _formatoA4, value))
                OnPropertyChanged(nameof(FormatoTexto));
        }
    }

    /// <summary>
    /// Write-through inverse: setting FormatoTexto to true sets FormatoA4 to false, so both radio
    /// buttons share one field and can never both be checked.
    /// </summary>
    public bool FormatoTexto { get => !FormatoA4; set => FormatoA4 = !value; }

    public string Titulo { get => _titulo; set => SetProperty(ref _titulo, value); }

    public string Leyenda { get => _leyenda; set => SetProperty(ref _leyenda, value); }

    public bool EstiloColor
    {
        get => _estiloColor;
        set
        {
            if (SetProperty(ref _estiloColor, value))
                OnPropertyChanged(nameof(EstiloBlancoYNegro));
        }
    }

    public bool EstiloBlancoYNegro { get => !EstiloColor; set => EstiloColor = !value; }

    public bool MediaHoja
    {
        get => _mediaHoja;
        set
        {
            if (SetProperty(ref _mediaHoja, value))
                OnPropertyChanged(nameof(HojaCompleta));
        }
    }

    public bool HojaCompleta { get => !MediaHoja; set => MediaHoja = !value; }

    public bool MostrarFirmas { get => _mostrarFirmas; set => SetProperty(ref _mostrarFirmas, value); }

    public bool MostrarExportacion { get => _mostrarExportacion; set => SetProperty(ref _mostrarExportacion, value); }

    public bool MostrarPie { get => _mostrarPie; set => SetProperty(ref _mostrarPie, value); }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand LoadCommand { get; }

    public ICommand SaveCommand { get; }

    public ICommand ExampleCommand { get; }

    /// <summary>
    /// Blank or whitespace-only title and legend become null instead of empty text; anything else
    /// is trimmed, so "  Planta Norte  " becomes "Planta Norte". Save and Example both use this, so
    /// the preview reflects exactly what gets stored.
    /// </summary>
    private Albatross.Core.Tickets.TicketSheetOptions OpcionesDelFormulario() =>
        new(Titulo: string.IsNullOrWhiteSpace(Titulo) ? null : Titulo.Trim(),
            MostrarFirmas: MostrarFirmas,
            MostrarExportacion: MostrarExportacion,
            MostrarPie: MostrarPie,
            Leyenda: string.IsNullOrWhiteSpace(Leyenda) ? null : Leyenda.Trim(),
            Estilo: EstiloColor ? Albatross.Core.Tickets.TicketSheetStyle.Color : Albatross.Core.Tickets.TicketSheetStyle.BlancoYNegro,
            MediaHoja: MediaHoja);

    private void Load()
    {
        // Rebuilding from scratch keeps repeated loads from duplicating entries, and the
        // ask-each-time sentinel always sits first.
        AvailablePrinters.Clear();
        AvailablePrinters.Add(AskEachTimeOption);
        foreach (var printerName in _printerCatalog.GetInstalledPrinterNames())
            AvailablePrinters.Add(printerName);

        var settings = PrinterSettingsStore.Load(_settingsDirectory);
        // Any stored format other than A4 shows as text mode.
        FormatoA4 = settings.Formato == TicketFormat.A4;
        var a4 = settings.A4;
        Titulo = a4.Titulo ?? "";
        Leyenda = a4.Leyenda ?? "";
        MostrarFirmas = a4.MostrarFirmas;
        MostrarExportacion = a4.MostrarExportacion;
        MostrarPie = a4.MostrarPie;
        EstiloColor = a4.Estilo == Albatross.Core.Tickets.TicketSheetStyle.Color;
        MediaHoja = a4.MediaHoja;
        var configured = settings.PrinterName;
        // A stored name is accepted only if it is in the list just built. A printer removed from
        // Windows falls back to the sentinel, with a message naming it, and a null name gets the
        // first-run message.
        if (configured != null && AvailablePrinters.Contains(configured))
        {
            SelectedPrinter = configured;
            StatusMessage = $"Impresora fija: {configured}.";
        }
        else if (configured != null)
        {
            SelectedPrinter = AskEachTimeOption;
            StatusMessage = $"La impresora configurada (\"{configured}\") ya no está instalada — elegí otra.";
        }
        else
        {
            SelectedPrinter = AskEachTimeOption;
            StatusMessage = "Sin impresora fija todavía — cada ticket muestra el diálogo de Windows para elegirla.";
        }
    }

    private void Save()
    {
        // The sentinel maps back to null, which Load reads as having no fixed printer.
        var printerName = SelectedPrinter == AskEachTimeOption ? null : SelectedPrinter;
        // Re-reading the stored record and applying a with-expression keeps any other saved fields
        // and replaces only printer, format and A4 options.
        var previous = PrinterSettingsStore.Load(_settingsDirectory);
        PrinterSettingsStore.Save(_settingsDirectory, previous with
        {
            PrinterName = printerName,
            Formato = FormatoA4 ? TicketFormat.A4 : TicketFormat.Texto,
            OpcionesA4 = OpcionesDelFormulario(),
        });
        // For A4, half sheet and black-and-white this yields "A4 con diseño (media hoja, blanco y
        // negro)"; for a full sheet the "media hoja, " part is left out.
        var formatoTxt = FormatoA4
            ? "A4 con diseño (" + (MediaHoja ? "media hoja, " : "") + (EstiloColor ? "color" : "blanco y negro") + ")"
            : "texto (ticketera)";
        StatusMessage = printerName == null
            ? $"Guardado: formato {formatoTxt}, sin impresora fija (va a preguntar cada vez)."
            : $"Guardado: formato {formatoTxt}, impresora fija {printerName}.";
    }

    /// <summary>Genera un ticket ficticio con los datos actuales del formulario y lo abre para prevista.</summary>
    private void Example()
    {
        // Only IOException is handled, for example when the fixed-name sample PDF is still open in
        // a viewer; any other exception leaves this method.
        try
        {
            var file = GenerarEjemploPdf(_settingsDirectory, OpcionesDelFormulario());
            StatusMessage = $"Ejemplo generado: {file}";
            _openFile(file);
        }
        catch (IOException ex)
        {
            StatusMessage = $"No se pudo generar el ejemplo (¿está abierto en otro programa?): {ex.Message}";
        }
    }

    /// <summary>
    /// Arma un ticket ficticio y genera el A4 de prueba (PDF), reutilizando la misma fachada que usan los tickets
    /// reales (<seealso cref="TicketDocuments.SavePdf"/>) — así la vista previa refleja fielmente lo que va a imprimirse.
    /// Devuelve la ruta del archivo generado.
    /// </summary>
    public static string GenerarEjemploPdf(string settingsDirectory, Albatross.Core.Tickets.TicketSheetOptions options)
    {
        // Company data and logo come from the same settings directory, so the sample carries the
        // real header and logo. The sheet is built as a Salida ticket.
        var company = CompanyInfoStore.Load(settingsDirectory);
        var ticket = EjemploDeTicket(company);
        var sheet = Albatross.Core.Tickets.TicketSheet.Build(ticket, Albatross.Core.Tickets.TicketKind.Salida, options);
        var logoPath = CompanyLogo.FullPath(settingsDirectory, company);
        return TicketDocuments.SavePdf(settingsDirectory, sheet, logoPath, fileName: "ejemplo-ticket-a4.pdf");
    }

    /// <summary>
    /// Un <see cref="Albatross.Core.Tickets.TicketData"/> ficticio, con los datos de la empresa cargados (razón social,
    /// CUIT, dirección, RENSPA, aduana, lugares de operación y certificado de la báscula) en las filas correspondientes;
    /// el resto, ejemplos de texto obviamente de mentira.
    /// </summary>
    public static Albatross.Core.Tickets.TicketData EjemploDeTicket(Albatross.Core.Tickets.CompanyInfo company)
    {
        string? ticketNumber = "1024";
        // Only the date follows today; the ticket number, times, plates and weights are fixed
        // sample values.
        var now = DateTime.Today;
        var fecha = now.ToString("dd/MM/yyyy");
        var entrada = "08:15";
        string? salida = "08:42";
        // A missing business name gets a visible placeholder, while the other missing company
        // fields become empty strings.
        var empresa = company.BusinessName ?? "Razón social de la empresa";
        var cuit = company.TaxId ?? "";
        var emisor = company.Address ?? "";
        var renspa = company.ScaleIdentifier ?? "";
        const string patente = "AB123CD";
        const string patenteSemi = "AC456EF";
        const string conductor = "Juan Pérez";
        const string dniConductor = "30123456";
        const string cliente = "Cliente de ejemplo S.A.";
        const string transportista = "Transportes del Sur";
        var cartaPorte = "";
        const string nroRelacion = "001";
        const string cereal = "Soja";
        const string cosecha = "2025/26";
        var bruto = "42500";
        var tara = "15000";
        var neto = "27500";
        var netoInforme = "42500";
        var netoHumedad = "15000";
        const string unidad = "kg";
        var defectos = "";
        var observaciones = "Ticket de EJEMPLO generado desde la pantalla Impresora.";
        const string operador = "Operador";
        const string estado = "Registrada";
        var totalOperacion = "";
        var despachoAduana = company.CustomsCode ?? "";
        var lugarOperacion = company.TransitOperationPlaces ?? "";
        var certificadoNumero = company.ScaleCertificateNumber ?? "";
        // The certificate expiry, when present, uses the same dd/MM/yyyy format as the ticket
        // date.
        var certificadoVto = company.ScaleCertificateExpiration?.ToString("dd/MM/yyyy") ?? "";

        // All arguments are positional and most are strings, so a swapped pair would still
        // compile; the order has to follow the TicketData constructor exactly.
        return new Albatross.Core.Tickets.TicketData(
            ticketNumber, fecha, entrada, salida,
            empresa, cuit, emisor, renspa,
            patente, patenteSemi, conductor, dniConductor,
            cliente, transportista, cartaPorte, nroRelacion,
            cereal, cosecha, bruto, tara, neto,
            netoInforme, netoHumedad, unidad,
            defectos, observaciones,
            operador, estado,
            totalOperacion, despachoAduana, lugarOperacion,
            certificadoNumero, certificadoVto);
    }
}
