/*
 * Backs the ticket template editor. LoadAsync reads the printer settings and lists the .txt
 * templates in the templates folder under the settings directory. It builds placeholder groups
 * from the fixed, custom-field and catalog placeholders stored in the database, and renders a
 * preview against sample values whenever the editor text changes. The A4-or-text choice and the
 * entry and exit templates are written to printer settings as soon as they change, but only for a
 * profile that may manage them. Template text is written only by SaveCommand, which first copies
 * any existing file into a timestamped backup.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using Albatross.App.Company;
using Albatross.App.Mvvm;
using Albatross.App.Printing;
using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Core.Security;
using Albatross.Core.Tickets;
using Albatross.Core.Users;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

public sealed record PreviewWidthChoice(string Label, double Width);

public sealed class TicketTemplateDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Each LoadAsync creates its own context from this factory and disposes it when the method
    /// ends.
    /// </summary>
    private readonly Func<PesajeDbContext> _createDbContext;
    private readonly string _settingsDirectory;
    private readonly string _templatesDirectory;
    private readonly string _backupDirectory;
    /// <summary>
    /// The constructor sets this to the middle option, index 1.
    /// </summary>
    private PreviewWidthChoice _selectedPreviewWidth;
    private string _selectedTemplate;
    private readonly Action _abrirImpresora;
    private readonly Action<string> _openFile;
    private bool _imprimeEnA4;
    /// <summary>
    /// Set only while LoadAsync copies stored settings into properties, so the setters notify but
    /// do not save those values back.
    /// </summary>
    private bool _cargando;
    private string _plantillaEntrada;
    private string _plantillaSalida;

    /// <summary>El perfil del usuario: define si puede cambiar la configuración.</summary>
    public Profile Profile { get; }

    /// <summary>
    /// Read on each access, and it gates both settings writes and template saves.
    /// </summary>
    public bool CanManage => Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

    public IReadOnlyList<PreviewWidthChoice> PreviewWidthOptions { get; } =
    [
        new PreviewWidthChoice("Térmica angosta (~32 col)", 230),
        new PreviewWidthChoice("Térmica normal (~48 col)", 340),
        new PreviewWidthChoice("A4 / carta (~90 col)", 640),
    ];

    public PreviewWidthChoice SelectedPreviewWidth
    {
        get => _selectedPreviewWidth;
        set => SetProperty(ref _selectedPreviewWidth, value);
    }

    public ObservableCollection<string> AvailableTemplates { get; } = new();

    public ObservableCollection<PlaceholderGroupViewModel> PlaceholderGroups { get; } = new();

    public ObservableCollection<string> UnknownPlaceholders { get; } = new();

    /// <summary>
    /// The count changes inside the collection do not notify this property, so UpdatePreview raises
    /// it by hand after refilling.
    /// </summary>
    public bool HasUnknownPlaceholders => UnknownPlaceholders.Count > 0;

    public string SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            // When the value is unchanged, nothing is notified and the text is not reloaded.
            if (!SetProperty(ref _selectedTemplate, value))
                return;
            OnPropertyChanged(nameof(UsoDeLaSeleccionada));
            OnPropertyChanged(nameof(SeleccionadaSeImprime));
            // This runs without being awaited, so the editor text arrives after the selection
            // changes. A read overtaken by a second change is dropped.
            _ = LoadSelectedTemplateTextAsync();
        }
    }

    private string _templateText = "";

    public string TemplateText
    {
        get => _templateText;
        set
        {
            // Every change re-renders the preview, including text set by loading or by
            // InsertPlaceholder.
            if (SetProperty(ref _templateText, value))
                UpdatePreview();
        }
    }

    private string _previewText = "";

    public string PreviewText
    {
        get => _previewText;
        private set => SetProperty(ref _previewText, value);
    }

    private string _statusMessage = "";

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand LoadCommand { get; }

    public ICommand SaveCommand { get; }

    /// <summary>
    /// Empty until LoadAsync fills it, so previews made before loading have no sample values.
    /// </summary>
    private IReadOnlyDictionary<string, string> _sampleValues = new Dictionary<string, string>();

    /// <summary>
    /// Cached text-format default; LoadAsync replaces it with the stored settings.
    /// </summary>
    private PrinterSettings _printerSettings = new PrinterSettings(null, TicketFormat.Texto, null, null, null);

    /// <summary>
    /// El formato en el que se imprime el ticket: el A4 con diseño o el texto (las plantillas de abajo, para ticketera o impresora común).
    /// </summary>
    public bool ImprimeEnA4
    {
        get => _imprimeEnA4;
        set
        {
            if (!SetProperty(ref _imprimeEnA4, value))
                return;
            OnPropertyChanged(nameof(ImprimeEnTexto));
            OnPropertyChanged(nameof(FormatoActual));
            OnPropertyChanged(nameof(PuedeElegirPlantillas));
            OnPropertyChanged(nameof(UsoDeLaSeleccionada));
            OnPropertyChanged(nameof(SeleccionadaSeImprime));
            // The notifications above are raised in every case; only the save is skipped while
            // loading or without permission.
            if (_cargando || !CanManage)
                return;
            // Reloads the stored settings and changes only Formato, so fields saved elsewhere
            // since the last load are kept rather than overwritten by the cached copy.
            _printerSettings = PrinterSettingsStore.Load(_settingsDirectory) with { Formato = value ? TicketFormat.A4 : TicketFormat.Texto };
            PrinterSettingsStore.Save(_settingsDirectory, _printerSettings);
            StatusMessage = value
                ? $"Guardado: en la entrada y la salida se imprime el A4 con diseño ({DescripcionA4})."
                : $"Guardado: en la entrada se imprime \"{PlantillaEntrada}\" y en la salida \"{PlantillaSalida}\".";
        }
    }

    public bool ImprimeEnTexto
    {
        // Inverse of ImprimeEnA4; setting true stores false there and the reverse, and that setter
        // does the saving.
        get => !ImprimeEnA4;
        set => ImprimeEnA4 = !value;
    }

    public bool PuedeElegirPlantillas => CanManage && !ImprimeEnA4;

    /// <summary>
    /// Example: MediaHoja true and Estilo Color give "media hoja, color".
    /// </summary>
    public string DescripcionA4 =>
        (_printerSettings.A4.MediaHoja ? "media hoja" : "hoja completa")
        + ", " + (_printerSettings.A4.Estilo == TicketSheetStyle.Color ? "color" : "blanco y negro");

    public string FormatoActual => ImprimeEnA4
        ? $"Se imprime el A4 con diseño ({DescripcionA4}). Las plantillas de texto no se usan mientras esté elegido; el tamaño y el diseño se cambian en Impresora."
        : "Se imprimen las plantillas de texto elegidas acá (para ticketera o impresora común).";

    /// <summary>
    /// Qué plantilla de texto se imprime al entrar un camión (y otra, si es distinta, al salir). Al cambiarla se guarda en la configuración de impresión.
    /// </summary>
    public string PlantillaEntrada
    {
        get => _plantillaEntrada;
        set { if (SetProperty(ref _plantillaEntrada, value)) GuardarPlantillasDeImpresion(); }
    }

    public string PlantillaSalida
    {
        get => _plantillaSalida;
        set { if (SetProperty(ref _plantillaSalida, value)) GuardarPlantillasDeImpresion(); }
    }

    public bool SeleccionadaSeImprime =>
        !ImprimeEnA4 && SelectedTemplate is not null && (SelectedTemplate == PlantillaEntrada || SelectedTemplate == PlantillaSalida);

    /// <summary>
    /// Arm order matters: A4 overrides any match, and a template chosen for both entry and exit
    /// hits the combined arm before the single ones.
    /// </summary>
    public string UsoDeLaSeleccionada => SelectedTemplate switch
    {
        null => "",
        _ when ImprimeEnA4 => "No se imprime ahora: está elegido el A4 con diseño",
        var s when s == PlantillaEntrada && s == PlantillaSalida => "✓ Se imprime en la entrada y en la salida",
        var s when s == PlantillaEntrada => "✓ Se imprime en la entrada",
        var s when s == PlantillaSalida => "✓ Se imprime en la salida",
        _ => "No se imprime (no está elegida para la entrada ni para la salida)",
    };

    /// <summary>
    /// Shared by both template setters; it always saves both names, even when only one changed.
    /// </summary>
    private void GuardarPlantillasDeImpresion()
    {
        OnPropertyChanged(nameof(UsoDeLaSeleccionada));
        OnPropertyChanged(nameof(SeleccionadaSeImprime));
        if (_cargando || !CanManage)
            return;
        // Same reload-then-change pattern as the format setter, so other stored fields survive.
        _printerSettings = PrinterSettingsStore.Load(_settingsDirectory) with { PlantillaEntrada = PlantillaEntrada, PlantillaSalida = PlantillaSalida };
        PrinterSettingsStore.Save(_settingsDirectory, _printerSettings);
        StatusMessage = $"Guardado: en la entrada se imprime \"{PlantillaEntrada}\" y en la salida \"{PlantillaSalida}\".";
    }

    /// <summary>Si hay un panel de impresora donde ir a cambiar el tamaño del papel o el diseño del A4 — acá se cambian las plantillas de texto y el formato.</summary>
    public bool PuedeAbrirImpresora => _abrirImpresora is not null;

    public ICommand VerEjemploA4Command { get; }
    public ICommand AbrirImpresoraCommand { get; }

    public TicketTemplateDesignerViewModel(Profile profile, Func<PesajeDbContext> createDbContext, string settingsDirectory, Action? abrirImpresora = null, Action<string>? openFile = null)
    {
        _abrirImpresora = abrirImpresora;
        // Without a callback, the file is opened by the shell with its associated program.
        _openFile = openFile ?? (path => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));
        VerEjemploA4Command = new RelayCommand(VerEjemploA4);
        // The command can run only when a callback was passed in.
        AbrirImpresoraCommand = new RelayCommand(() => _abrirImpresora?.Invoke(), () => PuedeAbrirImpresora);
        Profile = profile;
        _createDbContext = createDbContext;
        _selectedPreviewWidth = PreviewWidthOptions[1];
        _settingsDirectory = settingsDirectory;
        _templatesDirectory = Path.Combine(settingsDirectory, TicketDocuments.TemplatesFolder);
        // The backups sit in a subfolder, and LoadAsync lists only files directly in the templates
        // folder, so backups never appear as templates.
        _backupDirectory = Path.Combine(_templatesDirectory, "respaldo-plantillas");
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        // The button is disabled without permission, and SaveAsync checks again in case it is
        // called anyway.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanManage);
    }

    /// <summary>
    /// Genera un PDF de ejemplo del ticket A4 y lo abre. Se arma con el dato de impresión guardado; los cambios sin guardar de la pestaña de Impresora
    /// no se reflejan todavía.
    /// </summary>
    private void VerEjemploA4()
    {
        try
        {
            // Uses the A4 settings freshly read from disk, not the cached _printerSettings.
            var archivo = PrinterSettingsViewModel.GenerarEjemploPdf(_settingsDirectory, PrinterSettingsStore.Load(_settingsDirectory).A4);
            StatusMessage = $"Ejemplo del ticket A4 con diseño: {archivo}";
            _openFile(archivo);
        }
        catch (IOException e)
        {
            // Only IOException is caught here; other exceptions from generating or opening the
            // file propagate.
            StatusMessage = $"No se pudo generar el ejemplo (¿está abierto en otro programa?): {e.Message}";
        }
    }

    private async Task LoadAsync()
    {
        _printerSettings = PrinterSettingsStore.Load(_settingsDirectory);
        _cargando = true;
        // The finally resets the flag even if the setter throws, so later user changes are still
        // saved.
        try { ImprimeEnA4 = _printerSettings.Formato == TicketFormat.A4; }
        finally { _cargando = false; }
        // Both depend on _printerSettings, which has just changed even if ImprimeEnA4 kept its
        // value and raised nothing.
        OnPropertyChanged(nameof(DescripcionA4));
        OnPropertyChanged(nameof(FormatoActual));
        AvailableTemplates.Clear();
        if (Directory.Exists(_templatesDirectory))
        {
            // Paths share one folder, so sorting by path orders by file name with the default
            // string comparison.
            foreach (var path in Directory.GetFiles(_templatesDirectory, "*.txt").OrderBy(f => f))
                AvailableTemplates.Add(Path.GetFileName(path));
        }
        _cargando = true;
        // Both setters notify and refresh the selection texts, but with the flag set they do not
        // write back.
        try { PlantillaEntrada = _printerSettings.ArchivoEntrada; PlantillaSalida = _printerSettings.ArchivoSalida; }
        finally { _cargando = false; }

        await using var db = _createDbContext();
        var customFields = await db.CustomFieldDefinitions.Where(f => f.IsActive).ToListAsync();
        var catalogs = await db.Catalogs.Where(c => c.IsActive).OrderBy(c => c.Order).ToListAsync();
        var columns = await db.CatalogColumns.Where(c => c.IsActive).ToListAsync();
        // Example: a catalog with Id 3 is paired with the active columns whose CatalogId is 3,
        // sorted by Order; catalogs themselves are in Order too.
        var catalogColumns = catalogs.Select(catalog => (catalog, (IReadOnlyList<CatalogColumn>)columns.Where(c => c.CatalogId == catalog.Id).OrderBy(c => c.Order).ToList())).ToList();

        var fixedOnes = TicketPlaceholderCatalog.FixedPlaceholders;
        var custom = TicketPlaceholderCatalog.ForCustomFields(customFields);
        var catalogOnes = TicketPlaceholderCatalog.ForCatalogs(catalogColumns);
        // Fixed, then custom, then catalog: GroupBy keeps first-appearance order, so the groups
        // appear in that order.
        var all = new List<PlaceholderInfo>(fixedOnes.Count + custom.Count + catalogOnes.Count);
        all.AddRange(fixedOnes);
        all.AddRange(custom);
        all.AddRange(catalogOnes);

        PlaceholderGroups.Clear();
        foreach (var group in all.GroupBy(p => p.Category))
            PlaceholderGroups.Add(new PlaceholderGroupViewModel(group.Key, new List<PlaceholderInfo>(group)));

        _sampleValues = BuildSampleValues(all);
        // If the previous selection is gone, the first template is picked, or null when there are
        // none. The field is set directly to skip the setter's unawaited load, and the text is
        // loaded by the awaited call below instead.
        if (_selectedTemplate is null || !AvailableTemplates.Contains(_selectedTemplate))
        {
            _selectedTemplate = AvailableTemplates.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedTemplate));
        }
        await LoadSelectedTemplateTextAsync();
    }

    private async Task LoadSelectedTemplateTextAsync()
    {
        if (string.IsNullOrEmpty(SelectedTemplate))
        {
            TemplateText = "";
            return;
        }
        // Captured before the await: if the user switches from A to B while A is being read, A's
        // text is discarded.
        var selected = SelectedTemplate;
        var path = Path.Combine(_templatesDirectory, selected);
        // A template file that has disappeared loads as empty text.
        var text = File.Exists(path) ? await File.ReadAllTextAsync(path) : "";
        if (selected == SelectedTemplate) TemplateText = text;
    }

    private async Task SaveAsync()
    {
        if (!CanManage)
        {
            StatusMessage = "Permiso insuficiente para guardar plantillas.";
            return;
        }
        if (string.IsNullOrEmpty(SelectedTemplate))
        {
            StatusMessage = "Elegí una plantilla primero.";
            return;
        }

        // SelectedTemplate is a bare file name taken from the folder listing.
        var path = Path.Combine(_templatesDirectory, SelectedTemplate);
        if (File.Exists(path))
        {
            Directory.CreateDirectory(_backupDirectory);
            // Backups are named name-yyyyMMdd-HHmmss plus the original extension. Two saves within
            // the same second reuse one name, and overwrite: true replaces the earlier backup.
            var backupName = $"{Path.GetFileNameWithoutExtension(SelectedTemplate)}-{DateTime.Now:yyyyMMdd-HHmmss}{Path.GetExtension(SelectedTemplate)}";
            File.Copy(path, Path.Combine(_backupDirectory, backupName), overwrite: true);
        }
        else
        {
            // A new file has nothing to back up; only the folder is ensured.
            Directory.CreateDirectory(_templatesDirectory);
        }

        await File.WriteAllTextAsync(path, TemplateText);
        StatusMessage = $"Plantilla \"{SelectedTemplate}\" guardada. Quedó una copia de la versión anterior en \"respaldo-plantillas\".";
    }

    /// <summary>
    /// Los valores de muestra para la vista previa: los del catálogo, reemplazados por los datos guardados de la empresa donde los haya.
    /// </summary>
    private IReadOnlyDictionary<string, string> BuildSampleValues(IReadOnlyList<PlaceholderInfo> all)
    {
        // Ordinal keys, seeded with the catalog's sample values, which company data then
        // overrides.
        var values = new Dictionary<string, string>(TicketPlaceholderCatalog.SampleValues(all), StringComparer.Ordinal);
        var company = CompanyInfoStore.Load(_settingsDirectory);
        (string Key, string Value)[] companyValues =
        [
            ("RazonSocial", company.BusinessName),
            ("CUIT", company.TaxId),
            ("Direccion", company.Address),
            ("IdentificacionBascula", company.ScaleIdentifier),
            ("CodigoAduana", company.CustomsCode),
            ("LugaresOperativosTransito", company.TransitOperationPlaces),
            ("CertificadoBalanza", company.ScaleCertificateNumber),
            ("CertificadoBalanzaVencimiento", company.ScaleCertificateExpiration?.ToString("dd/MM/yyyy")),
        ];
        foreach (var (key, value) in companyValues)
        {
            // Blank or whitespace company fields keep the catalog sample, as does a missing
            // expiration date, which stays null.
            if (!string.IsNullOrWhiteSpace(value))
                values[key] = value!;
        }
        return values;
    }

    /// <summary>
    /// Clickar un valor en la lista lo inserta en la posición del cursor en el editor. Devuelve la nueva posición para re-enfocar.
    /// </summary>
    public int InsertPlaceholder(string placeholderName, int caretIndex)
    {
        var text = TemplateText;
        // A caret outside the text is clamped: -5 becomes 0, and a value past the end becomes the
        // length.
        var index = Math.Clamp(caretIndex, 0, text.Length);
        var token = "{{" + placeholderName + "}}";
        TemplateText = text.Insert(index, token);
        // Example: text "AB", caret 1, name "X" gives "A{{X}}B" and returns 1 + 5 = 6, the caret
        // just after the token.
        return index + token.Length;
    }

    private void UpdatePreview()
    {
        // Renders with the current sample values; the unknown-name list below is computed against
        // the same dictionary.
        PreviewText = TicketTemplateEngine.Render(TemplateText, _sampleValues);

        UnknownPlaceholders.Clear();
        foreach (var name in TicketTemplateEngine.FindUnknownPlaceholders(TemplateText, _sampleValues))
            UnknownPlaceholders.Add(name);
        OnPropertyChanged(nameof(HasUnknownPlaceholders));
    }
}
