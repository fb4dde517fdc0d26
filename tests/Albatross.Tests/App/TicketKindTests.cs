using Albatross.App.Printing;
using Albatross.Comm.Models;
using Albatross.Core.Pesaje;
using Albatross.Core.Tickets;

namespace Albatross.Tests.App;

public sealed class TicketKindTests
{
    [Fact]
    public void PendingEntry_PrintsAsEntry_ClosedDoubleAsExit_SingleAsWeighing()
    {
        var usuario = Guid.NewGuid();
        var entrada = Weighing.RegisterEntry(30000, "kg", usuario, null, new WeighingDetails(TruckPlate: "AA111AA"));
        // An entry with no exit weight yet prints as an entry ticket.
        Assert.Equal(TicketKind.Entrada, TicketDocuments.KindOf(entrada));

        // Closing the exit with tare 12000 turns it into a double weighing, printed as an exit.
        entrada.CloseExit(12000);
        Assert.Equal(TicketKind.Salida, TicketDocuments.KindOf(entrada));

        // A single reading already holds gross, tare and net (30000 - 12000 = 18000).
        var simple = Weighing.Register(new WeightReading(30000, 12000, 18000, "kg", StabilityState.Stable, DateTimeOffset.Now), usuario);
        Assert.Equal(TicketKind.Pesada, TicketDocuments.KindOf(simple));
    }
}
