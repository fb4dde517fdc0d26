using System;
using Albatross.Core.Pesaje;

namespace Albatross.App.ViewModels;

/// <summary>
/// Flattened, non-null snapshot of an open weighing for the pending-entries table; nulls from the
/// entity become empty strings.
/// </summary>
public sealed record PendingEntryRow(
    Guid Id,
    string TruckPlate,
    string TrailerPlate,
    string DriverName,
    string DriverDocument,
    string ClientName,
    string CarrierName,
    string ConsigneeName,
    string ProductDescription,
    string CropOrQuality,
    string CtgNumber,
    string Observations,
    decimal EntryWeight,
    string EntryTimeDisplay,
    // Depósito que cada producto del maestro deja marcado por defecto (la pantalla "Diagrama
    // de playa" lo persiste en productos.depositoPorDefectoId). Se viaja hasta pesaje
    // (PendingPesajeRow) para que la pantalla de elección de depósito lo sugiera al abrirse;
    // no se muestra en la tabla de pendientes.
    Guid? ProductDepositoPorDefectoId = null)
{
    /// <summary>Patente del camión para mostrar en las filas; si falta se etiqueta como "(sin patente)".</summary>
    public string PatenteDisplay => string.IsNullOrWhiteSpace(TruckPlate) ? "(sin patente)" : TruckPlate;

    public static PendingEntryRow From(Weighing weighing, Product? product) => new(
        weighing.Id,
        weighing.TruckPlate ?? "",
        weighing.TrailerPlate ?? "",
        weighing.DriverName ?? "",
        weighing.DriverDocument ?? "",
        weighing.ClientName ?? "",
        weighing.CarrierName ?? "",
        weighing.ConsigneeName ?? "",
        product?.Description ?? "",
        weighing.CropOrQuality ?? "",
        weighing.CtgNumber ?? "",
        weighing.Observations ?? "",
        weighing.EntryWeight ?? 0m,
        weighing.Timestamp.ToLocalTime().ToString("HH:mm"),
        product?.DepositoPorDefectoId);
}
