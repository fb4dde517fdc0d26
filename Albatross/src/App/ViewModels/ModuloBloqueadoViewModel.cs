/*
 * Drives the screen shown in place of a module the license doesn't cover. The constructor asks the
 * license service whether this module's trial was already started and sets the message and whether
 * a trial can be offered. The trial command starts the trial, recomputes that state and raises
 * Desbloqueado so whoever listens can react to the unlock. The purchase command opens the purchase
 * URL and reports the outcome in StatusMessage.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using Albatross.App.Licensing;
using Albatross.App.Mvvm;

namespace Albatross.App.ViewModels;

/// <summary>
/// Pantalla que se muestra dentro de uno de los menús principales cuando el módulo que
/// corresponde no está incluido en la licencia actual (ni en la vigencia gratuita de
/// lanzamiento). Ofrece el período de prueba gratuito para ese módulo o el enlace de
/// compra.
/// </summary>
public sealed class ModuloBloqueadoViewModel : ObservableObject
{
    private readonly string _modulo;
    private readonly LicenseService _license;
    private string _mensaje = "";
    private bool _puedeProbar;
    private string _statusMessage = "";

    public string Titulo { get; }
    public string Descripcion { get; }

    public string Mensaje
    {
        get => _mensaje;
        private set => SetProperty(ref _mensaje, value);
    }

    public bool PuedeProbar
    {
        get => _puedeProbar;
        private set => SetProperty(ref _puedeProbar, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand ProbarCommand { get; }
    public ICommand ComprarCommand { get; }

    public event EventHandler? Desbloqueado;

    public ModuloBloqueadoViewModel(string modulo, string titulo, string descripcion, LicenseService license)
    {
        _modulo = modulo;
        _license = license;
        Titulo = titulo;
        Descripcion = descripcion;
        // The trial command's availability follows PuedeProbar, so it is offered only while the
        // module's trial has not been started.
        ProbarCommand = new RelayCommand(Probar, () => PuedeProbar);
        ComprarCommand = new RelayCommand(Comprar);
        // Must run after Titulo is assigned, because the message text interpolates it.
        Actualizar();
    }

    private void Actualizar()
    {
        if (_license.PruebaDeModuloIniciada(_modulo))
        {
            var fin = _license.FinDePruebaDeModulo(_modulo);
            // When the service returns an end date, the message includes it as day/month/year,
            // e.g. 05/03/2025; when it returns null the date clause is dropped.
            Mensaje = fin is { } v
                ? $"Ya usaste la prueba gratuita de {Titulo} (venció el {v:dd/MM/yyyy}). Para seguir usándolo hay que activarlo."
                : $"Ya usaste la prueba gratuita de {Titulo}. Para seguir usándolo hay que activarlo.";
            PuedeProbar = false;
        }
        else
        {
            Mensaje = $"Probalo gratis por {30} días, sin compromiso.";
            PuedeProbar = true;
        }
    }

    private void Probar()
    {
        _license.IniciarPruebaDeModulo(_modulo);
        // Recomputing after starting the trial should find it started, turning PuedeProbar false
        // before listeners are notified.
        Actualizar();
        Desbloqueado?.Invoke(this, EventArgs.Empty);
    }

    private void Comprar()
    {
        try
        {
            // UseShellExecute makes the operating system open the URL with its default handler
            // instead of running it as an executable.
            Process.Start(new ProcessStartInfo(_license.UrlDeCompra()) { UseShellExecute = true });
            StatusMessage = "Abrimos la página de compra en el navegador.";
        }
        catch (Exception ex)
        {
            // Any failure is shown to the user instead of being thrown.
            StatusMessage = $"No se pudo abrir la página de compra: {ex.Message}";
        }
    }
}
