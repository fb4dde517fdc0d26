using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Albatross.App.Mvvm;
using Albatross.Core.Pesaje;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// Editor de la receta/mezcla de un producto terminado.
/// Es el "cerebro" del panel: valida y arma el agregado <see cref="Receta"/>.
/// El guardado real (<see cref="BuildReceta"/> + upsert) lo hace
/// <see cref="ProductsViewModel.SaveAsync"/> cuando el plugin
/// <c>Albatross.Recetas</c> está activo y el producto no es Servicio.
/// </summary>
public sealed class RecetaEditorViewModel : Albatross.App.Mvvm.ObservableObject
{
    private readonly Func<PesajeDbContext> _createDbContext;
    private bool _isAvailable;
    private bool _usaReceta;
    private bool _esModoMezcla = true;
    private bool _esMetroCubico;
    private string _densidadText = "";
    private string _mermaText = "";

    public ObservableCollection<RecetaComponenteRow> Componentes { get; } = new();
    public ObservableCollection<Product> ProductosDisponibles { get; } = new();
    public ObservableCollection<Deposito> DepositosDisponibles { get; } = new();

    private bool _esComponenteInventariado = true;
    private Product? _addProducto;
    private string _addNombreLibre = "";
    private string _addValorText = "";
    private string _addUnidad = "kg";
    private Deposito? _addDeposito;

    private string _sumaDisplay = "";
    private bool _balanceada = true;

    public RecetaEditorViewModel(Func<PesajeDbContext> createDbContext)
    {
        _createDbContext = createDbContext;

        AddComponenteCommand = new RelayCommand(
            AddComponente,
            () => PuedeAgregar);
        // Removal takes the row as the command parameter, so each row's X button removes exactly
        // its own row. A null parameter does nothing.
        RemoveComponenteCommand = new RelayCommand<RecetaComponenteRow>(RemoveComponente);
    }

    /// <summary>
    /// True si el plugin recetas está activo y el producto no es de tipo
    /// Servicio: el editor se muestra y guarda la receta. En otro caso queda
    /// oculto y el producto se guarda normal.
    /// </summary>
    public bool IsAvailable
    {
        get => _isAvailable;
        private set => SetProperty(ref _isAvailable, value);
    }

    /// <summary>Si el producto se fabrica con receta. Off = sin receta (un sabor/color suelto).</summary>
    public bool UsaReceta
    {
        get => _usaReceta;
        set { if (SetProperty(ref _usaReceta, value)) RecomputeSuma(); }
    }

    public bool EsModoMezcla
    {
        get => _esModoMezcla;
        set
        {
            if (SetProperty(ref _esModoMezcla, value))
            {
                OnPropertyChanged(nameof(MuestraPorcentaje));
                RecomputeSuma();
            }
        }
    }

    /// <summary>
    /// Los porcentajes de composición solo aplican al modo mezcla; "por fórmula"
    /// no usa porcentajes. Desacopla el X% de la columna Valor.
    /// </summary>
    public bool MuestraPorcentaje => EsModoMezcla;

    public bool EsMetroCubico
    {
        get => _esMetroCubico;
        set => SetProperty(ref _esMetroCubico, value);
    }

    public string DensidadText
    {
        get => _densidadText;
        set => SetProperty(ref _densidadText, value);
    }

    public string MermaText
    {
        get => _mermaText;
        set { if (SetProperty(ref _mermaText, value)) RecomputeSuma(); }
    }

    /// <summary>True = componente de inventario (producto real); false = libre (metadato, ej. envase).</summary>
    public bool EsComponenteInventariado
    {
        get => _esComponenteInventariado;
        set => SetProperty(ref _esComponenteInventariado, value);
    }

    public Product? AddProducto
    {
        get => _addProducto;
        set => SetProperty(ref _addProducto, value);
    }

    public string AddNombreLibre
    {
        get => _addNombreLibre;
        set => SetProperty(ref _addNombreLibre, value);
    }

    public string AddValorText
    {
        get => _addValorText;
        set => SetProperty(ref _addValorText, value);
    }

    public string AddUnidad
    {
        get => _addUnidad;
        set => SetProperty(ref _addUnidad, value);
    }

    public Deposito? AddDeposito
    {
        get => _addDeposito;
        set => SetProperty(ref _addDeposito, value);
    }

    // El gating de "no agregar otro producto" se hace por equipo (se reemplaza
    // caja con caja). Cada fila de la lista lleva la X para quitarla; este botón
    // queda siempre habilitado.
    private bool PuedeAgregar => true;

    /// <summary>Suma de porcentajes aclarada (y estado de balance), para mostrar sin spinners.</summary>
    public string SumaDisplay
    {
        get => _sumaDisplay;
        private set => SetProperty(ref _sumaDisplay, value);
    }

