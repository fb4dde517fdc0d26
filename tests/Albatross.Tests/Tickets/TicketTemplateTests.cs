using Albatross.Comm.Models;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Core.Tickets;

namespace Albatross.Tests.Tickets;

/// <summary>The ticket template engine fed with a weighing's placeholders, as the printing code does.</summary>
public class TicketTemplateTests {
    private static readonly Guid UserId = Guid.NewGuid();

    [Fact]
    public void WeighingTicket_FillsBuiltInCustomAndCatalogPlaceholders() {
        var product = Product.Create("SOJ", "Soja");
        product.SetCustomData(CustomValues.Serialize(new Dictionary<string, string> { ["humedad"] = "13,5" }));
        var w = Weighing.Register(new WeightReading(30000m, 12000m, 18000m, "kg", StabilityState.Stable, DateTimeOffset.Now), UserId, product.Id,
            new WeighingDetails(TruckPlate: " ab 123 cd ", ClientName: "Acopio SA"));
        w.AssignTicketNumber(42);
        w.SetCustomData("{\"lote\":\"L-7\"}");
        var catalog = new Dictionary<string, string> { ["Catalogo_destino"] = "Puerto" };

        var values = TicketData.From(w, product, "Ana", catalogPlaceholders: catalog).ToPlaceholderValues();
        // Spaces inside the braces, as in "{{ Patente }}", still resolve.
        var text = TicketTemplateEngine.Render("N° {{NumeroTicket}} {{ Patente }} {{Cliente}} {{Neto}} {{Unidad}} {{Estado}} {{Producto_humedad}} {{Pesada_lote}} {{Catalogo_destino}} {{Operador}}", values);

        // The plate comes out trimmed but not upper-cased. Product custom data uses the
        // "Producto_" prefix, weighing custom data "Pesada_", and catalog keys are used as given.
        Assert.Equal("N° 42 ab 123 cd Acopio SA 18000 kg Registrada 13,5 L-7 Puerto Ana", text);
    }

    [Fact]
    public void UnknownPlaceholders_RenderEmpty_AreListedOnce_AndValuesAreNotRescanned() {
        var values = new Dictionary<string, string> { ["Neto"] = "{{Tara}}" };
        const string template = "{{Neto}}|{{Nada}}|{{Nada}}|{{Otra}}|{{no valido}}";
        // Rendering is a single pass, so a value that looks like a placeholder is emitted
        // literally. "{{no valido}}" has a space in its name and stays as plain text.
        Assert.Equal("{{Tara}}||||{{no valido}}", TicketTemplateEngine.Render(template, values));
        // Each unknown name is listed once, in order of first appearance. Known names and invalid
        // names are left out.
        Assert.Equal(["Nada", "Otra"], TicketTemplateEngine.FindUnknownPlaceholders(template, values));
    }
}
