/*
 * Drives a screen that lists clients and carriers and lets a user add, edit and activate or
 * deactivate them, with each action gated by the profile's permissions. LoadAsync rebuilds both
 * lists from the database, attaching a summary of each record's custom fields. Each Begin method
 * fills the form fields and a custom-field editor, then opens a panel. The matching Save method
 * reads the editing id set by Begin to decide between updating and creating, then closes the panel
 * and reloads. Each operation opens its own short-lived database context, so entities are always
 * looked up again by Id.
 */
using Albatross.App.Mvvm;
using Albatross.Core.Users;
using Albatross.Core.Audit;
using Albatross.Core.Security;
using Albatross.App.Audit;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Albatross.App.ViewModels;

/// <summary>
/// Gestión de clientes y transportistas.
/// </summary>
public sealed class ClientsAndCarriersViewModel : ObservableObject
{
	/// <summary>
	/// Called once per operation and disposed by await using, so no context or tracked entity
	/// survives between commands.
	/// </summary>
	private readonly Func<PesajeDbContext> _createDbContext;
	/// <summary>
	/// Optional: when null, toggling active state saves without writing an audit entry.
	/// </summary>
	private readonly AuditLog? _audit;
	public Profile Profile { get; }

	/// <summary>
	/// Evaluated on each read; serves both as the commands' can-execute predicate and as a guard
	/// inside the save and toggle methods.
	/// </summary>
	public bool CanEditClients => Profile.HasPermission(PermissionCatalog.EditarClientes);
	public bool CanEditCarriers => Profile.HasPermission(PermissionCatalog.EditarTransportistas);

	private bool _isClientPanelOpen;
	/// <summary>
	/// Null means the client panel is in add mode; a value is the Id being edited. It selects both
	/// the panel title and the save branch.
	/// </summary>
	private Guid? _editingClientId;

	private bool _isCarrierPanelOpen;
	private Guid? _editingCarrierId;

	public ClientsAndCarriersViewModel(Profile profile, Func<PesajeDbContext> createDbContext, AuditLog? audit = null)
	{
		_audit = audit;
		Profile = profile;
		_createDbContext = createDbContext;
		// Client and carrier panels get separate editors, so their custom-field state never mixes.
		ClientCustomFields = new CustomFieldsEditorViewModel(createDbContext);
		CarrierCustomFields = new CustomFieldsEditorViewModel(createDbContext);

		LoadCommand = new AsyncRelayCommand(LoadAsync);
		BeginAddClientCommand = new AsyncRelayCommand(BeginAddClientAsync, () => CanEditClients);
		EditClientCommand = new AsyncRelayCommand<ClientRow>(BeginEditClientAsync, _ => CanEditClients);
		SaveClientCommand = new AsyncRelayCommand(SaveClientAsync, () => CanEditClients);
		// Cancel has no permission predicate, so a panel can always be closed.
		CancelClientCommand = new RelayCommand(CloseClientPanel);
		ToggleClientActiveCommand = new AsyncRelayCommand<ClientRow>(ToggleClientActiveAsync, _ => CanEditClients);

		BeginAddCarrierCommand = new AsyncRelayCommand(BeginAddCarrierAsync, () => CanEditCarriers);
		EditCarrierCommand = new AsyncRelayCommand<CarrierRow>(BeginEditCarrierAsync, _ => CanEditCarriers);
		SaveCarrierCommand = new AsyncRelayCommand(SaveCarrierAsync, () => CanEditCarriers);
		CancelCarrierCommand = new RelayCommand(CloseCarrierPanel);
		ToggleCarrierActiveCommand = new AsyncRelayCommand<CarrierRow>(ToggleCarrierActiveAsync, _ => CanEditCarriers);
	}

	public ObservableCollection<ClientRow> Clients { get; } = new();
	public ObservableCollection<CarrierRow> Carriers { get; } = new();

	private string _statusMessage = "";
	public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

	// ---------- Campos personalizados editables ---------------------

	public CustomFieldsEditorViewModel ClientCustomFields { get; }
	public CustomFieldsEditorViewModel CarrierCustomFields { get; }

	// ---------- Clientes panel --------------------------------------

	public bool IsClientPanelOpen
	{
		get => _isClientPanelOpen;
		private set => SetProperty(ref _isClientPanelOpen, value);
	}

