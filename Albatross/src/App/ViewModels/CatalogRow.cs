/*
 * Builds a display row from a Catalog plus caller-supplied column and record counts. The row
 * exposes ready-made Spanish text for status, weighing applicability and counts, so a list view
 * can bind to it without formatting logic.
 */
using System;
using Albatross.Core.Pesaje.Catalogs;

namespace Albatross.App.ViewModels
{
	/// <summary>
	/// One row of the catalog list with its column/record counts for display.
	/// </summary>
	public sealed class CatalogRow
	{
		public required Guid Id { get; init; }
		public required string Name { get; init; }
		public required string CodeLabel { get; init; }
		public required int ColumnCount { get; init; }
		public required int RecordCount { get; init; }
		public required bool IsActive { get; init; }
		public required bool AppliesToWeighing { get; init; }

		public string StatusDisplay => IsActive ? "Activo" : "Desactivado";
		public string AppliesDisplay => AppliesToWeighing ? "Sí" : "No";
		/// <summary>
		/// Counts are shown as given, with no pluralisation: 3 columns and 0 records give "3
		/// columna(s) · 0 fila(s)".
		/// </summary>
		public string CountsDisplay => $"{ColumnCount} columna(s) · {RecordCount} fila(s)";

		/// <summary>
		/// The counts are not read from the catalog, so the caller must compute them. All other
		/// fields are copied from the catalog's properties.
		/// </summary>
		public static CatalogRow From(Catalog catalog, int columnCount, int recordCount) => new()
		{
			Id = catalog.Id,
			Name = catalog.Name,
			CodeLabel = catalog.CodeLabel,
			ColumnCount = columnCount,
			RecordCount = recordCount,
			IsActive = catalog.IsActive,
			AppliesToWeighing = catalog.AppliesToWeighing
		};
	}
}
