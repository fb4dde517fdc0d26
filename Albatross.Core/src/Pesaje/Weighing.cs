using System;
using Albatross.Comm.Models;

namespace Albatross.Core.Pesaje;

/// <summary>
/// Una pesada registrada — la entidad de dominio, con la fecha del sistema.
/// Solo cambia al cerrar la salida, al asignarle ticket o al anularla.
/// </summary>
public sealed partial class Weighing
{
    /// <summary>Identificador único.</summary>
    public Guid Id { get; private set; }

    /// <summary>Fecha y hora en que la aplicación registró la pesada.</summary>
    public DateTimeOffset Timestamp { get; private set; }

    /// <summary>Operador que registró la pesada.</summary>
    public Guid UserId { get; private set; }

    /// <summary>Producto pesado (null si no se identifica).</summary>
    public Guid? ProductId { get; private set; }

    /// <summary>Bruto — lo que pesa el vehículo cargado.</summary>
    public decimal Gross { get; private set; }

    /// <summary>Tara — lo que pesa el vehículo vacío.</summary>
    public decimal Tare { get; private set; }

    /// <summary>Neto (bruto − tara).</summary>
    public decimal Net { get; private set; }

    /// <summary>
    /// Unidad de medida con la que se pesó. Se congela al crear la pesada.
    /// </summary>
    public string Unit { get; private set; } = string.Empty;

    /// <summary>Estado actual de la pesada — ver <see cref="WeighingStatus"/>.</summary>
    public WeighingStatus Status { get; private set; }

    /// <summary>Motivo de anulación. Null si no está anulada o no se dio motivo.</summary>
    public string? AnnulmentReason { get; private set; }

    /// <summary>
    /// Datos de ticket opcionales de la pesada. El número se asigna vía
    /// <see cref="AssignTicketNumber"/> o llega con <see cref="Importada"/>.
    /// </summary>
    public long? TicketNumber { get; private set; }
    public DateTimeOffset? EntryTime { get; private set; }
    public string? TruckPlate { get; private set; }
    public string? TruckPlateKey { get; private set; }
    public string? TrailerPlate { get; private set; }
    /// <summary>Conductor — texto libre.</summary>
    public string? DriverName { get; private set; }
    public string? DriverDocument { get; private set; }
    /// <summary>Dueño de la carga — vínculo opcional al catálogo.</summary>
    public Guid? ClientId { get; private set; }
    /// <summary>Nombre impreso en el ticket.</summary>
    public string? ClientName { get; private set; }
    /// <summary>Transportista — mismo patrón que <see cref="ClientId"/>.</summary>
    public Guid? CarrierId { get; private set; }
    public string? CarrierName { get; private set; }
    public string? ConsigneeName { get; private set; }
    public string? CropOrQuality { get; private set; }
    public string? CtgNumber { get; private set; }
    public string? Observations { get; private set; }

    /// <summary>
    /// Snapshot JSON de los datos de catálogo de la pesada — null si
    /// <see cref="SetCatalogData"/> nunca se invocó o recibió un valor vacío.
    /// </summary>
    public string? CatalogData { get; private set; }

    /// <summary>
    /// Snapshot JSON de los campos personalizados, independiente de
    /// <see cref="CatalogData"/>. null = sin campos personalizados.
    /// </summary>
    public string? CustomData { get; private set; }

    /// <summary>Peso de entrada a balanza (null si la pesada no pasó por una entrada pendiente).</summary>
    public decimal? EntryWeight { get; private set; }

    /// <summary>Peso de salida a balanza (null hasta <see cref="CloseExit"/>).</summary>
    public decimal? ExitWeight { get; private set; }

    /// <summary>
    /// Fecha y hora del cierre de la salida (la fecha del sistema). Null hasta
    /// <see cref="CloseExit"/>.
    /// </summary>
    public DateTimeOffset? ExitTimestamp { get; private set; }

    /// <summary>Balanza en la que se registró la entrada.</summary>
    public string? EntryScale { get; private set; }

    /// <summary>Balanza en la que se cerró la salida.</summary>
    public string? ExitScale { get; private set; }

    private Weighing() { }

