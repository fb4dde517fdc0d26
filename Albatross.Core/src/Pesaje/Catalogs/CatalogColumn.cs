/*
 * A column definition for a user catalog. It is built by Create and changed afterwards only
 * through its setters. Create trims and checks the label, derives Key from it once with
 * CustomFieldDefinition.Slug, and keeps Options only for list columns. Options are always stored
 * in one form, trimmed non-empty entries joined by '\n', which OptionList splits back apart.
 */
using System;
using System.Collections.Generic;
using Albatross.Core.Pesaje.CustomFields;

namespace Albatross.Core.Pesaje.Catalogs;

public sealed class CatalogColumn
{
    public Guid Id { get; private set; }
    public Guid CatalogId { get; private set; }

    /// <summary>Stable and normalized, derived from the label when the column is created.</summary>
    public string Key { get; private set; } = string.Empty;

    public string Label { get; private set; } = string.Empty;
    public CustomFieldType Type { get; private set; }

    /// <summary>One option per line, for lists.</summary>
    public string? Options { get; private set; }

    public int Order { get; private set; }
    public bool IsRequired { get; private set; }
    public bool IsActive { get; private set; }

    private CatalogColumn()
    {
    }

    public static CatalogColumn Create(Guid catalogId, string label, CustomFieldType type, string? options = null,
        bool required = false, int order = 0)
    {
        var cleanLabel = ValidateLabel(label);
        return new CatalogColumn
        {
            Id = Guid.NewGuid(),
            CatalogId = catalogId,
            Key = CustomFieldDefinition.Slug(cleanLabel),
            Label = cleanLabel,
            Type = type,
            Options = NormalizeOptions(type, options),
            Order = order,
            IsRequired = required,
            IsActive = true
        };
    }

    /// <summary>The key does not change: whatever already written keeps being read.</summary>
    public void Rename(string label) => Label = ValidateLabel(label);

    public void SetType(CustomFieldType type)
    {
        Type = type;
        // Options are normalized again for the new type, so switching away from Lista drops them,
        // and switching back does not restore them.
        Options = NormalizeOptions(type, Options);
    }

    public void SetOptions(string? options) => Options = NormalizeOptions(Type, options);

    public void SetOrder(int order) => Order = order;

    public void SetRequired(bool required) => IsRequired = required;

    public void Deactivate() => IsActive = false;

    public void Activate() => IsActive = true;

    /// <summary>
    /// Splits on '\n' only, which matches the form NormalizeOptions stores.
    /// </summary>
    public IReadOnlyList<string> OptionList =>
        string.IsNullOrWhiteSpace(Options)
            ? Array.Empty<string>()
            : Options.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string ValidateLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) throw new ArgumentException("La columna necesita un nombre.", nameof(label));
        var clean = label.Trim();
        // The limit applies after trimming: a 62-character label with one leading and one trailing
        // space passes as 60 characters.
        if (clean.Length > 60) throw new ArgumentException($"El nombre de la columna no puede superar los {60} caracteres.", nameof(label));
        return clean;
    }

    internal static string? NormalizeOptions(CustomFieldType type, string? options)
    {
        if (type != CustomFieldType.Lista || string.IsNullOrWhiteSpace(options)) return null;
        // Splitting on both '\r' and '\n' keeps Windows line ends from leaving empty entries:
        // "a\r\n b \r\n\r\nc" is stored as "a\nb\nc".
        var lines = options.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length == 0 ? null : string.Join('\n', lines);
    }
}
