/*
 * Runs the CatalogsViewModel load command on every Loaded event; other data contexts do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class CatalogsView : UserControl {
	public CatalogsView() {
		InitializeComponent();
		Loaded += (_, _) => (DataContext as CatalogsViewModel)?.LoadCommand.Execute(null);
	}
}
