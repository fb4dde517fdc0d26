/*
 * Backs a form for the company's fiscal and scale-certificate data printed on tickets. Load reads
 * a CompanyInfo from the settings directory through CompanyInfoStore and copies each field into a
 * bindable string, turning nulls into empty text. Save does the reverse, trimming text and storing
 * blanks as null. Logo changes are staged: ChooseLogo and RemoveLogo only set pending fields and
 * the preview, and Save applies them through CompanyLogo before writing the record, so the stored
 * LogoFile matches the file step. A certificate expiring within 30 days, or already expired, sets
 * CertificateWarning, which is recomputed when the date changes and after each save.
 */
using System.IO;
using System.Windows.Input;
using System.Windows.Media;

using Albatross.App.Audit;
using Albatross.App.Company;
using Albatross.App.Mvvm;
using Albatross.Core.Audit;
using Albatross.Core.Tickets;

namespace Albatross.App.ViewModels;

/// <summary>
/// Datos fiscales de la empresa del ticket: se precargan y se guardan con
/// <see cref="CompanyInfoStore"/>.
/// </summary>
public sealed class CompanyInfoViewModel : ObservableObject
{
    /// <summary>
    /// Every read and write of the record and the logo goes to this directory.
    /// </summary>
    private readonly string _settingsDirectory;
    /// <summary>
    /// Optional; when it is null, Save writes no audit entry.
    /// </summary>
    private readonly AuditLog? _audit;

    public CompanyInfoViewModel(string settingsDirectory, AuditLog? audit = null)
    {
        _settingsDirectory = settingsDirectory;
        _audit = audit;
        LoadCommand = new RelayCommand(Load);
        SaveCommand = new RelayCommand(Save);
        RemoveLogoCommand = new RelayCommand(RemoveLogo);
    }

    private string _formBusinessName = "";
    public string FormBusinessName
    {
        get => _formBusinessName;
        set => SetProperty(ref _formBusinessName, value);
    }

    private string _formTaxId = "";
    public string FormTaxId
    {
        get => _formTaxId;
        set => SetProperty(ref _formTaxId, value);
    }

    private string _formAddress = "";
    public string FormAddress
    {
        get => _formAddress;
        set => SetProperty(ref _formAddress, value);
    }

    private string _formScaleIdentifier = "";
    public string FormScaleIdentifier
    {
        get => _formScaleIdentifier;
        set => SetProperty(ref _formScaleIdentifier, value);
    }

    private string _formCustomsCode = "";
    public string FormCustomsCode
    {
        get => _formCustomsCode;
        set => SetProperty(ref _formCustomsCode, value);
    }

    private string _formTransitOperationPlaces = "";
    public string FormTransitOperationPlaces
    {
        get => _formTransitOperationPlaces;
        set => SetProperty(ref _formTransitOperationPlaces, value);
    }

    private string _formScaleCertificateNumber = "";
    public string FormScaleCertificateNumber
    {
        get => _formScaleCertificateNumber;
        set => SetProperty(ref _formScaleCertificateNumber, value);
    }

    private DateTime? _formScaleCertificateExpiration;
    public DateTime? FormScaleCertificateExpiration
    {
        get => _formScaleCertificateExpiration;
        set
        {
            // Only an actual change recomputes the warning, and Load sets the date through this
            // property too, so loading also refreshes the warning.
            if (SetProperty(ref _formScaleCertificateExpiration, value))
            {
                UpdateCertificateWarning();
            }
        }
    }

    /// <summary>
    /// Aviso visible en esta misma pantalla cuando faltan a lo sumo 30 días
    /// (o ya venció). No bloquea guardar: solo informa
    /// que hace falta gestionar una verificación nueva de balanza.
    /// </summary>
    private string? _certificateWarning;
    public string? CertificateWarning
    {
        get => _certificateWarning;
        private set
        {
            // HasCertificateWarning is computed, so its change must be raised by hand whenever the
            // message switches between null and text.
            if (SetProperty(ref _certificateWarning, value))
            {
                OnPropertyChanged(nameof(HasCertificateWarning));
            }
        }
    }

    public bool HasCertificateWarning => CertificateWarning is not null;

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand LoadCommand { get; }
    public ICommand SaveCommand { get; }

    private void Load()
    {
        CompanyInfo loaded = CompanyInfoStore.Load(_settingsDirectory);
        // Null fields become empty strings so the text boxes never bind to null; NullIfBlank in
        // Save reverses this.
        FormBusinessName = loaded.BusinessName ?? "";
        FormTaxId = loaded.TaxId ?? "";
        FormAddress = loaded.Address ?? "";
        FormScaleIdentifier = loaded.ScaleIdentifier ?? "";
        FormCustomsCode = loaded.CustomsCode ?? "";
        FormTransitOperationPlaces = loaded.TransitOperationPlaces ?? "";
        FormScaleCertificateNumber = loaded.ScaleCertificateNumber ?? "";
        // The stored DateOnly becomes midnight of that day for the date picker, and Save keeps
        // only the date part.
        FormScaleCertificateExpiration = loaded.ScaleCertificateExpiration?
            .ToDateTime(TimeOnly.MinValue);
        // Reloading discards any logo that was chosen or removed but not yet saved.
        _pendingLogoSource = null;
        _pendingLogoRemoval = false;
        // A null FullPath is treated as no saved logo, so _savedLogoFile is cleared and the next
        // Save writes a null LogoFile unless a new logo is chosen.
        string? fullPath = CompanyLogo.FullPath(_settingsDirectory, loaded);
        _savedLogoFile = fullPath is null ? null : loaded.LogoFile;
        // An unreadable file only empties the preview, while _savedLogoFile still keeps its name.
        LogoPreview = fullPath is null ? null : TryLoadPreview(fullPath);
        StatusMessage = "Datos cargados.";
    }

