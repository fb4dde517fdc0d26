/*
 * Says which record a custom field attaches to, and its value type.
 */
namespace Albatross.Core.Pesaje.CustomFields;

public enum CustomFieldTarget
{
    Cliente,
    Transportista,
    Producto,
    Pesada,
}

public enum CustomFieldType
{
    Texto,
    Numero,
    Fecha,
    Booleano,
    Lista,
}
