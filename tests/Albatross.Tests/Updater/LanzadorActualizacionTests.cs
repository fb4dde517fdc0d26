using System.Diagnostics;
using System.IO.Compression;
using Albatross.App.Updates;
using Albatross.Logging;

namespace Albatross.Tests.Updater;

/// <summary>
/// LanzadorActualizacion as the main screen calls it once an update is downloaded. It starts
/// AlbatrossUpdater.exe, the helper's apphost under its Windows name; here that is the Linux apphost
/// the build puts beside the tests, copied under that name. The helper first waits for the calling
/// process to end, which here is the test run itself, so the test follows it up to that wait and
/// then ends it (its refusal of an unsigned package is in AlbatrossUpdaterTests).
/// It writes AlbatrossUpdater.exe beside the tests, which AlbatrossUpdaterTests copies: not in parallel.
/// </summary>
[Collection(nameof(AlbatrossUpdaterTests))]
public sealed class LanzadorActualizacionTests : IDisposable
{
    private readonly string _descargas = Directory.CreateTempSubdirectory("descargas-").FullName;
    private string UpdaterLog => Path.Combine(_descargas, "updater.log");

    public void Dispose()
    {
        if (Ayudante() is { } ayudante)
        {
            var copia = Path.GetDirectoryName(Argumentos(ayudante)[0])!;
            ayudante.Kill();
            ayudante.WaitForExit();
            Directory.Delete(copia, recursive: true);
        }
        Directory.Delete(_descargas, recursive: true);
    }

    [Fact]
    public void DownloadedZip_StartsTheHelperFromATemporaryCopy_WithTheSignedManifestToCheck()
    {
        if (!OperatingSystem.IsWindows())
            File.Copy(Path.Combine(AppContext.BaseDirectory, "AlbatrossUpdater"), Path.Combine(AppContext.BaseDirectory, "AlbatrossUpdater.exe"), overwrite: true);
        var zip = Path.Combine(_descargas, "pendiente.zip");
        using (var archivo = ZipFile.Open(zip, ZipArchiveMode.Create)) archivo.CreateEntry("version.txt");
        var log = new FileErrorLog(_descargas);

        Assert.True(LanzadorActualizacion.Lanzar(_descargas, log), string.Join("\n", log.ReadRecent(5).Select(e => e.Message + " " + e.Detail)));

        Assert.True(SpinWait.SpinUntil(() => File.Exists(UpdaterLog)
            && File.ReadAllText(UpdaterLog).Contains($"Esperando que termine el proceso {Environment.ProcessId}."), TimeSpan.FromSeconds(30)));
        var argumentos = Argumentos(Ayudante()!);
        Assert.StartsWith(Path.Combine(Path.GetTempPath(), "AlbatrossUpdater_"), argumentos[0]);
        var opciones = argumentos.Skip(1).Chunk(2).ToDictionary(p => p[0], p => p[1]);
        Assert.Equal(zip, opciones["--zip"]);
        Assert.Equal(Path.Combine(_descargas, "pendiente.manifiesto.json"), opciones["--manifiesto"]);
        Assert.Equal(AppContext.BaseDirectory, opciones["--destino"]);
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Albatross.exe"), opciones["--relanzar"]);
        Assert.True(File.Exists(zip));
    }

    [Fact]
    public void NothingDownloaded_StartsNothing_AndLogsWhy()
    {
        var log = new FileErrorLog(_descargas);

        Assert.False(LanzadorActualizacion.Lanzar(_descargas, log));

        Assert.Equal("No hay paquete descargado para instalar.", log.ReadRecent(5).Single().Message);
        Assert.False(File.Exists(UpdaterLog));
    }

    /// The helper started on this test's download folder, found by its command line.
    private Process? Ayudante() => Process.GetProcesses().FirstOrDefault(p => Argumentos(p).Contains(UpdaterLog));

    private static string[] Argumentos(Process p)
    {
        try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }
}
