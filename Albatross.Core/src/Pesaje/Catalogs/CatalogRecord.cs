/*
 * A catalog row, identified within its catalog by a trimmed code of at most MaxCodeLength
 * characters, with its custom column values held as a JSON string. Create and SetCode both go
 * through ValidateCode, which throws ArgumentException for a blank or overlong code. Blank JSON is
 * stored as null by both Create and SetCustomData.
 */
using System;

namespace Albatross.Core.Pesaje.Catalogs;

/// <summary>
/// One row of a base table.
/// </summary>
public sealed class CatalogRecord
{
    /// <summary>
    /// The Galil importer also uses this limit, cutting keys to this length before it calls Create.
    /// </summary>
    public const int MaxCodeLength = 80;

    public Guid Id { get; private set; }
    public Guid CatalogId { get; private set; }

    /// <summary>The code that identifies this row within its catalog.</summary>
    public string Code { get; private set; } = string.Empty;

    /// <summary>Values of the catalog's custom columns, JSON keyed by the column's Key.</summary>
    public string? CustomData { get; private set; }

    public bool IsActive { get; private set; }

    private CatalogRecord()
    {
    }

    public static CatalogRecord Create(Guid catalogId, string code, string? customData = null)
    {
        // An empty Guid is rejected, so a record needs the Id of an existing catalog value before
        // it can be created.
        if (catalogId == Guid.Empty) throw new ArgumentException("La fila necesita una tabla.", nameof(catalogId));
        return new CatalogRecord
        {
            Id = Guid.NewGuid(),
            CatalogId = catalogId,
            Code = ValidateCode(code),
            CustomData = string.IsNullOrWhiteSpace(customData) ? null : customData,
            IsActive = true
        };
    }

    public void SetCode(string code) => Code = ValidateCode(code);

    public void SetCustomData(string? json) => CustomData = string.IsNullOrWhiteSpace(json) ? null : json;

    public void Deactivate() => IsActive = false;

    public void Activate() => IsActive = true;

    private static string ValidateCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("La fila necesita un código.", nameof(code));
        var clean = code.Trim();
        // The length is checked after trimming, so surrounding spaces do not count toward the
        // limit.
        if (clean.Length > MaxCodeLength) throw new ArgumentException($"El código no puede superar los {MaxCodeLength} caracteres.", nameof(code));
        return clean;
    }
}
