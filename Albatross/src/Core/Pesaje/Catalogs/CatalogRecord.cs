using System;

namespace Albatross.Core.Pesaje.Catalogs
{
    /// <summary>A row of generic catalog data (<see cref="Catalog"/> configures the table — its code
    /// label and custom columns). <see cref="Code"/> is the business code of the row, unique within its
    /// catalog; the internal Guid identifies the row.</summary>
    public sealed class CatalogRecord
    {
        public Guid Id { get; private set; }
        public Guid CatalogId { get; private set; }
        public string Code { get; private set; } = null!;
        /// <summary>JSON object of the catalog's custom-column values (keyed by <see cref="CatalogColumn.Key"/>).</summary>
        public string CustomData { get; private set; } = null!;
        public bool IsActive { get; private set; } = true;

        /// <summary>
        /// Private so records come only from Create, which enforces a trimmed non-empty code.
        /// </summary>
        private CatalogRecord() { }

        /// <summary>
        /// Code is trimmed and must be non-empty. Null custom data throws, while blank or
        /// whitespace custom data is stored as "{}", so CustomData is never empty. Uniqueness
        /// within the catalog is not checked here.
        /// </summary>
        public static CatalogRecord Create(Guid catalogId, string code, string customData)
        {
            var bareCode = (code ?? throw new ArgumentNullException(nameof(code))).Trim();
            if (bareCode.Length == 0) throw new ArgumentException("Code cannot be empty.", nameof(code));

            return new CatalogRecord
            {
                Id = Guid.NewGuid(),
                CatalogId = catalogId,
                Code = bareCode,
                CustomData = (customData ?? throw new ArgumentNullException(nameof(customData))).Trim().Length == 0
                    ? "{}"
                    : customData.Trim(),
            };
        }

        public void SetCode(string code)
        {
            var bareCode = (code ?? throw new ArgumentNullException(nameof(code))).Trim();
            if (bareCode.Length == 0) throw new ArgumentException("Code cannot be empty.", nameof(code));
            Code = bareCode;
        }

        /// <summary>
        /// Same rule as Create: null throws, whitespace-only becomes "{}", anything else is stored
        /// trimmed but not parsed.
        /// </summary>
        public void SetCustomData(string customData)
        {
            var trimmed = (customData ?? throw new ArgumentNullException(nameof(customData))).Trim();
            CustomData = trimmed.Length == 0 ? "{}" : trimmed;
        }

        public void Deactivate() => IsActive = false;
        public void Activate() => IsActive = true;
    }
}
