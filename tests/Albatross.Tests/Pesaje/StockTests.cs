using Albatross.Comm.Models;
using Albatross.Core.Pesaje;

namespace Albatross.Tests.Pesaje;

/// <summary>Stock balance (compensated, by unit family) and cross-check (inflows and outflows kept apart), and how a weighing posts and is reversed.</summary>
public class StockTests {
    private static readonly Guid Soja = Guid.NewGuid(), DepA = Guid.NewGuid(), DepB = Guid.NewGuid();
    private static readonly DateTimeOffset T0 = DateTimeOffset.Now;

    [Fact]
    public void Balance_AddsKgAndTonnesSigned_PerDeposit_AndDropsZeroLines() {
        var movements = new[] {
            StockMovement.Ingreso(Soja, DepA, 1000m, "kg", T0),
            StockMovement.Ingreso(Soja, DepA, 2m, "Tn", T0),
            StockMovement.Egreso(Soja, DepA, 500m, "kilos", T0),
            StockMovement.Ingreso(Soja, DepB, 300m, "kg", T0),
            StockMovement.Ajuste(Soja, DepB, -300m, "kg", T0, "merma"),
            StockMovement.Ingreso(Soja, DepA, 4m, "m3", T0),
        };
        // 1000 kg + 2 Tn − 500 kilos = 2500 kg, all on one kg line. DepB nets to zero and is
        // dropped, and m3 keeps its own line shown as "m³".
        var lines = StockBalanceService.Compute(movements);
        Assert.Equal(2, lines.Count);
        Assert.Contains(new StockBalanceLine(Soja, DepA, null, "kg", 2500m), lines);
        Assert.Contains(new StockBalanceLine(Soja, DepA, null, "m³", 4m), lines);
    }

    [Fact]
    public void Balance_WithoutDepositColumn_MergesDeposits_AndTransfersCancelOut() {
        // A transfer is a pair, out of DepA and into DepB. Merged across deposits they cancel,
        // leaving the 1000 kg.
        var (egreso, ingreso) = StockMovement.Transferir(Soja, DepA, DepB, 400m, "kg", T0);
        var movements = new[] { StockMovement.Ingreso(Soja, DepA, 1000m, "kg", T0), egreso, ingreso };
        Assert.Equal([new StockBalanceLine(Soja, null, null, "kg", 1000m)], StockBalanceService.Compute(movements, byDeposito: false));
    }

    [Fact]
    public void CrossCheck_KeepsInflowsAndOutflowsVisible() {
        var movements = new[] {
            StockMovement.Ingreso(Soja, DepA, 1m, "tn", T0),
            StockMovement.Ajuste(Soja, DepA, -200m, "kg", T0, "merma"),
        };
        // 1 tn counts as a 1000 kg inflow and the −200 kg adjustment as a 200 kg outflow: 1000 −
        // 200 = 800.
        Assert.Equal([new StockCrossCheckLine(Soja, DepA, null, "kg", 1000m, 200m, 800m)], StockBalanceService.ComputeCrossCheck(movements));
    }

    [Fact]
    public void ClosedWeighing_PostsItsNetAtExitTime_AndAnnulmentCompensatesIt() {
        var w = Weighing.RegisterEntry(30000m, "kg", Guid.NewGuid(), Soja, new WeighingDetails(TruckPlate: "AB123CD"), T0);
        // A weighing still waiting for its exit posts nothing.
        Assert.Null(StockPosting.DesdePesada(w, DepA, StockMovementKind.Ingreso));

        w.CloseExit(12000m, T0.AddHours(1));
        // Entry 30000 is heavier than exit 12000, so this is an Ingreso of 18000, dated at the
        // exit.
        var kind = StockPosting.InferirSentido(w.EntryWeight!.Value, w.ExitWeight!.Value);
        var posted = StockPosting.DesdePesada(w, DepA, kind, sentidoInferido: true)!;
        Assert.Equal((StockMovementKind.Ingreso, 18000m, T0.AddHours(1), w.Id), (posted.Kind, posted.SignedQuantity, posted.OccurredAt, posted.WeighingId));

        var reversal = StockPosting.Compensaciones([posted], T0.AddHours(2));
        // The reversal posts the opposite quantities, so the balance comes out empty.
        Assert.Empty(StockBalanceService.Compute([posted, .. reversal]));
        Assert.Equal("Compensación por anulación", reversal[0].Note);
    }

    [Fact]
    public void InvalidMovements_AreRejected() {
        // Quantities must be positive, an adjustment needs a note, and a transfer needs two
        // different deposits. A weighing cannot post as an adjustment.
        Assert.Throws<ArgumentException>(() => StockMovement.Ingreso(Soja, DepA, 0m, "kg", T0));
        Assert.Throws<ArgumentException>(() => StockMovement.Ajuste(Soja, DepA, 5m, "kg", T0, " "));
        Assert.Throws<ArgumentException>(() => StockMovement.Transferir(Soja, DepA, DepA, 5m, "kg", T0));
        Assert.Throws<ArgumentException>(() => StockPosting.DesdePesada(
            Weighing.Register(new WeightReading(1m, 0m, 1m, "kg", StabilityState.Stable, T0), Guid.NewGuid(), Soja), DepA, StockMovementKind.AjustePositivo));
    }
}