	/// <summary>
	/// Nothing raises a change notification for this computed title automatically; the Begin
	/// methods raise it after changing _editingClientId.
	/// </summary>
	public string ClientPanelTitle => _editingClientId is null ? "Nuevo cliente" : "Editar cliente";

	private string _formClientName = "";
	public string FormClientName { get => _formClientName; set => SetProperty(ref _formClientName, value); }

	private string _formClientTaxId = "";
	public string FormClientTaxId { get => _formClientTaxId; set => SetProperty(ref _formClientTaxId, value); }

	private string _formClientAddress = "";
	public string FormClientAddress { get => _formClientAddress; set => SetProperty(ref _formClientAddress, value); }

	// ---------- Transportistas panel --------------------------------

	public bool IsCarrierPanelOpen
	{
		get => _isCarrierPanelOpen;
		private set => SetProperty(ref _isCarrierPanelOpen, value);
	}

	public string CarrierPanelTitle => _editingCarrierId is null ? "Nuevo transportista" : "Editar transportista";

	private string _formCarrierName = "";
	public string FormCarrierName { get => _formCarrierName; set => SetProperty(ref _formCarrierName, value); }

	private string _formCarrierTaxId = "";
	public string FormCarrierTaxId { get => _formCarrierTaxId; set => SetProperty(ref _formCarrierTaxId, value); }

	private string _formCarrierAddress = "";
	public string FormCarrierAddress { get => _formCarrierAddress; set => SetProperty(ref _formCarrierAddress, value); }

	// ---------- Comandos --------------------------------------------

	public ICommand LoadCommand { get; }
	public ICommand BeginAddClientCommand { get; }
	public ICommand EditClientCommand { get; }
	public ICommand SaveClientCommand { get; }
	public ICommand CancelClientCommand { get; }
	public ICommand ToggleClientActiveCommand { get; }
	public ICommand BeginAddCarrierCommand { get; }
	public ICommand EditCarrierCommand { get; }
	public ICommand SaveCarrierCommand { get; }
	public ICommand CancelCarrierCommand { get; }
	public ICommand ToggleCarrierActiveCommand { get; }

	/// <summary>
	/// Reuses one context for both lists. Each row's summary combines the entity's CustomData with
	/// the labels of the active definitions for its target.
	/// </summary>
	private async Task LoadAsync()
	{
		await using var db = _createDbContext();

		var clientLabels = await LabelsAsync(db, CustomFieldTarget.Cliente);
		var clients = await db.Clients.OrderBy(c => c.Name).ToListAsync();
		// The list is cleared and refilled rather than merged, so existing row objects are
		// replaced on every reload.
		Clients.Clear();
		foreach (var c in clients) Clients.Add(ClientRow.From(c, CustomFieldSummary.Build(c.CustomData, clientLabels)));

		var carrierLabels = await LabelsAsync(db, CustomFieldTarget.Transportista);
		var carriers = await db.Carriers.OrderBy(c => c.Name).ToListAsync();
		Carriers.Clear();
		foreach (var c in carriers) Carriers.Add(CarrierRow.From(c, CustomFieldSummary.Build(c.CustomData, carrierLabels)));
	}

	/// <summary>
	/// Keeps only active definitions for the target, ordered by Order and then Label, and returns
	/// them as (Key, Label) tuples. For example, "Zona" and "Contacto" at Order 1 and "Ruta" at
	/// Order 2 come back as Contacto, Zona, Ruta.
	/// </summary>
	private static async Task<List<(string Key, string Label)>> LabelsAsync(PesajeDbContext db, CustomFieldTarget target) =>
		await db.CustomFieldDefinitions.Where(f => f.Target == target && f.IsActive).OrderBy(f => f.Order).ThenBy(f => f.Label)
			.Select(f => new { f.Key, f.Label })
			.ToListAsync()
			.ContinueWith(t => t.Result.Select(l => (l.Key, l.Label)).ToList());

	private async Task BeginAddClientAsync()
	{
		// Switches to add mode and clears the form and status before the editor loads with no
		// existing data.
		_editingClientId = null;
		FormClientName = "";
		FormClientTaxId = "";
		FormClientAddress = "";
		StatusMessage = "";
		await ClientCustomFields.LoadAsync(CustomFieldTarget.Cliente, null);
		// The title depends on _editingClientId, which changed above without a notification.
		OnPropertyChanged(nameof(ClientPanelTitle));
		IsClientPanelOpen = true;
	}

