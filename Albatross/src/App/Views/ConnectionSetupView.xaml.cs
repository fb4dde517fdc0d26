/*
 * Keeps the RawLines list scrolled to its newest item whenever the bound view model's RawLines
 * collection changes.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Albatross.App.ViewModels;

namespace Albatross.App.Views;

public partial class ConnectionSetupView : UserControl {
	public ConnectionSetupView() {
		InitializeComponent();

		// Auto-scroll cuando aparecen nuevas lineas de conversacion.
		DataContextChanged += (_, args) => {
			// Detaching from the old collection stops a replaced view model from still driving
			// scrolls in this control.
			if (args.OldValue is ConnectionSetupViewModel oldVm) {
				oldVm.RawLines.CollectionChanged -= OnRawLinesChanged;
			}

			if (args.NewValue is ConnectionSetupViewModel newVm) {
				newVm.RawLines.CollectionChanged += OnRawLinesChanged;
			}
		};
	}

	private void OnRawLinesChanged(object? sender, NotifyCollectionChangedEventArgs? e) {
		// Skips an empty list, such as after a clear, where indexing the last item would fail.
		if (RawLinesList.Items.Count > 0) {
			RawLinesList.ScrollIntoView(RawLinesList.Items[^1]);
		}
	}
}
