/*
 * Runs the CatalogRecordsViewModel load command each time the control loads; other data contexts
 * are ignored.
 */
using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class CatalogRecordsView : UserControl {
	public CatalogRecordsView() {
		InitializeComponent();
		Loaded += (_, _) => (DataContext as CatalogRecordsViewModel)?.LoadCommand.Execute(null);
	}
}
