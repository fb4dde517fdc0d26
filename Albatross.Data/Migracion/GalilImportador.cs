using System.Text;
using Albatross.Core.Migracion.Galil;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Pesaje.CustomFields;
using Microsoft.EntityFrameworkCore;

namespace Albatross.Data.Migracion;

/// <summary>What one import saved, skipped and could not read.</summary>
public sealed class GalilImportReporte
{
    public int Catalogos { get; internal set; }
    public int Registros { get; internal set; }
    public int Clientes { get; internal set; }
    public int Transportistas { get; internal set; }
    public int Productos { get; internal set; }
    public int Pesadas { get; internal set; }
    /// <summary>Rows skipped because the database already held them.</summary>
    public int YaExistentes { get; internal set; }
    public List<FilaInvalidaGalil> FilasInvalidas { get; } = [];
    public List<string> ArchivosNoReconocidos { get; } = [];
    public bool Cancelada { get; internal set; }

    public string Resumen()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Tablas nuevas: {Catalogos} (filas: {Registros})");
        sb.AppendLine($"Clientes: {Clientes} · Transportistas: {Transportistas} · Productos: {Productos} · Pesadas: {Pesadas}");
        sb.AppendLine($"Ya estaban en la base: {YaExistentes}");
        if (ArchivosNoReconocidos.Count > 0)
            sb.AppendLine($"Archivos no reconocidos: {string.Join(", ", ArchivosNoReconocidos)}");
        foreach (var fila in FilasInvalidas)
            sb.AppendLine($"{fila.Archivo} línea {fila.Linea}: {fila.Motivo}");
        if (Cancelada) sb.AppendLine("La importación se canceló; lo anterior quedó guardado.");
        // TrimEnd drops the newline after the last line.
        return sb.ToString().TrimEnd();
    }
}

/// <summary>
/// Saves what Galil exported to a folder: the master lists read by <see cref="GalilMaestros"/> and,
/// when the folder has a CSV with a "Ticket" column, its weighings through
/// <see cref="GalilPesadaMapeo"/>. What the database already holds (same catalog key and record
/// code, client or carrier name, product code, ticket number) is skipped, so a folder can be
/// imported again. Each step is saved before the next; cancelling stops between steps.
/// </summary>
public sealed class GalilImportador(PesajeDbContext db)
{
    /// <summary>
    /// The steps run in this order because weighings look up the products and Chofer records saved
    /// by the earlier steps.
    /// </summary>
    public async Task<GalilImportReporte> ImportarAsync(string carpeta, Guid userId, IProgress<string> progreso, CancellationToken ct)
    {
        var reporte = new GalilImportReporte();
        progreso.Report($"Leyendo {carpeta}…");
        var leidos = GalilMaestros.LeerCarpeta(carpeta);
        reporte.FilasInvalidas.AddRange(leidos.FilasInvalidas);
        reporte.ArchivosNoReconocidos.AddRange(leidos.ArchivosNoReconocidos);

        var pasos = new (string Nombre, Func<Task> Paso)[]
        {
            ("tablas", () => CatalogosAsync(leidos, reporte)),
            ("clientes", () => ClientesAsync(leidos, reporte)),
            ("transportistas", () => TransportistasAsync(leidos, reporte)),
            ("productos", () => ProductosAsync(leidos, reporte)),
            ("pesadas", () => PesadasAsync(carpeta, leidos.ArchivosNoReconocidos, userId, reporte)),
        };
        foreach (var (nombre, paso) in pasos)
        {
            // Cancellation is checked only between steps, so a step that has started runs to its
            // end.
            if (ct.IsCancellationRequested)
            {
                reporte.Cancelada = true;
                break;
            }
            progreso.Report($"Importando {nombre}…");
            await paso();
            // CancellationToken.None makes a save that has begun complete, so no step is left half
            // written.
            await db.SaveChangesAsync(CancellationToken.None);
        }
        return reporte;
    }

