/*
 * Runs the PrinterSettingsViewModel load command on each Loaded event; other data contexts are
 * ignored.
 */
using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class PrinterSettingsView : UserControl {
	public PrinterSettingsView() {
		InitializeComponent();
		Loaded += (_, _) => (DataContext as PrinterSettingsViewModel)?.LoadCommand.Execute(null);
	}
}
