/*
 * Manages reference tables (catalogs) and their columns for an admin screen, opening a fresh
 * PesajeDbContext from the factory for each operation. Loading reads the catalogs with per-catalog
 * column and record counts, restores the selection by Id, and then loads the columns of the
 * selected catalog. The catalog side panel and the column form work the same way: a nullable
 * editing Id chooses between inserting and updating when saving. Commands that change data are
 * gated by CanManage. After a change the screen reloads from the database instead of patching the
 * collections.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Albatross.App.Mvvm;
using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Core.Security;
using Albatross.Core.Users;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// ViewModel de la pestaña Catálogos del Administrador: define los catálogos parametrizables
/// (tablas de referencia) y, por cada uno, sus columnas, con los mismos tipos de
/// <see cref="CustomFieldTypes"/>.
/// </summary>
public sealed partial class CatalogsViewModel : ObservableObject
{
	/// <summary>
	/// Each operation creates and disposes its own context, so no tracked entity outlives a single
	/// command.
	/// </summary>
	private readonly Func<PesajeDbContext> _createDbContext;
	private CatalogRow? _selectedCatalog;
	/// <summary>Counts column loads, so one overtaken by a newer load adds nothing.</summary>
	private int _columnsLoad;
	private bool _isCatalogPanelOpen;
	/// <summary>
	/// Null means the panel is adding a catalog, and a value means it updates that Id.
	/// CatalogPanelTitle reads this field, so every change to it must be followed by an explicit
	/// notification.
	/// </summary>
	private Guid? _editingCatalogId;
	private bool _formCatalogApplies;
	/// <summary>
	/// Null means the column form adds and a value means it updates. IsEditingColumn and
	/// ColumnSaveButtonText derive from it and are notified by hand after each change.
	/// </summary>
	private Guid? _editingColumnId;
	private CustomFieldType _formColumnType;
	private bool _formColumnRequired;

	public Profile Profile { get; }
	public bool CanManage => Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

	/// <summary>Los tipos de columna que el administrador puede elegir, en orden de catálogo.</summary>
	public IReadOnlyList<CustomFieldTypeChoice> AvailableTypes => CustomFieldTypes.All;

	public ObservableCollection<CatalogRow> Catalogs { get; } = new();
	public ObservableCollection<CatalogColumnRow> Columns { get; } = new();

	public CatalogRow? SelectedCatalog
	{
		get => _selectedCatalog;
		set
		{
			// SetProperty returns true only when the value differs, so picking the same row again
			// neither resets the column form nor reloads.
			if (SetProperty(ref _selectedCatalog, value))
			{
				OnPropertyChanged(nameof(HasSelectedCatalog));
				OnPropertyChanged(nameof(ColumnsTitle));
				CancelColumn(); // cambiar de tabla cierra cualquier edición de columna en curso
				// Fire-and-forget: when selections overlap, the _columnsLoad counter makes the
				// older load drop its rows.
				_ = LoadColumnsAsync();
			}
		}
	}

	public bool HasSelectedCatalog => SelectedCatalog is not null;

	/// <summary>Título de la sección de columnas, con el nombre del catálogo elegido.</summary>
	public string ColumnsTitle => SelectedCatalog is null ? "Columnas" : $"Columnas de \"{SelectedCatalog.Name}\"";

	// --- Panel lateral de alta/edición de un catálogo ---
	public bool IsCatalogPanelOpen
	{
		get => _isCatalogPanelOpen;
		private set => SetProperty(ref _isCatalogPanelOpen, value);
	}

	public string CatalogPanelTitle => _editingCatalogId is null ? "Nueva tabla" : "Editar tabla";

	private string _formCatalogName = "";
	public string FormCatalogName
	{
		get => _formCatalogName;
		set => SetProperty(ref _formCatalogName, value);
	}

	private string _formCatalogCodeLabel = "Código";
	public string FormCatalogCodeLabel
	{
		get => _formCatalogCodeLabel;
		set => SetProperty(ref _formCatalogCodeLabel, value);
	}

	public bool FormCatalogApplies
	{
		get => _formCatalogApplies;
		set => SetProperty(ref _formCatalogApplies, value);
	}

	// --- Formulario de la columna que se edita ---
	public bool IsEditingColumn => _editingColumnId is not null;

	/// <summary>Texto del botón de guardar columna: cambia entre "Agregar"/"Guardar".</summary>
	public string ColumnSaveButtonText => IsEditingColumn ? "Guardar cambios" : "Agregar columna";

	private string _formColumnLabel = "";
	public string FormColumnLabel
	{
		get => _formColumnLabel;
		set => SetProperty(ref _formColumnLabel, value);
	}

	public CustomFieldType FormColumnType
	{
		get => _formColumnType;
		set
		{
			if (SetProperty(ref _formColumnType, value))
				OnPropertyChanged(nameof(ShowColumnOptions));
		}
	}

	private string _formColumnOptions = "";
	/// <summary>Texto multilínea de opciones para una columna de tipo lista, una por línea.</summary>
	public string FormColumnOptions
	{
		get => _formColumnOptions;
		set => SetProperty(ref _formColumnOptions, value);
	}

	public bool FormColumnRequired
	{
		get => _formColumnRequired;
		set => SetProperty(ref _formColumnRequired, value);
	}

	/// <summary>Solo las columnas de tipo lista toman opciones propias.</summary>
	public bool ShowColumnOptions => FormColumnType == CustomFieldType.Lista;

	// --- Mensajes ---
	private string _statusMessage = "";
	public string StatusMessage
	{
		get => _statusMessage;
		// Privado en el setter: el mensaje solo cambia por eventos internos (carga, guardar, error).
		private set => SetProperty(ref _statusMessage, value);
	}

	public ICommand LoadCommand { get; }
	public ICommand BeginAddCatalogCommand { get; }
	public ICommand EditCatalogCommand { get; }
	public ICommand SaveCatalogCommand { get; }
	public ICommand CancelCatalogCommand { get; }
	public ICommand ToggleCatalogActiveCommand { get; }
	public ICommand DeleteCatalogCommand { get; }
	public ICommand SaveColumnCommand { get; }
	public ICommand EditColumnCommand { get; }
	public ICommand CancelColumnCommand { get; }
	public ICommand ToggleColumnActiveCommand { get; }
	public ICommand DeleteColumnCommand { get; }
	public ICommand MoveColumnUpCommand { get; }
	public ICommand MoveColumnDownCommand { get; }

	public CatalogsViewModel(Profile profile, Func<PesajeDbContext> createDbContext)
	{
		Profile = profile;
		_createDbContext = createDbContext;

		LoadCommand = new AsyncRelayCommand(LoadAsync);
		// Only the cancel commands skip the CanManage check, so an open panel or form can always
		// be closed.
		BeginAddCatalogCommand = new RelayCommand(BeginAddCatalog, () => CanManage);
		EditCatalogCommand = new RelayCommand<CatalogRow>(BeginEditCatalog, _ => CanManage);
		SaveCatalogCommand = new AsyncRelayCommand(SaveCatalogAsync, () => CanManage);
		CancelCatalogCommand = new RelayCommand(CloseCatalogPanel);
		ToggleCatalogActiveCommand = new AsyncRelayCommand<CatalogRow>(ToggleCatalogActiveAsync, _ => CanManage);
		DeleteCatalogCommand = new AsyncRelayCommand<CatalogRow>(DeleteCatalogAsync, _ => CanManage);
		SaveColumnCommand = new AsyncRelayCommand(SaveColumnAsync, () => CanManage);
		EditColumnCommand = new RelayCommand<CatalogColumnRow>(BeginEditColumn, _ => CanManage);
		CancelColumnCommand = new RelayCommand(CancelColumn);
		ToggleColumnActiveCommand = new AsyncRelayCommand<CatalogColumnRow>(ToggleColumnActiveAsync, _ => CanManage);
		DeleteColumnCommand = new AsyncRelayCommand<CatalogColumnRow>(DeleteColumnAsync, _ => CanManage);
		MoveColumnUpCommand = new AsyncRelayCommand<CatalogColumnRow>(c => MoveColumnAsync(c, -1), _ => CanManage);
		MoveColumnDownCommand = new AsyncRelayCommand<CatalogColumnRow>(c => MoveColumnAsync(c, +1), _ => CanManage);
	}

	private async Task LoadAsync()
	{
		// The Id is captured first because rebuilding Catalogs replaces every CatalogRow instance,
		// so the selection can only be found again by Id.
		var selectedId = SelectedCatalog?.Id;
		await using var db = _createDbContext();
		var catalogs = await db.Catalogs.OrderBy(c => c.Order).ThenBy(c => c.Name).ToListAsync();
		// Counting happens per catalog in the database. A catalog with no columns or no records
		// has no key in the dictionary.
		var columnCounts = await db.CatalogColumns.GroupBy(c => c.CatalogId)
			.Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count);
		var recordCounts = await db.CatalogRecords.GroupBy(r => r.CatalogId)
			.Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count);

		Catalogs.Clear();
		foreach (var catalog in catalogs)
		{
			// When the key is missing, TryGetValue leaves the out value at 0. For example, a new
			// catalog shows 0 columns and 0 records.
			columnCounts.TryGetValue(catalog.Id, out var columns);
			recordCounts.TryGetValue(catalog.Id, out var records);
			Catalogs.Add(CatalogRow.From(catalog, columns, records));
		}

		// Writing the field instead of the property skips the setter's CancelColumn and
		// fire-and-forget load. The notifications are raised here, and columns are loaded once,
		// awaited below. If the catalog is gone, the selection becomes null.
		_selectedCatalog = selectedId is null ? null : Catalogs.FirstOrDefault(c => c.Id == selectedId);
		OnPropertyChanged(nameof(SelectedCatalog));
		OnPropertyChanged(nameof(HasSelectedCatalog));
		OnPropertyChanged(nameof(ColumnsTitle));
		await LoadColumnsAsync();
	}

	private async Task LoadColumnsAsync()
	{
		// Example: selecting A and then B starts load 1 and load 2. When A's query finishes, 1 !=
		// 2, so its rows are discarded. Clearing before the null check empties the list when
		// nothing is selected.
		var load = ++_columnsLoad;
		Columns.Clear();
		if (SelectedCatalog is null) return;

		await using var db = _createDbContext();
		var columns = await db.CatalogColumns
			.Where(c => c.CatalogId == SelectedCatalog.Id)
			.OrderBy(c => c.Order).ThenBy(c => c.Label)
			.ToListAsync();
		if (load != _columnsLoad) return;
		foreach (var column in columns)
			Columns.Add(CatalogColumnRow.From(column));
	}

	/// <summary>
	/// Abre el panel lateral en blanco para crear una tabla nueva (<see cref="_editingCatalogId"/>
	/// en null le indica a <see cref="SaveCatalogAsync"/> que es un alta, no una edición).
	/// </summary>
	private void BeginAddCatalog()
	{
		_editingCatalogId = null;
		FormCatalogName = "";
		FormCatalogCodeLabel = "Código";
		FormCatalogApplies = false;
		StatusMessage = "";
		// CatalogPanelTitle is computed from _editingCatalogId, which has no notifying setter.
		OnPropertyChanged(nameof(CatalogPanelTitle));
		IsCatalogPanelOpen = true;
	}

	/// <summary>Carga una tabla existente en el panel lateral para editarla, pisando la edición previa si la hubiera.</summary>
	private void BeginEditCatalog(CatalogRow? row)
	{
		if (row is null) return;
		_editingCatalogId = row.Id;
		FormCatalogName = row.Name;
		FormCatalogCodeLabel = row.CodeLabel;
		FormCatalogApplies = row.AppliesToWeighing;
		StatusMessage = "";
		OnPropertyChanged(nameof(CatalogPanelTitle));
		IsCatalogPanelOpen = true;
	}

	private async Task SaveCatalogAsync()
	{
		if (!CanManage) { StatusMessage = "Permiso insuficiente para gestionar tablas."; return; }
		var name = FormCatalogName.Trim();
		// After trimming, a name of only spaces is rejected before any database access.
		if (string.IsNullOrWhiteSpace(name)) { StatusMessage = "La tabla necesita un nombre."; return; }

		try
		{
			await using var db = _createDbContext();
			if (_editingCatalogId is { } editingId)
			{
				var catalog = await db.Catalogs.FirstOrDefaultAsync(c => c.Id == editingId);
				// The catalog was deleted elsewhere, so the panel closes and the list reloads to
				// drop the stale row.
				if (catalog is null) { StatusMessage = "La tabla ya no existe."; CloseCatalogPanel(); await LoadAsync(); return; }

				catalog.Rename(name);
				catalog.SetCodeLabel(FormCatalogCodeLabel);
				catalog.SetAppliesToWeighing(FormCatalogApplies);
				await db.SaveChangesAsync();
				StatusMessage = $"Tabla \"{catalog.Name}\" actualizada.";
			}
			else
			{
				// El Key se deriva del nombre y tiene que ser único: dos tablas distintas no pueden
				// terminar con el mismo identificador interno aunque se escriban distinto.
				var key = CustomFieldDefinition.Slug(name);
				// The check has no IsActive filter, so an inactive catalog's key also blocks a new
				// one.
				var keyDuplicated = await db.Catalogs.AnyAsync(c => c.Key == key);
				if (keyDuplicated) { StatusMessage = $"Ya existe una tabla equivalente a \"{name}\"."; return; }

				// The cast to int? makes MaxAsync return null on an empty table instead of
				// throwing. Examples: orders 1, 2, 5 give 6; no catalogs gives 0 + 1 = 1.
				var nextOrder = (await db.Catalogs.Select(c => (int?)c.Order).MaxAsync() ?? 0) + 1;
				var catalog = Catalog.Create(name, FormCatalogCodeLabel, nextOrder, FormCatalogApplies);
				db.Catalogs.Add(catalog);
				await db.SaveChangesAsync();
				StatusMessage = $"Tabla \"{catalog.Name}\" creada.";
			}
			// The panel closes only after a successful save, so a rejected form stays open with
			// what was typed.
			CloseCatalogPanel();
			await LoadAsync();
		}
		catch (ArgumentException ex)
		{
			// Only ArgumentException becomes a message; any other exception propagates to the
			// command.
			StatusMessage = $"No se pudo guardar: {ex.Message}";
		}
	}

	private async Task ToggleCatalogActiveAsync(CatalogRow? row)
	{
		if (row is null || !CanManage) return;
		await using var db = _createDbContext();
		var catalog = await db.Catalogs.FirstOrDefaultAsync(c => c.Id == row.Id);
		if (catalog is null) return;

		// The flip uses the stored state, not the state shown in the row.
		if (catalog.IsActive) catalog.Deactivate(); else catalog.Activate();
		await db.SaveChangesAsync();
		await LoadAsync();
	}

	private async Task DeleteCatalogAsync(CatalogRow? row)
	{
		if (row is null || !CanManage) return;
		await using var db = _createDbContext();
		var catalog = await db.Catalogs.FirstOrDefaultAsync(c => c.Id == row.Id);
		if (catalog is null) return;

		// Borrar el catálogo borra también sus columnas y filas.
		var columns = db.CatalogColumns.Where(c => c.CatalogId == row.Id);
		var records = db.CatalogRecords.Where(r => r.CatalogId == row.Id);
		// All three removals go into the same SaveChangesAsync call.
		db.CatalogColumns.RemoveRange(columns);
		db.CatalogRecords.RemoveRange(records);
		db.Catalogs.Remove(catalog);
		await db.SaveChangesAsync();
		// Clearing the field first makes LoadAsync capture a null Id, so it does not try to
		// restore the deleted selection.
		if (SelectedCatalog?.Id == row.Id) _selectedCatalog = null;
		StatusMessage = $"Tabla \"{row.Name}\" eliminada con sus columnas y filas.";
		await LoadAsync();
	}

	private void CloseCatalogPanel()
	{
		// The form fields are left as they are; BeginAddCatalog and BeginEditCatalog overwrite
		// them on the next opening.
		IsCatalogPanelOpen = false;
		_editingCatalogId = null;
	}

	private async Task SaveColumnAsync()
	{
		// The same message covers both missing permission and no selected table.
		if (!CanManage || SelectedCatalog is null) { StatusMessage = "Elegí una tabla primero."; return; }
		var label = FormColumnLabel.Trim();
		if (string.IsNullOrWhiteSpace(label)) { StatusMessage = "La columna necesita un nombre."; return; }
		// Only Lista requires options. Other types still pass FormColumnOptions through unchanged.
		if (FormColumnType == CustomFieldType.Lista && string.IsNullOrWhiteSpace(FormColumnOptions))
		{ StatusMessage = "Una columna de tipo lista necesita al menos una opción (una por línea)."; return; }

		try
		{
			await using var db = _createDbContext();
			if (_editingColumnId is { } editingId)
			{
				var column = await db.CatalogColumns.FirstOrDefaultAsync(c => c.Id == editingId);
				// The column vanished, so the form resets and only the columns reload; catalog
				// counts are left stale.
				if (column is null) { StatusMessage = "La columna ya no existe."; CancelColumn(); await LoadColumnsAsync(); return; }

				column.Rename(label);
				column.SetType(FormColumnType);
				// Options are saved for any type, even when ShowColumnOptions hides the field.
				column.SetOptions(FormColumnOptions);
				column.SetRequired(FormColumnRequired);
				await db.SaveChangesAsync();
				StatusMessage = $"Columna \"{column.Label}\" actualizada.";
			}
			else
			{
				// El Key de la columna, igual que el de la tabla, sale del nombre y tiene que ser
				// único dentro de esta misma tabla.
				var key = CustomFieldDefinition.Slug(label);
				// The key is unique per catalog, so the same label is allowed in different tables.
				var keyDuplicated = await db.CatalogColumns.AnyAsync(c => c.CatalogId == SelectedCatalog.Id && c.Key == key);
				if (keyDuplicated) { StatusMessage = $"Ya existe una columna equivalente a \"{label}\" en esta tabla."; return; }

				// Same max + 1 rule as for catalogs, but scoped to this catalog: a table with no
				// columns starts at 1.
				var nextOrder = (await db.CatalogColumns.Where(c => c.CatalogId == SelectedCatalog.Id)
					.Select(c => (int?)c.Order).MaxAsync() ?? 0) + 1;
				var column = CatalogColumn.Create(SelectedCatalog.Id, label, FormColumnType, FormColumnOptions,
					FormColumnRequired, nextOrder);
				db.CatalogColumns.Add(column);
				await db.SaveChangesAsync();
				StatusMessage = $"Columna \"{column.Label}\" agregada.";
			}
			CancelColumn();
			// A full LoadAsync is used because the catalog row's column count may change, not only
			// the column list.
			await LoadAsync();
		}
		catch (ArgumentException ex)
		{
			StatusMessage = $"No se pudo guardar: {ex.Message}";
		}
	}

	private void BeginEditColumn(CatalogColumnRow? row)
	{
		if (row is null) return;
		_editingColumnId = row.Id;
		FormColumnLabel = row.Label;
		FormColumnType = row.Type;
		// The form binds a non-null string, so missing options become empty text.
		FormColumnOptions = row.Options ?? "";
		FormColumnRequired = row.IsRequired;
		OnPropertyChanged(nameof(IsEditingColumn));
		OnPropertyChanged(nameof(ColumnSaveButtonText));
		// Field setters raise their own notifications; the two derived properties are raised above
		// because _editingColumnId is a plain field.
		StatusMessage = $"Editando columna \"{row.Label}\".";
	}

	private void CancelColumn()
	{
		_editingColumnId = null;
		FormColumnLabel = "";
		// Texto is the form's default type, which also hides the options field through
		// FormColumnType's setter.
		FormColumnType = CustomFieldType.Texto;
		FormColumnOptions = "";
		FormColumnRequired = false;
		OnPropertyChanged(nameof(IsEditingColumn));
		OnPropertyChanged(nameof(ColumnSaveButtonText));
	}

	private async Task ToggleColumnActiveAsync(CatalogColumnRow? row)
	{
		if (row is null || !CanManage) return;
		await using var db = _createDbContext();
		var column = await db.CatalogColumns.FirstOrDefaultAsync(c => c.Id == row.Id);
		if (column is null) return;

		if (column.IsActive) column.Deactivate(); else column.Activate();
		await db.SaveChangesAsync();
		// Toggling does not change any count, so reloading the columns is enough.
		await LoadColumnsAsync();
	}

	private async Task DeleteColumnAsync(CatalogColumnRow? row)
	{
		if (row is null || !CanManage) return;
		await using var db = _createDbContext();
		var column = await db.CatalogColumns.FirstOrDefaultAsync(c => c.Id == row.Id);
		if (column is null) return;

		// Se borra la columna, no sus valores: los ya guardados en las filas quedan ignorados.
		db.CatalogColumns.Remove(column);
		await db.SaveChangesAsync();
		StatusMessage = $"Columna \"{row.Label}\" eliminada. Los valores ya cargados quedan ignorados.";
		// If the deleted column was being edited, the form resets. Otherwise a later save would
		// aim at a missing Id and end in "ya no existe".
		if (_editingColumnId == row.Id) CancelColumn();
		// A full reload refreshes the catalog's column count after the deletion.
		await LoadAsync();
	}

	private async Task MoveColumnAsync(CatalogColumnRow? row, int direction)
	{
		if (row is null || !CanManage || SelectedCatalog is null) return;
		await using var db = _createDbContext();
		var columns = await db.CatalogColumns
			.Where(c => c.CatalogId == SelectedCatalog.Id)
			.OrderBy(c => c.Order).ThenBy(c => c.Label)
			.ToListAsync();
		// This uses the same ordering as LoadColumnsAsync, so the index matches the position the
		// user sees.
		var index = columns.FindIndex(c => c.Id == row.Id);
		var otherIndex = index + direction;
		// Moving the first column up gives -1 and moving the last one down gives Count, so both
		// return without changes, as does an Id that is no longer found.
		if (index < 0 || otherIndex < 0 || otherIndex >= columns.Count) return;

		// Renumerar todos, intercambiar las dos columnas y volver a numerar.
		for (var i = 0; i < columns.Count; i++) columns[i].SetOrder(i);
		(columns[index], columns[otherIndex]) = (columns[otherIndex], columns[index]);
		// The first pass makes Order contiguous even when stored values had gaps or ties; the
		// second pass numbers by the new positions. Example: orders [1,1,4], moving index 2 up,
		// become 0,1,2, then after the swap the moved column gets 1 and the other gets 2.
		for (var i = 0; i < columns.Count; i++) columns[i].SetOrder(i);

		// Every renumbered column is saved in one call, so the whole table keeps a consistent
		// order.
		await db.SaveChangesAsync();
		await LoadColumnsAsync();
	}
}
