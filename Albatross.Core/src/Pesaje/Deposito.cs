/*
 * Models a deposit with a required name and an optional description, and no custom data. Create
 * assigns a new random Id and starts it active, and Rename and SetDescription reuse the same
 * checks, so the name stays trimmed and non-blank and a whitespace-only description is stored as
 * null.
 */
namespace Albatross.Core.Pesaje;

public sealed class Deposito
{
    public Guid Id { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public bool IsActive { get; private set; }

    private Deposito() { }

    public static Deposito Create(string name, string? description = null)
    {
        return new Deposito
        {
            Id = Guid.NewGuid(),
            Name = ValidateRequired(name),
            Description = Trim(description),
            IsActive = true
        };
    }

    public void Rename(string name) => Name = ValidateRequired(name);
    public void SetDescription(string? description) => Description = Trim(description);
    /// <summary>
    /// These methods only flip the flag; nothing here stops an inactive deposit from being renamed.
    /// </summary>
    public void Deactivate() => IsActive = false;
    public void Activate() => IsActive = true;

    private static string ValidateRequired(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("El depósito necesita un nombre.", nameof(value));
        return value.Trim();
    }

    private static string? Trim(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
