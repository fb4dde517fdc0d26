using Albatross.Core.Security;

namespace Albatross.Core.Users;

/// <summary>
/// Perfil = conjunto de permisos + nombre. El perfil de fábrica "Administradores" siempre otorga acceso
/// total, no está limitado por un catálogo y no se puede modificar desde la aplicación.
/// </summary>
public sealed class Profile
{
    public const string AdministradoresName = "Administradores";

    private readonly List<string> _permissionKeys = [];

    public Guid Id { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public bool IsBuiltIn { get; private set; }

    /// <summary>
    /// A new set is built on each call; changing it does not change the profile. Use Grant and
    /// Revoke instead.
    /// </summary>
    public IReadOnlySet<Permission> Permissions => _permissionKeys.Select(k => new Permission(k)).ToHashSet();

    private Profile() { }

    private Profile(Guid id, string name, bool isBuiltIn, IEnumerable<Permission> permissions)
    {
        Id = id;
        Name = name;
        IsBuiltIn = isBuiltIn;
        // Distinct keeps stored keys unique, and Grant preserves that rule by skipping keys
        // already present.
        _permissionKeys = [.. permissions.Select(p => p.Key).Distinct()];
    }

    /// <summary>Crea el perfil de fábrica "Administradores" (siempre completo).</summary>
    public static Profile CreateAdministradores()
        => new(Guid.NewGuid(), AdministradoresName, isBuiltIn: true, PermissionCatalog.All);

    /// <summary>Crea un perfil personalizado (no el de fábrica).</summary>
    /// <param name="permissions">Permisos iniciales; ninguno si se omite. Se copian; la lista del parámetro no se conserva.</param>
    public static Profile CreateCustom(string name, IEnumerable<Permission>? permissions = null)
        => new(Guid.NewGuid(), ValidateName(name), isBuiltIn: false, permissions ?? []);

    /// <summary>
    /// The built-in profile passes every check whatever keys are stored, so permissions added to
    /// the catalog later are covered without editing it.
    /// </summary>
    public bool HasPermission(Permission permission)
        => IsBuiltIn || _permissionKeys.Contains(permission.Key);

    /// <summary>Cambia el nombre del perfil. Solo los perfiles personalizados; el de fábrica lanza <see cref="InvalidOperationException"/>.</summary>
    public void Rename(string newName)
    {
        EnsureEditable();
        Name = ValidateName(newName);
    }

    public void Grant(Permission permission)
    {
        EnsureEditable();
        if (!_permissionKeys.Contains(permission.Key))
            _permissionKeys.Add(permission.Key);
    }

    public void Revoke(Permission permission)
    {
        EnsureEditable();
        _permissionKeys.Remove(permission.Key);
    }

    /// <summary>
    /// Every mutator calls this first, so the built-in profile can never be renamed or have
    /// permissions changed.
    /// </summary>
    private void EnsureEditable()
    {
        if (IsBuiltIn)
            throw new InvalidOperationException(
                $"El perfil de fábrica \"{AdministradoresName}\" no se puede modificar: siempre tiene acceso total, y no se puede renombrar ni borrar.");
    }

    private static string ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("El perfil necesita un nombre.", nameof(name));
        var trimmed = name.Trim();
        // The reserved name is checked after trimming and ignoring case, so a custom profile
        // cannot take a variant such as " administradores ".
        if (string.Equals(trimmed, AdministradoresName, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"\"{AdministradoresName}\" es un nombre reservado para el perfil de fábrica.", nameof(name));
        return trimmed;
    }
}
