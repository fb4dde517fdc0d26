/*
 * Keeps an editable list of depositos in step with the database, using a new PesajeDbContext from
 * the injected factory for each operation and disposing it when that operation ends. LoadAsync
 * rebuilds the Depositos collection. BeginAdd and BeginEditAsync fill the form and open the panel,
 * and _editingId tells SaveAsync whether to update an existing row or create a new one. Each
 * successful write reloads the whole list instead of patching rows in place. The editing commands
 * are gated by the EditarDepositos permission of the profile passed to the constructor.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Albatross.App.Mvvm;
using Albatross.Core.Pesaje;
using Albatross.Core.Security;
using Albatross.Core.Users;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// ABM de depósitos: lista con búsqueda, panel para agregar o editar, y activar o desactivar sin
/// borrar. Un depósito inactivo sigue en el historial y deja de ofrecerse al pesar.
/// </summary>
public sealed partial class DepositosViewModel : ObservableObject
{
    private readonly Func<PesajeDbContext> _createDbContext;
    private bool _isPanelOpen;
    /// <summary>
    /// Null means the panel is adding a new deposito, and a value means it is editing that Id;
    /// IsEditing and PanelTitle are derived from it.
    /// </summary>
    private Guid? _editingId;
    private string _formName = "";
    private string _formDescription = "";
    private string _statusMessage = "";

    public DepositosViewModel(Profile profile, Func<PesajeDbContext> createDbContext)
    {
        Profile = profile;
        _createDbContext = createDbContext;

        LoadCommand = new AsyncRelayCommand(LoadAsync);
        BeginAddCommand = new RelayCommand(BeginAdd, () => CanEdit);
        EditCommand = new AsyncRelayCommand<DepositoRow>(BeginEditAsync, _ => CanEdit);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanEdit);
        // Cancel has no permission condition, so the panel can be closed even when CanEdit is
        // false.
        CancelCommand = new RelayCommand(ClosePanel);
        ToggleActiveCommand = new AsyncRelayCommand<DepositoRow>(ToggleActiveAsync, _ => CanEdit);
    }

    public Profile Profile { get; }
    /// <summary>
    /// Read from the profile on every access; the command can-execute delegates and SaveAsync all
    /// go through this property.
    /// </summary>
    public bool CanEdit => Profile.HasPermission(PermissionCatalog.EditarDepositos);

    public ObservableCollection<DepositoRow> Depositos { get; } = [];

    public bool IsPanelOpen
    {
        get => _isPanelOpen;
        private set => SetProperty(ref _isPanelOpen, value);
    }

    /// <summary>
    /// Changing _editingId raises no notification, which is why BeginAdd and BeginEditAsync raise
    /// PanelTitle by hand.
    /// </summary>
    public bool IsEditing => _editingId is not null;

    public string PanelTitle => IsEditing ? "Editar depósito" : "Nuevo depósito";

    public string FormName
    {
        get => _formName;
        set => SetProperty(ref _formName, value);
    }

    public string FormDescription
    {
        get => _formDescription;
        set => SetProperty(ref _formDescription, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand LoadCommand { get; }
    public ICommand BeginAddCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ToggleActiveCommand { get; }

    public async Task LoadAsync()
    {
        await using PesajeDbContext db = _createDbContext();
        // No filter on IsActive, so inactive depositos stay in the list sorted by Name.
        List<Deposito> lista = await db.Depositos.OrderBy(d => d.Name).ToListAsync();

        Depositos.Clear();
        foreach (Deposito deposito in lista)
        {
            Depositos.Add(DepositoRow.From(deposito));
        }
    }

    private void BeginAdd()
    {
        // Resets every form field so values from a previous edit do not carry into a new deposito.
        _editingId = null;
        FormName = "";
        FormDescription = "";
        StatusMessage = "";
        OnPropertyChanged(nameof(PanelTitle));
        IsPanelOpen = true;
    }

    private async Task BeginEditAsync(DepositoRow? row)
    {
        if (row is null)
        {
            return;
        }

        await using PesajeDbContext db = _createDbContext();
        // Reloads the entity instead of trusting the row, so the form shows the stored values even
        // if the list is stale.
        Deposito? deposito = await db.Depositos.FirstOrDefaultAsync(d => d.Id == row.Id);
        if (deposito is null)
        {
            // The row was removed since the list was loaded; the reload drops it from the list.
            StatusMessage = "El depósito ya no existe.";
            await LoadAsync();
            return;
        }

        _editingId = deposito.Id;
        FormName = deposito.Name;
        // A null description is shown as an empty text box.
        FormDescription = deposito.Description ?? "";
        StatusMessage = "";
        OnPropertyChanged(nameof(PanelTitle));
        IsPanelOpen = true;
    }

    public async Task SaveAsync()
    {
        // Checked again here because SaveAsync is public and can be called without going through
        // the command's can-execute.
        if (!CanEdit)
        {
            StatusMessage = "Permiso insuficiente para editar depósitos.";
            return;
        }

        try
        {
            await using PesajeDbContext db = _createDbContext();

            // The pattern copies the Id into a local, which the query lambda then uses.
            if (_editingId is Guid editingId)
            {
                Deposito? deposito = await db.Depositos.FirstOrDefaultAsync(d => d.Id == editingId);
                if (deposito is null)
                {
                    StatusMessage = "El depósito ya no existe.";
                    ClosePanel();
                    await LoadAsync();
                    return;
                }

                // Any ArgumentException from these calls or from Deposito.Create is caught below;
                // the panel then stays open with the typed values so the user can correct them.
                deposito.Rename(FormName);
                deposito.SetDescription(FormDescription);
                await db.SaveChangesAsync();
                StatusMessage = $"Depósito \"{deposito.Name}\" actualizado.";
            }
            else
            {
                Deposito deposito = Deposito.Create(FormName, FormDescription);
                db.Depositos.Add(deposito);
                await db.SaveChangesAsync();
                StatusMessage = $"Depósito \"{deposito.Name}\" creado.";
            }

            // Closing first clears _editingId, so a later Save cannot update the row that was just
            // saved.
            ClosePanel();
            await LoadAsync();
        }
        catch (ArgumentException exception)
        {
            StatusMessage = $"No se pudo guardar: {exception.Message}";
        }
    }

    private async Task ToggleActiveAsync(DepositoRow? row)
    {
        // Unlike SaveAsync, a missing permission or row returns here without setting a status
        // message.
        if (row is null || !CanEdit)
        {
            return;
        }

        await using PesajeDbContext db = _createDbContext();
        Deposito? deposito = await db.Depositos.FirstOrDefaultAsync(d => d.Id == row.Id);
        if (deposito is null)
        {
            return;
        }

        if (deposito.IsActive)
        {
            deposito.Deactivate();
        }
        else
        {
            deposito.Activate();
        }

        await db.SaveChangesAsync();
        await LoadAsync();
    }

    private void ClosePanel()
    {
        // The form fields and StatusMessage are left as they are; the save message stays visible,
        // and the next BeginAdd or BeginEditAsync overwrites the fields.
        IsPanelOpen = false;
        _editingId = null;
    }
}
