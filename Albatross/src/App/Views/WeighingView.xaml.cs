using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class WeighingView : UserControl {
	public WeighingView() {
		InitializeComponent();
		// The view model is reused across navigations; each time the page shows, its lists reload.
		Loaded += (_, _) => (DataContext as WeighingViewModel)?.LoadCommand.Execute(null);
	}
}
