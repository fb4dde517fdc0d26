using Albatross.Comm.Models;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.Vehiculos;

namespace Albatross.Tests.Pesaje;

/// <summary>The rules of a weighing: one-step register, entry then exit, annulment, ticket number and plate keys.</summary>
public class WeighingTests {
    private static readonly Guid UserId = Guid.NewGuid();
    private static readonly DateTimeOffset T0 = new(2026, 3, 5, 10, 0, 0, TimeSpan.FromHours(-3));

    /// <summary>
    /// Net is gross minus tare, so every reading is consistent.
    /// </summary>
    private static WeightReading Reading(decimal gross, decimal tare) => new(gross, tare, gross - tare, "kg", StabilityState.Stable, T0);

    [Fact]
    public void Register_TakesTheReading_AndStoresTrimmedDetailsWithBlanksAsNull() {
        // Details are trimmed and blank ones stored as null. The plate key also drops the dash and
        // spaces.
        var w = Weighing.Register(Reading(30000m, 12000m), UserId, details: new WeighingDetails(TruckPlate: " ab-123 cd ", DriverName: "  ", Observations: " ok "), scaleName: " B1 ");
        Assert.Equal((30000m, 12000m, 18000m, WeighingStatus.Registrada, T0), (w.Gross, w.Tare, w.Net, w.Status, w.Timestamp));
        Assert.Equal(("ab-123 cd", "AB123CD", null, "ok", "B1"), (w.TruckPlate, w.TruckPlateKey, w.DriverName, w.Observations, w.EntryScale));
    }

    [Fact]
    public void EntryThenExit_LargerWeightIsGross_AndTheWeighingIsRegistered() {
        var w = Weighing.RegisterEntry(12000m, "kg", UserId, null, new WeighingDetails(TruckPlate: "AB123CD"), now: T0);
        // Net stays 0 until the exit closes the weighing.
        Assert.Equal((WeighingStatus.PendienteDeSalida, 0m, 12000m, T0), (w.Status, w.Net, w.EntryWeight, w.EntryTime));

        // The larger weight becomes gross: 30000 gross, 12000 tare, 18000 net.
        w.CloseExit(30000m, T0.AddHours(1), "B2");
        Assert.Equal((30000m, 12000m, 18000m, WeighingStatus.Registrada), (w.Gross, w.Tare, w.Net, w.Status));
        Assert.Equal((30000m, T0.AddHours(1), "B2"), (w.ExitWeight, w.ExitTimestamp, w.ExitScale));
        // A registered weighing cannot be closed a second time.
        Assert.Throws<InvalidOperationException>(() => w.CloseExit(1m));
    }

    [Fact]
    public void WeighingWithoutUser_AndEntryWithoutPlate_AreRejected() {
        Assert.Throws<ArgumentException>(() => Weighing.Register(Reading(1m, 0m), Guid.Empty));
        Assert.Throws<ArgumentException>(() => Weighing.RegisterEntry(1m, "kg", UserId, null, new WeighingDetails(TruckPlate: " ")));
    }

    [Fact]
    public void Annul_KeepsTheTrimmedReason_AndOnlyOnce() {
        var w = Weighing.RegisterEntry(1m, "kg", UserId, null, new WeighingDetails(TruckPlate: "X1"));
        w.Annul("  error de patente ");
        Assert.Equal((WeighingStatus.Anulada, "error de patente"), (w.Status, w.AnnulmentReason));
        // A second annulment throws, and an annulled weighing cannot be closed.
        Assert.Throws<InvalidOperationException>(() => w.Annul());
        Assert.Throws<InvalidOperationException>(() => w.CloseExit(1m));
    }

    [Fact]
    public void TicketNumber_IsAssignedOnce() {
        var w = Weighing.Register(Reading(1m, 0m), UserId);
        w.AssignTicketNumber(7);
        Assert.Throws<InvalidOperationException>(() => w.AssignTicketNumber(8));
    }

    [Fact]
    public void Vehicle_IsFoundByPlateKey_AndItsCurrentTareIsTheLatestRegistered() {
        var v = Vehiculo.Create(" ab-123 cd ");
        Assert.Equal(("ab-123 cd", Weighing.NormalizePlateKey("AB123CD")), (v.Plate, v.PlateKey));
        // The current tare goes by date, not by order: the 12000 dated a day later wins although
        // it was registered first.
        v.RegistrarTara(12000m, UserId, T0.AddDays(1));
        v.RegistrarTara(11000m, UserId, T0);
        Assert.Equal(12000m, v.TaraVigente!.TaraKg);
        // A tare must be positive, and a plate of only separators is rejected.
        Assert.Throws<ArgumentException>(() => v.RegistrarTara(0m, UserId, T0));
        Assert.Throws<ArgumentException>(() => Vehiculo.Create(" - "));
    }
}
