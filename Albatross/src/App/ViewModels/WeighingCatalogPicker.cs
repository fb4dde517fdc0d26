using System.Windows.Input;
using Albatross.App.Mvvm;
using Albatross.Core.Pesaje.Catalogs;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// Autocompletado de un catálogo de pesaje a nivel de fila de una grilla: cada fila trae su
/// propio picker, con búsqueda entre los registros activos y alta inline.
/// </summary>
public sealed class WeighingCatalogPicker : ObservableObject
{
    /// <summary>
    /// <paramref name="canCreate"/> decide si se permite el alta inline de un registro.
    /// </summary>
    public WeighingCatalogPicker(Catalog catalog, Func<PesajeDbContext> createDbContext, Func<bool>? canCreate = null)
    {
        CatalogId = catalog.Id;
        CatalogKey = catalog.Key;
        Name = catalog.Name;
        CodeLabel = catalog.CodeLabel;

        // Copy the catalog's values into locals so the query lambdas capture a Guid and a string,
        // not the Catalog entity.
        var catalogId = catalog.Id;
        var rubro = catalog.Name;

        Picker = new CatalogAutocomplete<CatalogRecord>(
            (db, q) => CatalogMatch.SearchAsync(
                db.CatalogRecords.Where(r => r.CatalogId == catalogId && r.IsActive).OrderBy(r => r.Code),
                new Func<CatalogRecord, string>[] { r => r.Code },
                q,
                8),
            (db, q) => CatalogMatch.FindExactAsync(
                db.CatalogRecords.Where(r => r.CatalogId == catalogId),
                r => r.Code,
                q),
            q => CatalogRecord.Create(catalogId, q),
            r => r.Code,
            entityLabel: $"fila de {rubro}",
            canCreatePermission: canCreate);

        // Each command opens its own context through the factory, so every row's picker stays
        // independent of the others.
        RefreshCommand = new AsyncRelayCommand(() => Picker.RefreshSuggestionsAsync(createDbContext));
        CreateCommand = new AsyncRelayCommand(() => Picker.CreateAndPickAsync(createDbContext));
    }

    /// <summary>Id del catálogo.</summary>
    public Guid CatalogId { get; }

    public string CatalogKey { get; }

    public string Name { get; }

    public string CodeLabel { get; }

    /// <summary>Caption del picker ("<rubro> (escribí para buscar)").</summary>
    public string Label => Name + " (escribí para buscar)";

    public CatalogAutocomplete<CatalogRecord> Picker { get; }

    public ICommand RefreshCommand { get; }

    public ICommand CreateCommand { get; }

    /// <summary>Selecciona el registro en el picker.</summary>
    public void Pick(CatalogRecord record)
    {
        Picker.Pick(record);
    }
}
