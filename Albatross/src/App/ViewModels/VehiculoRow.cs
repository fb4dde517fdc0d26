using System;

namespace Albatross.App.ViewModels;

/// <summary>
/// Read-only DTO for the vehicle list.
/// Shows the vehicle's plate, the vigent tare (if any), and how many
/// tares have been registered for it.
/// </summary>
public sealed record VehiculoRow(
	Guid Id,
	string Plate,
	decimal? TaraActualKg,
	DateTimeOffset? TaraFecha,
	int CantidadRegistros,
	bool IsActive)
{
	/// <summary>
	/// The "0.##" format drops trailing zeros: 12500.50 shows as "12500.5 kg", 12500 as "12500 kg".
	/// </summary>
	public string TaraTexto => TaraActualKg is { } kg ? $"{kg:0.##} kg" : "Sin tara registrada";
	/// <summary>
	/// The stored offset is converted to the machine's local time before formatting; no tare date
	/// gives an empty string.
	/// </summary>
	public string FechaTexto => TaraFecha?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "";

	public string StatusDisplay => IsActive ? "Activo" : "Inactivo";

	public static VehiculoRow From(Albatross.Core.Pesaje.Vehiculos.Vehiculo vehiculo)
	{
		// With no current tare, both tare weight and date stay null while the count still covers
		// every registered tare.
		var tara = vehiculo.TaraVigente;
		return new VehiculoRow(
			vehiculo.Id,
			vehiculo.Plate,
			tara?.TaraKg,
			tara?.RegisteredAt,
			vehiculo.Taras.Count,
			vehiculo.IsActive);
	}
}
