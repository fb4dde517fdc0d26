namespace Albatross.Core.Pesaje.Vehiculos;

/// <summary>
/// Un vehículo del registro maestro, identificado por su patente, con el historial de sus taras.
/// La tara vigente es la última registrada.
/// </summary>
public sealed class Vehiculo
{
    private readonly List<TaraRegistrada> _taras = [];

    public Guid Id { get; private set; }
    public string Plate { get; private set; } = string.Empty;

    /// <summary><see cref="Weighing.NormalizePlateKey"/> de la patente: dos escrituras de la misma patente dan la misma clave.</summary>
    public string PlateKey { get; private set; } = string.Empty;

    public bool IsActive { get; private set; }

    public IReadOnlyList<TaraRegistrada> Taras => _taras;

    /// <summary>La tara registrada más reciente; null si no tiene ninguna.</summary>
    public TaraRegistrada? TaraVigente => _taras.OrderBy(t => t.RegisteredAt).LastOrDefault();

    private Vehiculo() { }

    public static Vehiculo Create(string plate)
    {
        var key = Weighing.NormalizePlateKey(plate)
                  ?? throw new ArgumentException("El vehículo necesita una patente.", nameof(plate));
        return new Vehiculo { Id = Guid.NewGuid(), Plate = plate.Trim(), PlateKey = key, IsActive = true };
    }

    /// <summary>Agrega una tara al historial; pasa a ser la vigente.</summary>
    public TaraRegistrada RegistrarTara(decimal taraKg, Guid userId, DateTimeOffset registeredAt)
    {
        if (taraKg <= 0) throw new ArgumentException("La tara tiene que ser mayor a cero.", nameof(taraKg));
        var tara = new TaraRegistrada(Guid.NewGuid(), Id, taraKg, userId, registeredAt);
        _taras.Add(tara);
        return tara;
    }

    public void Desactivar() => IsActive = false;

    public void Activar() => IsActive = true;
}

/// <summary>Una tara cargada para un <see cref="Vehiculo"/>, con quién y cuándo la registró.</summary>
public sealed class TaraRegistrada
{
    public Guid Id { get; private set; }
    public Guid VehiculoId { get; private set; }
    public decimal TaraKg { get; private set; }
    public Guid UserId { get; private set; }
    public DateTimeOffset RegisteredAt { get; private set; }

    private TaraRegistrada() { }

    internal TaraRegistrada(Guid id, Guid vehiculoId, decimal taraKg, Guid userId, DateTimeOffset registeredAt)
    {
        Id = id;
        VehiculoId = vehiculoId;
        TaraKg = taraKg;
        UserId = userId;
        RegisteredAt = registeredAt;
    }
}
