using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;
using SubiektGTTools.Features.License;
using SubiektGTTools.Features.Shell;
using SubiektGTTools.Features.Wizard;
using SubiektGTTools.Infrastructure.License;
using SubiektGTTools.Infrastructure.Persistence;
using SubiektGTTools.Infrastructure.Services;
using SubiektGTTools.Infrastructure.Update;

namespace SubiektGTTools.Platforma;

/// <summary>
/// Wspolny punkt startu aplikacji. Kazdy wrapper (.Gt.Exe, .Api.Exe,
/// .Standalone.Exe) dziedziczy po tej klasie i nadpisuje
/// <see cref="UtworzProfil"/> oraz <see cref="RejestrujSystem"/>.
/// </summary>
public abstract class AplikacjaBazowa : System.Windows.Application
{
    private DispatcherTimer? _licenseTimer;
    private int _licenseFailures;
    private bool _licenseDialogOpen;
    private string? _currentNip;

    /// <summary>
    /// Tworzy profil aplikacji ('Gt'/'Api'/'Standalone').
    /// </summary>
    protected abstract ProfilAplikacji UtworzProfil();

    /// <summary>
    /// Rejestruje w kontenerze DI wszystko, co specyficzne dla danego
    /// systemu (ISferaService, ewentualny IProductEditService...). Wspolne
    /// abstrakcje logiczne (IFileImportService, IDataProcessingService,
    /// IExportTemplateService, IMappingStore, ILicenseService, IAktualizacjeService)
    /// rejestruje juz baza — podklasa nie musi ich powtarzac.
    /// </summary>
    protected abstract void RejestrujSystem(IServiceCollection services);

    /// <summary>Provider DI udostepniany poza warstwe prezentacji.</summary>
    public static IServiceProvider? Services { get; private set; }

    /// <summary>Aktualny profil systemu (Gt/Api/Standalone).</summary>
    public static ProfilAplikacji? Profil { get; private set; }

