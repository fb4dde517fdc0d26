/*
 * Drives a screen for browsing and editing the rows of whichever user-defined catalog is picked.
 * LoadAsync fills the picker with active catalogs, and each change of selection rebuilds the grid
 * through LoadRecordsAsync. BeginAddAsync or BeginEditAsync fills the inline panel and the
 * custom-field editor, and SaveAsync then validates, checks that the code is unique and inserts or
 * updates. Every operation opens and disposes its own DbContext, and every write ends by reloading
 * the grid. _editingRecordId decides between insert and update, and _recordsLoad discards stale
 * grid loads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Albatross.App.Mvvm;
using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Security;
using Albatross.Core.Users;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels
{
    /// <summary>Row datasheet over the generic catalogs (<see cref="Albatross.Core.Pesaje.Catalogs.Catalog"/> —
    /// its code column label plus any admin-defined custom columns): those tables are user-defined in
    /// count and shape, so they are data-driven — one picker over the configured catalogs, one grid of
    /// rows for the selected one, one inline panel.</summary>
    public sealed class CatalogRecordsViewModel : ObservableObject
    {
        /// <summary>
        /// Called once per operation, so no tracked entity outlives the command that loaded it.
        /// </summary>
        private readonly Func<PesajeDbContext> _createDbContext;
        private CatalogChoice? _selectedCatalog;
        private bool _isPanelOpen;
        /// <summary>
        /// Null means the panel is adding a new row, and a Guid means it is editing that record.
        /// This value picks the PanelTitle text and the SaveAsync branch, and it keeps the row
        /// being edited out of its own uniqueness check.
        /// </summary>
        private Guid? _editingRecordId;
        /// <summary>
        /// Key and label pairs of the selected catalog's active columns, in display order. Each
        /// records load replaces the list, and CustomFieldSummary.Build turns each row's JSON into
        /// grid text with it.
        /// </summary>
        private List<(string Key, string Label)> _columnLabels = new();
        /// <summary>Counts records loads, so one overtaken by a newer load adds nothing.</summary>
        private int _recordsLoad;

        public CatalogRecordsViewModel(Profile profile, Func<PesajeDbContext> createDbContext)
        {
            Profile = profile;
            _createDbContext = createDbContext;
            // The editor shares the same context factory, so it reads the column definitions
            // independently of this view model.
            CustomFields = new CustomFieldsEditorViewModel(createDbContext);

            LoadCommand = new AsyncRelayCommand(LoadAsync);
            // Every command that writes is gated on CanManage, while CancelCommand stays available
            // so the panel can always be closed.
            BeginAddCommand = new AsyncRelayCommand(BeginAddAsync, () => CanManage);
            EditCommand = new AsyncRelayCommand<CatalogRecordRow>(BeginEditAsync, _ => CanManage);
            SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanManage);
            CancelCommand = new RelayCommand(ClosePanel);
            ToggleActiveCommand = new AsyncRelayCommand<CatalogRecordRow>(ToggleActiveAsync, _ => CanManage);
            DeleteCommand = new AsyncRelayCommand<CatalogRecordRow>(DeleteAsync, _ => CanManage);
        }

        public Profile Profile { get; }
        /// <summary>
        /// Evaluated on each read, so it follows the profile's current permissions.
        /// </summary>
        public bool CanManage => Profile.HasPermission(PermissionCatalog.EditarConfiguracion);
        public CustomFieldsEditorViewModel CustomFields { get; }
        public ObservableCollection<CatalogChoice> AvailableCatalogs { get; } = new();
        public ObservableCollection<CatalogRecordRow> Records { get; } = new();

        public CatalogChoice? SelectedCatalog
        {
            get => _selectedCatalog;
            set
            {
                // SetProperty reports a change only for a different value, so picking the same
                // catalog again neither closes the panel nor reloads.
                if (SetProperty(ref _selectedCatalog, value))
                {
                    OnPropertyChanged(nameof(HasSelectedCatalog));
                    OnPropertyChanged(nameof(CodeFieldLabel));
                    ClosePanel();
                    // Not awaited; if the user switches catalogs quickly, the _recordsLoad counter
                    // keeps an older load from filling the grid.
                    _ = LoadRecordsAsync();
                }
            }
        }

        public bool HasSelectedCatalog => SelectedCatalog != null;

        /// <summary>"Código" when no catalog or code label is set, else the catalog's code-column label.</summary>
        public string CodeFieldLabel => SelectedCatalog?.CodeLabel ?? "Código";

        public bool IsPanelOpen
        {
            get => _isPanelOpen;
            private set => SetProperty(ref _isPanelOpen, value);
        }

        public string PanelTitle => _editingRecordId == null ? "Nueva fila" : "Editar fila";

        private string _formCode = "";
        public string FormCode
        {
            get => _formCode;
            set => SetProperty(ref _formCode, value);
        }

        private string _statusMessage = "";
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
        public ICommand DeleteCommand { get; }

        private async Task LoadAsync()
        {
            await using var db = _createDbContext();
            // Keeps the current selection across a reload. If that catalog is no longer active,
            // FirstOrDefault yields null and nothing is selected. Only a first load, with no
            // previous selection, falls back to the first catalog.
            var previousId = SelectedCatalog?.Id;
            var catalogs = await db.Catalogs
                .Where(c => c.IsActive)
                .OrderBy(c => c.Order).ThenBy(c => c.Name)
                .Select(c => new { c.Id, c.Name, c.CodeLabel })
                .ToListAsync();

            AvailableCatalogs.Clear();
            foreach (var c in catalogs)
                AvailableCatalogs.Add(new CatalogChoice(c.Id, c.Name, c.CodeLabel));

            // Sets the backing field directly, which skips the setter's ClosePanel and its
            // unawaited load. The notifications and the awaited load below take the setter's
            // place.
            _selectedCatalog = previousId is { } id
                ? AvailableCatalogs.FirstOrDefault(c => c.Id == id)
                : AvailableCatalogs.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedCatalog));
            OnPropertyChanged(nameof(HasSelectedCatalog));
            OnPropertyChanged(nameof(CodeFieldLabel));
            await LoadRecordsAsync();
        }

        private async Task LoadRecordsAsync()
        {
            // Example: load 1 is awaiting columns when the user picks another catalog, which
            // starts load 2 and sets the counter to 2. When load 1 resumes, 1 != 2, so it returns
            // without touching Records.
            var load = ++_recordsLoad;
            Records.Clear();
            _columnLabels = new List<(string Key, string Label)>();
            // With no catalog selected, the grid and the column labels are left empty.
            if (SelectedCatalog == null) return;

            await using var db = _createDbContext();
            var columns = await db.CatalogColumns
                .Where(c => c.CatalogId == SelectedCatalog.Id && c.IsActive)
                .OrderBy(c => c.Order).ThenBy(c => c.Label)
                .Select(c => new { c.Key, c.Label })
                .ToListAsync();
            // Checked after each await, because a newer load may have started while this one
            // waited.
            if (load != _recordsLoad) return;
            _columnLabels = columns.Select(c => (c.Key, c.Label)).ToList();

            var records = await db.CatalogRecords
                .Where(r => r.CatalogId == SelectedCatalog.Id)
                .OrderBy(r => r.Code)
                .ToListAsync();
            if (load != _recordsLoad) return;

            // Rows are added in code order, and each summary uses the labels stored just above for
            // this same load.
            foreach (var r in records)
                Records.Add(new CatalogRecordRow
                {
                    Id = r.Id,
                    Code = r.Code,
                    CustomSummary = CustomFieldSummary.Build(r.CustomData, _columnLabels),
                    IsActive = r.IsActive,
                });
        }

        private async Task BeginAddAsync()
        {
            if (SelectedCatalog == null) { StatusMessage = "Elegí una tabla primero."; return; }
            // Clearing the editing id here makes SaveAsync take the insert branch.
            _editingRecordId = null;
            FormCode = "";
            StatusMessage = "";
            // A new row has no stored custom data, so null is passed along with the catalog id.
            await CustomFields.LoadForCatalogAsync(SelectedCatalog.Id, null);
            OnPropertyChanged(nameof(PanelTitle));
            IsPanelOpen = true;
        }

        private async Task BeginEditAsync(CatalogRecordRow? row)
        {
            if (row == null || SelectedCatalog == null) return;
            await using var db = _createDbContext();
            var record = await db.CatalogRecords.FirstOrDefaultAsync(r => r.Id == row.Id);
            // The row may have been deleted since the grid was loaded, so the grid is refreshed to
            // drop it.
            if (record == null) { StatusMessage = "La fila ya no existe."; await LoadRecordsAsync(); return; }

            _editingRecordId = record.Id;
            FormCode = record.Code;
            StatusMessage = "";
            await CustomFields.LoadForCatalogAsync(SelectedCatalog.Id, record.CustomData);
            OnPropertyChanged(nameof(PanelTitle));
            IsPanelOpen = true;
        }

        private async Task SaveAsync()
        {
            if (!CanManage || SelectedCatalog == null) { StatusMessage = "Elegí una tabla primero."; return; }
            // Trimmed so that the uniqueness check compares the same value that CatalogRecord
            // stores. For example, " A1 " is checked and saved as "A1".
            var code = FormCode.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                StatusMessage = $"La fila necesita un valor para \"{SelectedCatalog.CodeLabel}\".";
                return;
            }

            // Custom-field entries are saved in the custom-data JSON, keyed by column key; the editor
            // reports any missing or invalid entry before anything is written.
            if (!CustomFields.TryValidate(out var customError))
            {
                StatusMessage = customError!;
                return;
            }

            try
            {
                await using var db = _createDbContext();
                // Codes repeat across catalogs but must be unique within the one; a row being
                // edited is not compared with itself.
                if (await CatalogMatch.FindExactAsync(db.CatalogRecords.Where(r => r.CatalogId == SelectedCatalog.Id && r.Id != _editingRecordId), r => r.Code, code)
                    != null)
                {
                    StatusMessage = $"Ya existe una fila con {SelectedCatalog.CodeLabel} \"{code}\" en esta tabla.";
                    return;
                }
                if (_editingRecordId is { } editingId)
                {
                    var record = await db.CatalogRecords.FirstOrDefaultAsync(r => r.Id == editingId);
                    // The record vanished between the edit and the save, so the panel is closed
                    // and the grid is refreshed instead of saving.
                    if (record == null) { StatusMessage = "La fila ya no existe."; ClosePanel(); await LoadRecordsAsync(); return; }
                    record.SetCode(code);
                    record.SetCustomData(CustomFields.ToJson());
                    await db.SaveChangesAsync();
                    StatusMessage = $"Fila \"{record.Code}\" actualizada.";
                }
                else
                {
                    // Create trims the code again and stores "{}" when the editor's JSON is blank.
                    var record = CatalogRecord.Create(SelectedCatalog.Id, code, CustomFields.ToJson());
                    db.CatalogRecords.Add(record);
                    await db.SaveChangesAsync();
                    StatusMessage = $"Fila \"{record.Code}\" creada.";
                }
                // The panel is closed before the reload so the next action starts with no editing
                // id.
                ClosePanel();
                await LoadRecordsAsync();
            }
            catch (ArgumentException ex)
            {
                StatusMessage = "No se pudo guardar: " + ex.Message;
            }
        }

        private async Task ToggleActiveAsync(CatalogRecordRow? row)
        {
            if (row == null || !CanManage) return;
            await using var db = _createDbContext();
            var record = await db.CatalogRecords.FirstOrDefaultAsync(r => r.Id == row.Id);
            if (record == null) return;
            // Flips the stored state, not the state shown in the grid row, so a stale row still
            // toggles the current value.
            if (record.IsActive) record.Deactivate(); else record.Activate();
            await db.SaveChangesAsync();
            await LoadRecordsAsync();
        }

        private async Task DeleteAsync(CatalogRecordRow? row)
        {
            if (row == null || !CanManage) return;
            await using var db = _createDbContext();
            var record = await db.CatalogRecords.FirstOrDefaultAsync(r => r.Id == row.Id);
            if (record == null) return;
            db.CatalogRecords.Remove(record);
            await db.SaveChangesAsync();
            // Uses the code shown in the grid, because the deleted entity is no longer tracked.
            StatusMessage = $"Fila \"{row.Code}\" eliminada.";
            // If the deleted row is open in the panel, the panel is closed so that a later save
            // doesn't target a missing record.
            if (_editingRecordId == row.Id) ClosePanel();
            await LoadRecordsAsync();
        }

        /// <summary>
        /// Resetting the editing id turns the next save back into an insert. FormCode and
        /// StatusMessage are kept, and PanelTitle is refreshed by the Begin methods when the panel
        /// reopens.
        /// </summary>
        private void ClosePanel()
        {
            IsPanelOpen = false;
            _editingRecordId = null;
            CustomFields.Clear();
        }
    }
}
