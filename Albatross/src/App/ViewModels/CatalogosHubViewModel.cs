using Albatross.App.Mvvm;
using Albatross.Core.Users;
using Albatross.Data;

namespace Albatross.App.ViewModels;

/// <summary>
/// Pestaña "Catálogos" de Administración: junta "Clientes y transportistas"
/// (<see cref="CatalogsViewModel"/>), "Registros del catálogo" (<see cref="CatalogRecordsViewModel"/>)
/// y "Campos del catálogo" (<see cref="CustomFieldsViewModel"/>).
/// </summary>
public sealed class CatalogosHubViewModel : ObservableObject
{
    /// <summary>
    /// All three child view models share the same profile and context factory.
    /// </summary>
    public CatalogosHubViewModel(Profile profile, Func<PesajeDbContext> createDbContext)
    {
        Catalogos = new CatalogsViewModel(profile, createDbContext);
        Registros = new CatalogRecordsViewModel(profile, createDbContext);
        Campos = new CustomFieldsViewModel(profile, createDbContext);
    }

    public CatalogsViewModel Catalogos { get; }

    public CatalogRecordsViewModel Registros { get; }

    public CustomFieldsViewModel Campos { get; }
}