    /// <inheritdoc />
    protected override void OnStartup(StartupEventArgs e)
    {
        Profil = UtworzProfil();
        Directory.CreateDirectory(Profil.KatalogLogow);

        AppDomain.CurrentDomain.UnhandledException += (_, args) => ZapiszAwarie(args.ExceptionObject.ToString());
        DispatcherUnhandledException += (_, args) =>
        {
            ZapiszAwarie(args.Exception.ToString());
            args.Handled = false;
        };

        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(
                Path.Combine(Profil.KatalogLogow, "log-.txt"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        Log.Information("{Program} startuje", Profil.NazwaProgramu);

        var sc = new ServiceCollection();
        RejestrujWspolne(sc);
        RejestrujSystem(sc);
        Services = sc.BuildServiceProvider();

        base.OnStartup(e);

        // Tryb OnExplicitShutdown na czas bramki licencji — zamkniecie okna licencji
        // nie konczy aplikacji, zanim MainWindow powstanie.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        if (!EnsureLicenseAtStartup())
        {
            Log.Information("Licencja nie została aktywowana — zamykam aplikację.");
            Shutdown();
            return;
        }

        var mw = Services.GetRequiredService<MainWindow>();
        MainWindow = mw;
        mw.Show();
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        if (!TestyBezLicencji)
            StartPeriodicLicenseCheck();

        // Cichy check aktualizacji w tle - bez blokowania uruchomienia.
        Services.GetRequiredService<AktualizacjaViewModel>().SprawdzAsync();
    }

    private void RejestrujWspolne(IServiceCollection services)
    {
        services.AddSingleton(Profil!);

        services.AddSingleton<IFileImportService, FileImportService>();
        services.AddTransient<IDataProcessingService, DataProcessingService>();

        services.AddSingleton<IMappingStore, MappingStore>();
        services.AddSingleton<IExportTemplateService, ExportTemplateService>();

        // Licencje i aktualizacje sa niezalezne od systemu.
        services.AddSingleton<ILicenseStore, LicenseStore>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddTransient<LicenseWindowViewModel>();
        services.AddSingleton<IAktualizacjeService>(new AktualizacjeService(Profil!.NazwaWPanelu));
        services.AddSingleton<AktualizacjaViewModel>();

        services.AddSingleton<SubiektGTTools.Features.Wizard.WizardViewModel>();
        services.AddSingleton<SubiektGTTools.Features.Wizard.WizardView>();

        services.AddSingleton<MainWindow>();
    }

    private void ZapiszAwarie(string? tresc)
    {
        try { File.WriteAllText(Path.Combine(Profil!.KatalogLogow, "crash.txt"), tresc); }
        catch { // nic się nie da zrobić, gdy nawet logowanie padło
        }
    }

    private static bool TestyBezLicencji =>
#if AB_TESTY_BEZ_LICENCJI
        true;
#else
        false;
#endif

    /// <summary>Blokująca weryfikacja licencji przy starcie. Zwraca false = nie wystartować UI.</summary>
    private bool EnsureLicenseAtStartup()
    {
        if (TestyBezLicencji)
        {
            Log.Warning("Licencja pominięta: kompilacja testowa z AB_TESTY_BEZ_LICENCJI=1");
            return true;
        }

        var store = Services!.GetRequiredService<ILicenseStore>();
        var svc = Services.GetRequiredService<ILicenseService>();

        var stored = store.Wczytaj();
        if (stored != null && !string.IsNullOrWhiteSpace(stored.LicenseKey))
        {
            try
            {
                var result = Task.Run(() => svc.ValidateAsync(stored.LicenseKey)).GetAwaiter().GetResult();
                if (result.IsValid)
                {
                    if (!string.IsNullOrEmpty(stored.AppKey)
                        && !string.IsNullOrEmpty(result.AppKey)
                        && !string.Equals(stored.AppKey, result.AppKey, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Error("Niezgodność AppKey. Zapisany={Stored}, Otrzymany={Received}",
                            stored.AppKey, result.AppKey);
                    }
                    else
                    {
                        store.Zapisz(new StoredLicense
                        {
                            LicenseKey = stored.LicenseKey,
                            AppKey = result.AppKey ?? stored.AppKey,
                            CompanyName = result.CompanyName ?? stored.CompanyName,
                            ValidTo = result.ValidTo ?? stored.ValidTo,
                        });
                        Log.Information("Licencja OK. Status={Status}, ValidTo={ValidTo}",
                            result.Status, result.ValidTo);
                        return true;
                    }
                }
                else
                {
                    Log.Warning("Licencja nieprawidłowa. Status={Status}, Msg={Msg}",
                        result.Status, result.Message);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Błąd weryfikacji licencji przy starcie");
                // Tryb offline: jeżeli mamy zapisaną licencję i jej termin ważności nie minął,
                // pozwól uruchomić aplikację.
                if (stored.ValidTo is { } localValidTo && localValidTo > DateTime.UtcNow)
                {
                    Log.Information("Tryb offline — używam zapisanej licencji ważnej do {ValidTo}", stored.ValidTo);
                    return true;
                }
            }
        }

        var vm = Services.GetRequiredService<LicenseWindowViewModel>();
        vm.LockMode = stored != null; // brak stored → aktywacja pierwszy raz
        var win = new LicenseWindow(vm);
        var result2 = win.ShowDialog();
        if (result2 == true && vm.ValidatedOk)
        {
            return true;
        }

        return false;
    }

    private void StartPeriodicLicenseCheck()
    {
        _licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(12) };
        _licenseTimer.Tick += async (_, _) => await PeriodicCheckAsync();
        _licenseTimer.Start();
    }

    /// <summary>
    /// Zapamiętuje NIP podmiotu po połączeniu ze sferą i ponownie weryfikuje licencję z tym NIP-em.
    /// NIP pusty → brak ponownej weryfikacji.
    /// </summary>
    public async Task NotifySferaConnectedAsync(string? nip)
    {
        _currentNip = string.IsNullOrWhiteSpace(nip) ? null : nip.Trim();

        if (_currentNip == null)
        {
            Log.Information("Sfera połączona, brak NIP w podmiocie — pomijam re-walidację licencji.");
            return;
        }

        Log.Information("Sfera połączona, NIP={Nip} — re-waliduję licencję z NIP", _currentNip);
        await PeriodicCheckAsync();
    }

    private async Task PeriodicCheckAsync()
    {
        if (TestyBezLicencji) return;
        try
        {
            var store = Services!.GetRequiredService<ILicenseStore>();
            var svc = Services.GetRequiredService<ILicenseService>();

            var stored = store.Wczytaj();
            if (stored == null || string.IsNullOrWhiteSpace(stored.LicenseKey)) return;

            var result = await svc.ValidateAsync(stored.LicenseKey, _currentNip);

            if (result.Status == LicenseStatus.Error)
            {
                _licenseFailures++;
                Log.Warning("Okresowy check licencji: błąd. Z rzędu: {N}", _licenseFailures);
                if (_licenseFailures >= 10)
                    ShowLicenseLock("Nie można zweryfikować licencji. Skontaktuj się z administratorem.");
                return;
            }

            _licenseFailures = 0;

            if (!result.IsValid)
            {
                ShowLicenseLock(result.Status == LicenseStatus.Expired
                    ? "Licencja wygasła. Wprowadź nowy klucz licencyjny."
                    : "Licencja jest nieaktywna: " + result.Message);
                return;
            }

            store.Zapisz(new StoredLicense
            {
                LicenseKey = stored.LicenseKey,
                AppKey = result.AppKey ?? stored.AppKey,
                CompanyName = result.CompanyName ?? stored.CompanyName,
                ValidTo = result.ValidTo ?? stored.ValidTo,
            });
            TryRefreshWizardLicenseInfo();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Błąd okresowej weryfikacji licencji");
        }
    }

    private void TryRefreshWizardLicenseInfo()
    {
        try
        {
            var vm = Services?.GetService<WizardViewModel>();
            if (vm is not null)
                Dispatcher.Invoke(() => vm.OdswiezLicencjaInfo());
        }
        catch { /* ignore */ }
    }

    private void ShowLicenseLock(string message)
    {
        if (_licenseDialogOpen) return;
        _licenseDialogOpen = true;
        try
        {
            var vm = Services!.GetRequiredService<LicenseWindowViewModel>();
            vm.LockMode = true;
            vm.ErrorMessage = message;
            var win = new LicenseWindow(vm) { Owner = MainWindow };
            if (win.ShowDialog() != true || !vm.ValidatedOk)
            {
                Log.Information("Użytkownik nie odnowił licencji — zamykam aplikację.");
                Shutdown();
            }
        }
        finally
        {
            _licenseDialogOpen = false;
        }
    }

    /// <inheritdoc />
    protected override void OnExit(ExitEventArgs e)
    {
        _licenseTimer?.Stop();
        Services?.GetService<ISferaService>()?.Disconnect();
        Log.Information("Aplikacja kończy działanie");
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
