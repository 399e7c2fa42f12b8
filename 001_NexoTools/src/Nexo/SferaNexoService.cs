/*
 * Runs the desktop accounting library in this process behind a session service, and stores its
 * connection settings. ConnectAsync reads the settings from the store, checks them, and
 * disconnects any earlier session. It then matches the installation folder to the database
 * version, which may rewrite and save the folder. The session is opened on the dedicated
 * dispatcher thread, and the database name, operator and company tax ID are cached. Wykonaj runs
 * work with the open session on that thread. Disconnect clears state before disposing the session
 * there. Failures become a readable message in LastError.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Serilog;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Platforma;
using System.Data;
using System.IO;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace NexoTools.Nexo;

/// <summary>
/// Usługa Sfery nexo (InsERT.Moria.Sfera + Mox) za kontraktem
/// SubiektGTTools.Application.Services.ISferaService.
///
/// Różnice wobec sfery GT, skutkujące projektem tej klasy:
///  - Sfera nexo jest zbudowana pod .NET 8, więc NexoTools (.NET 8) używa jej w tym samym procesie.
///  - Stan biurowy Sfery nexo jest wątkowy i wymaga Dispatchera, więc każde wywołanie
///    idzie przez WatekSfery.
/// </summary>
public sealed class SferaNexoService : ISferaService, IDisposable
{
    /// <summary>
    /// Settings are read from the store on each connect, so changes saved by the connection dialog
    /// take effect on the next ConnectAsync.
    /// </summary>
    private readonly MagazynUstawienNexo _magazyn;

    /// <summary>Wątek dedykowany Sferze nexo; tworzony przy pierwszym połączeniu.</summary>
    private WatekSfery? _watek;

    /// <summary>
    /// Null means not connected; it is set only after the session opens successfully.
    /// </summary>
    private SesjaNexo? _sesja;
    /// <summary>
    /// The settings used for the current session; the ConnectionString property throws while this
    /// is null.
    /// </summary>
    private UstawieniaNexo? _ustawienia;

    public SferaNexoService(MagazynUstawienNexo magazyn)
    {
        _magazyn = magazyn;
    }

    /// <summary>
    /// Łączy ze Sferą nexo na jej własnym wątku. Przy niepowodzeniu zwraca false,
    /// a komunikat zostawia w LastError.
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        // Cleared first so a message from an earlier attempt does not outlive a successful
        // connection.
        LastError = null;
        UstawieniaNexo u = _magazyn.Wczytaj();
        if (!u.Kompletne)
        {
            LastError = "Uzupełnij ustawienia połączenia z Subiektem nexo.";
            return false;
        }
        if (!InstalacjeNexo.Poprawny(u.KatalogNexo))
        {
            LastError = "W folderze „" + u.KatalogNexo + "” nie ma Sfery nexo. " +
                        "Wskaż instalację nexo w ustawieniach połączenia.";
            return false;
        }

        try
        {
            // Drops any previous session first, so after a failure below the service stays
            // disconnected rather than half-reconnected.
            Disconnect();
            // This may replace u.KatalogNexo with a matching installation, so the loading setup
            // below must come after it.
            if (!await DobierzInstalacjeAsync(u).ConfigureAwait(true))
            {
                return false;
            }

            LadowanieSfery.Ustaw(u.KatalogNexo);
            // The thread is created once and reused across reconnects; only Dispose shuts it down.
            _watek ??= new WatekSfery();

            Log.Information("Łączę ze Sferą nexo: {Serwer}/{Baza}, operator {Operator}",
                u.Serwer, u.Baza, u.Operator);
            var start = DateTime.UtcNow;
            // SesjaNexo.Polacz runs on the dispatcher thread; the await resumes on the caller's
            // context.
            _sesja = await _watek.WykonajAsync(() => SesjaNexo.Polacz(u));
            Log.Information("Sfera nexo połączona w {Sekundy:F1} s",
                (DateTime.UtcNow - start).TotalSeconds);

            _ustawienia = u;
            NazwaBazy = u.Baza;
            Operator = u.Operator;
            // The tax ID is read last, and a failure yields null without failing the connection.
            Nip = await PobierzNipAsync(u).ConfigureAwait(true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Połączenie ze Sferą nexo nie powiodło się");
            LastError = OpiszBladPolaczenia(ex);
            _sesja = null;
            return false;
        }
    }

    /// <summary>
    /// Dopasowuje instalację nexo do wersji bazy z ustawień. Gdy wskazana instalacja
    /// ma inną wersję, szuka pasującej wśród wykrytych i zapisuje ją w ustawieniach.
    /// </summary>
    private async Task<bool> DobierzInstalacjeAsync(UstawieniaNexo u)
    {
        WersjaBazyNexo? wBazie;
        try
        {
            // A failure to read the version fails the connect with a translated message.
            wBazie = await InstalacjeNexo.WersjaBazyAsync(u).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Odczyt wersji bazy nexo");
            LastError = OpiszBladPolaczenia(ex);
            return false;
        }
        // A null version means it could not be determined, so the connect continues without a
        // version check.
        if (wBazie == null)
        {
            return true;
        }

        var wLokalne = InstalacjeNexo.WersjaSfery(u.KatalogNexo);
        // A null local version never equals a known database version, so it leads to the search
        // below.
        if (wLokalne == wBazie.Wersja)
        {
            return true;
        }

        // For example, if the settings point at an installation of one version and the database is
        // another, a detected installation of the database's version replaces the folder. It is
        // saved to the store, so the next connect matches directly.
        var pasujaca = InstalacjeNexo.PasujacaDoBazy(InstalacjeNexo.Wykryj(), wBazie);
        if (pasujaca != null)
        {
            Log.Information("Instalacja nexo {Stara} ({WersjaStara}) nie pasuje do bazy {Wersja} — używam {Nowa}",
                u.KatalogNexo, wLokalne, wBazie.Wersja, pasujaca.KatalogBinariow);
            u.KatalogNexo = pasujaca.KatalogBinariow;
            _magazyn.Zapisz(u);
            return true;
        }

        // Reached when no detected installation matches; an unknown local version is shown as
        // "nieznaną".
        LastError = $"Baza {u.Baza} ma wersję {wBazie.Wersja}, a nexo na tym komputerze — {wLokalne ?? "nieznaną"}. " +
                    "Uruchom Subiekta nexo na tym komputerze i zaloguj się do tej bazy (nexo samo pobierze właściwą wersję), " +
                    "potem połącz się ponownie.";
        return false;
    }

    /// <summary>NIP firmy ze wspólnej bazy. Błąd odczytu nie blokuje połączenia.</summary>
    private static async Task<string?> PobierzNipAsync(UstawieniaNexo u)
    {
        try
        {
            // Uses a short-lived plain SQL connection built from the same settings. The query
            // returns null when no company row has the 'MojaFirma' discriminator.
            await using var con = new SqlConnection(u.ConnectionString());
            return await con.QueryFirstOrDefaultAsync<string>(
                """
                SELECT TOP 1 p.NIP FROM ModelDanychContainer.Firmy f
                JOIN ModelDanychContainer.Podmioty p ON p.Id = f.Firma_Podmiot_Id
                WHERE f.__MdmDiscriminator__ = 'MojaFirma'
                """);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Nie udało się odczytać NIP firmy z bazy nexo");
            return null;
        }
    }

    /// <summary>
    /// Każda praca ze Sferą nexo idzie przez WatekSfery — stan biurowy jest wątkowy.
    /// Wyjątek z pracy przechodzi do wywołującego.
    /// </summary>
    public T Wykonaj<T>(Func<SesjaNexo, T> praca)
    {
        // Throws InvalidOperationException when not connected. _watek is non-null here because a
        // session is stored only after the thread exists.
        var sesja = _sesja ?? throw BrakPolaczenia();
        // WatekSfery.Wykonaj runs the work inline on the dispatcher thread and blocks other
        // callers until it ends; exceptions from the work propagate.
        return _watek!.Wykonaj(() => praca(sesja));
    }

    public void Wykonaj(Action<SesjaNexo> praca) => Wykonaj<object?>(sesja => { praca(sesja); return null; });

    /// <summary>Nazwa bazy bieżącego połączenia.</summary>
    public string? NazwaBazy { get; private set; }

    /// <summary>Operator, jako którego zalogowała się sesja (kod z ustawień).</summary>
    public string? Operator { get; private set; }

    /// <summary>NIP firmy z bazy nexo.</summary>
    public string? Nip { get; private set; }

    /// <summary>Ostatni błąd połączenia — czytelny komunikat PL do okna błędów.</summary>
    public string? LastError { get; private set; }

    public bool IsConnected => _sesja is not null;

    /// <summary>Connection string bieżącego połączenia.</summary>
    public string ConnectionString => (_ustawienia ?? throw BrakPolaczenia()).ConnectionString();

    public void Disconnect()
    {
        // The session is detached and all fields cleared before disposal, so IsConnected is false
        // at once even if disposal hangs or throws.
        SesjaNexo? sesja = _sesja;
        _sesja = null;
        _ustawienia = null;
        NazwaBazy = Operator = Nip = null;

        if (sesja != null && _watek != null)
        {
            try
            {
                // Disposal runs on the session's own thread. A timeout after 30 s is ignored, so
                // Disconnect may return while disposal still runs; exceptions arrive wrapped by
                // Wait and are only logged.
                _watek.WykonajAsync(sesja.Dispose).Wait(TimeSpan.FromSeconds(30));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Rozłączanie Sfery nexo");
            }
        }
    }

    public void Dispose()
    {
        // The session is disposed while the dispatcher still runs; shutting the thread down first
        // would leave the disposal unprocessed.
        Disconnect();
        _watek?.Dispose();
    }

    private static InvalidOperationException BrakPolaczenia() =>
        new("Brak połączenia z Subiektem nexo. Najpierw połącz się ze Sferą.");

    /// <summary>
    /// Tłumaczy typowe wyjątki połączenia na czytelny komunikat PL w oknie błędów.
    /// </summary>
    private static string OpiszBladPolaczenia(Exception ex)
    {
        // Exceptions surfaced through Wait arrive as AggregateException. For example, one wrapping
        // a SqlException is flattened to its first inner exception and gets the SQL message below.
        Exception inner = (ex as AggregateException)?.Flatten().InnerException ?? ex;

        if (inner is BladLogowaniaNexoException)
        {
            return inner.Message;
        }
        // Matched by message prefix, ordinal and case-sensitive, and passed through unchanged.
        if (inner is InvalidOperationException io &&
            io.Message.StartsWith("Zmieniono instalację", StringComparison.Ordinal))
        {
            return io.Message;
        }
        if (inner is SqlException sql)
        {
            return "Nie można połączyć się z serwerem SQL lub bazą. Sprawdź serwer i nazwę bazy w ustawieniach połączenia. (" + sql.Message + ")";
        }
        if (inner is FileNotFoundException or FileLoadException or BadImageFormatException)
        {
            return "Nie udało się uruchomić Sfery z wybranej instalacji nexo. " +
                   "Wskaż w ustawieniach połączenia instalację, z której korzysta ta baza. (" + inner.Message + ")";
        }

        string com = inner.Message;
        // The case-insensitive substring catches any word form of the licence message.
        if (com.Contains("licenc", StringComparison.OrdinalIgnoreCase))
        {
            return "Sfera nexo zgłasza problem z licencją: " + com +
                   " Do pracy NexoTools potrzebna jest licencja na Sferę dla Subiekta nexo.";
        }
        // Any other exception shows its own message unchanged.
        return com;
    }
}

/// <summary>
/// Ustawienia połączenia z Subiektem nexo: wskazana instalacja (katalog binariów) + SQL Server.
/// Zapisywane jako JSON; hasła szyfrowane per-user (DPAPI).
/// </summary>
public sealed class UstawieniaNexo
{
    /// <summary>Entropia DPAPI — publiczna stała (szyfrowanie per-user, nie ochrona przed kontem).</summary>
    private static readonly byte[] Entropia = "WelviRo.NexoTools"u8.ToArray();

    public string KatalogNexo { get; set; } = "";

    public string Serwer { get; set; } = "";

    public string Baza { get; set; } = "";

    /// <summary>
    /// Windows authentication is the default; the SQL login and password are used only when it is
    /// turned off.
    /// </summary>
    public bool AutentykacjaWindows { get; set; } = true;

    public string LoginSql { get; set; } = "";

    /// <summary>
    /// The base64 ciphertext is what goes to JSON; the plain-text properties are JsonIgnore, so
    /// passwords are never written in clear.
    /// </summary>
    public string? HasloSqlSzyfr { get; set; }

    [JsonIgnore]
    public string HasloSql
    {
        get => Odszyfruj(HasloSqlSzyfr);
        set => HasloSqlSzyfr = Zaszyfruj(value);
    }

    /// <summary>Kod operatora Subiekta.</summary>
    public string Operator { get; set; } = "";

    public string? HasloOperatoraSzyfr { get; set; }

    [JsonIgnore]
    public string HasloOperatora
    {
        get => Odszyfruj(HasloOperatoraSzyfr);
        set => HasloOperatoraSzyfr = Zaszyfruj(value);
    }

    /// <summary>
    /// For example, an empty operator or an empty login with SQL authentication makes this false;
    /// passwords are not required.
    /// </summary>
    [JsonIgnore]
    public bool Kompletne =>
        !string.IsNullOrWhiteSpace(KatalogNexo) &&
        !string.IsNullOrWhiteSpace(Serwer) &&
        !string.IsNullOrWhiteSpace(Baza) &&
        !string.IsNullOrWhiteSpace(Operator) &&
        (AutentykacjaWindows || !string.IsNullOrWhiteSpace(LoginSql));

    /// <summary>Connection string do bazy nexo (Sfera i zwykłe zapytania SQL).</summary>
    public string ConnectionString(string? baza = null)
    {
        // The optional argument targets another database on the same server; the certificate is
        // trusted without validation, and the connect timeout is 15 s.
        SqlConnectionStringBuilder sb = new()
        {
            DataSource = Serwer,
            InitialCatalog = baza ?? Baza,
            TrustServerCertificate = true,
            ApplicationName = "NexoTools",
            ConnectTimeout = 15,
        };
        if (AutentykacjaWindows)
        {
            sb.IntegratedSecurity = true;
        }
        else
        {
            sb.UserID = LoginSql;
            // Decrypted on each read; it is empty if the ciphertext cannot be decrypted.
            sb.Password = HasloSql;
        }
        return sb.ConnectionString;
    }

    /// <summary>Płytka kopia ustawień.</summary>
    public UstawieniaNexo Kopia() => (UstawieniaNexo)MemberwiseClone();

    /// <summary>
    /// Null or empty input stores null. Otherwise the UTF-8 bytes are protected for the current
    /// Windows user with the fixed entropy and base64-encoded.
    /// </summary>
    private static string? Zaszyfruj(string? jawne) =>
        string.IsNullOrEmpty(jawne)
            ? null
            : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(jawne), Entropia, System.Security.Cryptography.DataProtectionScope.CurrentUser));

    /// <summary>
    /// Null or empty input, or any decoding or decryption failure, gives an empty string rather
    /// than an exception.
    /// </summary>
    private static string Odszyfruj(string? szyfr)
    {
        if (string.IsNullOrEmpty(szyfr))
        {
            return "";
        }
        try
        {
            return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(szyfr), Entropia, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch
        {
            // Profil z innego konta/maszyny: łączenie wymusi ponowne wpisanie hasła.
            return "";
        }
    }
}

/// <summary>Zapis ustawień połączenia nexo na dysk jako JSON.</summary>
public sealed class MagazynUstawienNexo
{
    private readonly string _sciezka;

    private static readonly JsonSerializerOptions Opcje = new() { WriteIndented = true };

    /// <summary>
    /// By default the file is polaczenie.json in the profile's AppData folder.
    /// </summary>
    public MagazynUstawienNexo(ProfilAplikacji profil) : this(Path.Combine(profil.KatalogAppData, "polaczenie.json"))
    {
    }

    /// <summary>Ścieżka pliku podana wprost.</summary>
    public MagazynUstawienNexo(string sciezkaPliku)
    {
        _sciezka = sciezkaPliku;
    }

    /// <summary>
    /// Never throws: a missing file, unreadable JSON or a literal null all give fresh default
    /// settings. Each call returns a new instance.
    /// </summary>
    public UstawieniaNexo Wczytaj()
    {
        try
        {
            if (File.Exists(_sciezka))
            {
                return JsonSerializer.Deserialize<UstawieniaNexo>(File.ReadAllText(_sciezka)) ?? new UstawieniaNexo();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Nie udało się wczytać ustawień połączenia z {Sciezka}", _sciezka);
        }
        return new UstawieniaNexo();
    }

    public void Zapisz(UstawieniaNexo u)
    {
        // Creates the folder if needed; write errors propagate to the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(_sciezka)!);
        File.WriteAllText(_sciezka, JsonSerializer.Serialize(u, Opcje));
    }
}

/// <summary>Dialog połączenia nexo jako usługa UI dla wspólnego SubiektGTTools.Platforma.</summary>
public sealed class UstawieniaPolaczeniaNexo : IUstawieniaPolaczenia
{
    private readonly MagazynUstawienNexo _magazyn;

    public UstawieniaPolaczeniaNexo(MagazynUstawienNexo magazyn)
    {
        _magazyn = magazyn;
    }

    /// <summary>
    /// Reads the file on each access, so it reflects the last save.
    /// </summary>
    public bool Skonfigurowane => _magazyn.Wczytaj().Kompletne;

    public string Opis
    {
        get
        {
            UstawieniaNexo u = _magazyn.Wczytaj();
            // For example, "Baza na Serwer · operator Kod"; it is empty while the settings are
            // incomplete.
            return u.Kompletne ? u.Baza + " na " + u.Serwer + " · operator " + u.Operator : "";
        }
    }

    public bool Pokaz(Window? wlasciciel)
    {
        PolaczenieNexoWindow okno = new(new PolaczenieNexoViewModel(_magazyn.Wczytaj()));
        // The owner is set only if it is visible; otherwise the dialog centres on the screen.
        if (wlasciciel is { IsVisible: true })
        {
            okno.Owner = wlasciciel;
        }
        else
        {
            okno.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Settings are saved only when the dialog returns true with a result; cancel leaves the
        // file untouched.
        if (okno.ShowDialog() != true || okno.Wynik == null)
        {
            return false;
        }
        _magazyn.Zapisz(okno.Wynik);
        return true;
    }
}
