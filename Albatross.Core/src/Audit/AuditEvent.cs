/*
 * Holds one immutable audit record whose properties are set only through the Crear factory.
 */
namespace Albatross.Core.Audit;

public sealed class AuditEvent
{
    public Guid Id { get; private set; }

    public DateTimeOffset Timestamp { get; private set; }

    public Guid UserId { get; private set; }

    public AuditCategoria Categoria { get; private set; }

    public string UserName { get; private set; } = string.Empty;

    public string Descripcion { get; private set; } = string.Empty;

    /// <summary>
    /// Being private, this constructor stops callers from skipping the normalization that Crear
    /// performs.
    /// </summary>
    private AuditEvent()
    {
    }

    /// <summary>
    /// Trims the user name, and a blank one becomes "(desconocido)", so "  ana " is stored as
    /// "ana". A null description is stored as empty, and a null cuando takes the local current
    /// time.
    /// </summary>
    public static AuditEvent Crear(Guid userId, string? userName, AuditCategoria categoria, string? descripcion, DateTimeOffset? cuando = null)
    {
        return new AuditEvent
        {
            Id = Guid.NewGuid(),
            Timestamp = cuando ?? DateTimeOffset.Now,
            UserId = userId,
            UserName = string.IsNullOrWhiteSpace(userName) ? "(desconocido)" : userName.Trim(),
            Categoria = categoria,
            Descripcion = (descripcion ?? string.Empty).Trim(),
        };
    }
}
