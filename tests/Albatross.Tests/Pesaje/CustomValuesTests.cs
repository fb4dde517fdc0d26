using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Pesaje.CustomFields;

namespace Albatross.Tests.Pesaje;

/// <summary>Custom-field JSON and the keys that name the fields in it and in ticket placeholders.</summary>
public class CustomValuesTests {
    /// <summary>
    /// Blank text, broken JSON and a JSON array all read as no values instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("  ")]
    [InlineData("{no es json")]
    [InlineData("[1,2]")]
    public void UnreadableData_ParsesAsEmpty(string json)
        => Assert.Empty(CustomValues.Parse(json));

    [Fact]
    public void Serialize_KeepsOnlyFilledValues_AndRoundTrips() {
        // Whitespace-only values are dropped; commas, quotes and accented letters survive the
        // round trip.
        var json = CustomValues.Serialize(new Dictionary<string, string> { ["lote"] = "Año 2026, \"A\"", ["vacio"] = " " });
        Assert.Equal(new Dictionary<string, string> { ["lote"] = "Año 2026, \"A\"" }, CustomValues.Parse(json));
        // With nothing left to keep, the result is the empty string.
        Assert.Equal("", CustomValues.Serialize(new Dictionary<string, string> { ["vacio"] = "" }));
    }

    [Fact]
    public void NonTextValues_AreReadAsTheirJsonText()
        => Assert.Equal("12.5", CustomValues.Parse("{\"peso\":12.5}")["peso"]);

    [Theory]
    [InlineData("Peso Bruto (MBV/VGM)", "peso_bruto_mbv_vgm")]
    [InlineData("  Número de Guía ", "numero_de_guia")]
    [InlineData("???", "campo")]
    public void Slug_IsAValidPlaceholderName(string label, string key)
        => Assert.Equal(key, CustomFieldDefinition.Slug(label));

    [Fact]
    public void Keys_StayWhenFieldsAndCatalogsAreRenamed() {
        // Blank lines and trailing spaces in the options are dropped.
        var field = CustomFieldDefinition.Create(CustomFieldTarget.Pesada, "Lote", CustomFieldType.Lista, "a\r\n\r\nb ");
        var catalog = Catalog.Create("Destinos", "Código", 1, appliesToWeighing: true);
        field.Rename("Lote de origen");
        catalog.Rename("Destinos finales");
        // Keys are set at creation, so renaming cannot break placeholders that use them.
        Assert.Equal(("lote", "destinos"), (field.Key, catalog.Key));
        Assert.Equal(["a", "b"], field.OptionList);
        field.SetType(CustomFieldType.Texto);
        // Leaving the list type clears the options.
        Assert.Null(field.Options);
        Assert.Throws<ArgumentException>(() => Catalog.Create(" ", "Código", 1, false));
    }
}
