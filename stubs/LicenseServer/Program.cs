// Stand-in for the vendor's licence and update server, which cannot be had here. It answers the
// routes the weighing program calls (LicenseService, ServicioActualizaciones, EnviadorErrores) as a
// server that never grants: every activation is refused with no licence, the version check offers
// no update (it holds no signing key and signs nothing), and error reports are accepted, counted
// and appended to errores-recibidos.jsonl beside this program.
// Run: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:8766
// and put http://127.0.0.1:8766/ in servidor-licencias.txt in the program's settings folder.
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var archivoErrores = Path.Combine(AppContext.BaseDirectory, "errores-recibidos.jsonl");
var gate = new object();

// Minimal APIs read and write with the Web defaults (camelCase, case-insensitive), as the client does.
app.MapPost("/api/activar", (PedidoActivacion? pedido) =>
    string.IsNullOrWhiteSpace(pedido?.Codigo) || string.IsNullOrWhiteSpace(pedido.CodigoEquipo)
        ? Results.BadRequest(new RespuestaActivacion(null, "Falta el código de activación o el código de equipo."))
        : Results.Ok(new RespuestaActivacion(null,
            $"El código {pedido.Codigo} no está habilitado para el equipo {pedido.CodigoEquipo}. Activá sin internet con el archivo .lic.")));

// No update on any channel: 204, and no file index or file for any version.
app.MapGet("/api/version", () => Results.NoContent());
app.MapGet("/api/version/archivos/{version}", (string version) => Results.NotFound());
app.MapGet("/api/version/archivo/{version}", (string version, string? ruta) => Results.NotFound());

app.MapPost("/api/errores", (ReporteErrores? reporte) =>
{
    if (reporte?.Entradas is null) return Results.BadRequest();
    var linea = JsonSerializer.Serialize(new { recibido = DateTimeOffset.Now, reporte }, JsonSerializerOptions.Web);
    lock (gate) File.AppendAllText(archivoErrores, linea + Environment.NewLine);
    return Results.Ok(new RespuestaErrores(reporte.Entradas.Count));
});

app.Run();

record PedidoActivacion(string? Codigo, string? CodigoEquipo, string? Version);
record RespuestaActivacion(string? Licencia, string Mensaje);
record EntradaError(DateTimeOffset Timestamp, string? Severity, string? Source, string? Message, string? Detail);
record ReporteErrores(string? Equipo, string? Licencia, string? Version, List<EntradaError>? Entradas);
record RespuestaErrores(int Aceptadas);
