using System;
using System.Diagnostics;
using System.Windows.Input;
using Albatross.App.Licensing;
using Albatross.App.Mvvm;
using Albatross.Core.Licensing;

namespace Albatross.App.ViewModels;

/// <summary>
/// Una fila de la sección "Módulos disponibles" del panel de configuración: muestra si el
/// módulo está incluido en la licencia o si todavía está disponible para probarlo
/// gratis/comprarlo.
/// </summary>
public sealed class ModuloDisponibleRow : ObservableObject
{
    private readonly LicenseService _license;
    private readonly string _modulo;
    private readonly Action? _alProbar;
    private string _estado = "";
    private bool _puedeProbar;

    public string Titulo { get; }
    public string Descripcion { get; }

    public string Estado
    {
        get => _estado;
        private set => SetProperty(ref _estado, value);
    }

    public bool PuedeProbar
    {
        get => _puedeProbar;
        private set => SetProperty(ref _puedeProbar, value);
    }

    public ICommand ProbarCommand { get; }
    public ICommand ComprarCommand { get; }

    /// <summary>
    /// alProbar is optional and lets the panel react after a trial starts, for example by reloading
    /// menus.
    /// </summary>
    public ModuloDisponibleRow(string modulo, string titulo, string descripcion, LicenseService license, Action? alProbar = null)
    {
        _modulo = modulo;
        _license = license;
        _alProbar = alProbar;
        Titulo = titulo;
        Descripcion = descripcion;
        ProbarCommand = new RelayCommand(Probar, () => PuedeProbar);
        ComprarCommand = new RelayCommand(Comprar);
        Actualizar();
    }

    /// <summary>
    /// Public so the panel can refresh the row after licence changes made outside it. The checks
    /// run in priority order: access first, then a used trial, then trial still available.
    /// </summary>
    public void Actualizar()
    {
        if (_license.TieneAcceso(_modulo))
        {
            // When access exists, the reason shown is the launch bonus first, then a running
            // trial, otherwise the paid licence.
            Estado = _license.EstaBonificado(_modulo)
                ? $"Incluido gratis hasta el {LicenseModules.BonificacionLanzamientoHasta:dd/MM/yyyy} (lanzamiento de v2.0.1)."
                : _license.PruebaDeModuloVigente(_modulo)
                    ? $"Prueba activa — vence el {_license.FinDePruebaDeModulo(_modulo):dd/MM/yyyy}."
                    : "Incluido en tu licencia.";
            PuedeProbar = false;
        }
        else if (_license.PruebaDeModuloIniciada(_modulo))
        {
            Estado = "Ya usaste la prueba gratuita de este módulo. Contactanos para activarlo.";
            PuedeProbar = false;
        }
        else
        {
            Estado = $"No incluido todavía — probalo gratis por {30} días.";
            PuedeProbar = true;
        }
    }

    private void Probar()
    {
        // The trial is recorded before the row refreshes and before the callback runs, so both see
        // the updated licence.
        _license.IniciarPruebaDeModulo(_modulo);
        Actualizar();
        _alProbar?.Invoke();
    }

    private void Comprar()
    {
        try
        {
            Process.Start(new ProcessStartInfo(_license.UrlDeCompra()) { UseShellExecute = true });
        }
        catch
        {
            // No hay nada útil para hacer si no se puede abrir el navegador; el botón queda
            // habilitado por si quiere reintentar, pero casi con seguridad el error vendría
            // de una configuración del propio equipo que escapa de lo que esta app controla.
        }
    }
}
