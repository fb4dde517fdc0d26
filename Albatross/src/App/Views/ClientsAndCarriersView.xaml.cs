/*
 * Runs the ClientsAndCarriersViewModel load command on each Loaded event; a null or different data
 * context does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class ClientsAndCarriersView : UserControl {
	public ClientsAndCarriersView() {
		InitializeComponent();
		Loaded += (_, _) => (DataContext as ClientsAndCarriersViewModel)?.LoadCommand.Execute(null);
	}
}
