using Albatross.App.Mvvm;
using Albatross.Core.Users;

namespace Albatross.App.ViewModels;

/// <summary>
/// El hueco "Tickets e impresión": pone juntas, en pestañas, las dos piezas del ticket de pesaje: la impresora (a dónde se manda, con qué formato:
/// A4 con diseño o texto) y el editor de plantillas de texto (con sus respaldos y vista previa).
/// </summary>
public sealed class TicketsEImpresionHubViewModel : ObservableObject
{
    private int _selectedIndex;

    public PrinterSettingsViewModel Impresora { get; }

    public TicketTemplateDesignerViewModel Plantillas { get; }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set => SetProperty(ref _selectedIndex, value);
    }

    public TicketsEImpresionHubViewModel(Profile profile, Func<Data.PesajeDbContext> createDbContext, string settingsDirectory)
    {
        // Both tabs read and write the same settings directory, so a change saved in one is
        // visible to the other the next time it loads from disk.
        Impresora = new PrinterSettingsViewModel(settingsDirectory);
        // The printer tab is assumed to be at index 0, so this callback switches the hub to it
        // when the designer asks to change paper size or the A4 design.
        Plantillas = new TicketTemplateDesignerViewModel(profile, createDbContext, settingsDirectory, abrirImpresora: () => SelectedIndex = 0);
    }
}