    /// <summary>Si la suma da 100%. Habilita "Guardar" del editor.</summary>
    public bool Balanceada
    {
        get => _balanceada;
        private set => SetProperty(ref _balanceada, value);
    }

    public ICommand AddComponenteCommand { get; }

    public ICommand RemoveComponenteCommand { get; }

    /// <summary>Carga (o empieza vacía) la receta del producto terminado.</summary>
    public async Task LoadAsync(Guid? productoTerminadoId, bool recetasEnabled)
    {
        // Reset runs first so a load that ends early (not available, or no active recipe) never
        // leaves rows, lists or values from the previously edited product on screen.
        Reset();
        // Needs a product id as well as the plugin, since the recipe is keyed by the finished
        // product; a product that has not been saved yet gets no editor.
        IsAvailable = recetasEnabled && productoTerminadoId.HasValue;
        if (!IsAvailable) return;

        await using var db = _createDbContext();

        foreach (var p in await db.Products
                     .Where(p => p.IsActive && p.Id != productoTerminadoId)
                     .OrderBy(p => p.Code)
                     .ToListAsync())
            ProductosDisponibles.Add(p);

        foreach (var d in await db.Depositos
                     .Where(d => d.IsActive)
                     .OrderBy(d => d.Name)
                     .ToListAsync())
            DepositosDisponibles.Add(d);

        var receta = await db.Recetas
            .Include(r => r.Items)
            .FirstOrDefaultAsync(r => r.ProductoTerminadoId == productoTerminadoId && r.Activa);
        if (receta is null) return;

        // Each of these setters may trigger RecomputeSuma while the rows are still empty, so the
        // intermediate results are meaningless; the explicit call after the loop gives the real
        // balance.
        UsaReceta = true;
        EsModoMezcla = receta.Modo == RecetaModo.Mezcla;
        EsMetroCubico = receta.UnidadBase == UnidadReceta.MetroCubico;
        DensidadText = receta.Densidad?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";
        MermaText = receta.MermaPorcentaje?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";

        // Built from every product and depot, not only active ones, so saved components still show
        // their name after the product or depot is deactivated. A product id that no longer exists
        // shows "(borrado)"; a missing depot shows blank.
        var productById = await db.Products.ToDictionaryAsync(p => p.Id, p => p.Code + " — " + p.Description);
        var depositoById = await db.Depositos.ToDictionaryAsync(d => d.Id, d => d.Name);

        foreach (var item in receta.Items)
        {
            Componentes.Add(new RecetaComponenteRow(
                item.EsInventariado,
                item.ComponenteProductId,
                item.NombreLibre,
                item.EsInventariado && item.ComponenteProductId is { } pid
                    ? productById.GetValueOrDefault(pid, "(borrado)")
                    : item.NombreLibre ?? "",
                item.Valor,
                item.Unidad,
                item.DepositoPorDefectoId,
                item.DepositoPorDefectoId is { } did ? depositoById.GetValueOrDefault(did, "") : "")
            );
        }

        RecomputeSuma();
    }

    private void AddComponente()
    {
        // Reads the number in the user's culture first and falls back to invariant, so both "12,5"
        // and "12.5" are accepted under a comma-decimal locale. No thousands separator is allowed,
        // so the dot of "12.5" is never taken as one there. MermaValor and BuildReceta parse the
        // same way.
        if (!decimal.TryParse(AddValorText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var valor)
            && !decimal.TryParse(AddValorText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out valor))
        {
            // Validation errors reuse SumaDisplay as the message area. The next RecomputeSuma
            // replaces the message.
            SumaDisplay = "El valor del componente no es un número válido.";
            return;
        }
        if (valor <= 0)
        {
            SumaDisplay = "El valor del componente tiene que ser positivo.";
            return;
        }

        if (EsComponenteInventariado)
        {
            if (AddProducto is null)
            {
                SumaDisplay = "Elegí el producto del componente.";
                return;
            }
            Componentes.Add(new RecetaComponenteRow(
                true,
                AddProducto.Id,
                null,
                AddProducto.Code + " — " + AddProducto.Description,
                valor,
                string.IsNullOrWhiteSpace(AddUnidad) ? AddProducto.Unit : AddUnidad,
                AddDeposito?.Id,
                AddDeposito?.Name ?? ""));
        }
        else
        {
            if (string.IsNullOrWhiteSpace(AddNombreLibre))
            {
                SumaDisplay = "Poné un nombre para el componente no inventariado.";
                return;
            }
            Componentes.Add(new RecetaComponenteRow(
                false,
                null,
                AddNombreLibre.Trim(),
                AddNombreLibre.Trim(),
                valor,
                string.IsNullOrWhiteSpace(AddUnidad) ? "u" : AddUnidad,
                null,
                ""));
        }

        // Clears the entry fields for the next component. AddUnidad and EsComponenteInventariado
        // are kept, so consecutive rows of the same kind and unit need no re-selection.
        AddProducto = null;
        AddNombreLibre = "";
        AddValorText = "";
        AddDeposito = null;
        RecomputeSuma();
    }

