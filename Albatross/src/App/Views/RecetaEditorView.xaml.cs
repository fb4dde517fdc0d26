/*
 * Loads the recipe editor's markup; the code-behind adds no behavior.
 */
using System.Windows.Controls;

namespace Albatross.App.Views;

public partial class RecetaEditorView : UserControl {
	public RecetaEditorView() {
		InitializeComponent();
	}
}
