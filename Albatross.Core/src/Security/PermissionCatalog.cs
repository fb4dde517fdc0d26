/*
 * Defines every permission as a fixed key in area.action form and gathers them into All for
 * iteration, such as listing or granting them.
 */
namespace Albatross.Core.Security;

public static class PermissionCatalog
{
    /// <summary>
    /// Permission is a record struct, so it compares by key text. A separately built
    /// Permission("pesadas.ver") equals this field.
    /// </summary>
    public static readonly Permission VerPesadas = new("pesadas.ver");
    public static readonly Permission RegistrarPesadas = new("pesadas.registrar");
    public static readonly Permission AnularPesadas = new("pesadas.anular");
    public static readonly Permission EscribirTaraManual = new("pesadas.tara_manual");

    public static readonly Permission VerProductos = new("productos.ver");
    public static readonly Permission EditarProductos = new("productos.editar");
    public static readonly Permission VerClientes = new("clientes.ver");
    public static readonly Permission EditarClientes = new("clientes.editar");
    public static readonly Permission VerTransportistas = new("transportistas.ver");
    public static readonly Permission EditarTransportistas = new("transportistas.editar");

    public static readonly Permission VerReportes = new("reportes.ver");
    public static readonly Permission ExportarReportes = new("reportes.exportar");

    public static readonly Permission VerStock = new("stock.ver");
    public static readonly Permission AjustarStock = new("stock.ajustar");
    public static readonly Permission EditarDepositos = new("depositos.editar");

    public static readonly Permission AdministrarUsuarios = new("usuarios.administrar");
    public static readonly Permission EditarConfiguracion = new("configuracion.editar");

    /// <summary>
    /// Seventeen entries, one for each field above. This initializer must stay after the fields:
    /// static initializers run in text order, so moving it up would fill the list with default
    /// permissions whose Key is null.
    /// </summary>
    public static IReadOnlyList<Permission> All { get; } =
    [
        VerPesadas, RegistrarPesadas, AnularPesadas, EscribirTaraManual,
        VerProductos, EditarProductos, VerClientes, EditarClientes, VerTransportistas, EditarTransportistas,
        VerReportes, ExportarReportes,
        VerStock, AjustarStock, EditarDepositos,
        AdministrarUsuarios, EditarConfiguracion,
    ];
}
