/*
 * Runs the CustomFieldsViewModel load command on each Loaded event; other data contexts do
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class CustomFieldsView : UserControl {
	public CustomFieldsView() {
		InitializeComponent();
		Loaded += (_, _) => (DataContext as CustomFieldsViewModel)?.LoadCommand.Execute(null);
	}
}
