namespace Albatross.App.ViewModels;

/// <summary>
/// Display-only row: all measurements are preformatted strings, and Id defaults to Guid.Empty when
/// omitted.
/// </summary>
public sealed record WeighingRow(
    string TicketNumber,
    string Timestamp,
    string Username,
    string ProductCode,
    string Gross,
    string Tare,
    string Net,
    string EntryWeight,
    string ExitWeight,
    string Unit,
    string Status,
    string ClientName,
    string CarrierName,
    string TruckPlate,
    string TrailerPlate,
    string DriverName,
    Guid Id = default);