	private async Task BeginEditClientAsync(ClientRow? row)
	{
		// A null command parameter makes this a no-op.
		if (row is null) return;
		await using var db = _createDbContext();
		var client = await db.Clients.FirstOrDefaultAsync(c => c.Id == row.Id);
		// The row may be stale if the client was removed elsewhere; the list is reloaded so it
		// disappears.
		if (client is null) { StatusMessage = "El cliente ya no existe."; await LoadAsync(); return; }
		_editingClientId = client.Id;
		FormClientName = client.Name;
		// TaxId and Address may be null on the entity, but the form fields always hold strings.
		FormClientTaxId = client.TaxId ?? "";
		FormClientAddress = client.Address ?? "";
		StatusMessage = "";
		await ClientCustomFields.LoadAsync(CustomFieldTarget.Cliente, client.CustomData);
		OnPropertyChanged(nameof(ClientPanelTitle));
		IsClientPanelOpen = true;
	}

	private async Task SaveClientAsync()
	{
		// Repeats the permission check, so a save without permission only sets a message and
		// touches nothing.
		if (!CanEditClients) { StatusMessage = "Permiso insuficiente para editar clientes."; return; }
		// Custom fields are validated before any database work; on failure the panel stays open
		// and shows the error.
		if (!ClientCustomFields.TryValidate(out var customError)) { StatusMessage = customError!; return; }
		try
		{
			await using var db = _createDbContext();
			if (_editingClientId is { } editingId)
			{
				var client = await db.Clients.FirstOrDefaultAsync(c => c.Id == editingId);
				// If the client vanished between opening the edit and saving, the panel closes and
				// the list reloads instead of creating a new client.
				if (client is null) { StatusMessage = "El cliente ya no existe."; CloseClientPanel(); await LoadAsync(); return; }
				client.Rename(FormClientName);
				client.SetTaxId(FormClientTaxId);
				client.SetAddress(FormClientAddress);
				client.SetCustomData(ClientCustomFields.ToJson());
				// Persists the changes this context tracked on the entity loaded above.
				await db.SaveChangesAsync();
				StatusMessage = $"Cliente \"{client.Name}\" actualizado.";
			}
			else
			{
				// The raw form strings are passed straight to Create; an ArgumentException thrown
				// here or by the setters above is caught below.
				var client = Client.Create(FormClientName, FormClientTaxId, FormClientAddress);
				client.SetCustomData(ClientCustomFields.ToJson());
				db.Clients.Add(client);
				await db.SaveChangesAsync();
				StatusMessage = $"Cliente \"{client.Name}\" creado.";
			}
			// Reached only after a successful save; closing the panel also resets _editingClientId
			// to add mode.
			CloseClientPanel();
			await LoadAsync();
		}
		catch (ArgumentException ex)
		{
			// Only ArgumentException is handled. The panel and form stay as they are so the user
			// can correct them; other exceptions propagate.
			StatusMessage = $"No se pudo guardar: {ex.Message}";
		}
	}

	private async Task ToggleClientActiveAsync(ClientRow? row)
	{
		// Returns silently on a missing row or missing permission.
		if (row is null || !CanEditClients) return;
		await using var db = _createDbContext();
		var client = await db.Clients.FirstOrDefaultAsync(c => c.Id == row.Id);
		if (client is null) return;
		if (client.IsActive) client.Deactivate(); else client.Activate();
		await db.SaveChangesAsync();
		// Runs after the save, so the category reflects the new state: Alta when the client is now
		// active, Baja when it was just deactivated.
		if (_audit is not null)
			await _audit.RegistrarAsync(client.IsActive ? AuditCategoria.Alta : AuditCategoria.Baja,
				$"{(client.IsActive ? "Reactivó" : "Dio de baja")} el cliente {client.Name}.");
		await LoadAsync();
	}

	/// <summary>
	/// Clears the editing id and the custom-field editor but leaves the text fields and status; the
	/// Begin methods reset those themselves.
	/// </summary>
	private void CloseClientPanel()
	{
		IsClientPanelOpen = false;
		_editingClientId = null;
		ClientCustomFields.Clear();
	}

