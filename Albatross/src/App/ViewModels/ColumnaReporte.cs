using Albatross.App.Mvvm;

namespace Albatross.App.ViewModels;

/// <summary>
/// Un encabezado configurable del reporte (se elige cuál mostrar).
/// </summary>
public sealed class ColumnaReporte : ObservableObject
{
	/// <summary>
	/// Backing field is set directly in the constructor, so building a column raises no change
	/// notification.
	/// </summary>
	private bool _visible;
	/// <summary>
	/// Identifies the column; Titulo is the header text shown for it.
	/// </summary>
	public string Clave { get; }
	public string Titulo { get; }
	public bool Visible { get => _visible; set => SetProperty(ref _visible, value); }

	public ColumnaReporte(string clave, string titulo, bool visible)
	{
		Clave = clave;
		Titulo = titulo;
		_visible = visible;
	}
}
