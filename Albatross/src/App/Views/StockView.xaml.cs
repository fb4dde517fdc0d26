using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class StockView : UserControl {
	public StockView() {
		InitializeComponent();
		// Loads balances and filters each time the view is loaded.
		Loaded += (_, _) => (DataContext as StockViewModel)?.LoadCommand.Execute(null);
	}
}