	/// <summary>
	/// Mirrors the client add flow using the carrier fields, editor and title.
	/// </summary>
	private async Task BeginAddCarrierAsync()
	{
		_editingCarrierId = null;
		FormCarrierName = "";
		FormCarrierTaxId = "";
		FormCarrierAddress = "";
		StatusMessage = "";
		await CarrierCustomFields.LoadAsync(CustomFieldTarget.Transportista, null);
		OnPropertyChanged(nameof(CarrierPanelTitle));
		IsCarrierPanelOpen = true;
	}

	/// <summary>
	/// Mirrors the client edit flow: a stale row sets a message and reloads, while a found carrier
	/// fills the form and opens the panel.
	/// </summary>
	private async Task BeginEditCarrierAsync(CarrierRow? row)
	{
		if (row is null) return;
		await using var db = _createDbContext();
		var carrier = await db.Carriers.FirstOrDefaultAsync(c => c.Id == row.Id);
		if (carrier is null) { StatusMessage = "El transportista ya no existe."; await LoadAsync(); return; }
		_editingCarrierId = carrier.Id;
		FormCarrierName = carrier.Name;
		FormCarrierTaxId = carrier.TaxId ?? "";
		FormCarrierAddress = carrier.Address ?? "";
		StatusMessage = "";
		await CarrierCustomFields.LoadAsync(CustomFieldTarget.Transportista, carrier.CustomData);
		OnPropertyChanged(nameof(CarrierPanelTitle));
		IsCarrierPanelOpen = true;
	}

	/// <summary>
	/// Same checks and branches as the client save: permission, custom-field validation, then
	/// update by _editingCarrierId or create, with ArgumentException turned into a message.
	/// </summary>
	private async Task SaveCarrierAsync()
	{
		if (!CanEditCarriers) { StatusMessage = "Permiso insuficiente para editar transportistas."; return; }
		if (!CarrierCustomFields.TryValidate(out var customError)) { StatusMessage = customError!; return; }
		try
		{
			await using var db = _createDbContext();
			if (_editingCarrierId is { } editingId)
			{
				var carrier = await db.Carriers.FirstOrDefaultAsync(c => c.Id == editingId);
				// A carrier deleted meanwhile closes the panel and reloads instead of being
				// recreated.
				if (carrier is null) { StatusMessage = "El transportista ya no existe."; CloseCarrierPanel(); await LoadAsync(); return; }
				carrier.Rename(FormCarrierName);
				carrier.SetTaxId(FormCarrierTaxId);
				carrier.SetAddress(FormCarrierAddress);
				carrier.SetCustomData(CarrierCustomFields.ToJson());
				await db.SaveChangesAsync();
				StatusMessage = $"Transportista \"{carrier.Name}\" actualizado.";
			}
			else
			{
				var carrier = Carrier.Create(FormCarrierName, FormCarrierTaxId, FormCarrierAddress);
				carrier.SetCustomData(CarrierCustomFields.ToJson());
				db.Carriers.Add(carrier);
				await db.SaveChangesAsync();
				StatusMessage = $"Transportista \"{carrier.Name}\" creado.";
			}
			CloseCarrierPanel();
			await LoadAsync();
		}
		catch (ArgumentException ex)
		{
			StatusMessage = $"No se pudo guardar: {ex.Message}";
		}
	}

	/// <summary>
	/// Flips the carrier's active state, saves, and audits with the category of the new state
	/// before reloading.
	/// </summary>
	private async Task ToggleCarrierActiveAsync(CarrierRow? row)
	{
		if (row is null || !CanEditCarriers) return;
		await using var db = _createDbContext();
		var carrier = await db.Carriers.FirstOrDefaultAsync(c => c.Id == row.Id);
		if (carrier is null) return;
		if (carrier.IsActive) carrier.Deactivate(); else carrier.Activate();
		await db.SaveChangesAsync();
		if (_audit is not null)
			await _audit.RegistrarAsync(carrier.IsActive ? AuditCategoria.Alta : AuditCategoria.Baja,
				$"{(carrier.IsActive ? "Reactivó" : "Dio de baja")} el transportista {carrier.Name}.");
		await LoadAsync();
	}

	/// <summary>
	/// Leaves the carrier text fields untouched; BeginAddCarrierAsync and BeginEditCarrierAsync
	/// overwrite them.
	/// </summary>
	private void CloseCarrierPanel()
	{
		IsCarrierPanelOpen = false;
		_editingCarrierId = null;
		CarrierCustomFields.Clear();
	}
}
