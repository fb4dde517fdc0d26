using System.Text.Json;
using Albatross.App.Audit;
using Albatross.App.ViewModels;
using Albatross.Core.Audit;
using Albatross.Logging;

namespace Albatross.Tests.App;

public sealed class LogsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void ErrorLog_ReadsBackNewestFirst_FilteredAndCapped_AcrossDays()
    {
        var log = new FileErrorLog(_dir);
        // An entry from an earlier day, written as the log writes it.
        Directory.CreateDirectory(Path.Combine(_dir, "logs"));
        var ayer = new LogEntry(DateTimeOffset.Now.AddDays(-1), LogSeverity.Critical, "Inicio", "de ayer", null);
        File.WriteAllText(Path.Combine(_dir, "logs", $"errores-{DateTime.Now.AddDays(-1):yyyy-MM-dd}.jsonl"),
            JsonSerializer.Serialize(ayer, new JsonSerializerOptions { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } }) + "\n");

        log.Log(LogSeverity.Info, "Licencia", "informativo");
        log.LogException(LogSeverity.Error, "Actualizaciones", "falló", new InvalidOperationException("sin red"));
        log.Log(LogSeverity.Warning, "Auditoria", "aviso");

        var todas = log.ReadRecent(10);
        Assert.Equal(["aviso", "falló", "informativo", "de ayer"], todas.Select(e => e.Message));
        Assert.Contains("sin red", todas[1].Detail);
        Assert.Equal("Actualizaciones", todas[1].Source);

        Assert.Equal(["falló", "de ayer"], log.ReadRecent(10, LogSeverity.Error).Select(e => e.Message));
        Assert.Equal(["aviso", "falló"], log.ReadRecent(2).Select(e => e.Message));
    }

    [Fact]
    public void LogsScreen_ShowsTheEntriesOfTheChosenSeverity()
    {
        var log = new FileErrorLog(_dir);
        log.Log(LogSeverity.Info, "Pesaje", "conectado");
        log.Log(LogSeverity.Critical, "Pesaje", "se cerró");

        var vm = new LogsViewModel(log, _dir);
        Assert.Equal(2, vm.Entries.Count);

        vm.SeverityFilter = "Error";
        vm.RefreshCommand.Execute(null);
        Assert.Equal("se cerró", Assert.Single(vm.Entries).Message);
    }

    [Fact]
    public void AuditLog_AppendsTheEvent_AndDropsFilesPastTheKeptDays()
    {
        var carpeta = Path.Combine(_dir, "auditoria");
        Directory.CreateDirectory(carpeta);
        var vieja = Path.Combine(carpeta, $"auditoria-{DateTime.Now.AddDays(-40):yyyy-MM-dd}.jsonl");
        var reciente = Path.Combine(carpeta, $"auditoria-{DateTime.Now.AddDays(-10):yyyy-MM-dd}.jsonl");
        File.WriteAllText(vieja, "");
        File.WriteAllText(reciente, "");

        var userId = Guid.NewGuid();
        new AuditLog(_dir, userId, "Ana", maxDaysToKeep: 30).Registrar(AuditCategoria.Alta, "Creó el producto P1.");

        var linea = Assert.Single(File.ReadAllLines(Path.Combine(carpeta, $"auditoria-{DateTime.Now:yyyy-MM-dd}.jsonl")));
        var evento = JsonDocument.Parse(linea).RootElement;
        Assert.Equal("Alta", evento.GetProperty("Categoria").GetString());
        Assert.Equal("Ana", evento.GetProperty("UserName").GetString());
        Assert.Equal(userId, evento.GetProperty("UserId").GetGuid());
        Assert.Equal("Creó el producto P1.", evento.GetProperty("Descripcion").GetString());
        Assert.False(File.Exists(vieja));
        Assert.True(File.Exists(reciente));
    }
}
