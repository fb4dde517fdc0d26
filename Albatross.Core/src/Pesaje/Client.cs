/*
 * Models a client with the same rules as the carrier record. Create gives a new random Id, marks
 * it active and demands a non-blank name, and each later change passes through the same helpers,
 * so names are trimmed and an optional tax id or address collapses to null when blank.
 */
namespace Albatross.Core.Pesaje;

public sealed class Client
{
    public Guid Id { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? TaxId { get; private set; }
    public string? Address { get; private set; }
    public bool IsActive { get; private set; }
    public string? CustomData { get; private set; }

    private Client() { }

    public static Client Create(string name, string? taxId = null, string? address = null)
    {
        return new Client
        {
            Id = Guid.NewGuid(),
            Name = ValidateRequired(name),
            TaxId = Trim(taxId),
            Address = Trim(address),
            IsActive = true
        };
    }

    public void Rename(string name) => Name = ValidateRequired(name);
    public void SetTaxId(string? taxId) => TaxId = Trim(taxId);
    public void SetAddress(string? address) => Address = Trim(address);
    public void Deactivate() => IsActive = false;
    public void Activate() => IsActive = true;

    public void SetCustomData(string? json)
    {
        CustomData = string.IsNullOrWhiteSpace(json) ? null : json;
    }

    /// <summary>
    /// Throws ArgumentException naming the parameter for null, empty or whitespace input; otherwise
    /// returns the trimmed text, e.g. "  Norte " becomes "Norte".
    /// </summary>
    private static string ValidateRequired(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("El cliente necesita un nombre.", nameof(value));
        return value.Trim();
    }

    private static string? Trim(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
