/*
 * Flattens a weighing, its product and user, plus caller-built custom-field and catalog text, into
 * a record of plain strings for reports. From does all formatting with the invariant culture and
 * turns each missing value into an empty string.
 */
using System.Globalization;
using Albatross.Core.Pesaje;
using Albatross.Core.Users;

namespace Albatross.Core.Reports;

public sealed record WeighingReportRow(
    string TicketNumber,
    string Date,
    string Time,
    string Username,
    string ProductCode,
    string ProductDescription,
    string TruckPlate,
    string ClientName,
    string CarrierName,
    string Gross,
    string Tare,
    string Net,
    string EntryWeight,
    string ExitWeight,
    string Unit,
    string Status,
    string AnnulmentReason,
    string ProductCustomFields = "",
    string ClientCustomFields = "",
    string CarrierCustomFields = "",
    string Catalogs = "")
{
    /// <summary>
    /// weighing is dereferenced and must be non-null; product and user may be null and give empty
    /// columns. The timestamp is shifted to the machine's local time and split into dd/MM/yyyy and
    /// HH:mm:ss. Weights use "0.##", which drops trailing zeros and keeps at most two decimals with
    /// no thousands separator, e.g. 1250.50 becomes "1250.5" and 980 stays "980".
    /// </summary>
    public static WeighingReportRow From(
        Weighing weighing,
        Product? product,
        User? user,
        string productCustomFields = "",
        string clientCustomFields = "",
        string carrierCustomFields = "",
        string catalogs = "") =>
        new(
            TicketNumber: weighing.TicketNumber?.ToString(CultureInfo.InvariantCulture) ?? "",
            Date: weighing.Timestamp.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            Time: weighing.Timestamp.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            Username: user?.Username ?? "",
            ProductCode: product?.Code ?? "",
            ProductDescription: product?.Description ?? "",
            TruckPlate: weighing.TruckPlate ?? "",
            ClientName: weighing.ClientName ?? "",
            CarrierName: weighing.CarrierName ?? "",
            Gross: weighing.Gross.ToString("0.##", CultureInfo.InvariantCulture),
            Tare: weighing.Tare.ToString("0.##", CultureInfo.InvariantCulture),
            Net: weighing.Net.ToString("0.##", CultureInfo.InvariantCulture),
            EntryWeight: weighing.EntryWeight?.ToString("0.##", CultureInfo.InvariantCulture) ?? "",
            ExitWeight: weighing.ExitWeight?.ToString("0.##", CultureInfo.InvariantCulture) ?? "",
            Unit: weighing.Unit,
            Status: weighing.Status.ToString(),
            AnnulmentReason: weighing.AnnulmentReason ?? "",
            ProductCustomFields: productCustomFields,
            ClientCustomFields: clientCustomFields,
            CarrierCustomFields: carrierCustomFields,
            Catalogs: catalogs);
}
