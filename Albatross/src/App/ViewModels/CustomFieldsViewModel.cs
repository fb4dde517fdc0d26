/*
 * Manages the catalogue of custom field definitions for the chosen target entity. Each operation
 * creates a fresh database context from the factory, applies its change, saves, and then calls
 * LoadAsync to rebuild Fields from the database. SelectedTarget decides which definitions are
 * listed and where new ones go. The form properties are shared by BeginEdit, SaveAsync and
 * CancelEdit, and a null EditingId means add mode. Every command that changes data is gated by
 * CanManage, both in its can-execute and again inside its handler.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Albatross.App.Mvvm;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Core.Security;
using Albatross.Core.Users;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// Administración del catálogo de campos configurables: se elige la entidad a la que
/// aplica y se agregan, editan, reordenan, desactivan o eliminan campos sin tocar el código.
/// </summary>
public sealed partial class CustomFieldsViewModel : ObservableObject
{
    /// <summary>
    /// Called once per operation, and each context is disposed with await using, so no tracked
    /// entity outlives the operation that loaded it.
    /// </summary>
    private readonly Func<PesajeDbContext> _createDbContext;
    private CustomFieldTarget _selectedTarget;
    private Guid? _editingId;
    private string _formLabel = "";
    private CustomFieldType _formType;
    private string _formOptions = "";
    private bool _formRequired;
    private string _statusMessage = "";

    public CustomFieldsViewModel(Profile profile, Func<PesajeDbContext> createDbContext)
    {
        Profile = profile;
        _createDbContext = createDbContext;
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        // CanManage is checked here for button state and again inside each handler, so an
        // execution that skips the can-execute check still stops.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanManage);
        EditCommand = new RelayCommand<CustomFieldRow>(BeginEdit, _ => CanManage);
        CancelEditCommand = new RelayCommand(CancelEdit);
        ToggleActiveCommand = new AsyncRelayCommand<CustomFieldRow>(ToggleActiveAsync, _ => CanManage);
        DeleteCommand = new AsyncRelayCommand<CustomFieldRow>(DeleteAsync, _ => CanManage);
        MoveUpCommand = new AsyncRelayCommand<CustomFieldRow>(row => MoveAsync(row, -1), _ => CanManage);
        MoveDownCommand = new AsyncRelayCommand<CustomFieldRow>(row => MoveAsync(row, +1), _ => CanManage);
    }

    public Profile Profile { get; }
    public bool CanManage => Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

    public IReadOnlyList<CustomFieldTargetChoice> Targets => CustomFieldTargets.All;
    public IReadOnlyList<CustomFieldTypeChoice> AvailableTypes => CustomFieldTypes.All;

    public CustomFieldTarget SelectedTarget
    {
        get => _selectedTarget;
        set
        {
            if (SetProperty(ref _selectedTarget, value))
            {
                // Resets the form so a half-filled add or an edit started under the previous
                // target does not carry over to the new one.
                CancelEdit();
                // The task is not awaited, so the setter returns before the list reloads; a reload
                // that throws here is never observed, and one overtaken by another change adds
                // nothing.
                LoadAsync();
            }
        }
    }

    public Guid? EditingId
    {
        get => _editingId;
        private set
        {
            if (SetProperty(ref _editingId, value))
            {
                // IsEditing and SaveButtonText are derived from EditingId, so their change
                // notifications are raised here.
                OnPropertyChanged(nameof(IsEditing));
                OnPropertyChanged(nameof(SaveButtonText));
            }
        }
    }

    public bool IsEditing => EditingId is not null;

    public string SaveButtonText => IsEditing ? "Guardar cambios" : "Agregar campo";

    public string FormLabel
    {
        get => _formLabel;
        set => SetProperty(ref _formLabel, value);
    }

    public CustomFieldType FormType
    {
        get => _formType;
        set
        {
            // ShowOptions depends on FormType, so the options box appears or hides as the type
            // changes.
            if (SetProperty(ref _formType, value))
                OnPropertyChanged(nameof(ShowOptions));
        }
    }

    public string FormOptions
    {
        get => _formOptions;
        set => SetProperty(ref _formOptions, value);
    }

    public bool FormRequired
    {
        get => _formRequired;
        set => SetProperty(ref _formRequired, value);
    }

    public bool ShowOptions => FormType == CustomFieldType.Lista;

    public ObservableCollection<CustomFieldRow> Fields { get; } = [];

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand LoadCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand CancelEditCommand { get; }
    public ICommand ToggleActiveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }

    private async Task LoadAsync()
    {
        await using var db = _createDbContext();
        // The target is captured before the await so the query and the later staleness check use
        // the same value.
        var target = SelectedTarget;
        var campos = await db.CustomFieldDefinitions
            .Where(f => f.Target == target)
            .OrderBy(f => f.Order)
            .ThenBy(f => f.Label)
            .ToListAsync();
        // If SelectedTarget changed while the query ran, this result is dropped so a slower
        // earlier load cannot overwrite the list of the newly selected target.
        if (target != SelectedTarget) return;
        Fields.Clear();
        foreach (var campo in campos)
            Fields.Add(CustomFieldRow.From(campo));
    }

    private async Task SaveAsync()
    {
        if (!CanManage)
        {
            StatusMessage = "Permiso insuficiente para gestionar campos.";
            return;
        }

        // The trimmed label is used both for the stored label and for deriving the key when
        // adding.
        var label = FormLabel.Trim();
        if (string.IsNullOrWhiteSpace(label))
        {
            StatusMessage = "El campo necesita un nombre.";
            return;
        }

        // Only blank text is rejected here; how the text is split into options is left to
        // SetOptions.
        if (FormType == CustomFieldType.Lista && string.IsNullOrWhiteSpace(FormOptions))
        {
            StatusMessage = "Un campo de tipo lista necesita al menos una opción (una por línea).";
            return;
        }

        try
        {
            await using var db = _createDbContext();
            if (EditingId is { } editingId)
            {
                var campo = await db.CustomFieldDefinitions.FirstOrDefaultAsync(f => f.Id == editingId);
                // The definition may have been deleted in the meantime, so the form is reset and
                // the list reloaded instead of saving.
                if (campo is null)
                {
                    StatusMessage = "El campo que estabas editando ya no existe.";
                    CancelEdit();
                    await LoadAsync();
                    return;
                }
                campo.Rename(label);
                campo.SetType(FormType);
                campo.SetOptions(FormOptions);
                campo.SetRequired(FormRequired);
                await db.SaveChangesAsync();
                StatusMessage = $"Campo \"{campo.Label}\" actualizado.";
            }
            else
            {
                // The key comes from the label, and uniqueness is checked only within the selected
                // target, so two labels that produce the same key collide there but not across
                // targets.
                var key = CustomFieldDefinition.Slug(label);
                bool existe = await db.CustomFieldDefinitions
                    .AnyAsync(f => f.Target == SelectedTarget && f.Key == key);
                if (existe)
                {
                    StatusMessage = $"Ya existe un campo equivalente a \"{label}\" en este catálogo.";
                    return;
                }
                // The cast to int? makes MaxAsync return null on an empty catalogue instead of
                // throwing, so the first field gets Order 1; with existing orders 0 and 3 the new
                // field gets 4.
                var maxOrder = await db.CustomFieldDefinitions
                    .Where(f => f.Target == SelectedTarget)
                    .Select(f => (int?)f.Order)
                    .MaxAsync() ?? 0;
                var campo = CustomFieldDefinition.Create(SelectedTarget, label, FormType, FormOptions, FormRequired, maxOrder + 1);
                db.CustomFieldDefinitions.Add(campo);
                await db.SaveChangesAsync();
                StatusMessage = $"Campo \"{campo.Label}\" agregado.";
            }

            // The form is cleared only after a successful save; the early returns above keep the
            // form so the user can correct it.
            CancelEdit();
            await LoadAsync();
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException becomes a status message; other exceptions, such as database
            // failures, propagate out of the command.
            StatusMessage = $"No se pudo guardar: {ex.Message}";
        }
    }

    private void BeginEdit(CustomFieldRow? row)
    {
        if (row is null) return;
        EditingId = row.Id;
        FormLabel = row.Label;
        FormType = row.Type;
        FormOptions = row.Options ?? "";
        FormRequired = row.IsRequired;
        StatusMessage = $"Editando \"{row.Label}\".";
    }

    private void CancelEdit()
    {
        EditingId = null;
        FormLabel = "";
        FormType = CustomFieldType.Texto;
        FormOptions = "";
        FormRequired = false;
    }

    private async Task ToggleActiveAsync(CustomFieldRow? row)
    {
        // The flip is based on the stored IsActive, not on the row, so a stale row still toggles
        // the current database state.
        if (row is null || !CanManage) return;
        await using var db = _createDbContext();
        var campo = await db.CustomFieldDefinitions.FirstOrDefaultAsync(f => f.Id == row.Id);
        if (campo is null) return;
        if (campo.IsActive) campo.Deactivate(); else campo.Activate();
        await db.SaveChangesAsync();
        await LoadAsync();
    }

    private async Task DeleteAsync(CustomFieldRow? row)
    {
        if (row is null || !CanManage) return;
        await using var db = _createDbContext();
        var campo = await db.CustomFieldDefinitions.FirstOrDefaultAsync(f => f.Id == row.Id);
        if (campo is not null)
        {
            db.CustomFieldDefinitions.Remove(campo);
            await db.SaveChangesAsync();
            // The row's label is used for the message because the entity has just been removed.
            StatusMessage = $"Campo \"{row.Label}\" eliminado. Los valores ya cargados quedan ignorados.";
            // Clears the form if the deleted field was being edited, otherwise a later save would
            // report that the field no longer exists.
            if (EditingId == row.Id) CancelEdit();
            await LoadAsync();
        }
    }

    private async Task MoveAsync(CustomFieldRow? row, int direccion)
    {
        if (row is null || !CanManage) return;
        await using var db = _createDbContext();
        var campos = await db.CustomFieldDefinitions
            .Where(f => f.Target == SelectedTarget)
            .OrderBy(f => f.Order)
            .ThenBy(f => f.Label)
            .ToListAsync();
        // FindIndex gives -1 if the row was removed from the database since the list was shown.
        var indice = campos.FindIndex(f => f.Id == row.Id);
        var destino = indice + direccion;
        // Moving the first row up gives destino -1, and moving the last row down gives destino
        // equal to Count; both are ignored.
        if (indice < 0 || destino < 0 || destino >= campos.Count) return;

        // Normaliza `Order` (secuencial 0..n-1 según el orden actual) antes de intercambiar
        // las posiciones, para que el resultado quede bien aunque hayan quedado cargados
        // campos con valores de orden iguales o desprolijos.
        for (int i = 0; i < campos.Count; i++)
            campos[i].SetOrder(i);
        (campos[indice], campos[destino]) = (campos[destino], campos[indice]);
        // Renumbers after the swap. Example: A and B both with Order 5 and C with Order 7 (A and B
        // tie, so they sort by label) normalize to 0, 1, 2; moving C up swaps it with B, and
        // renumbering gives A=0, C=1, B=2.
        for (int i = 0; i < campos.Count; i++)
            campos[i].SetOrder(i);
        // All the new Order values are written in a single SaveChangesAsync call.
        await db.SaveChangesAsync();
        await LoadAsync();
    }
}
