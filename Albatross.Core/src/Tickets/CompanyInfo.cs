/*
 * Immutable record of optional company and scale-certificate details, each defaulting to null.
 */
using System;

namespace Albatross.Core.Tickets;

public sealed record CompanyInfo(
    string? BusinessName = null,
    string? TaxId = null,
    string? Address = null,
    string? ScaleIdentifier = null,
    string? CustomsCode = null,
    string? TransitOperationPlaces = null,
    string? ScaleCertificateNumber = null,
    DateOnly? ScaleCertificateExpiration = null,
    string? LogoFile = null
) {
	/// <summary>
	/// Created once and returned on each access; every property is null.
	/// </summary>
	public static CompanyInfo Empty { get; } = new();
}
