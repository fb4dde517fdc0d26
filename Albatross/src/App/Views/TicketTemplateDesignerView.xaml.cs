using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

/// <summary>
/// Editor de plantillas de ticket. Code-behind mínimo: carga al entrar e inserta el valor
/// elegido en la posición del cursor del editor.
/// </summary>
public partial class TicketTemplateDesignerView : UserControl {
	public TicketTemplateDesignerView() {
		InitializeComponent();
		Loaded += (_, _) => (DataContext as TicketTemplateDesignerViewModel)?.LoadCommand.Execute(null);
	}

	/// <summary>
	/// The placeholder name travels in the button's Tag; the caret moves past the inserted token.
	/// </summary>
	private void Placeholder_Click(object sender, RoutedEventArgs e) {
		if (DataContext is not TicketTemplateDesignerViewModel vm || sender is not FrameworkElement { Tag: string name })
			return;
		TemplateEditor.CaretIndex = vm.InsertPlaceholder(name, TemplateEditor.CaretIndex);
		TemplateEditor.Focus();
	}
}
