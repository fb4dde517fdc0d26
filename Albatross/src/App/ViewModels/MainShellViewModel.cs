/*
 * Acts as the main window's view model: it holds the current page, builds one navigation command
 * per screen, and keeps the serial port, the license lock and the update notice in step with that
 * page. The constructor evaluates the license, picks the first page by writing the backing field
 * directly, and starts the first port handover itself. After that, every change to CurrentPage
 * raises the page flags and chains a new handover onto PortHandover, so port release and reopen
 * run strictly in order. License changes flow through ReevaluarLicencia, which refreshes the
 * module flags and AppBloqueada before moving the page. Update search, download and install share
 * the _actDisponible field and a set of bound status properties.
 */
using System.Windows;

using Albatross.App.Audit;
using Albatross.App.Comm;
using Albatross.App.Licensing;
using Albatross.App.Mvvm;
using Albatross.App.Plantillas;
using Albatross.App.Updates;
using Albatross.Core.Audit;
using Albatross.Core.Licensing;
using Albatross.Core.Security;
using Albatross.Core.Users;
using Albatross.Data;
using Albatross.Logging;

using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels
{
	/// <summary>
	/// Owns one long-lived WeighingViewModel and disposes it in DisposeAsync. Most other pages are
	/// created fresh on each navigation.
	/// </summary>
	public sealed class MainShellViewModel : ObservableObject, System.IAsyncDisposable
	{
		/// <summary>
		/// A factory rather than a single context, so each page and each background task gets its
		/// own PesajeDbContext.
		/// </summary>
		private readonly System.Func<PesajeDbContext> _createDbContext;
		/// <summary>
		/// Used to bring results from Task.Run back to the UI thread before bound properties are
		/// touched.
		/// </summary>
		private readonly System.Action<System.Action> _invokeOnUiThread;
		private readonly string _settingsDirectory;
		private readonly IErrorLog _errorLog;
		private readonly AuditLog _audit;
		/// <summary>
		/// The only screen kept across navigation besides the license page. It owns the serial
		/// port, which HandOverPortAsync releases and reopens instead of disposing.
		/// </summary>
		private readonly WeighingViewModel _weighingViewModel;
		/// <summary>
		/// Read from the license in the constructor and again in ReevaluarLicencia. The weighing
		/// page receives these values once, at construction.
		/// </summary>
		private bool _tieneModuloStock;
		private bool _tieneModuloRecetas;

		/// <summary>
		/// The constructor writes this field directly, so the setter's flag raising and port
		/// handover don't run for the initial page.
		/// </summary>
		private object? _currentPage;
		private readonly LicenseService _license;
		private readonly LicenseViewModel _licenseVm;
		private readonly ServicioActualizaciones _updates;
		/// <summary>
		/// Null until MostrarActualizacion runs. DescargarActualizacionAsync does nothing while it
		/// is null.
		/// </summary>
		private ActualizacionDisponible? _actDisponible;
		/// <summary>
		/// Makes IniciarBusquedaDeActualizaciones a one-shot per shell instance.
		/// </summary>
		private bool _busquedaActualizacionesIniciada;
		private bool _appBloqueada;

		/// <summary>
		/// A null errorLog falls back to NullErrorLog.Instance. A null licenseService makes the
		/// shell build its own LicenseService from the machine fingerprint and the settings
		/// directory.
		/// </summary>
		public MainShellViewModel(User user, Profile profile, System.Func<PesajeDbContext> createDbContext, System.Action<System.Action> invokeOnUiThread, string settingsDirectory, IErrorLog? errorLog = null, IndicatorConnectionService? connectionService = null, LicenseService? licenseService = null)
		{
			User = user;
			Profile = profile;
			_createDbContext = createDbContext;
			_invokeOnUiThread = invokeOnUiThread;
			_settingsDirectory = settingsDirectory;
			_errorLog = errorLog ?? NullErrorLog.Instance;
			_audit = new AuditLog(settingsDirectory, user.Id, user.DisplayName, _errorLog, 365);
			// Writes a login entry to the audit log each time a shell is constructed.
			_audit.Registrar(AuditCategoria.Ingreso, "Inició sesión.");
			_license = licenseService ?? new LicenseService(new WmiMachineFingerprint(), settingsDirectory, null, null, _errorLog, 60);
			_tieneModuloStock = _license.TieneAcceso("stock");
			_tieneModuloRecetas = _license.TieneAcceso("stock-recetas");
			_licenseVm = new LicenseViewModel(_license);
			// A license loaded from the license page triggers the same re-evaluation as an unlock
			// from a locked module screen.
			_licenseVm.LicenciaCambiada += (_, _) => this.ReevaluarLicencia();
			// Passes lambdas, so each search reads the current equipment code and server URL
			// rather than values copied here.
			_updates = new ServicioActualizaciones(() => _license.CodigoEquipo, () => _license.UrlServidor(), settingsDirectory, null, null, _errorLog);
			// Enabled only while a notice is shown, nothing is downloading and no download is
			// ready. The update can therefore be downloaded at most once per notice.
			ActualizarCommand = new AsyncRelayCommand(DescargarActualizacionAsync, () => this.HayActualizacion && !this.DescargandoActualizacion && !this.ListaParaInstalar);
			MasTardeCommand = new RelayCommand(OcultarAvisoActualizacion, () => !this.DescargandoActualizacion);
			InstalarCommand = new RelayCommand(InstalarActualizacion, () => this.ListaParaInstalar);
			BuscarActualizacionAhoraCommand = new AsyncRelayCommand(BuscarActualizacionAhoraAsync, () => !this.BuscandoActualizacion && !this.DescargandoActualizacion);
			// The module flags are passed by value, so a later license change does not reach this
			// instance through these arguments.
			this._weighingViewModel = new WeighingViewModel(user, profile, createDbContext, invokeOnUiThread, settingsDirectory, connectionService, this._errorLog, tieneModuloStock: _tieneModuloStock, tieneModuloRecetas: _tieneModuloRecetas);
			// Asking to capture a vehicle's tare goes through the CurrentPage setter, so the port
			// is released before the vehicles page opens. The task from AbrirParaPatenteAsync is
			// discarded and not awaited here.
			this._weighingViewModel.SolicitaCapturarTaraDeVehiculo += (_, patente) =>
			{
				VehiculosViewModel vm = new VehiculosViewModel(user, profile, createDbContext, audit: _audit);
				CurrentPage = vm;
				_ = vm.AbrirParaPatenteAsync(patente);
			};
			// Si la licencia no habilita la función completa, se arranca en la pantalla de licencia.
			_appBloqueada = !_license.Evaluar().FuncionCompleta;
			// When locked, PortHandover is already complete and the weighing page never opens the
			// port until the app is unlocked.
			if (_appBloqueada)
			{
				_currentPage = _licenseVm;
				PortHandover = System.Threading.Tasks.Task.CompletedTask;
			}
			else
			{
				_currentPage = _weighingViewModel;
				// El puerto se abre mediante la transferencia disparada al mostrar la pantalla,
				// no en el constructor, para que al cambiar de pantalla no haya conflicto.
				PortHandover = HandOverPortAsync(System.Threading.Tasks.Task.CompletedTask, new object(), _weighingViewModel);
			}
			// Each command's CanExecute combines PuedeNavegar with a profile permission, so a
			// locked app disables every entry except the license page.
			ShowWeighingCommand = new RelayCommand(
				() => CurrentPage = _weighingViewModel,
				() => PuedeNavegar
			);

			// Passing a new ProductsViewModel each time means returning to a page yields a fresh
			// instance. The old one is disposed by the handover if it implements IAsyncDisposable.
			ShowProductsCommand = new RelayCommand(
				() => CurrentPage = new ProductsViewModel(Profile, _createDbContext, recetasEnabled: _tieneModuloRecetas, stockEnabled: _tieneModuloStock, audit: _audit),
				() => PuedeNavegar && CanSeeProducts
			);

			ShowClientsAndCarriersCommand = new RelayCommand(
				() => CurrentPage = new ClientsAndCarriersViewModel(Profile, _createDbContext, audit: _audit),
				() => PuedeNavegar && CanSeeClientsAndCarriers
			);

			ShowUsersCommand = new RelayCommand(
				() => CurrentPage = new UsersAndProfilesViewModel(_createDbContext),
				() => PuedeNavegar && CanSeeUsers
			);

			ShowReportsCommand = new RelayCommand(
				() => CurrentPage = new ReportsViewModel(Profile, _createDbContext, _settingsDirectory, user: User, audit: _audit),
				() => PuedeNavegar && CanSeeReports
			);

			ShowStockCommand = new RelayCommand(
				() =>
				{
					// _tieneModuloStock is read when the command runs, not when it was built, so
					// after an unlock the same menu entry opens the real stock page.
					CurrentPage = _tieneModuloStock
						? new StockViewModel(Profile, _createDbContext, _settingsDirectory, audit: _audit)
						: this.CrearPantallaBloqueada("stock", "Stock", "Controlá el stock a granel por depósito: ingresos, egresos y saldo por producto y por dueño.",
							() => CurrentPage = new StockViewModel(Profile, _createDbContext, _settingsDirectory, audit: _audit));
				},
				() => PuedeNavegar && CanSeeStock
			);

			ShowDepositosCommand = new RelayCommand(
				() =>
				{
					CurrentPage = _tieneModuloStock
						? new DepositosViewModel(Profile, _createDbContext)
						: this.CrearPantallaBloqueada("stock", "Depósitos", "Dado de alta y administrá los depósitos donde se guarda el stock a granel.",
							() => CurrentPage = new DepositosViewModel(Profile, _createDbContext));
				},
				() => PuedeNavegar && CanSeeDepositos
			);

			ShowLogsCommand = new RelayCommand(
				() => CurrentPage = new LogsViewModel(_errorLog, _settingsDirectory),
				() => PuedeNavegar && CanSeeLogs
			);

			ShowConnectionSetupCommand = new RelayCommand(
				() => CurrentPage = new ConnectionSetupViewModel(_settingsDirectory, _invokeOnUiThread),
				() => PuedeNavegar && CanConfigureConnection
			);

			ShowCatalogosHubCommand = new RelayCommand(
				() => CurrentPage = new CatalogosHubViewModel(Profile, _createDbContext),
				() => PuedeNavegar && CanManageCatalogs
			);

			ShowTicketsEImpresionCommand = new RelayCommand(
				() => CurrentPage = new TicketsEImpresionHubViewModel(Profile, _createDbContext, _settingsDirectory),
				() => PuedeNavegar && CanConfigurePrinter
			);

			ShowCompanyInfoCommand = new RelayCommand(
				() => CurrentPage = new CompanyInfoViewModel(_settingsDirectory, _audit),
				() => PuedeNavegar && CanConfigureCompanyInfo
			);

			ShowCamposPesadaCommand = new RelayCommand(
				() => CurrentPage = new CamposPesadaViewModel(_settingsDirectory, Profile, _audit),
				() => PuedeNavegar && CanConfigurarCamposPesada
			);

			ShowImportGalilCommand = new RelayCommand(
				() => CurrentPage = new ImportarGalilViewModel(Profile, User.Id, _createDbContext),
				() => PuedeNavegar && CanImportarGalil
			);

			ShowAplicarPlantillaCommand = new RelayCommand(
				() => CurrentPage = new AplicarPlantillaViewModel(Profile, _createDbContext, _settingsDirectory),
				() => PuedeNavegar && CanAplicarPlantillas
			);

			// This is the only command with no CanExecute, so it stays usable while AppBloqueada
			// is true.
			ShowLicenseCommand = new RelayCommand(() => CurrentPage = _licenseVm);

			// The hub receives the shell itself, presumably to reach its commands and permission
			// flags.
			ShowConfiguracionHubCommand = new RelayCommand(
				() => CurrentPage = new ConfiguracionHubViewModel(this),
				() => PuedeNavegar
			);

			ShowVehiculosCommand = new RelayCommand(
				() => CurrentPage = new VehiculosViewModel(User, Profile, _createDbContext, audit: _audit),
				() => PuedeNavegar && CanManageVehiculos
			);
		}

		/// <summary>
		/// Builds the lock screen for a module that is missing from the license. On Desbloqueado it
		/// first re-evaluates the license so that flags and menu labels are current, then runs
		/// irAModuloReal to open the real page.
		/// </summary>
		private ModuloBloqueadoViewModel CrearPantallaBloqueada(string modulo, string titulo, string descripcion, System.Action irAModuloReal)
		{
			ModuloBloqueadoViewModel pantalla = new ModuloBloqueadoViewModel(modulo, titulo, descripcion, _license);
			pantalla.Desbloqueado += (_, _) =>
			{
				this.ReevaluarLicencia();
				irAModuloReal();
			};
			return pantalla;
		}

		/// <summary>
		/// Module flags are refreshed before AppBloqueada changes. A locked result always forces
		/// the license page. An unlock of an app that was locked leaves the license page for
		/// Pesaje; otherwise the current page stays, so a refused license file shows its message.
		/// </summary>
		private void ReevaluarLicencia()
		{
			// Captured before Evaluar so the unlock branch can tell a transition from locked to
			// unlocked apart from a refresh that was already unlocked.
			bool estabaBloqueada = AppBloqueada;
			LicenseState resultado = _license.Evaluar();
			this._tieneModuloStock = _license.TieneAcceso("stock");
			this._tieneModuloRecetas = _license.TieneAcceso("stock-recetas");
			// StockBloqueado and both menu labels are computed from _tieneModuloStock, so they
			// must be raised by hand after it changes.
			this.OnPropertyChanged(nameof(StockBloqueado));
			this.OnPropertyChanged(nameof(StockMenuLabel));
			this.OnPropertyChanged(nameof(DepositosMenuLabel));
			// Assigning through the setter raises PuedeNavegar only when the value actually
			// changes.
			AppBloqueada = !resultado.FuncionCompleta;
			if (AppBloqueada)
			{
				this.CurrentPage = _licenseVm;
			}
			else if (estabaBloqueada && this.CurrentPage == _licenseVm)
			{
				// Se destrabó la app: pasamos a la pantalla principal de pesaje.
				this.CurrentPage = _weighingViewModel;
			}
		}

		/// <summary>
		/// Al abrir la ventana busca, en segundo plano, si hay una versión nueva. Si
		/// la encuentra, muestra el aviso de actualización.
		/// </summary>
		public void IniciarBusquedaDeActualizaciones()
		{
			if (this._busquedaActualizacionesIniciada)
			{
				return;
			}

			this._busquedaActualizacionesIniciada = true;
			// Reads the helper's log synchronously on the calling thread before the background
			// search starts.
			this.RevisarResultadoDelAyudante();
			// The search runs off the UI thread. MostrarActualizacion is marshalled back because
			// it sets bound properties and raises CanExecuteChanged. A failure is only logged as a
			// warning, and the user sees nothing.
			_ = System.Threading.Tasks.Task.Run(async () =>
			{
				try
				{
					ActualizacionDisponible? act = await _updates.BuscarAsync();
					if (act != null)
					{
						_invokeOnUiThread(() => MostrarActualizacion(act));
					}
				}
				catch (System.Exception ex)
				{
					_errorLog.LogException(LogSeverity.Warning, "Actualizaciones", "Falló la búsqueda de actualizaciones", ex);
				}
			});
		}

		/// <summary>
		/// Aplica en segundo plano la plantilla parametrizada de la licencia activa.
		/// </summary>
		public void IniciarAplicacionPlantillaDeLicencia()
		{
			// A fire-and-forget task with its own context, disposed by await using. Errors are
			// logged as warnings and never reach the caller.
			_ = System.Threading.Tasks.Task.Run(async () =>
			{
				try
				{
					await using PesajeDbContext db = _createDbContext();
					await ProvisioningPlantilla.AplicarDeLicenciaAsync(db, _settingsDirectory, _license.Evaluar());
				}
				catch (System.Exception ex)
				{
					_errorLog.LogException(LogSeverity.Warning, "Plantillas", "Falló el provisioning por licencia", ex);
				}
			});
		}

		public string VersionApp
		{
			get
			{
				System.Version? v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
				return v == null ? "" : $"v{v.Major}.{v.Minor}.{v.Build}";
			}
		}

		private bool _hayActualizacion;
		public bool HayActualizacion
		{
			get => _hayActualizacion;
			private set => this.SetProperty(ref _hayActualizacion, value);
		}

		private string _textoActualizacion = "";
		public string TextoActualizacion
		{
			get => _textoActualizacion;
			private set => this.SetProperty(ref _textoActualizacion, value);
		}

		private string _notasActualizacion = "";
		public string NotasActualizacion
		{
			get => _notasActualizacion;
			private set => this.SetProperty(ref _notasActualizacion, value);
		}

		private bool _actualizacionObligatoria;
		public bool ActualizacionObligatoria
		{
			get => _actualizacionObligatoria;
			private set => this.SetProperty(ref _actualizacionObligatoria, value);
		}

		private bool _descargandoActualizacion;
		public bool DescargandoActualizacion
		{
			get => _descargandoActualizacion;
			private set => this.SetProperty(ref _descargandoActualizacion, value);
		}

		private string _estadoActualizacion = "";
		public string EstadoActualizacion
		{
			get => _estadoActualizacion;
			private set => this.SetProperty(ref _estadoActualizacion, value);
		}

		private bool _listaParaInstalar;
		public bool ListaParaInstalar
		{
			get => _listaParaInstalar;
			private set => this.SetProperty(ref _listaParaInstalar, value);
		}

		/// <summary>
		/// Typed as AsyncRelayCommand rather than ICommand so that RaiseCanExecuteChanged can be
		/// called after state changes.
		/// </summary>
		public AsyncRelayCommand ActualizarCommand { get; private set; }
		public System.Windows.Input.ICommand MasTardeCommand { get; private set; }
		public System.Windows.Input.ICommand InstalarCommand { get; private set; }
		public string CodigoEquipo => _license.CodigoEquipo;
		/// <summary>
		/// Calls Evaluar on every read, so RefrescarAcercaDe is enough to show a new license state.
		/// </summary>
		public string EstadoLicenciaTexto => _license.Evaluar().Mensaje;

		private bool _buscandoActualizacion;
		public bool BuscandoActualizacion
		{
			get => _buscandoActualizacion;
			private set => this.SetProperty(ref _buscandoActualizacion, value);
		}

		private string _resultadoBusquedaManual = "";
		public string ResultadoBusquedaManual
		{
			get => _resultadoBusquedaManual;
			private set => this.SetProperty(ref _resultadoBusquedaManual, value);
		}

		public AsyncRelayCommand BuscarActualizacionAhoraCommand { get; private set; }

		/// <summary>
		/// Hace una búsqueda de actualización bajo demanda, mostrando el resultado en
		/// pantalla.
		/// </summary>
		private async System.Threading.Tasks.Task BuscarActualizacionAhoraAsync()
		{
			// Disables its own button at once. The finally block turns it back on even when the
			// search throws.
			BuscandoActualizacion = true;
			BuscarActualizacionAhoraCommand.RaiseCanExecuteChanged();
			ResultadoBusquedaManual = "Buscando…";
			try
			{
				ActualizacionDisponible? act = await _updates.BuscarAsync();
				if (act != null)
				{
					// A manual search also shows the notice again after "Más tarde" hid it,
					// because MostrarActualizacion sets HayActualizacion to true.
					MostrarActualizacion(act);
					ResultadoBusquedaManual = $"Hay una actualización disponible: v{act.Manifiesto.Version}. Tocá \"Actualizar\" para descargarla.";
				}
				else
				{
					// With no update found, this reports the current version, for example "Estás
					// en la última versión (v2.5.1)."
					ResultadoBusquedaManual = $"Estás en la última versión ({VersionApp}).";
				}
			}
			catch (System.Exception ex)
			{
				_errorLog.LogException(LogSeverity.Warning, "Actualizaciones", "Falló el chequeo manual de actualizaciones", ex);
				ResultadoBusquedaManual = "No se pudo verificar ahora. Probá de nuevo en un rato.";
			}
			finally
			{
				BuscandoActualizacion = false;
				BuscarActualizacionAhoraCommand.RaiseCanExecuteChanged();
			}
		}

		/// <summary>
		/// Called from both the automatic and the manual search. Text, notes and the mandatory flag
		/// are set before HayActualizacion, so the notice appears already filled. The status line
		/// is cleared.
		/// </summary>
		private void MostrarActualizacion(ActualizacionDisponible act)
		{
			_actDisponible = act;
			TextoActualizacion = $"Hay una actualización: v{act.Manifiesto.Version}";
			NotasActualizacion = act.Manifiesto.Notas;
			ActualizacionObligatoria = act.Obligatoria;
			EstadoActualizacion = "";
			HayActualizacion = true;
			ActualizarCommand.RaiseCanExecuteChanged();
		}

		/// <summary>
		/// Descarga la actualización de forma asincrónica: no se cierra la app.
		/// Cuando termina, pasa a "Instalar y reiniciar".
		/// </summary>
		private async System.Threading.Tasks.Task DescargarActualizacionAsync()
		{
			if (_actDisponible == null)
			{
				return;
			}

			DescargandoActualizacion = true;
			EstadoActualizacion = "Descargando la actualización…";
			ActualizarCommand.RaiseCanExecuteChanged();
			try
			{
				(bool listo, _, string mensaje) = await _updates.DescargarAsync(_actDisponible);
				EstadoActualizacion = listo
					? $"{mensaje} Tocá \"Instalar y reiniciar\" cuando puedas cerrar la app."
					: mensaje;
				// Only a successful download turns on InstalarCommand and turns off
				// ActualizarCommand.
				ListaParaInstalar = listo;
			}
			finally
			{
				DescargandoActualizacion = false;
				ActualizarCommand.RaiseCanExecuteChanged();
				// Asks WPF's CommandManager to re-query, so commands that rely on RequerySuggested
				// pick up the new DescargandoActualizacion and ListaParaInstalar values.
				System.Windows.Input.CommandManager.InvalidateRequerySuggested();
			}
		}

		/// <summary>
		/// Instala la actualización ya descargada: lanza el ayudante y cierra la app.
		/// </summary>
		private void InstalarActualizacion()
		{
			EstadoActualizacion = "Instalando… la app se va a cerrar y volver a abrir sola.";
			// The app shuts down only if the helper launched. Otherwise it stays open and shows an
			// error status.
			if (LanzadorActualizacion.Lanzar(_updates.CarpetaDescargas, _errorLog))
			{
				System.Windows.Application.Current?.Shutdown();
			}
			else
			{
				EstadoActualizacion = "No se pudo iniciar la instalación. Mirá el registro de errores.";
			}
		}

		private void OcultarAvisoActualizacion()
		{
			// Hides the notice only. _actDisponible and ListaParaInstalar keep their values.
			HayActualizacion = false;
		}

		/// <summary>
		/// El ayudante deja un archivo updater.log; lo leemos al abrir la app y lo
		/// logueamos como error si la actualización anterior falló.
		/// </summary>
		private void RevisarResultadoDelAyudante()
		{
			try
			{
				// The file lives in the same downloads folder that InstalarActualizacion hands to
				// the helper.
				string log = System.IO.Path.Combine(_updates.CarpetaDescargas, "updater.log");
				if (System.IO.File.Exists(log))
				{
					string texto = System.IO.File.ReadAllText(log).Trim();
					if (texto.Length > 0)
					{
						// Text containing "No se pudo", in any letter case, is logged as Error,
						// and any other text as Info. An empty file is deleted without a log
						// entry.
						bool fallo = texto.Contains("No se pudo", System.StringComparison.OrdinalIgnoreCase);
						_errorLog.Log(fallo ? LogSeverity.Error : LogSeverity.Info, "Actualizaciones", $"Resultado de la actualización: {texto}");
					}
					// Deleted after reading, so each helper result is reported once.
					System.IO.File.Delete(log);
				}
			}
			catch (System.IO.IOException)
			{
			}
			catch (System.UnauthorizedAccessException)
			{
			}
		}


		public User User { get; }

		public Profile Profile { get; }

		public bool CanSeeProducts => this.Profile.HasPermission(PermissionCatalog.VerProductos);

		/// <summary>
		/// Either permission is enough to open the page.
		/// </summary>
		public bool CanSeeClientsAndCarriers =>
			this.Profile.HasPermission(PermissionCatalog.VerClientes)
			|| this.Profile.HasPermission(PermissionCatalog.VerTransportistas);

		public bool CanSeeUsers => this.Profile.HasPermission(PermissionCatalog.AdministrarUsuarios);

		/// <summary>
		/// A profile that can only export still reaches the reports page.
		/// </summary>
		public bool CanSeeReports =>
			this.Profile.HasPermission(PermissionCatalog.VerReportes)
			|| this.Profile.HasPermission(PermissionCatalog.ExportarReportes);

		public bool CanSeeStock => this.Profile.HasPermission(PermissionCatalog.VerStock);

		public bool CanSeeDepositos => this.Profile.HasPermission(PermissionCatalog.EditarDepositos);

		/// <summary>
		/// El stock y los depósitos se activan por licencia: mientras el módulo esté
		/// apagado en la licencia activa, los accesos al menú siguen visibles y al
		/// tocarlos se abre la pantalla de bloqueo.
		/// </summary>
		public bool StockBloqueado => !_tieneModuloStock;
		public string StockMenuLabel => StockBloqueado ? "Stock 🔒" : "Stock";
		public string DepositosMenuLabel => StockBloqueado ? "Depósitos 🔒" : "Depósitos";

		/// <summary>
		/// All settings-type screens share the EditarConfiguracion permission.
		/// </summary>
		public bool CanSeeLogs => this.Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

		public bool CanConfigureConnection => this.Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

		public bool CanConfigurePrinter => this.Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

		public bool CanManageCustomFields => this.Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

		public bool CanManageCatalogs => this.Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

		public bool CanLoadCatalogRecords => this.Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

		public bool CanManageTicketTemplates => this.Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

		public bool CanConfigureCompanyInfo => this.Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

		public bool CanConfigurarCamposPesada => this.Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

		public bool CanAplicarPlantillas => this.Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

		public bool CanImportarGalil => this.Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

		/// <summary>
		/// Vehicles are gated by the weighing permission, not a configuration one.
		/// </summary>
		public bool CanManageVehiculos => this.Profile.HasPermission(PermissionCatalog.RegistrarPesadas);

		/// <summary>
		/// Private setter, so navigation happens only through the commands, the license logic and
		/// the tare request.
		/// </summary>
		public object? CurrentPage
		{
			get => _currentPage;
			private set
			{
				// SetProperty compares with Equals. This reference check keeps a repeated
				// navigation to the same instance from chaining a redundant port handover.
				if (ReferenceEquals(_currentPage, value))
				{
					return;
				}

				// Kept before the assignment so the handover knows which page to release or
				// dispose.
				object? anterior = _currentPage;
				this.SetProperty(ref _currentPage, value);
				this.RaisePageFlags();
				// Chains onto the previous handover. For example, weighing → products → weighing
				// releases the port and then reopens it, never both at once.
				PortHandover = HandOverPortAsync(PortHandover, anterior, value);
			}
		}

		// Serializa los pases del puerto serie entre pantallas (task encadenada).
		public System.Threading.Tasks.Task PortHandover { get; private set; } = System.Threading.Tasks.Task.CompletedTask;

		/// <summary>
		/// Mueve el puerto serie entre pantallas sin que se crucen. Al salir de la
		/// pantalla de pesaje se libera el puerto y al entrar se reabre. Así nunca
		/// quedan dos instancias intentando abrir el mismo puerto en paralelo.
		/// </summary>
		private async System.Threading.Tasks.Task HandOverPortAsync(System.Threading.Tasks.Task pending, object? previous, object? next)
		{
			// Awaited outside the try. Each chained task comes from this method, whose body
			// catches everything, and the chain starts from a completed task, so the wait does not
			// throw.
			await pending;
			try
			{
				// The weighing page is released rather than disposed because the same instance is
				// shown again later. Other pages are disposed when they implement
				// IAsyncDisposable.
				if (ReferenceEquals(previous, _weighingViewModel))
				{
					await _weighingViewModel.ReleasePortAsync();
				}
				else if (previous is System.IAsyncDisposable disposablePrevious)
				{
					await disposablePrevious.DisposeAsync();
				}

				// The port is reopened only when the weighing page is the destination.
				if (ReferenceEquals(next, _weighingViewModel))
				{
					await _weighingViewModel.AutoConnectAsync();
				}
			}
			catch (System.Exception ex)
			{
				_errorLog.LogException(LogSeverity.Error, "Navegacion.Puerto", "Error al pasar el puerto serie entre pantallas", ex);
			}
		}

		/// <summary>
		/// Each flag is derived from the type of CurrentPage. RaisePageFlags announces them all
		/// after every navigation.
		/// </summary>
		public bool IsWeighingPage => CurrentPage is WeighingViewModel;

		public bool IsProductsPage => CurrentPage is ProductsViewModel;

		public bool IsClientsAndCarriersPage => CurrentPage is ClientsAndCarriersViewModel;

		public bool IsUsersPage => CurrentPage is UsersAndProfilesViewModel;

		public bool IsReportsPage => CurrentPage is ReportsViewModel;

		public bool IsStockPage => CurrentPage is StockViewModel;

		public bool IsDepositosPage => CurrentPage is DepositosViewModel;

		public bool IsConnectionPage => CurrentPage is ConnectionSetupViewModel;

		public bool IsLogsPage => CurrentPage is LogsViewModel;

		public bool IsCatalogosHubPage => CurrentPage is CatalogosHubViewModel;

		public bool IsTicketsPage => CurrentPage is TicketsEImpresionHubViewModel;

		public bool IsCompanyInfoPage => CurrentPage is CompanyInfoViewModel;

		public bool IsCamposPesadaPage => CurrentPage is CamposPesadaViewModel;

		public bool IsAplicarPlantillaPage => CurrentPage is AplicarPlantillaViewModel;
		public bool IsImportGalilPage => CurrentPage is ImportarGalilViewModel;

		public bool IsLicensePage => CurrentPage is LicenseViewModel;

		public bool IsConfiguracionHubPage => CurrentPage is ConfiguracionHubViewModel;

		public bool IsVehiculosPage => CurrentPage is VehiculosViewModel;

		public System.Windows.Input.ICommand ShowWeighingCommand { get; }

		public System.Windows.Input.ICommand ShowProductsCommand { get; }

		public System.Windows.Input.ICommand ShowClientsAndCarriersCommand { get; }

		public System.Windows.Input.ICommand ShowUsersCommand { get; }

		public System.Windows.Input.ICommand ShowReportsCommand { get; }

		public System.Windows.Input.ICommand ShowStockCommand { get; }

		public System.Windows.Input.ICommand ShowDepositosCommand { get; }

		public System.Windows.Input.ICommand ShowLogsCommand { get; }

		public System.Windows.Input.ICommand ShowConnectionSetupCommand { get; }

		public System.Windows.Input.ICommand ShowCatalogosHubCommand { get; }

		public System.Windows.Input.ICommand ShowTicketsEImpresionCommand { get; }

		public System.Windows.Input.ICommand ShowCompanyInfoCommand { get; }

		public System.Windows.Input.ICommand ShowCamposPesadaCommand { get; }

		public System.Windows.Input.ICommand ShowImportGalilCommand { get; }

		public System.Windows.Input.ICommand ShowAplicarPlantillaCommand { get; }

		/// <summary>
		/// Lleva a la pantalla de licencia. Es lo único que se puede usar si la
		/// licencia no está vigente.
		/// </summary>
		public System.Windows.Input.ICommand ShowLicenseCommand { get; }

		public System.Windows.Input.ICommand ShowConfiguracionHubCommand { get; }

		public System.Windows.Input.ICommand ShowVehiculosCommand { get; }

		/// <summary>
		/// `true` cuando la licencia no habilita la función completa. El shell navega
		/// a la pantalla de licencia y desactiva la navegación.
		/// </summary>
		public bool AppBloqueada
		{
			get => this._appBloqueada;
			private set
			{
				// SetProperty returns true only on a real change, which limits when PuedeNavegar
				// is raised.
				if (this.SetProperty(ref _appBloqueada, value))
				{
					this.OnPropertyChanged(nameof(PuedeNavegar));
				}
			}
		}

		/// <summary>
		/// Every navigation CanExecute except the license page's depends on this value.
		/// </summary>
		public bool PuedeNavegar => !AppBloqueada;

		/// <summary>
		/// Refresca lo que muestra la pantalla "Acerca de": versión, código de equipo y licencia.
		/// </summary>
		public void RefrescarAcercaDe()
		{
			// These are computed properties with no setter events, so the "Acerca de" screen only
			// updates when this is called.
			this.OnPropertyChanged(nameof(VersionApp));
			this.OnPropertyChanged(nameof(CodigoEquipo));
			this.OnPropertyChanged(nameof(EstadoLicenciaTexto));
		}

		/// <summary>
		/// Raises every name in PageFlags, so a new Is…Page property must also be added there or
		/// its binding won't update.
		/// </summary>
		private void RaisePageFlags()
		{
			foreach (string flag in PageFlags)
			{
				this.OnPropertyChanged(flag);
			}
		}

		/// <summary>
		/// Disposes only the shell-owned weighing page.
		/// </summary>
		public async System.Threading.Tasks.ValueTask DisposeAsync()
		{
			await _weighingViewModel.DisposeAsync();
		}

		/// <summary>
		/// Lists the page-flag property names raised together after each page change.
		/// </summary>
		private static readonly string[] PageFlags =
		{
			nameof(IsWeighingPage),
			nameof(IsProductsPage),
			nameof(IsClientsAndCarriersPage),
			nameof(IsUsersPage),
			nameof(IsReportsPage),
			nameof(IsStockPage),
			nameof(IsDepositosPage),
			nameof(IsConnectionPage),
			nameof(IsLogsPage),
			nameof(IsCatalogosHubPage),
			nameof(IsTicketsPage),
			nameof(IsCompanyInfoPage),
			nameof(IsCamposPesadaPage),
			nameof(IsImportGalilPage),
			nameof(IsAplicarPlantillaPage),
			nameof(IsLicensePage),
			nameof(IsConfiguracionHubPage),
			nameof(IsVehiculosPage),
		};
	}
}
