/*
 * Models a product whose code, description and unit are all required and stored trimmed. Create
 * sets a new random Id and starts it active; afterwards description and unit can change through
 * the shared ValidateRequired check, while no method here changes Code.
 */
namespace Albatross.Core.Pesaje;

public sealed class Product
{
    public Guid Id { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public string Unit { get; private set; } = string.Empty;
    public Guid? DepositoPorDefectoId { get; private set; }
    public bool IsActive { get; private set; }
    public string? CustomData { get; private set; }
    private Product() { }

    /// <summary>
    /// Unit defaults to "kg" when the caller omits it; an explicitly blank unit still throws.
    /// </summary>
    public static Product Create(string code, string description, string unit = "kg")
    {
        return new Product
        {
            Id = Guid.NewGuid(),
            Code = ValidateRequired(code, nameof(code), "código"),
            Description = ValidateRequired(description, nameof(description), "descripción"),
            Unit = ValidateRequired(unit, nameof(unit), "unidad"),
            IsActive = true
        };
    }

    public void Rename(string description)
    {
        Description = ValidateRequired(description, nameof(description), "descripción");
    }

    public void SetUnit(string unit)
    {
        Unit = ValidateRequired(unit, nameof(unit), "unidad");
    }

    /// <summary>
    /// Takes the id as given, with no check here that the deposit exists; null clears the default.
    /// </summary>
    public void SetDepositoPorDefecto(Guid? depositoId)
    {
        DepositoPorDefectoId = depositoId;
    }

    public void Deactivate() => IsActive = false;
    public void Activate() => IsActive = true;

    public void SetCustomData(string? json)
    {
        CustomData = string.IsNullOrWhiteSpace(json) ? null : json;
    }

    /// <summary>
    /// fieldLabel only shapes the message and paramName goes to the exception, e.g. a blank unit
    /// gives "El producto necesita unidad."
    /// </summary>
    private static string ValidateRequired(string value, string paramName, string fieldLabel)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"El producto necesita {fieldLabel}.", paramName);
        return value.Trim();
    }
}
