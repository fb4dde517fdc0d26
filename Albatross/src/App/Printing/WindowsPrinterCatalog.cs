using System.Collections.Generic;
using System.Linq;
using System.Printing;

namespace Albatross.App.Printing;

/// <summary>Impresoras instaladas en el sistema, según la cola de impresión.</summary>
public sealed class WindowsPrinterCatalog : IPrinterCatalog
{
    public IReadOnlyList<string> GetInstalledPrinterNames()
    {
        // The print server is disposed on return; only queue names are kept, so no queue objects
        // outlive it.
        using var server = new LocalPrintServer();
        return [.. server.GetPrintQueues().Select(q => q.FullName)];
    }
}
