using Albatross.Core.Pesaje.CustomFields;

namespace Albatross.Core.Pesaje.Catalogs;

/// <summary>
/// A base table defined by the user (its columns are <see cref="CatalogColumn"/>s and its rows
/// <see cref="CatalogRecord"/>s). Key is the slug of the name at creation and never changes, so
/// ticket placeholders and stored weighing data keep working after a rename.
/// </summary>
public sealed class Catalog
{
    public Guid Id { get; private set; }
    public string Key { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;

    /// <summary>Caption of the code column.</summary>
    public string CodeLabel { get; private set; } = string.Empty;

    public int Order { get; private set; }

    /// <summary>The catalog is offered as a picker on the weighing screen.</summary>
    public bool AppliesToWeighing { get; private set; }

    public bool IsActive { get; private set; }

    private Catalog()
    {
    }

    public static Catalog Create(string name, string codeLabel, int order, bool appliesToWeighing)
    {
        var cleanName = ValidateName(name);
        return new Catalog
        {
            Id = Guid.NewGuid(),
            Key = CustomFieldDefinition.Slug(cleanName),
            Name = cleanName,
            CodeLabel = ValidateCodeLabel(codeLabel),
            Order = order,
            AppliesToWeighing = appliesToWeighing,
            IsActive = true
        };
    }

    /// <summary>The key does not change.</summary>
    public void Rename(string name) => Name = ValidateName(name);

    public void SetCodeLabel(string codeLabel) => CodeLabel = ValidateCodeLabel(codeLabel);

    public void SetAppliesToWeighing(bool appliesToWeighing) => AppliesToWeighing = appliesToWeighing;

    public void Deactivate() => IsActive = false;

    public void Activate() => IsActive = true;

    private static string ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("La tabla necesita un nombre.", nameof(name));
        return name.Trim();
    }

    private static string ValidateCodeLabel(string codeLabel)
    {
        if (string.IsNullOrWhiteSpace(codeLabel)) throw new ArgumentException("La columna del código necesita un nombre.", nameof(codeLabel));
        return codeLabel.Trim();
    }
}
