using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Core.Pesaje.Vehiculos;
using Albatross.Core.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Albatross.Data;

/// <summary>
/// The weighing program's database (SQLite). Every link between entities is a bare Guid, so no
/// foreign keys are declared except the two owned collections, which cascade.
/// </summary>
public sealed class PesajeDbContext(DbContextOptions<PesajeDbContext> options) : DbContext(options)
{
    public DbSet<User> Users => Set<User>();
    public DbSet<Profile> Profiles => Set<Profile>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Client> Clients => Set<Client>();
    public DbSet<Carrier> Carriers => Set<Carrier>();
    public DbSet<Vehiculo> Vehiculos => Set<Vehiculo>();
    public DbSet<Weighing> Weighings => Set<Weighing>();
    public DbSet<Catalog> Catalogs => Set<Catalog>();
    public DbSet<CatalogColumn> CatalogColumns => Set<CatalogColumn>();
    public DbSet<CatalogRecord> CatalogRecords => Set<CatalogRecord>();
    public DbSet<CustomFieldDefinition> CustomFieldDefinitions => Set<CustomFieldDefinition>();
    public DbSet<Deposito> Depositos => Set<Deposito>();
    public DbSet<Receta> Recetas => Set<Receta>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<PlantillaAplicada> PlantillasAplicadas => Set<PlantillaAplicada>();

    // SQLite cannot compare or order DateTimeOffset text, so dates are stored as sortable integers.
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        => configurationBuilder.Properties<DateTimeOffset>().HaveConversion<InstantConverter>();

    /// <summary>
    /// UTC ticks (0.1 ms) in the high bits and the offset in minutes in the low 11, so the integer
    /// orders by instant whatever the offset, and the offset comes back.
    /// </summary>
    private sealed class InstantConverter() : ValueConverter<DateTimeOffset, long>(
        v => ((v.UtcTicks / 1000) << 11) | ((long)v.Offset.TotalMinutes & 0x7FF),
        v => new DateTimeOffset((v >> 11) * 1000, TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes((v << 53) >> 53)));

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Profile>(b =>
        {
            b.Ignore(p => p.Permissions);
            b.PrimitiveCollection<List<string>>("_permissionKeys").HasColumnName("PermissionKeys");
            b.HasIndex(p => p.Name).IsUnique();
        });
        // NOCASE: "Admin" finds "admin", and the two cannot both exist.
        modelBuilder.Entity<User>().Property(u => u.Username).UseCollation("NOCASE");
        modelBuilder.Entity<User>().HasIndex(u => u.Username).IsUnique();
        modelBuilder.Entity<Product>().HasIndex(p => p.Code).IsUnique();
        modelBuilder.Entity<Catalog>().HasIndex(c => c.Key).IsUnique();
        modelBuilder.Entity<CatalogColumn>().HasIndex(c => new { c.CatalogId, c.Key }).IsUnique();
        modelBuilder.Entity<CatalogRecord>().HasIndex(r => new { r.CatalogId, r.Code });
        modelBuilder.Entity<CustomFieldDefinition>().HasIndex(d => new { d.Target, d.Key }).IsUnique();
        modelBuilder.Entity<Vehiculo>().HasIndex(v => v.PlateKey).IsUnique();
        modelBuilder.Entity<Vehiculo>().HasMany(v => v.Taras).WithOne().HasForeignKey(t => t.VehiculoId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<PlantillaAplicada>().HasIndex(p => p.PlantillaId).IsUnique();
        modelBuilder.Entity<Receta>().HasMany(r => r.Items).WithOne().HasForeignKey(i => i.RecetaId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<Weighing>().HasIndex(w => w.TicketNumber);
        modelBuilder.Entity<StockMovement>().HasIndex(m => m.WeighingId);

        // The factories set every Id, so a child added to a loaded parent must be inserted, not
        // updated.
        foreach (var key in modelBuilder.Model.GetEntityTypes().Select(e => e.FindPrimaryKey()))
            foreach (var property in key?.Properties ?? [])
                property.ValueGenerated = ValueGenerated.Never;
    }
}