    /// <summary>
    /// Register takes the weights as given in the reading and is not checked against Gross minus
    /// Tare.
    /// </summary>
    public static Weighing Register(WeightReading reading, Guid userId, Guid? productId = null, WeighingDetails? details = null, string? scaleName = null)
    {
        // Only the user is validated; the weights and unit are taken from the reading unchecked.
        if (userId == Guid.Empty) throw new ArgumentException("Una pesada necesita el usuario que la registra.", nameof(userId));
        return new Weighing
        {
            Id = Guid.NewGuid(), Timestamp = reading.Timestamp, UserId = userId, ProductId = productId,
            Gross = reading.Gross, Tare = reading.Tare, Net = reading.Net, Unit = reading.Unit,
            Status = WeighingStatus.Registrada,
            EntryScale = Trim(scaleName), EntryTime = details?.EntryTime,
            TruckPlate = Trim(details?.TruckPlate), TruckPlateKey = NormalizePlateKey(details?.TruckPlate), TrailerPlate = Trim(details?.TrailerPlate),
            DriverName = Trim(details?.DriverName), DriverDocument = Trim(details?.DriverDocument),
            ClientId = details?.ClientId, ClientName = Trim(details?.ClientName),
            CarrierId = details?.CarrierId, CarrierName = Trim(details?.CarrierName),
            ConsigneeName = Trim(details?.ConsigneeName), CropOrQuality = Trim(details?.CropOrQuality),
            CtgNumber = Trim(details?.CtgNumber), Observations = Trim(details?.Observations)
        };
    }

    /// <summary>
    /// Primer pesaje de una entrada: registra el vehículo con solo el peso de entrada,
    /// dejándolo <c>PendienteDeSalida</c>.
    /// <paramref name="now"/> inyectable para que los tests no dependan del reloj real.
    /// </summary>
    public static Weighing RegisterEntry(decimal entryWeight, string unit, Guid userId, Guid? productId, WeighingDetails details, DateTimeOffset? now = null, string? scaleName = null)
    {
        if (userId == Guid.Empty) throw new ArgumentException("Una pesada necesita el usuario que la registra.", nameof(userId));
        // Only RegisterEntry requires a plate. Register and Importada accept a weighing with no
        // plate.
        if (string.IsNullOrWhiteSpace(details.TruckPlate)) throw new ArgumentException("Una entrada necesita la patente del vehículo.", nameof(details));

        // The entry uses the application clock, not a reading timestamp; EntryTime is set to the
        // same instant.
        var timestamp = now ?? DateTimeOffset.Now;
        // Net is 0 while the weighing is pending. DesdePesada also checks the status, so a pending
        // entry never posts.
        return new Weighing
        {
            Id = Guid.NewGuid(), Timestamp = timestamp, UserId = userId, ProductId = productId,
            // Gross/Tare/Net quedan en 0 hasta que CloseExit los calcula.
            Gross = 0, Tare = 0, Net = 0, Unit = unit,
            Status = WeighingStatus.PendienteDeSalida,
            EntryWeight = entryWeight, EntryScale = Trim(scaleName), EntryTime = timestamp,
            TruckPlate = Trim(details.TruckPlate), TruckPlateKey = NormalizePlateKey(details.TruckPlate), TrailerPlate = Trim(details.TrailerPlate),
            DriverName = Trim(details.DriverName), DriverDocument = Trim(details.DriverDocument),
            ClientId = details.ClientId, ClientName = Trim(details.ClientName),
            CarrierId = details.CarrierId, CarrierName = Trim(details.CarrierName),
            ConsigneeName = Trim(details.ConsigneeName), CropOrQuality = Trim(details.CropOrQuality),
            CtgNumber = Trim(details.CtgNumber), Observations = Trim(details.Observations)
        };
    }

