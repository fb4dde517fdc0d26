using System.Collections.ObjectModel;
using Albatross.App.Mvvm;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// Lógica compartida del autocomplete de un catálogo con identidad propia (cliente, transportista).
/// Análogo desktop del <c>CreatableLookupStore</c> web: el dato operativo guarda un snapshot de
/// nombre al finalizar, pero se edita buscando/eligiendo/creando contra este catálogo.
/// </summary>
public sealed class CatalogAutocomplete<T> : ObservableObject where T : class
{
    private readonly Func<PesajeDbContext, string, Task<List<T>>> _search;
    private readonly Func<PesajeDbContext, string, Task<T?>> _findExact;
    private readonly Func<string, T> _create;
    private readonly Func<T, string> _displayName;
    private readonly string _entityLabel;
    private readonly Func<bool>? _canCreatePermission;

    /// <summary>
    /// Query and Selected can disagree: Selected null with text present means the text is still
    /// unresolved.
    /// </summary>
    private string _query = "";
    private T? _selected;
    private bool _canCreate;

    public CatalogAutocomplete(
        Func<PesajeDbContext, string, Task<List<T>>> search,
        Func<PesajeDbContext, string, Task<T?>> findExact,
        Func<string, T> create,
        Func<T, string> displayName,
        string entityLabel,
        Func<bool>? canCreatePermission = null)
    {
        _search = search;
        _findExact = findExact;
        _create = create;
        _displayName = displayName;
        _entityLabel = entityLabel;
        _canCreatePermission = canCreatePermission;
    }

    /// <summary>Lo que el operador escribe en el TextBox del autocomplete.</summary>
    public string Query
    {
        get => _query;
        set
        {
            if (SetProperty(ref _query, value))
            {
                // Cambió el texto → la selección anterior ya no necesariamente coincide.
                if (Selected is not null && !string.Equals(_displayName(Selected), value, StringComparison.Ordinal))
                {
                    Selected = null;
                }
                OnPropertyChanged(nameof(CreateLabel));
                // Every text edit recomputes CanCreate against the current suggestions, which may
                // be stale until the next refresh.
                RecomputeCanCreate();
            }
        }
    }

    /// <summary>El parte electo desde la grilla de sugerencias (o creado al finalizar). <c>null</c> si
    /// el texto todavía no está resuelto — al finalizar, en ese caso, se busca por coincidencia exacta
    /// y, si no existe, se crea.</summary>
    public T? Selected
    {
        get => _selected;
        private set => SetProperty(ref _selected, value);
    }

    public ObservableCollection<T> Suggestions { get; } = [];

    /// <summary>«Crear "&lt;texto&gt;"» disponible: permiso + hay texto + no hay coincidencia exacta con
    /// lo ya cargado. El VM de Pesaje lo actualiza al refrescar sugerencias.</summary>
    public bool CanCreate
    {
        get => _canCreate;
        private set => SetProperty(ref _canCreate, value);
    }

    public string CreateLabel => $"Crear \"{Query.Trim()}\"";

    private void RecomputeCanCreate()
    {
        var q = Query.Trim();
        var permitido = _canCreatePermission?.Invoke() ?? true;
        // Create is offered only with permission (allowed when no check is supplied), no
        // selection, non-empty trimmed text, and no suggestion matching it by case- and
        // accent-insensitive comparison.
        CanCreate = permitido && Selected is null && q.Length > 0 &&
                    !Suggestions.Any(s => CatalogMatch.Equal(_displayName(s), q));
    }

    /// <summary>Crea el parte con <see cref="Query"/> como nombre (o lo reusa si ya existe una
    /// coincidencia exacta) y lo electa.</summary>
    public async Task CreateAndPickAsync(Func<PesajeDbContext> createDbContext)
    {
        var nombre = Query.Trim();
        // Permission is checked again here because the command binding may have used an older
        // CanCreate value.
        if (nombre.Length == 0 || !(_canCreatePermission?.Invoke() ?? true))
        {
            return;
        }

        await using var db = createDbContext();
        // An existing exact match is reused instead of inserting a duplicate.
        var existente = await _findExact(db, nombre);
        if (existente is not null)
        {
            // Returning early skips SaveChanges, so nothing is written when reusing.
            Pick(existente);
            return;
        }

        var created = _create(nombre);
        db.Set<T>().Add(created);
        await db.SaveChangesAsync();
        Pick(created);
    }

    /// <summary>Recarga <see cref="Suggestions"/> según <see cref="Query"/> contra el catálogo.</summary>
    public async Task RefreshSuggestionsAsync(Func<PesajeDbContext> createDb)
    {
        var query = Query.Trim();
        List<T> results;
        // Empty text clears suggestions without opening a database context.
        if (query.Length == 0)
        {
            results = [];
        }
        else
        {
            await using var db = createDb();
            results = await _search(db, query);
        }

        Suggestions.Clear();
        foreach (var r in results)
        {
            Suggestions.Add(r);
        }
        RecomputeCanCreate();
    }

    public void Pick(T item)
    {
        // The null check guards callers that bypass nullable annotations.
        if (item is null) return;
        Selected = item;
        // Setting Query to the display name keeps Selected because the names match ordinally.
        Query = _displayName(item);
        Suggestions.Clear();
    }

    public void Clear()
    {
        Query = "";
        // Query is cleared first; Selected is set null explicitly since the setter keeps it when
        // nothing was selected.
        Selected = null;
        Suggestions.Clear();
    }

    /// <summary>Resuelve el parte para una pesada a finalizar (mismo criterio que web
    /// <c>resolveOrCreate</c>): si ya hay uno elegido lo usa; si el texto coincide exactamente con uno
    /// existente, lo reusa; si no, crea uno nuevo (pidiendo confirmación) — o devuelve error si el
    /// perfil actual no tiene permiso para crear catálogo.</summary>
    public async Task<(bool ok, T? entity, string? message)> ResolveOrCreateAsync(PesajeDbContext db, IUserPrompt prompt, bool canCreate)
    {
        if (Selected is not null)
        {
            return (true, Selected, null);
        }

        var query = Query.Trim();
        if (query.Length == 0)
        {
            // Blank text is a success with no entity, meaning the field is left empty.
            return (true, null, null);
        }

        var existing = await _findExact(db, query);
        if (existing is not null)
        {
            return (true, existing, null);
        }

        // The canCreate parameter governs this path; the constructor's permission delegate is not
        // consulted here.
        if (!canCreate)
        {
            return (false, null, $"El/la {_entityLabel} \"{query}\" no existe y el perfil actual no tiene permiso para crearlo — hay que darlo de alta en Clientes y transportistas.");
        }

        // Creation requires explicit confirmation; declining yields a failure message and writes
        // nothing.
        if (!prompt.Confirm($"El/la {_entityLabel} \"{query}\" no existe todavía. ¿Creo uno nuevo con ese nombre?", "Albatross"))
        {
            return (false, null, $"No se registró: hace falta confirmar el/la {_entityLabel}.");
        }

        var created = _create(query);
        db.Set<T>().Add(created);
        // Saves on the caller's context, so it commits alongside anything else already tracked
        // there.
        await db.SaveChangesAsync();
        return (true, created, null);
    }
}
