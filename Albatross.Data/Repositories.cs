using Albatross.Core.Abstractions;
using Albatross.Core.Pesaje;
using Albatross.Core.Users;
using Microsoft.EntityFrameworkCore;

namespace Albatross.Data;

/// <summary>
/// Add methods in these repositories only track the entity. Nothing is written until the caller
/// saves the context.
/// </summary>
public sealed class EfUserRepository(PesajeDbContext db) : IUserRepository
{
    public Task<User?> FindByIdAsync(Guid id, CancellationToken cancellationToken = default)
        => db.Users.FirstOrDefaultAsync(u => u.Id == id, cancellationToken);

    /// <summary>Case-insensitive: the column uses the NOCASE collation.</summary>
    public Task<User?> FindByUsernameAsync(string username, CancellationToken cancellationToken = default)
        => db.Users.FirstOrDefaultAsync(u => u.Username == username, cancellationToken);

    public async Task<IReadOnlyList<User>> ListAsync(CancellationToken cancellationToken = default)
        => await db.Users.OrderBy(u => u.Username).ToListAsync(cancellationToken);

    public void Add(User user) => db.Users.Add(user);
}

public sealed class EfProfileRepository(PesajeDbContext db) : IProfileRepository
{
    public Task<Profile?> FindByIdAsync(Guid id, CancellationToken cancellationToken = default)
        => db.Profiles.FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

    public Task<Profile?> FindByNameAsync(string name, CancellationToken cancellationToken = default)
        => db.Profiles.FirstOrDefaultAsync(p => p.Name == name, cancellationToken);

    public async Task<IReadOnlyList<Profile>> ListAsync(CancellationToken cancellationToken = default)
        => await db.Profiles.OrderBy(p => p.Name).ToListAsync(cancellationToken);

    public void Add(Profile profile) => db.Profiles.Add(profile);

    public void Remove(Profile profile) => db.Profiles.Remove(profile);
}

public sealed class EfWeighingRepository(PesajeDbContext db) : IWeighingRepository
{
    public Task<Weighing?> FindByIdAsync(Guid id, CancellationToken cancellationToken = default)
        => db.Weighings.FirstOrDefaultAsync(w => w.Id == id, cancellationToken);

    /// <summary>
    /// This loads every weighing at once, oldest first.
    /// </summary>
    public async Task<IReadOnlyList<Weighing>> ListAsync(CancellationToken cancellationToken = default)
        => await db.Weighings.OrderBy(w => w.Timestamp).ToListAsync(cancellationToken);

    /// <summary>Every set filter must match (From and To inclusive); oldest first.</summary>
    public async Task<IReadOnlyList<Weighing>> SearchAsync(WeighingFilter filter, CancellationToken cancellationToken = default)
    {
        var query = db.Weighings.AsQueryable();
        // Timestamps compare as exact instants, so a To at midnight leaves out the rest of that
        // day.
        if (filter.From is { } from) query = query.Where(w => w.Timestamp >= from);
        if (filter.To is { } to) query = query.Where(w => w.Timestamp <= to);
        if (filter.ProductId is { } productId) query = query.Where(w => w.ProductId == productId);
        if (filter.UserId is { } userId) query = query.Where(w => w.UserId == userId);
        if (filter.Status is { } status) query = query.Where(w => w.Status == status);
        // With no filter set, the query returns all weighings.
        if (filter.TicketNumber is { } ticket) query = query.Where(w => w.TicketNumber == ticket);
        if (filter.TruckPlateKey is { } plateKey) query = query.Where(w => w.TruckPlateKey == plateKey);
        // Weighings that share a timestamp come back in no fixed order.
        return await query.OrderBy(w => w.Timestamp).ToListAsync(cancellationToken);
    }

    public void Add(Weighing weighing) => db.Weighings.Add(weighing);
}

public sealed class EfStockMovementRepository(PesajeDbContext db) : IStockMovementRepository
{
    public Task<StockMovement?> FindByIdAsync(Guid id, CancellationToken cancellationToken = default)
        => db.StockMovements.FirstOrDefaultAsync(m => m.Id == id, cancellationToken);

    /// <summary>Every set filter must match (From and To inclusive); oldest first, as the kardex lists them.</summary>
    public async Task<IReadOnlyList<StockMovement>> SearchAsync(StockMovementFilter filter, CancellationToken cancellationToken = default)
    {
        var query = db.StockMovements.AsQueryable();
        // From and To compare as exact instants here too, so a midnight To excludes that day's
        // later movements.
        if (filter.From is { } from) query = query.Where(m => m.OccurredAt >= from);
        if (filter.To is { } to) query = query.Where(m => m.OccurredAt <= to);
        if (filter.ProductId is { } productId) query = query.Where(m => m.ProductId == productId);
        if (filter.DepositoId is { } depositoId) query = query.Where(m => m.DepositoId == depositoId);
        if (filter.OwnerClientId is { } ownerId) query = query.Where(m => m.OwnerClientId == ownerId);
        return await query.OrderBy(m => m.OccurredAt).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The movements of one weighing come back oldest first, with no other filter.
    /// </summary>
    public async Task<IReadOnlyList<StockMovement>> ListByWeighingAsync(Guid weighingId, CancellationToken cancellationToken = default)
        => await db.StockMovements.Where(m => m.WeighingId == weighingId).OrderBy(m => m.OccurredAt).ToListAsync(cancellationToken);

    public void Add(StockMovement movement) => db.StockMovements.Add(movement);
}
