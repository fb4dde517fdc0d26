using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Albatross.App.Licensing;
using Albatross.App.Telemetry;
using Albatross.App.Updates;
using Albatross.Core.Licensing;
using Albatross.Logging;

namespace Albatross.Tests.App;

/// <summary>
/// The licence service, the update search and the error sender against the running licence-server
/// stand-in (stubs/LicenseServer) on loopback, joined as PesajeStart joins them: the server's address
/// comes from servidor-licencias.txt in the settings folder.
/// </summary>
public sealed class LicenseServerTests : IClassFixture<LicenseServerTests.StandIn>, IDisposable
{
    private readonly StandIn _servidor;
    private readonly string _dir = Directory.CreateTempSubdirectory("licsrv-datos-").FullName;
    private readonly DateOnly _hoy = new(2030, 3, 1);

    public LicenseServerTests(StandIn servidor)
    {
        _servidor = servidor;
        File.WriteAllText(Path.Combine(_dir, "servidor-licencias.txt"), servidor.Url);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private LicenseService Licencia() => LicenseServiceTests.Servicio(_dir, () => _hoy);

    [Fact]
    public async Task OnlineActivation_WithAWellFormedCode_IsRefused_AndTheProgramStaysOnItsTrial()
    {
        var licencia = Licencia();

        var (ok, mensaje) = await licencia.ActivarOnlineAsync("alb 2345-6789-abcd");

        Assert.False(ok);
        Assert.Equal("El código ALB-2345-6789-ABCD no está habilitado para el equipo AAAA-BBBB-CCCC-DDDD. Activá sin internet con el archivo .lic.", mensaje);
        Assert.False(File.Exists(Path.Combine(_dir, "licencia.lic")));
        Assert.Equal(LicenseStatus.Prueba, licencia.Evaluar().Estado);
    }

    [Fact]
    public async Task UpdateSearch_AsksTheServer_AndFindsNoUpdate()
    {
        var licencia = Licencia();
        var actualizaciones = new ServicioActualizaciones(() => licencia.CodigoEquipo, () => licencia.UrlServidor(), _dir);

        Assert.Null(await actualizaciones.BuscarAsync());
        Assert.True(_servidor.Respondio("GET", "/api/version?canal=estable&", "- 204"));
    }

    [Fact]
    public async Task ErrorSender_SendsTheLogsErrorsOnce_WithoutTheDataFolder()
    {
        var log = new FileErrorLog(_dir);
        log.Log(LogSeverity.Error, "Pesaje", "No se pudo guardar la pesada");
        log.LogException(LogSeverity.Critical, "Impresion", "Fallo la impresion", new IOException("sin acceso a " + _dir));
        log.Log(LogSeverity.Info, "Pesaje", "Pantalla abierta");
        new ConfiguracionTelemetria(_dir).Guardar(true); // what "Registro de errores" does when turned on
        var licencia = Licencia();
        using var enviador = new EnviadorErrores(log, () => licencia.CodigoEquipo, () => licencia.UrlServidor(), _dir,
            habilitado: new ConfiguracionTelemetria(_dir).EnvioHabilitado);

        Assert.Equal(2, await enviador.EnviarPendientesAsync());
        Assert.Equal(0, await enviador.EnviarPendientesAsync());

        var reporte = _servidor.Reportes().Single();
        Assert.Equal("AAAA-BBBB-CCCC-DDDD", reporte.GetProperty("equipo").GetString());
        var entradas = reporte.GetProperty("entradas").EnumerateArray().ToDictionary(e => e.GetProperty("message").GetString()!);
        Assert.Equal(["Fallo la impresion", "No se pudo guardar la pesada"], entradas.Keys.Order());
        var detalle = entradas["Fallo la impresion"].GetProperty("detail").GetString()!;
        Assert.Contains("sin acceso a <datos>", detalle);
        Assert.DoesNotContain(_dir, detalle);
    }

    /// <summary>
    /// stubs/LicenseServer, run from a temporary copy of its build output (so its
    /// errores-recibidos.jsonl is this run's own) on 127.0.0.1 with a port the system picks.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly string _carpeta = Directory.CreateTempSubdirectory("licsrv-").FullName;
        private readonly Process _proceso;
        private readonly ConcurrentQueue<string> _salida = new();

        public StandIn()
        {
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "LicenseServer*"))
                File.Copy(f, Path.Combine(_carpeta, Path.GetFileName(f)));
            var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, WorkingDirectory = _carpeta, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(_carpeta, "LicenseServer.dll"));
            psi.ArgumentList.Add("--urls");
            psi.ArgumentList.Add("http://127.0.0.1:0");
            var escuchando = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _proceso = new Process { StartInfo = psi };
            _proceso.OutputDataReceived += (_, e) =>
            {
                if (e.Data is null) { escuchando.TrySetException(new InvalidOperationException("el servidor terminó")); return; }
                _salida.Enqueue(e.Data);
                if (e.Data.Contains("Now listening on: ")) escuchando.TrySetResult(e.Data[e.Data.IndexOf("http")..].Trim() + "/");
            };
            _proceso.Start();
            _proceso.BeginOutputReadLine();
            Url = escuchando.Task.WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
        }

        public string Url { get; }

        /// Whether the stand-in logged a finished request with all these parts.
        public bool Respondio(params string[] partes) => SpinWait.SpinUntil(() =>
            _salida.Any(l => l.Contains("Request finished") && partes.All(l.Contains)), TimeSpan.FromSeconds(10));

        /// The reports the stand-in appended to its file.
        public JsonElement[] Reportes() => File.ReadAllLines(Path.Combine(_carpeta, "errores-recibidos.jsonl"))
            .Select(l => JsonDocument.Parse(l).RootElement.GetProperty("reporte")).ToArray();

        public void Dispose()
        {
            _proceso.Kill();
            _proceso.WaitForExit();
            _proceso.Dispose();
            Directory.Delete(_carpeta, recursive: true);
        }
    }
}
