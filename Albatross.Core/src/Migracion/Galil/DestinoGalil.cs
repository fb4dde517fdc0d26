/*
 * Enumerates four destinations: CatalogoUsuario, Cliente, Transportista and Producto.
 */
namespace Albatross.Core.Migracion.Galil;

public enum DestinoGalil
{
    CatalogoUsuario,
    Cliente,
    Transportista,
    Producto,
}