    private void RemoveComponente(RecetaComponenteRow? row)
    {
        if (row is null) return;
        Componentes.Remove(row);
        RecomputeSuma();
    }

    private decimal? MermaValor()
    {
        // Blank or unreadable waste counts as none: it adds 0 to the sum and is stored as null.
        if (string.IsNullOrWhiteSpace(MermaText)) return null;
        if (!decimal.TryParse(MermaText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var m)
            && !decimal.TryParse(MermaText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out m))
            return null;
        return m;
    }

    private void RecomputeSuma()
    {
        // Los porcentajes solo cierran en modo mezcla:
        // por fórmula se fabrica directo y no se valida la suma.
        if (!UsaReceta || !EsModoMezcla)
        {
            SumaDisplay = "";
            Balanceada = true;
            return;
        }

        // Waste is part of the 100%. Example: components 60 + 35 with waste 5 gives 100 and the
        // recipe is balanced.
        var suma = Componentes.Sum(c => c.Valor) + (MermaValor() ?? 0m);
        // Tolerates 0.01 of rounding, so three thirds entered as 33.33 each (99.99) still count as
        // balanced.
        Balanceada = Math.Abs(suma - 100m) <= 0.01m;
        SumaDisplay = Balanceada
            ? "Suma 100% ✓"
            : $"Suma {suma:0.##}% (más la merma) — tiene que dar 100%.";
    }

    /// <summary>
    /// Construye la receta a partir del editor. Devuelve false y un mensaje si
    /// no está balanceada o hay datos inválidos (el guardado debe bloquearse).
    /// Una densidad que no se puede leer queda sin valor.
    /// </summary>
    public (bool Ok, Receta? Receta, string? Error) BuildReceta(Guid productoTerminadoId)
    {
        // Ok with a null recipe means there is no recipe to save, which is not an error; callers
        // must tell this apart from a built recipe.
        if (!IsAvailable || !UsaReceta) return (true, null, null);

        decimal? densidad = null;
        // Unlike the component value, an unreadable density is not reported; it is simply left as
        // null.
        if (!string.IsNullOrWhiteSpace(DensidadText))
        {
            if (decimal.TryParse(DensidadText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var d)
                || decimal.TryParse(DensidadText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d))
            {
                densidad = d;
            }
        }

        try
        {
            // Validation of the recipe itself (mode, unit, density, waste, each item) is left to
            // Receta. Any ArgumentException it throws is turned into the returned error message
            // instead of escaping the save.
            var receta = Receta.Create(
                productoTerminadoId,
                EsModoMezcla ? RecetaModo.Mezcla : RecetaModo.Cantidades,
                EsMetroCubico ? UnidadReceta.MetroCubico : UnidadReceta.Tonelada,
                densidad,
                MermaValor());

            foreach (var row in Componentes)
            {
                if (row.EsInventariado && row.ProductId is { } pid)
                    receta.AgregarInventariado(pid, row.Valor, row.Unidad, row.DepositoId);
                else if (!row.EsInventariado)
                    receta.AgregarNoInventariado(row.NombreLibre ?? "", row.Valor, row.Unidad);
            }

            // The balance check is run again on the built aggregate, so the save is refused even
            // if the on-screen Balanceada flag were out of date.
            if (!receta.EstaBalanceada(out var error))
                return (false, null, error);

            return (true, receta, null);
        }
        catch (ArgumentException ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Writes the backing fields directly instead of going through the setters, because several
    /// setters call RecomputeSuma and would recompute against a half-cleared state. The single
    /// round of notifications at the end refreshes every bound control at once. Add any new
    /// editable property to both the field resets and this name list.
    /// </summary>
    private void Reset()
    {
        _usaReceta = false;
        _esModoMezcla = true;
        _esMetroCubico = false;
        _densidadText = "";
        _mermaText = "";
        _esComponenteInventariado = true;
        _addProducto = null;
        _addNombreLibre = "";
        _addValorText = "";
        _addUnidad = "kg";
        _addDeposito = null;
        Componentes.Clear();
        ProductosDisponibles.Clear();
        DepositosDisponibles.Clear();
        SumaDisplay = "";
        Balanceada = true;

        foreach (var p in new[]
        {
            nameof(UsaReceta), nameof(EsModoMezcla), nameof(MuestraPorcentaje), nameof(EsMetroCubico),
            nameof(DensidadText), nameof(MermaText), nameof(EsComponenteInventariado), nameof(AddProducto),
            nameof(AddNombreLibre), nameof(AddValorText), nameof(AddUnidad), nameof(AddDeposito)
        })
            OnPropertyChanged(p);
    }
}