    private void Save()
    {
        // Starts from the last saved name, so a save with nothing pending keeps the current logo
        // in the record.
        string? savedLogoFile = _savedLogoFile;
        try
        {
            // The file step runs before the record is written. If Install or Remove throws an I/O
            // or access error, Save returns with the pending state intact and nothing is written,
            // so the user can retry.
            if (_pendingLogoSource is not null)
            {
                savedLogoFile = CompanyLogo.Install(_settingsDirectory, _pendingLogoSource);
            }
            else if (_pendingLogoRemoval)
            {
                CompanyLogo.Remove(_settingsDirectory);
                savedLogoFile = null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "No se pudo guardar el logo: " + ex.Message;
            return;
        }
        // Pending state is cleared only after the file step has succeeded.
        _savedLogoFile = savedLogoFile;
        _pendingLogoSource = null;
        _pendingLogoRemoval = false;

        var info = new CompanyInfo(
            NullIfBlank(FormBusinessName),
            NullIfBlank(FormTaxId),
            NullIfBlank(FormAddress),
            NullIfBlank(FormScaleIdentifier),
            NullIfBlank(FormCustomsCode),
            NullIfBlank(FormTransitOperationPlaces),
            NullIfBlank(FormScaleCertificateNumber),
            FormScaleCertificateExpiration.HasValue
                ? DateOnly.FromDateTime(FormScaleCertificateExpiration.Value)
                : null,
            savedLogoFile);
        CompanyInfoStore.Save(_settingsDirectory, info);
        // The call is not awaited, so saving does not wait for the audit entry.
        _audit?.RegistrarAsync(AuditCategoria.Configuracion, "Cambió los datos de la empresa.");
        // Recomputes the warning against today's date on each save.
        UpdateCertificateWarning();
        StatusMessage = "Datos de la empresa guardados.";
    }

    private void UpdateCertificateWarning()
    {
        if (FormScaleCertificateExpiration is not { } expiration)
        {
            CertificateWarning = null;
            return;
        }
        // This counts calendar days and ignores the time of day. A date 10 days ahead gives 10,
        // and yesterday gives -1.
        int daysLeft = (expiration.Date - DateTime.Today).Days;
        // A negative count means expired. From 0 to 30 the warning shows the count, plural except
        // for exactly 1, so 0 reads "0 días". Above 30 the warning is cleared.
        CertificateWarning = daysLeft switch
        {
            < 0 => $"El certificado de balanza venció el {expiration:dd/MM/yyyy}.",
            <= 30 => $"El certificado de balanza vence el {expiration:dd/MM/yyyy} (quedan {daysLeft} día{(daysLeft == 1 ? "" : "s")}).",
            _ => null,
        };
    }

    // ------------------------------------------------------------------ Logo

    // Un logo que no se puede leer se trata como ausente.
    private static ImageSource? TryLoadPreview(string path)
    {
        // Only the listed exception types are caught; any other exception from LoadPreview still
        // propagates to the caller.
        try
        {
            return CompanyLogo.LoadPreview(path);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Logo file name last written to the record; Save reuses it when nothing is pending.
    /// </summary>
    private string? _savedLogoFile;
    /// <summary>
    /// Path the user chose, not yet copied; Save checks it before the removal flag, so a choice
    /// wins.
    /// </summary>
    private string? _pendingLogoSource;
    /// <summary>
    /// Set by RemoveLogo; ChooseLogo, Load and a successful Save clear it.
    /// </summary>
    private bool _pendingLogoRemoval;

    /// <summary>
    /// Vista previa del logo (el guardado o el elegido y aún no confirmado),
    /// o null si no hay logo.
    /// </summary>
    private ImageSource? _logoPreview;
    public ImageSource? LogoPreview
    {
        get => _logoPreview;
        private set
        {
            if (SetProperty(ref _logoPreview, value))
            {
                // HasLogo is derived from the preview, so its change is raised together with it.
                OnPropertyChanged(nameof(HasLogo));
            }
        }
    }

    public bool HasLogo => LogoPreview is not null;
    public ICommand RemoveLogoCommand { get; }

    /// <summary>
    /// Lo llama el code-behind de la vista con la ruta que eligió en el diálogo.
    /// Solo valida y previsualiza: la copia al directorio de configuración
    /// ocurre recién al guardar.
    /// </summary>
    public void ChooseLogo(string path)
    {
        string? error = CompanyLogo.Validate(path);
        // When Validate returns a message, it is shown, and the pending state and the preview stay
        // as they were.
        if (error is not null)
        {
            StatusMessage = error;
            return;
        }
        _pendingLogoSource = path;
        _pendingLogoRemoval = false;
        // The preview reads the chosen path directly, since the file is only copied on Save.
        LogoPreview = CompanyLogo.LoadPreview(path);
        StatusMessage = "Logo elegido — tocá Guardar para que quede en los tickets.";
    }

    private void RemoveLogo()
    {
        // Drops any pending choice, so choosing a logo and then removing it before Save ends in
        // removal.
        _pendingLogoSource = null;
        _pendingLogoRemoval = true;
        LogoPreview = null;
        StatusMessage = "Logo quitado — tocá Guardar para confirmarlo.";
    }

    /// <summary>
    /// Whitespace-only input becomes null, and other text is trimmed, so "  Calle 5 " is stored as
    /// "Calle 5".
    /// </summary>
    private static string? NullIfBlank(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
