/*
 * Runs the DepositosViewModel load command on each Loaded event; other data contexts do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class DepositosView : UserControl {
	public DepositosView() {
		InitializeComponent();
		Loaded += (_, _) => (DataContext as DepositosViewModel)?.LoadCommand.Execute(null);
	}
}
