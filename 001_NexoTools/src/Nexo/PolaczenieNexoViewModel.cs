/*
 * Backs the nexo connection window: it fills the form from saved settings or from detected
 * installations, lets the user pick an installation or a Binaries folder, lists databases and
 * operators from SQL Server, and validates everything before the window accepts it. DoUstawien is
 * the single snapshot of form state used by every query, so each lookup sees the current fields,
 * including passwords that the window copies in. SprawdzAsync checks the fields first. It then
 * opens SQL to confirm the database is nexo and the operator exists, and it may switch
 * WybranaInstalacja to match the database version. Pracuje is true during async work and is reset
 * in finally blocks.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Serilog;

namespace NexoTools.Nexo;

/// <summary>
/// ViewModel okna połączenia z nexo: lista wykrytych instalacji, folder Binaries, serwer,
/// wykryte bazy i operatorzy, sprawdzenie połączenia i w razie różnicy wersji wybór
/// instalacji pasującej do bazy.
/// </summary>
public partial class PolaczenieNexoViewModel : ObservableObject
{
    public ObservableCollection<InstalacjaNexo> Instalacje { get; } = [];

    /// <summary>
    /// Setting this runs OnWybranaInstalacjaChanged, which overwrites KatalogNexo and may fill
    /// Baza, so the order of assignments elsewhere matters.
    /// </summary>
    [ObservableProperty] private InstalacjaNexo? _wybranaInstalacja;

    /// <summary>Folder Binaries instalacji nexo, potrzebny Sferze.</summary>
    [ObservableProperty] private string _katalogNexo = "";

    [ObservableProperty] private string _serwer = "";
    [ObservableProperty] private string _baza = "";
    public ObservableCollection<string> Bazy { get; } = [];

    [ObservableProperty] private bool _autentykacjaWindows = true;
    /// <summary>
    /// Has no field of its own; change notifications for it come from OnAutentykacjaWindowsChanged.
    /// </summary>
    public bool AutentykacjaSql
    {
        get => !AutentykacjaWindows;
        set => AutentykacjaWindows = !value;
    }
    [ObservableProperty] private string _loginSql = "";
    /// <summary>
    /// This is not observable. The window copies the PasswordBox contents here whenever they
    /// change.
    /// </summary>
    public string HasloSql { get; set; } = "";

    [ObservableProperty] private string _operator = "";
    public string HasloOperatora { get; set; } = "";
    public ObservableCollection<string> Operatorzy { get; } = [];

    [ObservableProperty] private string _komunikat = "";
    [ObservableProperty] private bool _komunikatBlad;

    /// <summary>Trwa sprawdzanie połączenia albo szukanie baz.</summary>
    [ObservableProperty] private bool _pracuje;

    /// <summary>
    /// <paramref name="u"/> nieważne, gdy nie ma zapamiętanych ustawień (pierwsze połączenie)
    /// — wtedy okno proponuje sensowne domyślne wartości.
    /// </summary>
    public PolaczenieNexoViewModel(UstawieniaNexo u)
    {
        foreach (var i in InstalacjeNexo.Wykryj()) Instalacje.Add(i);

        // Saved values win when they are complete or at least name a server, so a stored server
        // with a blank database is restored as is instead of being replaced by suggestions.
        if (u.Kompletne || !string.IsNullOrWhiteSpace(u.Serwer))
        {
            KatalogNexo = u.KatalogNexo;
            Serwer = u.Serwer;
            Baza = u.Baza;
            AutentykacjaWindows = u.AutentykacjaWindows;
            LoginSql = u.LoginSql;
            HasloSql = u.HasloSql;
            Operator = u.Operator;
            HasloOperatora = u.HasloOperatora;
            // Assigned last: Baza is already set, so the change handler will not suggest another
            // database. If no detected installation matches the saved folder case-insensitively,
            // this stays null and the saved KatalogNexo is kept.
            WybranaInstalacja = Instalacje.FirstOrDefault(i =>
                string.Equals(i.KatalogBinariow, u.KatalogNexo, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            var (serwer, integrated) = InstalacjeNexo.PodpowiedzSerwera();
            Serwer = serwer ?? @"(local)\INSERTNEXO";
            AutentykacjaWindows = integrated;
            // The handler fills KatalogNexo and, because Baza is still empty, suggests a database.
            // With no installations this is null and the handler does nothing.
            WybranaInstalacja = Instalacje.FirstOrDefault();
            Baza = InstalacjeNexo.PodpowiedzBazy(WybranaInstalacja) ?? "";
        }

        // Warns only when nothing was detected and no folder was restored.
        if (Instalacje.Count == 0 && string.IsNullOrWhiteSpace(KatalogNexo))
            PokazKomunikat("Nie znaleziono instalacji nexo na tym komputerze. Wskaż folder Binaries instalacji nexo.", blad: true);
    }

    /// <summary>Wybrana instalacja w roli folderu Binaries (wskazany ręcznie zostaje).</summary>
    partial void OnWybranaInstalacjaChanged(InstalacjaNexo? value)
    {
        // Null comes from WskazFolder clearing the list choice, so a manually chosen folder must
        // survive.
        if (value == null) return;
        KatalogNexo = value.KatalogBinariow;
        // A database the user already typed is kept when switching installations.
        if (string.IsNullOrWhiteSpace(Baza))
            Baza = InstalacjeNexo.PodpowiedzBazy(value) ?? "";
    }

    partial void OnAutentykacjaWindowsChanged(bool value) =>
        OnPropertyChanged(nameof(AutentykacjaSql));

    /// <summary>Ustawienia nexo zebrane z formularza; hasło SQL przy logowaniu Windows puste.</summary>
    public UstawieniaNexo DoUstawien() => new()
    {
        KatalogNexo = KatalogNexo.Trim(),
        Serwer = Serwer.Trim(),
        Baza = Baza.Trim(),
        AutentykacjaWindows = AutentykacjaWindows,
        LoginSql = LoginSql.Trim(),
        HasloSql = AutentykacjaWindows ? "" : HasloSql,
        Operator = Operator.Trim(),
        HasloOperatora = HasloOperatora
    };

    /// <summary>
    /// Komunikat and KomunikatBlad are always set together, so an empty message also clears the
    /// error flag.
    /// </summary>
    private void PokazKomunikat(string tekst, bool blad)
    {
        Komunikat = tekst;
        KomunikatBlad = blad;
    }

    [RelayCommand]
    private void WskazFolder()
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Wskaż folder Binaries instalacji nexo",
            InitialDirectory = string.IsNullOrWhiteSpace(KatalogNexo) ? null : KatalogNexo
        };
        if (dlg.ShowDialog() != true) return;

        var wybrany = dlg.FolderName;
        // Ktoś wskazał katalog instalacji zamiast Binaries — doprecyzuj.
        if (!InstalacjeNexo.Poprawny(wybrany)
            && InstalacjeNexo.Poprawny(Path.Combine(wybrany, "Binaries")))
            wybrany = Path.Combine(wybrany, "Binaries");

        if (!InstalacjeNexo.Poprawny(wybrany))
        {
            PokazKomunikat("W tym folderze nie ma Sfery nexo (InsERT.Moria.Sfera.dll)" +
                           ". Wskaż folder Binaries instalacji nexo.", blad: true);
            return;
        }
        WybranaInstalacja = null; // ręcznie wskazany folder przesłania wybór z listy
        KatalogNexo = wybrany;
        // Clears any earlier error about a wrong folder.
        PokazKomunikat("", blad: false);
    }

    [RelayCommand]
    private async Task OdswiezBazyAsync()
    {
        if (string.IsNullOrWhiteSpace(Serwer))
        {
            PokazKomunikat("Wpisz serwer SQL.", blad: true);
            return;
        }

        Pracuje = true;
        PokazKomunikat("Szukam baz nexo na serwerze…", blad: false);
        try
        {
            // Bazy is cleared only after the query succeeds, so a failed lookup leaves the
            // previous list in place.
            var u = DoUstawien();
            var bazy = await InstalacjeNexo.BazyNaSerweraAsync(u);
            Bazy.Clear();
            foreach (var b in bazy) Bazy.Add(b);

            if (bazy.Count == 0)
            {
                PokazKomunikat("Na tym serwerze nie ma baz nexo, do których masz dostęp.", blad: true);
                return;
            }
            // The current database is kept if found case-insensitively; otherwise the first is
            // taken. Example: Baza "demo" with results ["Demo", "Firma"] stays "demo"; Baza
            // "stara" becomes "Demo".
            if (string.IsNullOrWhiteSpace(Baza)
                || !bazy.Contains(Baza, StringComparer.OrdinalIgnoreCase))
                Baza = bazy[0];

            PokazKomunikat($"Znaleziono baz nexo: {bazy.Count}.", blad: false);
            // Runs after Baza is settled because DoUstawien reads it again, so operators come from
            // the database just chosen. Its errors are only logged and keep the success message.
            await WczytajOperatorowAsync();
        }
        catch (Exception ex)
        {
            PokazKomunikat("Nie można połączyć się z serwerem SQL: " + ex.Message, blad: true);
        }
        finally
        {
            Pracuje = false;
        }
    }

    /// <summary>
    /// Dapper opens the closed connection for the query. Failures leave the previous operator list
    /// and Operator untouched.
    /// </summary>
    private async Task WczytajOperatorowAsync()
    {
        try
        {
            await using var cn = new SqlConnection(DoUstawien().ConnectionString());
            var lista = await cn.QueryAsync<string>(
                "SELECT Nazwa FROM ModelDanychContainer.Uzytkownicy ORDER BY Nazwa");
            Operatorzy.Clear();
            foreach (var o in lista) Operatorzy.Add(o);
            // An operator already typed is never replaced.
            if (string.IsNullOrWhiteSpace(Operator) && Operatorzy.Count > 0)
                Operator = Operatorzy[0];
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Lista operatorów nexo");
        }
    }

    /// <summary>
    /// Sprawdza pełne połączenie (serwer, baza, operator), a gdy wersja bazy różni się od
    /// wersji wybranej instalacji, wybiera instalację pasującą do bazy. Nie zapisuje ustawień
    /// i nie uruchamia Sfery — hasła operatora tu nie sprawdza. Zwraca <c>true</c>, gdy można połączyć.
    /// </summary>
    public async Task<bool> SprawdzAsync()
    {
        var u = DoUstawien();
        // Field checks run before any SQL; the first failure shows its message and returns false.
        if (!InstalacjeNexo.Poprawny(u.KatalogNexo))
        {
            PokazKomunikat("Wybierz instalację nexo albo wskaż jej folder Binaries.", blad: true);
            return false;
        }
        if (string.IsNullOrWhiteSpace(u.Serwer))
        {
            PokazKomunikat("Wpisz serwer SQL.", blad: true);
            return false;
        }
        if (string.IsNullOrWhiteSpace(u.Baza))
        {
            PokazKomunikat("Wybierz bazę nexo.", blad: true);
            return false;
        }
        if (!u.AutentykacjaWindows && string.IsNullOrWhiteSpace(u.LoginSql))
        {
            PokazKomunikat("Wpisz login SQL albo wybierz logowanie Windows.", blad: true);
            return false;
        }
        if (string.IsNullOrWhiteSpace(u.Operator))
        {
            PokazKomunikat("Wpisz operatora nexo.", blad: true);
            return false;
        }

        Pracuje = true;
        PokazKomunikat("Sprawdzam połączenie z bazą…", blad: false);
        try
        {
            await using var cn = new SqlConnection(u.ConnectionString());
            await cn.OpenAsync();

            // The presence of the Asortymenty table is taken as the mark of a nexo database; the
            // query returns 1 or 0.
            var nexo = await cn.ExecuteScalarAsync<int>(
                "SELECT CASE WHEN OBJECT_ID('ModelDanychContainer.Asortymenty') IS NULL THEN 0 ELSE 1 END");
            if (nexo != 1)
            {
                PokazKomunikat($"Baza „{u.Baza}” nie jest bazą nexo.", blad: true);
                return false;
            }

            var istnieje = await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM ModelDanychContainer.Uzytkownicy WHERE Nazwa = @n", new { n = u.Operator });
            if (istnieje == 0)
            {
                PokazKomunikat($"W bazie nie ma operatora „{u.Operator}”. Wybierz operatora z listy.", blad: true);
                // Reloads the list so the user can pick an operator that exists in this database.
                await WczytajOperatorowAsync();
                return false;
            }

            // When this is null, the version comparison below is skipped and the current
            // installation is accepted.
            var wBazie = await InstalacjeNexo.WersjaBazyAsync(u);

            // Sfera otwiera tylko bazę w wersji, którą rozumie wybrana instalacja.
            if (wBazie != null && InstalacjeNexo.WersjaSfery(u.KatalogNexo) != wBazie.Wersja)
            {
                var pasujaca = InstalacjeNexo.PasujacaDoBazy(Instalacje, wBazie);
                if (pasujaca == null)
                {
                    PokazKomunikat(
                        $"Baza ma wersję {wBazie.Wersja}, a wybrana instalacja nexo — " +
                        $"{InstalacjeNexo.WersjaSfery(u.KatalogNexo) ?? "nieznaną"}. " +
                        "Uruchom Subiekta nexo na tym komputerze i zaloguj się do tej bazy (nexo pobierze " +
                        "właściwą wersję), potem wróć tutaj.", blad: true);
                    return false;
                }

                // Through the change handler this also replaces KatalogNexo, so the settings the
                // window reads next point at the matching Binaries folder.
                WybranaInstalacja = pasujaca;
            }

            // The operator password is not verified here; a wrong one surfaces only at Sfera
            // login.
            PokazKomunikat("Baza, operator i instalacja nexo w porządku. " +
                           "Hasło operatora sprawdzi nexo przy łączeniu.", blad: false);
            return true;
        }
        catch (Exception ex)
        {
            PokazKomunikat("Nie można połączyć się z bazą: " + ex.Message, blad: true);
            return false;
        }
        finally
        {
            Pracuje = false;
        }
    }
}
