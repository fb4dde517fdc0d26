/*
 * Only loads the editor's markup; the code-behind adds no behavior.
 */
using System.Windows.Controls;

namespace Albatross.App.Views;

public partial class CustomFieldsEditor : UserControl {
	public CustomFieldsEditor() {
		InitializeComponent();
	}
}
