/*
 * Names the three license states: Activada, Prueba and Demo.
 */
namespace Albatross.Core.Licensing;

public enum LicenseStatus
{
    Activada,
    Prueba,
    Demo,
}
