/*
 * Declares the recipe modes, the recipe units and the three weighing states.
 */
namespace Albatross.Core.Pesaje;

public enum RecetaModo
{
    Mezcla,
    Cantidades,
}

public enum UnidadReceta
{
    Tonelada,
    MetroCubico,
}

public enum WeighingStatus
{
    Registrada,
    Anulada,
    PendienteDeSalida,
}