    /// <summary>
    /// Pesada importada con su número de ticket y sus pesos ya fijados. Si llega pendiente
    /// de salida, el bruto queda como peso de entrada; la hora de entrada por defecto es
    /// <paramref name="timestamp"/>.
    /// </summary>
    public static Weighing Importada(long ticketNumber, DateTimeOffset timestamp, Guid userId, decimal gross, decimal tare, decimal net,
        string unit, WeighingStatus status, WeighingDetails? details = null, string? scaleName = null, Guid? productId = null)
    {
        // The status is taken as given, so an import can arrive already annulled or pending.
        if (userId == Guid.Empty) throw new ArgumentException("Una pesada necesita el usuario que la registra.", nameof(userId));

        // An imported pending weighing keeps its gross as EntryWeight, so CloseExit can later
        // compare it against the exit weight.
        var pendiente = status == WeighingStatus.PendienteDeSalida;
        return new Weighing
        {
            Id = Guid.NewGuid(), Timestamp = timestamp, UserId = userId, ProductId = productId,
            Gross = gross, Tare = tare, Net = net, Unit = unit,
            Status = status, TicketNumber = ticketNumber,
            EntryWeight = pendiente ? gross : null, EntryScale = Trim(scaleName), EntryTime = details?.EntryTime ?? timestamp,
            TruckPlate = Trim(details?.TruckPlate), TruckPlateKey = NormalizePlateKey(details?.TruckPlate), TrailerPlate = Trim(details?.TrailerPlate),
            DriverName = Trim(details?.DriverName), DriverDocument = Trim(details?.DriverDocument),
            ClientId = details?.ClientId, ClientName = Trim(details?.ClientName),
            CarrierId = details?.CarrierId, CarrierName = Trim(details?.CarrierName),
            ConsigneeName = Trim(details?.ConsigneeName), CropOrQuality = Trim(details?.CropOrQuality),
            CtgNumber = Trim(details?.CtgNumber), Observations = Trim(details?.Observations)
        };
    }

    /// <summary>
    /// Segundo pesaje de una entrada: completa la salida del vehículo y fija el Net.
    /// El mayor de los dos pesos es el Gross y el menor la Tare — se registre primero
    /// el camión cargado o el vacío, el neto es siempre la diferencia.
    /// <paramref name="now"/> inyectable para tests.
    /// </summary>
    public void CloseExit(decimal exitWeight, DateTimeOffset? now = null, string? scaleName = null)
    {
        // Only a pending entry can close; a second CloseExit throws, because the status is already
        // Registrada.
        if (Status != WeighingStatus.PendienteDeSalida) throw new InvalidOperationException("Esta pesada no tiene una entrada pendiente de salida.");
        // GetValueOrDefault treats a missing entry weight as 0, which makes Net equal to the exit
        // weight.
        var entry = EntryWeight.GetValueOrDefault();
        ExitWeight = exitWeight;
        ExitScale = Trim(scaleName);
        ExitTimestamp = now ?? DateTimeOffset.Now;
        // The larger weight is Gross regardless of order. For example, an entry of 30000 and an
        // exit of 12000 give Gross 30000, Tare 12000, Net 18000. Net is therefore never negative,
        // but it is 0 when the two weights are equal.
        Gross = Math.Max(entry, exitWeight);
        Tare = Math.Min(entry, exitWeight);
        Net = Gross - Tare;
        // Going back to Registrada is what lets DesdePesada post this weighing; Net must be set
        // before the status changes.
        Status = WeighingStatus.Registrada;
    }

    /// <summary>Asigna el número de ticket; solo se puede hacer una vez.</summary>
    public void AssignTicketNumber(long number)
    {
        // A ticket number is set once. Importada already sets one, so calling this on an imported
        // weighing throws.
        if (TicketNumber.HasValue) throw new InvalidOperationException("Esta pesada ya tiene un número de ticket asignado.");
        TicketNumber = number;
    }

    /// <summary>
    /// Congela el dato de catálogo. Un null/vacío deja el campo en null.
    /// </summary>
    public void SetCatalogData(string? json) => CatalogData = string.IsNullOrWhiteSpace(json) ? null : json;

    /// <summary>
    /// Congela los campos personalizados — misma semántica que <see cref="SetCatalogData"/>.
    /// </summary>
    public void SetCustomData(string? json) => CustomData = string.IsNullOrWhiteSpace(json) ? null : json;

    /// <summary>
    /// Blank values are stored as null, never as empty strings, so null checks are enough
    /// downstream.
    /// </summary>
    private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Anula la pesada con un motivo opcional; no se puede anular dos veces.</summary>
    public void Annul(string? reason = null)
    {
        // Annul has no check on pending status, so a pending entry can be annulled. Stock reversal
        // is not done here; callers compensate through StockPosting.Compensaciones.
        if (Status == WeighingStatus.Anulada) throw new InvalidOperationException("Esta pesada ya está anulada.");
        Status = WeighingStatus.Anulada;
        // A blank reason is stored as null.
        AnnulmentReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
    }
}
