/*
 * Shows one visibility checkbox per fixed weighing field and saves the hidden ones through
 * CamposPesadaStore under the settings directory. Load builds one toggle per catalog entry,
 * visible unless the stored config hides its key. The constructor calls Load, so the list is
 * filled as soon as the object exists. Save checks the permission, writes only the hidden keys,
 * records an audit entry when an AuditLog was given, and sets a status message.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Albatross.App.Audit;
using Albatross.App.Config;
using Albatross.App.Mvvm;
using Albatross.Core.Audit;
using Albatross.Core.Users;

namespace Albatross.App.ViewModels;

/// <summary>Una fila del toggle de visibilidad de campos de la pesada.</summary>
public sealed class CampoPesadaToggle : ObservableObject
{
    /// <summary>
    /// Raises change notifications through SetProperty so a bound checkbox stays in sync.
    /// </summary>
    private bool _visible;

    public CampoPesadaToggle(string clave, string etiqueta, bool visible)
    {
        Clave = clave;
        Etiqueta = etiqueta;
        _visible = visible;
    }

    public string Clave { get; }
    public string Etiqueta { get; }

    public bool Visible
    {
        get => _visible;
        set => SetProperty(ref _visible, value);
    }
}

/// <summary>
/// Pestaña «Campos de la pesada» de Administración: permite ocultar o volver a mostrar cada
/// campo fijo de la pestaña Pesaje, según el rubro del tenant. Cambios en
/// <c>campos-pesada.json</c> local — aplican la próxima vez que se abra Pesaje.
/// </summary>
public sealed class CamposPesadaViewModel : ObservableObject
{
    private readonly string _settingsDirectory;
    private readonly AuditLog? _audit;
    private string _statusMessage = "";

    public CamposPesadaViewModel(string settingsDirectory, Profile profile, AuditLog? audit = null)
    {
        _settingsDirectory = settingsDirectory;
        Profile = profile;
        _audit = audit;

        LoadCommand = new RelayCommand(Load);
        SaveCommand = new RelayCommand(Save, () => CanManage);

        Load();
    }

    public Profile Profile { get; }
    public bool CanManage => Profile.HasPermission(Core.Security.PermissionCatalog.EditarConfiguracion);

    public ObservableCollection<CampoPesadaToggle> Campos { get; } = [];

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand LoadCommand { get; }
    public ICommand SaveCommand { get; }

    private void Load()
    {
        var config = CamposPesadaStore.Load(_settingsDirectory);
        Campos.Clear();
        foreach (var campo in CamposPesadaCatalogo.Todos)
        {
            // Catalog fields missing from the config default to visible; stored keys not in the
            // catalog get no row.
            Campos.Add(new CampoPesadaToggle(campo.Clave, campo.Etiqueta, visible: !config.EstaOculto(campo.Clave)));
        }
        StatusMessage = "";
    }

    private void Save()
    {
        if (!CanManage)
        {
            StatusMessage = "Permiso insuficiente para configurar los campos.";
            return;
        }

        // Only hidden keys are stored, so a field added to the catalog later shows by default.
        var ocultos = Campos.Where(c => !c.Visible).Select(c => c.Clave).ToList();
        CamposPesadaStore.Save(_settingsDirectory, new CamposPesadaConfig(ocultos));
        // Skipped when no AuditLog was given. The returned task is not awaited, and the entry
        // records only the count of hidden fields.
        _audit?.RegistrarAsync(AuditCategoria.Configuracion, ocultos.Count == 0
            ? "Campos de la pesada: se muestran todos."
            : $"Campos de la pesada: ocultó {ocultos.Count} campo(s).");
        StatusMessage = "Campos guardados. Se aplican la próxima vez que abrís Pesaje.";
    }
}
