/*
 * Declares the persistence contracts for the domain model, with one repository for each kind of
 * record and an IUnitOfWork that groups all six. Each repository looks records up asynchronously
 * by id, and some also by code, name or username. The nullable results let a miss come back as
 * null. Lists and filtered searches come back as read-only lists. Writes go through synchronous
 * Add, and through Remove for profiles only. Neither of these returns anything, so
 * SaveChangesAsync is the only member that reports an outcome.
 */
using Albatross.Core.Pesaje;
using Albatross.Core.Users;

namespace Albatross.Core.Abstractions;

public interface IDepositoRepository
{
    Task<Deposito?> FindByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Deposito>> ListAsync(CancellationToken cancellationToken = default);

    void Add(Deposito deposito);
}

public interface IProductRepository
{
    Task<Product?> FindByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Product?> FindByCodeAsync(string code, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Product>> ListAsync(CancellationToken cancellationToken = default);

    void Add(Product product);
}

public interface IProfileRepository
{
    Task<Profile?> FindByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Profile?> FindByNameAsync(string name, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Profile>> ListAsync(CancellationToken cancellationToken = default);

    void Add(Profile profile);

    void Remove(Profile profile);
}

public interface IStockMovementRepository
{
    Task<StockMovement?> FindByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the movements that match the filter, as a read-only list that may be empty.
    /// </summary>
    Task<IReadOnlyList<StockMovement>> SearchAsync(StockMovementFilter filter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches every movement linked to the weighing with this id.
    /// </summary>
    Task<IReadOnlyList<StockMovement>> ListByWeighingAsync(Guid weighingId, CancellationToken cancellationToken = default);

    void Add(StockMovement movement);
}

public interface IUserRepository
{
    Task<User?> FindByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task<User?> FindByUsernameAsync(string username, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<User>> ListAsync(CancellationToken cancellationToken = default);

    void Add(User user);
}

public interface IWeighingRepository
{
    Task<Weighing?> FindByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Weighing>> ListAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Weighing>> SearchAsync(WeighingFilter filter, CancellationToken cancellationToken = default);

    void Add(Weighing weighing);
}

/// <summary>
/// Lets callers reach all repositories through one object and commit their combined changes with a
/// single SaveChangesAsync call.
/// </summary>
public interface IUnitOfWork
{
    IProfileRepository Profiles { get; }

    IUserRepository Users { get; }

    IProductRepository Products { get; }

    IWeighingRepository Weighings { get; }

    IDepositoRepository Depositos { get; }

    IStockMovementRepository StockMovements { get; }

    /// <summary>
    /// This is the only asynchronous write member, and the int it returns is its sole result.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
