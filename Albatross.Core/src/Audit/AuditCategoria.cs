/*
 * Classifies audit events; values are explicit, and Otro stands apart at 99.
 */
namespace Albatross.Core.Audit;

public enum AuditCategoria
{
    Ingreso = 0,
    Baja = 1,
    Alta = 2,
    AjusteStock = 3,
    Anulacion = 4,
    Configuracion = 5,
    Otro = 99,
}
