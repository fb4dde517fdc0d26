using System.Collections.Generic;

namespace Albatross.App.Printing {

    /// <summary>Lists printers the operator can choose.</summary>
    public interface IPrinterCatalog {

        /// <summary>Names as Windows reports them.</summary>
        IReadOnlyList<string> GetInstalledPrinterNames();
    }
}
