using System.Linq;
using Albatross.Core.Users;

namespace Albatross.App.ViewModels;

/// <summary>
/// Representación tabular de un <see cref="Profile"/> para la grilla del módulo
/// de configuración — id, nombre, si es built-in (intocable) y resumen de
/// permisos.
/// </summary>
public sealed record ProfileRow(Guid Id, string Name, bool IsBuiltIn, string PermissionsDisplay) {
	public static ProfileRow From(Profile profile)
		=> new(
			profile.Id,
			profile.Name,
			profile.IsBuiltIn,
			profile.IsBuiltIn ? "TODOS" : string.Join(", ", profile.Permissions.Select(p => p.Key)));

	/// <summary>
	/// Returns the name so combo boxes and lists show it.
	/// </summary>
	public override string ToString() => this.Name;
}
