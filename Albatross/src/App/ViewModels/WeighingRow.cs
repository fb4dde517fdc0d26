using System.Globalization;
using Albatross.Core.Pesaje;
using Albatross.Core.Users;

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
    Guid Id = default)
{
    /// <summary>
    /// The row of <paramref name="w"/>, with its ticket number as the caller shows it and its local
    /// time in <paramref name="timestampFormat"/>. A product or user that no longer exists shows as
    /// an empty cell rather than failing.
    /// </summary>
    public static WeighingRow From(Weighing w, string ticketNumber, string timestampFormat,
        IReadOnlyDictionary<Guid, Product> products, IReadOnlyDictionary<Guid, User> users) => new(
        TicketNumber: ticketNumber,
        Timestamp: w.Timestamp.ToLocalTime().ToString(timestampFormat, CultureInfo.InvariantCulture),
        Username: users.TryGetValue(w.UserId, out var u) ? u.Username : "",
        ProductCode: w.ProductId is { } pid && products.TryGetValue(pid, out var p) ? p.Code : "",
        Gross: w.Gross.ToString("0.##", CultureInfo.InvariantCulture),
        Tare: w.Tare.ToString("0.##", CultureInfo.InvariantCulture),
        Net: w.Net.ToString("0.##", CultureInfo.InvariantCulture),
        EntryWeight: w.EntryWeight?.ToString("0.##", CultureInfo.InvariantCulture) ?? "",
        ExitWeight: w.ExitWeight?.ToString("0.##", CultureInfo.InvariantCulture) ?? "",
        Unit: w.Unit,
        Status: w.Status.ToString(),
        ClientName: w.ClientName ?? "",
        CarrierName: w.CarrierName ?? "",
        TruckPlate: w.TruckPlate ?? "",
        TrailerPlate: w.TrailerPlate ?? "",
        DriverName: w.DriverName ?? "",
        Id: w.Id);
}
