/*
 * Runs the ProductsViewModel load command on each Loaded event; other data contexts do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class ProductsView : UserControl {
	public ProductsView() {
		InitializeComponent();
		Loaded += (_, _) => (DataContext as ProductsViewModel)?.LoadCommand.Execute(null);
	}
}