    private async Task CatalogosAsync(MaestrosGalilLeidos leidos, GalilImportReporte reporte)
    {
        foreach (var importado in leidos.Catalogos)
        {
            var catalogo = await db.Catalogs.FirstOrDefaultAsync(c => c.Key == importado.Catalogo.Key);
            if (catalogo is null)
            {
                db.Catalogs.Add(importado.Catalogo);
                db.CatalogColumns.AddRange(importado.Columnas);
                db.CatalogRecords.AddRange(importado.Registros);
                reporte.Catalogos++;
                reporte.Registros += importado.Registros.Count;
                continue;
            }

            // The catalog exists: only the columns and rows it lacks are added to it.
            var claves = (await db.CatalogColumns.Where(c => c.CatalogId == catalogo.Id).Select(c => c.Key).ToListAsync()).ToHashSet();
            foreach (var columna in importado.Columnas.Where(c => !claves.Contains(c.Key)))
                db.CatalogColumns.Add(CatalogColumn.Create(catalogo.Id, columna.Label, columna.Type, columna.Options, columna.IsRequired, columna.Order));
            var codigos = (await db.CatalogRecords.Where(r => r.CatalogId == catalogo.Id).Select(r => r.Code).ToListAsync())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var registro in importado.Registros)
            {
                // Adding to the set also skips a code repeated within the imported file, and
                // counts it as already present.
                if (!codigos.Add(registro.Code))
                {
                    reporte.YaExistentes++;
                    continue;
                }
                db.CatalogRecords.Add(CatalogRecord.Create(catalogo.Id, registro.Code, registro.CustomData));
                reporte.Registros++;
            }
        }
    }

    private async Task ClientesAsync(MaestrosGalilLeidos leidos, GalilImportReporte reporte)
    {
        // Names ignore case. A name repeated within the file counts as already present, as at 465.
        var nombres = (await db.Clients.Select(c => c.Name).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var cliente in leidos.Clientes)
            if (Nuevo(nombres, cliente.Name, reporte)) { db.Clients.Add(cliente); reporte.Clientes++; }
    }

    private async Task TransportistasAsync(MaestrosGalilLeidos leidos, GalilImportReporte reporte)
    {
        var nombres = (await db.Carriers.Select(c => c.Name).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var transportista in leidos.Transportistas)
            if (Nuevo(nombres, transportista.Name, reporte)) { db.Carriers.Add(transportista); reporte.Transportistas++; }
    }

    private async Task ProductosAsync(MaestrosGalilLeidos leidos, GalilImportReporte reporte)
    {
        var codigos = (await db.Products.Select(p => p.Code).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var producto in leidos.Productos)
            if (Nuevo(codigos, producto.Code, reporte)) { db.Products.Add(producto); reporte.Productos++; }
    }

    /// <summary>
    /// The key is added here, so later rows of the same import with that key are also skipped.
    /// </summary>
    private static bool Nuevo(HashSet<string> existentes, string clave, GalilImportReporte reporte)
    {
        if (existentes.Add(clave)) return true;
        reporte.YaExistentes++;
        return false;
    }

    private async Task PesadasAsync(string carpeta, List<string> archivos, Guid userId, GalilImportReporte reporte)
    {
        // This set is loaded once and grows as rows are accepted, so a ticket repeated across
        // files is taken once.
        var tickets = (await db.Weighings.Where(w => w.TicketNumber != null).Select(w => w.TicketNumber!.Value).ToListAsync()).ToHashSet();
        // This query runs after the products step was saved, so products from this import are
        // found.
        var productos = await db.Products.ToListAsync();
        // The Chofer catalog, with what this import's choferes file added to it: DNI and name.
        var chofer = await db.Catalogs.FirstOrDefaultAsync(c => c.Key == "chofer");
        // Without a Chofer catalog, every weighing gets a null driver name.
        var choferes = chofer is null ? [] : await db.CatalogRecords.Where(r => r.CatalogId == chofer.Id).ToListAsync();
        foreach (var archivo in archivos)
        {
            var tabla = GalilCsvReader.LeerArchivo(Path.Combine(carpeta, archivo));
            // A file without a Ticket column stays listed as not recognised.
            if (!tabla.Encabezados.Any(e => GalilCsvReader.MismoEncabezado(e, "Ticket"))) continue;
            // The loop walks the reader's list while this removes from the report's copy, so the
            // enumeration is not disturbed.
            reporte.ArchivosNoReconocidos.Remove(archivo);

            foreach (var f in tabla.Filas)
            {
                var fila = new GalilPesadaFila(f.NumeroLinea, f["Ticket"], f["Fecha"], f["Hora"], f["Balanza"], f["Bruto"],
                    f["Tara"], f["Neto"], f["Tara Manual"], f["Usuario"], f["Chasis"], f["Acoplado"], f["Chofer"],
                    f["Transporte"], f["Cliente"], f["Producto"], f["Contenedor"], f["ID Bulto"], f["Cantidad de bultos"],
                    f["Tara Contenedor"], f["Peso Bruto (MBV/VGM)"], f["Observacion"]);
                // Empty rows are skipped without being counted anywhere.
                if (fila.EstaVacia) continue;
                // The product match takes the first product whose code or description equals the
                // cell, ignoring case.
                var producto = fila.Producto is { } p
                    ? productos.FirstOrDefault(x => string.Equals(x.Code, p, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.Description, p, StringComparison.OrdinalIgnoreCase))
                    : null;
                var registroChofer = choferes.FirstOrDefault(r => string.Equals(r.Code, fila.Chofer, StringComparison.OrdinalIgnoreCase));
                var resultado = GalilPesadaMapeo.Mapear(fila, userId, producto?.Id, NombreChofer(registroChofer));
                if (resultado.Pesada is not { } pesada)
                {
                    reporte.FilasInvalidas.Add(new FilaInvalidaGalil(archivo, fila.NumeroFila, resultado.Error!));
                    continue;
                }
                if (!tickets.Add(pesada.TicketNumber!.Value))
                {
                    reporte.YaExistentes++;
                    continue;
                }
                db.Weighings.Add(pesada);
                reporte.Pesadas++;
            }
        }
    }

    /// <summary>The driver's Nombre and Apellido in the Chofer catalog; null without a record.</summary>
    private static string? NombreChofer(CatalogRecord? registro)
    {
        if (registro is null) return null;
        var valores = CustomValues.Parse(registro.CustomData);
        // For example, nombre "A" and apellido "B" give "A B". One missing part leaves the other
        // alone, and both missing give "".
        return string.Join(" ", new[] { "nombre", "apellido" }.Select(k => valores.GetValueOrDefault(k)).Where(v => !string.IsNullOrEmpty(v)));
    }
}
