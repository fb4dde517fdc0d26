using Albatross.App.Printing;

namespace Albatross.App.Plantillas;

/// <summary>
/// Una plantilla de configuración que se puede aplicar al local: su id, nombre, versión, los
/// módulos de licencia a los que corresponde y los textos de ticket que instala, por nombre de archivo.
/// </summary>
public sealed record Plantilla(string Id, string Nombre, int Version, string[] ModulosEsperados, IReadOnlyDictionary<string, string> Textos);

/// <summary>Catálogo embebido de plantillas (funciona offline).</summary>
public static class PlantillaCatalog
{
    private static readonly Plantilla[] Embebidas =
    [
        new("ticket-balanza", "Ticket de balanza", 1, [], new Dictionary<string, string>
        {
            [PrinterSettings.PlantillaEntradaPredeterminada] = """
                {{RazonSocial}}
                CUIT {{CUIT}} - {{Direccion}}
                Ticket de entrada N° {{NumeroTicket}}
                Fecha: {{Fecha}}  Hora: {{HoraEntrada}}
                Patente: {{Patente}}  Acoplado: {{PatenteAcoplado}}
                Chofer: {{Chofer}}
                Cliente: {{Cliente}}
                Transportista: {{Transportista}}
                Producto: {{Producto}}
                Peso de entrada: {{PesoEntrada}} {{Unidad}}
                Operador: {{Operador}}

                """,
            [PrinterSettings.PlantillaSalidaPredeterminada] = """
                {{RazonSocial}}
                CUIT {{CUIT}} - {{Direccion}}
                Ticket N° {{NumeroTicket}}
                Fecha: {{Fecha}}  Entrada: {{HoraEntrada}}  Salida: {{HoraSalida}}
                Patente: {{Patente}}  Acoplado: {{PatenteAcoplado}}
                Chofer: {{Chofer}}
                Cliente: {{Cliente}}
                Transportista: {{Transportista}}
                Producto: {{Producto}}
                Bruto: {{Bruto}} {{Unidad}}
                Tara: {{Tara}} {{Unidad}}
                Neto: {{Neto}} {{Unidad}}
                Operador: {{Operador}}

                """,
        }),
    ];

    public static IReadOnlyList<Plantilla> Disponibles() => Embebidas;
}
