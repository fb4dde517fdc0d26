using System;

namespace Albatross.Core.Pesaje.Catalogs
{
    /// <summary>An admin-defined extra column of a <see cref="Catalog"/> — part of the structure,
    /// not the data (rows hold values in <see cref="CatalogRecord.CustomData"/>, which references
    /// the column via its <see cref="Key"/>).</summary>
    public sealed class CatalogColumn
    {
        public Guid Id { get; private set; }
        public Guid CatalogId { get; private set; }

        /// <summary>Key inside a record's custom-field JSON — stable after creation, so renaming
        /// doesn't orphan stored values.</summary>
        public string Key { get; private set; } = null!;

        public string Label { get; private set; } = null!;
        public CatalogFieldType Type { get; private set; }
        public bool IsRequired { get; private set; }
        /// <summary>The option list for a <see cref="CatalogFieldType.Select"/> column (empty for other kinds).</summary>
        public CatalogFieldOptions Options { get; private set; } = CatalogFieldOptions.None;
        public bool IsActive { get; private set; } = true;
        /// <summary>Order of the columns within their catalog.</summary>
        public int Order { get; private set; }

        /// <summary>
        /// Parameterless and private so rows are only built through Create; the ORM can still
        /// materialize them.
        /// </summary>
        private CatalogColumn() { }

        /// <summary>
        /// Label is trimmed and must be non-empty; key must be non-empty but is stored untrimmed,
        /// so " a" and "a" are distinct keys. A null options value becomes
        /// CatalogFieldOptions.None.
        /// </summary>
        public static CatalogColumn Create(Guid catalogId, string key, string label, CatalogFieldType type, bool isRequired, int order,
            CatalogFieldOptions? options = null)
        {
            var bareLabel = (label ?? throw new ArgumentNullException(nameof(label))).Trim();
            if (bareLabel.Length == 0) throw new ArgumentException("Label cannot be empty.", nameof(label));

            return new CatalogColumn
            {
                Id = Guid.NewGuid(),
                CatalogId = catalogId,
                Key = (key ?? throw new ArgumentNullException(nameof(key))).Length == 0
                    ? throw new ArgumentException("Key cannot be empty.", nameof(key))
                    : key,
                Label = bareLabel,
                Type = type,
                IsRequired = isRequired,
                Options = options ?? CatalogFieldOptions.None,
                Order = order,
            };
        }

        /// <summary>
        /// Only the label changes here; Key stays fixed so values already stored in record JSON
        /// keep matching.
        /// </summary>
        public void Rename(string label)
        {
            var bareLabel = (label ?? throw new ArgumentNullException(nameof(label))).Trim();
            if (bareLabel.Length == 0) throw new ArgumentException("Label cannot be empty.", nameof(label));
            Label = bareLabel;
        }

        /// <summary>
        /// Switching type leaves existing options and stored record values untouched.
        /// </summary>
        public void ChangeType(CatalogFieldType type) => Type = type;
        public void SetRequired(bool isRequired) => IsRequired = isRequired;
        public void SetOptions(CatalogFieldOptions? options) => Options = options ?? CatalogFieldOptions.None;
        public void SetOrder(int order) => Order = order;
        /// <summary>
        /// Deactivated columns are left out of the row grid's summary, but their values stay in
        /// each record's JSON.
        /// </summary>
        public void Deactivate() => IsActive = false;
        public void Activate() => IsActive = true;
    }
}
