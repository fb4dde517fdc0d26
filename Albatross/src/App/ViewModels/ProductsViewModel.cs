/*
 * Backs the product catalogue screen: it loads products, active deposits (only when the stock
 * module is on) and product custom-field definitions into bindable collections, and drives a side
 * panel for creating or editing one product. Each database operation opens its own context from
 * the injected factory and disposes it when done. The shared `_editingId` decides whether the
 * panel shows a new or an existing product and whether saving inserts or updates. The add or edit
 * methods fill the form and both sub-editors before opening the panel. A successful save or
 * activation toggle closes the panel as needed and reloads the whole list.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Albatross.App.Audit;
using Albatross.App.Mvvm;
using Albatross.Core.Audit;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Core.Security;
using Albatross.Core.Users;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels
{
    /// <summary>Gestión del catálogo de productos y su fórmula.</summary>
    public sealed partial class ProductsViewModel : ObservableObject
    {
        /// <summary>
        /// Called once per operation, so no tracked entity outlives the method that loaded it.
        /// </summary>
        private readonly Func<PesajeDbContext> _createDbContext;
        private readonly bool _recetasEnabled;
        private readonly bool _stockEnabled;
        /// <summary>
        /// May be null; activation toggles are then saved without an audit entry.
        /// </summary>
        private readonly AuditLog? _audit;
        private bool _isPanelOpen;
        /// <summary>
        /// Null means the panel is creating a product; a value is the Id of the product being
        /// edited.
        /// </summary>
        private Guid? _editingId;

        // La clave de un producto es inmutable: solo se carga al crearlo.
        private string _formCode = "";
        private string _formDescription = "";
        private string _formUnit = "kg";
        private Deposito? _formDepositoPorDefecto;
        private string _statusMessage = "";

        public ProductsViewModel(
            Profile profile,
            Func<PesajeDbContext> createDbContext,
            bool recetasEnabled = false,
            bool stockEnabled = false,
            AuditLog? audit = null) : base()
        {
            Profile = profile;
            _createDbContext = createDbContext;
            _recetasEnabled = recetasEnabled;
            _stockEnabled = stockEnabled;
            _audit = audit;

            // Both sub-editors receive the same context factory and are reused for every product
            // opened in the panel.
            CustomFields = new CustomFieldsEditorViewModel(createDbContext);
            Receta = new RecetaEditorViewModel(createDbContext);

            LoadCommand = new AsyncRelayCommand(LoadAsync);
            // Add, edit, save and toggle are guarded by `CanEdit`; loading and cancelling are
            // always allowed.
            BeginAddCommand = new AsyncRelayCommand(BeginAddAsync, () => CanEdit);
            EditCommand = new AsyncRelayCommand<ProductRow>(BeginEditAsync, _ => CanEdit);
            SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanEdit);
            CancelCommand = new RelayCommand(ClosePanel);
            ToggleActiveCommand = new AsyncRelayCommand<ProductRow>(ToggleActiveAsync, _ => CanEdit);
        }

        public Profile Profile { get; }

        public bool CanEdit => Profile.HasPermission(PermissionCatalog.EditarProductos);

        /// <summary>Campos personalizados (sección "Datos adicionales") del producto en edición.</summary>
        public CustomFieldsEditorViewModel CustomFields { get; }

        /// <summary>Editor de fórmula del producto en edición.</summary>
        public RecetaEditorViewModel Receta { get; }

        public ObservableCollection<ProductRow> Products { get; } = new();

        public bool IsPanelOpen
        {
            get => _isPanelOpen;
            private set => SetProperty(ref _isPanelOpen, value);
        }

        /// <summary>
        /// These computed properties raise no change notification on their own; `OpenPanel` raises
        /// them explicitly.
        /// </summary>
        public bool IsEditing => _editingId is not null;

        public string PanelTitle => IsEditing ? "Editar producto" : "Nuevo producto";

        public bool CodeEditable => !IsEditing;

        public string FormCode
        {
            get => _formCode;
            set => SetProperty(ref _formCode, value);
        }

        public string FormDescription
        {
            get => _formDescription;
            set => SetProperty(ref _formDescription, value);
        }

        public string FormUnit
        {
            get => _formUnit;
            set => SetProperty(ref _formUnit, value);
        }

        /// <summary>Opciones del selector de depósito por defecto (solo si el módulo de stock está activo).</summary>
        public ObservableCollection<Deposito> Depositos { get; } = new();

        /// <summary>
        /// Depends on `Depositos.Count`, so `LoadAsync` raises its notification by hand after
        /// refilling the list.
        /// </summary>
        public bool MuestraDepositoPorDefecto => _stockEnabled && Depositos.Count > 0;

        public Deposito? FormDepositoPorDefecto
        {
            get => _formDepositoPorDefecto;
            set => SetProperty(ref _formDepositoPorDefecto, value);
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

        private async Task LoadAsync()
        {
            await using var db = _createDbContext();

            // Los depósitos alimentan también el selector del panel de edición.
            if (_stockEnabled)
            {
                // Only active deposits are offered, ordered by name.
                var depositos = await db.Depositos
                    .Where(d => d.IsActive)
                    .OrderBy(d => d.Name)
                    .ToListAsync();
                // The collection is cleared and refilled in place so bindings keep the same
                // instance.
                Depositos.Clear();
                foreach (var d in depositos)
                    Depositos.Add(d);
                OnPropertyChanged(nameof(MuestraDepositoPorDefecto));
            }

            // No `IsActive` filter here, so inactive products are listed as well, ordered by code.
            var products = await db.Products.OrderBy(p => p.Code).ToListAsync();

            // Campos personalizados (sección "Datos adicionales"): se lee su lista una sola vez
            // y se arma la columna de resumen de cada producto en memoria.
            var campos = await db.CustomFieldDefinitions
                .Where(f => f.Target == CustomFieldTarget.Producto && f.IsActive)
                .OrderBy(f => f.Order).ThenBy(f => f.Label)
                .Select(f => new { f.Key, f.Label })
                .ToListAsync();
            // Turns the anonymous projection into (Key, Label) tuples, the shape
            // `CustomFieldSummary.Build` receives for every row.
            var resumenDef = campos.Select(f => (Key: f.Key, Label: f.Label)).ToList();

            Products.Clear();
            foreach (var p in products)
                Products.Add(ProductRow.From(p, CustomFieldSummary.Build(p.CustomData, resumenDef)));
        }

        private async Task BeginAddAsync()
        {
            // Clearing the id switches the panel and `SaveAsync` into create mode; this method
            // does not touch the database.
            _editingId = null;
            FormCode = "";
            FormDescription = "";
            FormUnit = "kg";
            FormDepositoPorDefecto = null;
            StatusMessage = "";
            // Null JSON loads the editor with no stored values for a new product.
            await CustomFields.LoadAsync(CustomFieldTarget.Producto, customDataJson: null);
            // A null product id tells the recipe editor there is no stored recipe to load.
            await Receta.LoadAsync(productoTerminadoId: null, _recetasEnabled);
            OpenPanel();
        }

        private async Task BeginEditAsync(ProductRow? row)
        {
            if (row == null)
                return;

            await using var db = _createDbContext();
            var product = await db.Products.FirstOrDefaultAsync(p => p.Id == row.Id);
            // The row can be stale if the product was removed after the list loaded; the list is
            // reloaded instead of opening the panel.
            if (product == null)
            {
                StatusMessage = "El producto ya no existe.";
                await LoadAsync();
                return;
            }

            _editingId = product.Id;
            FormCode = product.Code;
            FormDescription = product.Description;
            FormUnit = product.Unit;
            var depId = product.DepositoPorDefectoId;
            // Resolved against the loaded `Depositos` list, so a stored deposit that is inactive,
            // or any deposit when stock is off and the list was never filled, shows as null.
            FormDepositoPorDefecto = depId.HasValue
                ? Depositos.FirstOrDefault(d => d.Id == depId.Value)
                : null;
            StatusMessage = "";
            await CustomFields.LoadAsync(CustomFieldTarget.Producto, product.CustomData);
            await Receta.LoadAsync(
                product.Id,
                _recetasEnabled);
            OpenPanel();
        }

        private async Task SaveAsync()
        {
            // Checked again here because the method can run even though the command's CanExecute
            // is false.
            if (!CanEdit)
            {
                StatusMessage = "Permiso insuficiente para editar productos.";
                return;
            }

            // Custom fields are validated before any context is opened; on failure nothing is
            // written and the panel stays open.
            if (!CustomFields.TryValidate(out var customFieldsError))
            {
                StatusMessage = customFieldsError;
                return;
            }

            try
            {
                await using var db = _createDbContext();

                if (_editingId is Guid id)
                {
                    var product = await db.Products.FirstOrDefaultAsync(p => p.Id == id);
                    if (product == null)
                    {
                        StatusMessage = "El producto ya no existe.";
                        // The panel is closed before the reload so the list refresh does not leave
                        // a form tied to a missing product.
                        ClosePanel();
                        await LoadAsync();
                        return;
                    }

                    // La clave no se modifica.
                    product.Rename(FormDescription);
                    // A blank unit falls back to "kg"; for example "  " is saved as "kg".
                    product.SetUnit(string.IsNullOrWhiteSpace(FormUnit) ? "kg" : FormUnit);
                    // With stock off the selector is hidden and its value is null, so the stored
                    // deposit is written back unchanged rather than cleared.
                    product.SetDepositoPorDefecto(
                        _stockEnabled
                            ? FormDepositoPorDefecto?.Id
                            : product.DepositoPorDefectoId);
                    product.SetCustomData(CustomFields.ToJson());

                    // On failure the method returns before `SaveChangesAsync`, so the product
                    // changes above are dropped with the context and the panel stays open.
                    var (ok, receta, error) = Receta.BuildReceta(id);
                    if (!ok)
                    {
                        StatusMessage = error ?? "La receta no es válida.";
                        return;
                    }

                    // Without the recipes module the editor is hidden and the stored recipe stays as it is.
                    if (Receta.IsAvailable)
                    {
                        // Existing recipes for this product are loaded with their items so all of
                        // them can be removed; the built recipe, if any, then replaces them. A
                        // null recipe leaves the product with none.
                        var existentes = await db.Recetas
                            .Include(r => r.Items)
                            .Where(r => r.ProductoTerminadoId == id)
                            .ToListAsync();
                        db.Recetas.RemoveRange(existentes);
                        if (receta != null)
                            db.Recetas.Add(receta);
                    }

                    // Product fields and recipe replacement are written in a single
                    // `SaveChangesAsync` call.
                    await db.SaveChangesAsync();
                    StatusMessage = $"Producto \"{product.Code}\" actualizado.";
                }
                else
                {
                    // The create branch never reads the recipe editor; only code, description,
                    // unit, deposit and custom data are stored.
                    var product = Product.Create(FormCode, FormDescription, string.IsNullOrWhiteSpace(FormUnit) ? "kg" : FormUnit);
                    // A default deposit is set only when stock is on and one was chosen.
                    if (_stockEnabled && FormDepositoPorDefecto is { } dep)
                        product.SetDepositoPorDefecto(dep.Id);
                    product.SetCustomData(CustomFields.ToJson());
                    db.Products.Add(product);
                    await db.SaveChangesAsync();
                    StatusMessage = $"Producto \"{product.Code}\" creado.";
                }

                // Reached only after a successful save; any early return or caught error leaves
                // the panel open with its message.
                ClosePanel();
                await LoadAsync();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is DbUpdateException)
            {
                // Only argument and database-update errors become a status message; any other
                // exception propagates to the caller.
                StatusMessage = $"No se pudo guardar: {ex.Message}";
            }
        }

        private async Task ToggleActiveAsync(ProductRow? row)
        {
            // A missing row or missing permission returns silently, with no status message.
            if (row == null || !CanEdit)
                return;

            await using var db = _createDbContext();
            var product = await db.Products.FirstOrDefaultAsync(p => p.Id == row.Id);
            if (product == null)
                return;

            // Flips the current state, so repeated clicks alternate between deactivate and
            // activate.
            if (product.IsActive)
                product.Deactivate();
            else
                product.Activate();

            // The audit entry is written only after the state change is saved, with category Alta
            // for a reactivation and Baja for a deactivation.
            await db.SaveChangesAsync();
            if (_audit != null)
            {
                var activado = product.IsActive;
                await _audit.RegistrarAsync(
                    activado ? AuditCategoria.Alta : AuditCategoria.Baja,
                    $"{(activado ? "Reactivó" : "Dio de baja")} el producto {product.Code} — {product.Description}.");
            }
            // Reloads so the row shows the new state.
            await LoadAsync();
        }

        private void OpenPanel()
        {
            // Raised before opening so the title and code-field lock match the current
            // `_editingId` when the panel appears.
            OnPropertyChanged(nameof(PanelTitle));
            OnPropertyChanged(nameof(CodeEditable));
            IsPanelOpen = true;
        }

        private void ClosePanel()
        {
            IsPanelOpen = false;
            // Form field values are left as they are; the add and edit methods overwrite them
            // before the panel opens again.
            _editingId = null;
            CustomFields.Clear();
        }
    }
}
