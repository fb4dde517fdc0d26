using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Albatross.Core.Updates;

namespace Albatross.Tests.Updater;

/// <summary>
/// Runs AlbatrossUpdater as a process, from a temporary copy made the way LanzadorActualizacion
/// makes it, against folders made here.
/// </summary>
[Collection(nameof(AlbatrossUpdaterTests))]
public sealed class AlbatrossUpdaterTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary root, which Dispose deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("updater-test-").FullName;
    private string Destino => Path.Combine(_root, "app");
    private string Backup => Destino + ".bak";
    private string Log => Path.Combine(_root, "updater.log");

    public AlbatrossUpdaterTests()
    {
        Directory.CreateDirectory(Destino);
        File.WriteAllText(Path.Combine(Destino, "version.txt"), "1");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Zip_waits_for_the_app_then_replaces_the_install_and_keeps_the_old_one()
    {
        var zip = CrearZip(("version.txt", "2"), ("sub/nuevo.txt", "n"));
        // Stands for the running app. The updater gets its pid and must wait for it to exit before
        // replacing files.
        using var app = Process.Start("sleep", "2");

        var (codigo, log) = Ejecutar("--zip", zip, "--destino", Destino, "--pid", app.Id.ToString(), "--log", Log);

        Assert.True(app.HasExited);
        Assert.Equal(0, codigo);
        Assert.Equal("2", File.ReadAllText(Path.Combine(Destino, "version.txt")));
        Assert.True(File.Exists(Path.Combine(Destino, "sub", "nuevo.txt")));
        Assert.Equal("1", File.ReadAllText(Path.Combine(Backup, "version.txt")));
        Assert.Contains("Actualización aplicada.", log);
    }

    [Fact]
    public void Staged_folder_replaces_the_install_and_the_app_is_started_again()
    {
        var carpeta = Path.Combine(_root, "pendiente-nueva");
        Directory.CreateDirectory(carpeta);
        File.WriteAllText(Path.Combine(carpeta, "version.txt"), "2");
        var marca = Path.Combine(_root, "relanzada");
        var exe = Path.Combine(carpeta, "Albatross.exe");
        // The fake app is a shell script that writes the marker, so relaunching can be observed.
        // Off Windows it needs the execute bit.
        File.WriteAllText(exe, $"#!/bin/sh\necho ok > '{marca}'\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The relaunch path points into Destino because the staged folder has been moved there by
        // then.
        var (codigo, log) = Ejecutar("--carpeta", carpeta, "--destino", Destino,
            "--relanzar", Path.Combine(Destino, "Albatross.exe"), "--log", Log);

        Assert.Equal(0, codigo);
        Assert.Equal("2", File.ReadAllText(Path.Combine(Destino, "version.txt")));
        Assert.Equal("1", File.ReadAllText(Path.Combine(Backup, "version.txt")));
        // The staged folder is consumed by the move, not copied.
        Assert.False(Directory.Exists(carpeta));
        Assert.Contains("Se abrió", log);
        // The relaunched app runs independently of the updater, so the marker may appear only
        // after the updater has exited.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(marca), TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void Broken_zip_restores_the_old_install()
    {
        var zip = Path.Combine(_root, "pendiente.zip");
        File.WriteAllText(zip, "esto no es un zip");

        var (codigo, log) = Ejecutar("--zip", zip, "--destino", Destino, "--log", Log);

        // Exit code 1 with the old install back in place and a backup taken first.
        Assert.Equal(1, codigo);
        Assert.Equal("1", File.ReadAllText(Path.Combine(Destino, "version.txt")));
        Assert.Contains("Se restauró la versión anterior.", log);
    }

    [Fact]
    public void Install_that_cannot_be_moved_to_the_backup_is_left_in_place()
    {
        var zip = CrearZip(("version.txt", "2"));
        var carpeta = Directory.CreateDirectory(Path.Combine(_root, "pendiente-nueva")).FullName;
        // The backup's parent folder does not exist, so the install cannot be moved there.
        var backup = Path.Combine(_root, "no-existe", "app.bak");

        // Both the zip path and the folder path must report failure and leave version 1 untouched
        // when the backup move fails.
        Assert.False(AplicadorActualizacion.Aplicar(zip, Destino, backup).Ok);
        Assert.Equal("1", File.ReadAllText(Path.Combine(Destino, "version.txt")));
        Assert.False(AplicadorActualizacion.AplicarDesdeCarpeta(carpeta, Destino, backup).Ok);
        Assert.Equal("1", File.ReadAllText(Path.Combine(Destino, "version.txt")));
    }

    [Fact]
    public void Zip_whose_manifest_is_not_signed_by_the_vendor_is_not_installed()
    {
        var zip = CrearZip(("version.txt", "2"));
        var manifiesto = Path.Combine(_root, "pendiente.manifiesto.json");
        var datos = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "{\"version\":\"2.0.0\",\"canal\":\"estable\",\"publicada\":\"2026-01-01\",\"url\":\"http://x/\",\"sha256\":\"00\",\"tamanoBytes\":1,\"versionMinima\":null,\"notas\":null,\"obligatoria\":false}"));
        // The signature is well-formed but not made with the vendor key.
        File.WriteAllText(manifiesto, $"{{\"alg\":\"ES256\",\"datos\":\"{datos}\",\"firma\":\"{Convert.ToBase64String(new byte[64])}\"}}");

        var (codigo, log) = Ejecutar("--zip", zip, "--manifiesto", manifiesto, "--destino", Destino, "--log", Log);

        Assert.Equal(1, codigo);
        Assert.Equal("1", File.ReadAllText(Path.Combine(Destino, "version.txt")));
        // No backup exists, so the manifest is rejected before the install is touched.
        Assert.False(Directory.Exists(Backup));
        Assert.Contains("No se pudo instalar la actualización: El manifiesto no tiene una firma válida.", log);
    }

    private string CrearZip(params (string ruta, string texto)[] archivos)
    {
        var zip = Path.Combine(_root, "pendiente.zip");
        using var archivo = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (ruta, texto) in archivos)
            using (var w = new StreamWriter(archivo.CreateEntry(ruta).Open()))
                w.Write(texto);
        return zip;
    }

    /// Copies the helper as LanzadorActualizacion does and runs it to the end.
    private (int codigo, string log) Ejecutar(params string[] args)
    {
        var temp = Directory.CreateDirectory(Path.Combine(_root, "ayudante")).FullName;
        // Only the helper and the two libraries it loads are copied, so it runs apart from the
        // test output folder.
        foreach (var patron in new[] { "AlbatrossUpdater.*", "Albatross.Core.dll", "Albatross.Comm.dll" })
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, patron))
                File.Copy(f, Path.Combine(temp, Path.GetFileName(f)), overwrite: true);

        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, WorkingDirectory = temp, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(temp, "AlbatrossUpdater.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr is read to the end before waiting, so a full pipe cannot block the helper.
        var error = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60_000), "el ayudante no terminó");
        // Any stderr output fails the test, with that output as the message.
        Assert.True(error.Length == 0, error);
        return (p.ExitCode, File.ReadAllText(Log));
    }
}
