/*
 * Turns the license state reported by LicenseService into display text, and offers three ways to
 * change it: loading a file, activating online with a pasted code, and opening the purchase page.
 * Refrescar is the one place that calls Evaluar and maps the result onto the bound properties and
 * the module rows. It runs in the constructor, after every file load and after each successful
 * activation. Those same load and activation paths raise LicenciaCambiada so other parts of the
 * app can react. Failures to copy to the clipboard or open the browser become StatusMessage text
 * instead of exceptions.
 */
using System.Windows;
using System.Windows.Input;
using Albatross.App.Licensing;
using Albatross.App.Mvvm;
using Albatross.Core.Licensing;

namespace Albatross.App.ViewModels;

/// <summary>
/// Estado de la licencia para el panel de configuración: muestra el código del equipo, el
/// estado actual y permite cargar un código de activación.
/// </summary>
public sealed class LicenseViewModel : ObservableObject
{
    private readonly LicenseService _service;
    private string _estado = "";
    /// <summary>
    /// Refrescar in the constructor replaces this with Ok, Warn or Error, so Off only exists before
    /// that first call.
    /// </summary>
    private string _estadoNivel = "Off";
    private string _mensaje = "";
    private bool _tieneLicencia;
    private string _razonSocial = "";
    private string _estacion = "";
    private string _vigencia = "";
    private string _sos = "";
    private string _statusMessage = "";
    private string _codigoActivacion = "";
    /// <summary>
    /// Built once in the constructor, and Refrescar refreshes these rows; each row receives the
    /// service so it can work out its own state.
    /// </summary>
    public IReadOnlyList<ModuloDisponibleRow> Modulos { get; }

    public LicenseViewModel(LicenseService service)
    {
        _service = service;
        CodigoEquipo = service.CodigoEquipo;
        Diagnostico = service.Diagnostico;
        // The list holds a single module, keyed "stock".
        Modulos = new[]
        {
            new ModuloDisponibleRow(
                "stock",
                "Stock y Depósitos",
                "Control de stock a granel por depósito: ingresos, egresos y saldo por producto y por dueño.",
                service),
        };
        CopiarCodigoCommand = new RelayCommand(CopiarCodigo);
        RefrescarCommand = new RelayCommand(Refrescar);
        ComprarLicenciaCommand = new RelayCommand(ComprarLicencia);
        // The command is enabled only while a non-blank code is entered; the CodigoActivacion
        // setter raises the change because nothing else re-queries it.
        ActivarOnlineCommand = new AsyncRelayCommand(ActivarOnlineAsync,
            () => !string.IsNullOrWhiteSpace(CodigoActivacion));

        // Called last because Refrescar walks Modulos, which must already be assigned.
        Refrescar();
    }

    /// <summary>Código de activación que pega el cliente tras comprar.</summary>
    public string CodigoActivacion
    {
        get => _codigoActivacion;
        set
        {
            if (SetProperty(ref _codigoActivacion, value))
            {
                ActivarOnlineCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Typed as the concrete AsyncRelayCommand, not ICommand, so the CodigoActivacion setter can
    /// call RaiseCanExecuteChanged.
    /// </summary>
    public AsyncRelayCommand ActivarOnlineCommand { get; }

    private async Task ActivarOnlineAsync()
    {
        // Shown while the online call is awaited, then replaced by the service's message.
        StatusMessage = "Conectando con el servidor de licencias…";
        (bool ok, string mensaje) = await _service.ActivarOnlineAsync(CodigoActivacion);
        StatusMessage = mensaje;
        // On failure the code stays in the box so the user can correct it and retry.
        if (ok)
        {
            // Clearing the code also disables the activation command through the setter.
            CodigoActivacion = "";
            Refrescar();
            LicenciaCambiada?.Invoke(this, EventArgs.Empty);
        }
    }

    public string CodigoEquipo { get; }
    public string Diagnostico { get; }

    public string Estado
    {
        get => _estado;
        private set => SetProperty(ref _estado, value);
    }

    public string EstadoNivel
    {
        get => _estadoNivel;
        private set => SetProperty(ref _estadoNivel, value);
    }

    public string Mensaje
    {
        get => _mensaje;
        private set => SetProperty(ref _mensaje, value);
    }

    public bool TieneLicencia
    {
        get => _tieneLicencia;
        private set => SetProperty(ref _tieneLicencia, value);
    }

    public string RazonSocial
    {
        get => _razonSocial;
        private set => SetProperty(ref _razonSocial, value);
    }

    public string Estacion
    {
        get => _estacion;
        private set => SetProperty(ref _estacion, value);
    }

    public string Vigencia
    {
        get => _vigencia;
        private set => SetProperty(ref _vigencia, value);
    }

    public string Sos
    {
        get => _sos;
        private set => SetProperty(ref _sos, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand CopiarCodigoCommand { get; }
    public ICommand RefrescarCommand { get; }
    public ICommand ComprarLicenciaCommand { get; }

    /// <summary>Abre la página de compra (pago anual) en el navegador predeterminado.</summary>
    private void ComprarLicencia()
    {
        try
        {
            // UseShellExecute is needed for a URL to open in the default browser under .NET Core
            // and later; without it Process.Start tries to run the URL as an executable.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(_service.UrlDeCompra()) { UseShellExecute = true });
            StatusMessage = "Abrimos la página de compra en el navegador.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"No se pudo abrir la página de compra: {ex.Message}";
        }
    }

    /// <summary>Se dispara cuando una licencia se carga o activa (para refrescar los módulos).</summary>
    public event EventHandler? LicenciaCambiada;

    /// <summary>
    /// The success flag is discarded, so the refresh and LicenciaCambiada happen even when the file
    /// could not be loaded.
    /// </summary>
    public void CargarLicencia(string path)
    {
        (bool _, string mensaje) = _service.CargarDesdeArchivo(path);
        StatusMessage = mensaje;
        Refrescar();
        LicenciaCambiada?.Invoke(this, EventArgs.Empty);
    }

    private void CopiarCodigo()
    {
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard, which the bare
            // catch reports as a status message.
            Clipboard.SetText(CodigoEquipo);
            StatusMessage = "Código de equipo copiado.";
        }
        catch
        {
            StatusMessage = "No se pudo copiar al portapapeles.";
        }
    }

    private void Refrescar()
    {
        LicenseState state = _service.Evaluar();
        // Any status other than Activada or Prueba is shown as demo, with level Error.
        Estado = state.Estado switch
        {
            LicenseStatus.Activada => "Activada",
            LicenseStatus.Prueba => "Modo prueba",
            _ => "Modo demo",
        };
        EstadoNivel = state.Estado switch
        {
            LicenseStatus.Activada => "Ok",
            LicenseStatus.Prueba => "Warn",
            _ => "Error",
        };
        Mensaje = state.Mensaje;

        TieneLicencia = state.Licencia is not null;
        RazonSocial = state.Licencia?.RazonSocial ?? "";
        Estacion = state.Licencia?.Estacion ?? "";
        // No license gives an empty string; a license with a due date shows it day-first as
        // dd/MM/yyyy, and one without shows Sin vencimiento.
        Vigencia = state.Licencia is null
            ? ""
            : state.Licencia.Vencimiento is { } v ? v.ToString("dd/MM/yyyy") : "Sin vencimiento";
        Sos = state.Licencia?.Sos ?? "";

        // Re-evalúa el estado de cada módulo (habilitado/demo) según la licencia vigente.
        foreach (ModuloDisponibleRow modulo in Modulos)
        {
            modulo.Actualizar();
        }
    }
}
