namespace Albatross.Core.Pesaje;

/// <summary>
/// Datos del ticket que acompañan a una pesada al crearla; <see cref="Weighing"/> copia cada campo
/// (recortado, y null si está en blanco) a sus propias columnas.
/// </summary>
public sealed record WeighingDetails(
    DateTimeOffset? EntryTime = null,
    string? TruckPlate = null,
    string? TrailerPlate = null,
    string? DriverName = null,
    string? DriverDocument = null,
    Guid? ClientId = null,
    string? ClientName = null,
    Guid? CarrierId = null,
    string? CarrierName = null,
    string? ConsigneeName = null,
    string? CropOrQuality = null,
    string? CtgNumber = null,
    string? Observations = null);
