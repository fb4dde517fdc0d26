using System.Globalization;
using System.Text;

namespace Albatross.Core.Pesaje.CustomFields;

/// <summary>
/// A custom field of one <see cref="CustomFieldTarget"/>; its values live in the entity's
/// CustomData under Key. Same rules as <see cref="Catalogs.CatalogColumn"/>: Label is only what is
/// shown, so renaming never touches stored data.
/// </summary>
public sealed class CustomFieldDefinition
{
    public Guid Id { get; private set; }
    public CustomFieldTarget Target { get; private set; }

    /// <summary>Stable and normalized, derived from the label when the field is created.</summary>
    public string Key { get; private set; } = string.Empty;

    public string Label { get; private set; } = string.Empty;
    public CustomFieldType Type { get; private set; }

    /// <summary>One option per line, for lists.</summary>
    public string? Options { get; private set; }

    public int Order { get; private set; }
    public bool IsRequired { get; private set; }
    public bool IsActive { get; private set; }

    private CustomFieldDefinition()
    {
    }

    public static CustomFieldDefinition Create(CustomFieldTarget target, string label, CustomFieldType type, string? options = null,
        bool required = false, int order = 0)
    {
        var cleanLabel = ValidateLabel(label);
        return new CustomFieldDefinition
        {
            Id = Guid.NewGuid(),
            Target = target,
            Key = Slug(cleanLabel),
            Label = cleanLabel,
            Type = type,
            Options = NormalizeOptions(type, options),
            Order = order,
            IsRequired = required,
            IsActive = true
        };
    }

    /// <summary>
    /// The stored key of a label, also used in ticket placeholder names: accents dropped, lower
    /// case, every run of other characters turned into one '_'. "Peso Bruto (MBV/VGM)" gives
    /// "peso_bruto_mbv_vgm"; a label with no letter or digit gives "campo".
    /// </summary>
    public static string Slug(string label)
    {
        var sb = new StringBuilder();
        foreach (var c in (label ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        var slug = sb.ToString().TrimEnd('_');
        return slug.Length == 0 ? "campo" : slug;
    }

    /// <summary>The key does not change: whatever already written keeps being read.</summary>
    public void Rename(string label) => Label = ValidateLabel(label);

    /// <summary>Changing away from Lista drops the stored options.</summary>
    public void SetType(CustomFieldType type)
    {
        Type = type;
        Options = NormalizeOptions(type, Options);
    }

    public void SetOptions(string? options) => Options = NormalizeOptions(Type, options);

    public void SetOrder(int order) => Order = order;

    public void SetRequired(bool required) => IsRequired = required;

    public void Deactivate() => IsActive = false;

    public void Activate() => IsActive = true;

    public IReadOnlyList<string> OptionList =>
        string.IsNullOrWhiteSpace(Options)
            ? Array.Empty<string>()
            : Options.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string ValidateLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) throw new ArgumentException("El campo necesita un nombre.", nameof(label));
        var clean = label.Trim();
        if (clean.Length > 60) throw new ArgumentException($"El nombre del campo no puede superar los {60} caracteres.", nameof(label));
        return clean;
    }

    private static string? NormalizeOptions(CustomFieldType type, string? options) => Catalogs.CatalogColumn.NormalizeOptions(type, options);
}
