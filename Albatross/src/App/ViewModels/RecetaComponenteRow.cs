namespace Albatross.App.ViewModels;

/// <summary>
/// Fila de la grilla de composición de una receta. Trae los datos
/// ya resueltos (nombre del producto o etiqueta del no inventariado,
/// cantidad + unidad → presentación legible) para que la fila y el binding
/// sepan exactamente qué identidad tiene cada renglón.
/// </summary>
public sealed record RecetaComponenteRow(
	bool EsInventariado,
	Guid? ProductId,
	string NombreLibre,
	string Descripcion,
	decimal Valor,
	string Unidad,
	Guid? DepositoId,
	string DepositoNombre
) {
	/// <summary>
	/// Label for the grid's type column, derived from EsInventariado.
	/// </summary>
	public string Tipo => this.EsInventariado ? "De stock" : "No inventariado";

	/// <summary>
	/// Up to three decimals, trailing zeros dropped: 2.500 with "kg" gives "2.5 kg". Trim removes
	/// the trailing space when Unidad is empty.
	/// </summary>
	public string ValorDisplay => $"{this.Valor:0.###} {this.Unidad}".Trim();
}
