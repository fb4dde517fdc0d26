using Albatross.App.Licensing;
using Albatross.Core.Licensing;

namespace Albatross.Tests.App;

public sealed class LicenseServiceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "licencia-" + Guid.NewGuid().ToString("N"));
    private DateOnly _hoy = new(2030, 3, 1);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private sealed class Equipo : IMachineFingerprint
    {
        public string CodigoEquipo => "AAAA-BBBB-CCCC-DDDD";
        public string Diagnostico => "test";
    }

    // The service as PesajeStart builds it, but every trial slot lives in the settings folder and
    // the date comes from hoy.
    internal static LicenseService Servicio(string dir, Func<DateOnly> hoy)
    {
        var reloj = new ClockGuard([new FileTrialSlot(Path.Combine(dir, ".ls"))]);
        return new LicenseService(new Equipo(), dir, EmbeddedLicenseKey.PublicKeyBase64, hoy,
            trialTracker: new TrialTracker([new FileTrialSlot(Path.Combine(dir, ".st"))], hoy),
            clockGuard: reloj,
            moduleTrialService: new ModuleTrialService(dir, hoy, reloj,
                m => new TrialTracker([new FileTrialSlot(Path.Combine(dir, ".mt-" + m))], hoy)));
    }

    private LicenseService Servicio() => Servicio(_dir, () => _hoy);

    [Fact]
    public void Trial_GivesFullUseForItsDays_ThenDemo()
    {
        var primerDia = Servicio().Evaluar();
        Assert.Equal(LicenseStatus.Prueba, primerDia.Estado);
        Assert.Equal(LicenseService.DiasPrueba, primerDia.DiasRestantes);
        Assert.True(primerDia.FuncionCompleta);

        _hoy = _hoy.AddDays(LicenseService.DiasPrueba);
        var despues = Servicio().Evaluar();
        Assert.Equal(LicenseStatus.Demo, despues.Estado);
        Assert.False(despues.FuncionCompleta);
        Assert.False(Servicio().TieneAcceso(LicenseModules.StockRecetas));
    }

    [Fact]
    public void ModuleTrial_StartsOnce_AndIsRememberedAfterItEnds()
    {
        _hoy = _hoy.AddDays(-LicenseService.DiasPrueba - 1);
        Servicio().Evaluar();
        _hoy = _hoy.AddDays(LicenseService.DiasPrueba + 1);
        var servicio = Servicio();
        Assert.False(servicio.PruebaDeModuloIniciada(LicenseModules.StockRecetas));

        servicio.IniciarPruebaDeModulo(LicenseModules.StockRecetas);
        Assert.True(servicio.TieneAcceso(LicenseModules.StockRecetas));
        Assert.Equal(_hoy.AddDays(ModuleTrialService.DiasPrueba), servicio.FinDePruebaDeModulo(LicenseModules.StockRecetas));

        _hoy = _hoy.AddDays(ModuleTrialService.DiasPrueba + 1);
        servicio = Servicio();
        servicio.IniciarPruebaDeModulo(LicenseModules.StockRecetas); // a second start does not restart it
        Assert.False(servicio.TieneAcceso(LicenseModules.StockRecetas));
        Assert.True(servicio.PruebaDeModuloIniciada(LicenseModules.StockRecetas));
    }

    [Fact]
    public void LicenceFile_ThatIsNotValid_IsRefusedWithItsReason_AndNotInstalled()
    {
        Directory.CreateDirectory(_dir);
        var basura = Path.Combine(_dir, "basura.lic");
        File.WriteAllText(basura, "no es una licencia");
        var datos = new LicenseData("SOS-1", "AAAA-BBBB-CCCC-DDDD", "Cliente", "Planta", _hoy, null, [LicenseModules.Pesaje]);
        var firmaAjena = Path.Combine(_dir, "ajena.lic");
        File.WriteAllText(firmaAjena, LicenseFormat.WriteEnvelope(LicenseFormat.SerializePayload(datos), new byte[64]));

        var servicio = Servicio();
        Assert.Equal((false, "El archivo no es una licencia válida."), servicio.CargarDesdeArchivo(basura));
        Assert.Equal((false, "La firma de la licencia no es válida."), servicio.CargarDesdeArchivo(firmaAjena));
        Assert.False(File.Exists(Path.Combine(_dir, "licencia.lic")));
        Assert.Equal(LicenseStatus.Prueba, servicio.Evaluar().Estado);
    }
}
