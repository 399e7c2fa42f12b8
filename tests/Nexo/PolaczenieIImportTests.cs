/*
 * Tests the nexo connection layer and the importers when there is no Sfera session. Niepolaczona
 * builds a SferaNexoService over a MagazynUstawienNexo stored in a fresh temporary folder, so each
 * test starts with no saved settings and never connects. The tests check that the connection view
 * model validates its fields in a fixed order. They also check that ConnectAsync reports missing
 * settings or a folder without the Sfera assembly, and that towary, kontrahenci, document lines
 * and kit components record the shared BrakPolaczenia text instead of saving.
 */
using System.Diagnostics;
using NexoTools.Dane;
using NexoTools.Import;
using NexoTools.Nexo;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Tests.Nexo;

public class PolaczenieIImportTests
{
    /// <summary>
    /// The exact text that the unconnected import paths below must carry, alone or after a prefix
    /// for each entity. The assertions compare whole strings, so a change to the wording must also
    /// be made here.
    /// </summary>
    private const string BrakPolaczenia = "Brak połączenia z Subiektem nexo. Najpierw połącz się ze Sferą.";

    /// <summary>
    /// Returns the settings store along with the service so that a test can save settings later and
    /// the same service reads them on its next ConnectAsync.
    /// </summary>
    private static (SferaNexoService Sfera, MagazynUstawienNexo Magazyn) Niepolaczona()
    {
        var magazyn = new MagazynUstawienNexo(Path.Combine(TestProfil.NowyKatalog(), "polaczenie.json"));
        return (new SferaNexoService(magazyn), magazyn);
    }

    [Fact]
    public void Folder_binaries_i_instalacja_pasujaca_do_wersji_bazy()
    {
        // An empty folder is rejected and has no Sfera version.
        var katalog = TestProfil.NowyKatalog();
        Assert.False(InstalacjeNexo.Poprawny(katalog));
        Assert.Null(InstalacjeNexo.WersjaSfery(katalog));

        // Copying an existing assembly under the name InsERT.Moria.Sfera.dll makes Poprawny accept
        // the folder, and WersjaSfery must return that file's version as
        // major.minor.build.private.
        var dapper = typeof(Dapper.SqlMapper).Assembly.Location;
        File.Copy(dapper, Path.Combine(katalog, "InsERT.Moria.Sfera.dll"));
        Assert.True(InstalacjeNexo.Poprawny(katalog));
        var wersja = FileVersionInfo.GetVersionInfo(dapper);
        Assert.Equal($"{wersja.FileMajorPart}.{wersja.FileMinorPart}.{wersja.FileBuildPart}.{wersja.FilePrivatePart}", InstalacjeNexo.WersjaSfery(katalog));

        InstalacjaNexo[] instalacje = [new(@"C:\A\Binaries", null), new(@"C:\B\Binaries", "57.1.0.0"), new(@"C:\C\Binaries", "58.0.0.0")];
        Assert.Equal(@"C:\C\Binaries", InstalacjeNexo.PasujacaDoBazy(instalacje, new WersjaBazyNexo("58.0.0.0"))?.KatalogBinariow);
        Assert.Null(InstalacjeNexo.PasujacaDoBazy(instalacje, new WersjaBazyNexo("59.0.0.0")));
    }

    [Fact]
    public async Task Ustawienia_polaczenia_sprawdzane_po_kolei_i_zapisane()
    {
        // A fresh view model defaults to the local INSERTNEXO instance with Windows
        // authentication, and KomunikatBlad starts as true.
        var vm = new PolaczenieNexoViewModel(new UstawieniaNexo());
        Assert.Equal((@"(local)\INSERTNEXO", true, true), (vm.Serwer, vm.AutentykacjaWindows, vm.KomunikatBlad));

        // Every validation step in this sequence must fail: SprawdzAsync returns false and marks
        // the message as an error, and the message text is returned for comparison.
        async Task<string> Sprawdz()
        {
            Assert.False(await vm.SprawdzAsync());
            Assert.True(vm.KomunikatBlad);
            return vm.Komunikat;
        }

        // The checks run in order: installation folder, database, SQL login when SQL
        // authentication is chosen, then operator. Each following assignment fixes one field so
        // that the next message appears.
        Assert.Equal("Wybierz instalację nexo albo wskaż jej folder Binaries.", await Sprawdz());
        var katalog = TestProfil.NowyKatalog();
        // An empty file with the Sfera assembly name is enough for the folder check to pass.
        File.WriteAllText(Path.Combine(katalog, "InsERT.Moria.Sfera.dll"), "");
        vm.KatalogNexo = katalog;
        Assert.Equal("Wybierz bazę nexo.", await Sprawdz());
        // The padding is deliberate, because the saved settings below must hold the trimmed name
        // Nexo_Firma.
        vm.Baza = " Nexo_Firma ";
        vm.AutentykacjaSql = true;
        Assert.Equal("Wpisz login SQL albo wybierz logowanie Windows.", await Sprawdz());
        // Switching back to Windows authentication removes the SQL login requirement, so the error
        // moves on to the operator.
        vm.AutentykacjaWindows = true;
        Assert.Equal("Wpisz operatora nexo.", await Sprawdz());

        vm.Operator = "Szef ";
        var magazyn = new MagazynUstawienNexo(Path.Combine(TestProfil.NowyKatalog(), "polaczenie.json"));
        // This is a round trip through a separate store file: the loaded settings keep the folder,
        // hold the trimmed Baza and Operator, and report Kompletne.
        magazyn.Zapisz(vm.DoUstawien());
        var u = magazyn.Wczytaj();
        Assert.Equal((katalog, "Nexo_Firma", "Szef", true), (u.KatalogNexo, u.Baza, u.Operator, u.Kompletne));
    }

    [Fact]
    public async Task Polaczenie_bez_ustawien_albo_bez_sfery_w_folderze_zwraca_blad()
    {
        var (sfera, magazyn) = Niepolaczona();
        // With nothing saved, ConnectAsync fails with the message about incomplete settings.
        Assert.False(await sfera.ConnectAsync());
        Assert.Equal("Uzupełnij ustawienia połączenia z Subiektem nexo.", sfera.LastError);

        var katalog = TestProfil.NowyKatalog();
        // Complete settings that point at an empty folder move the failure to the missing Sfera
        // assembly, and the message quotes the folder path.
        magazyn.Zapisz(new UstawieniaNexo { KatalogNexo = katalog, Serwer = @"(local)\INSERTNEXO", Baza = "Nexo_Firma", Operator = "Szef" });
        Assert.False(await sfera.ConnectAsync());
        Assert.Equal("W folderze „" + katalog + "” nie ma Sfery nexo. Wskaż instalację nexo w ustawieniach połączenia.", sfera.LastError);
        Assert.False(sfera.IsConnected);

        // Bez połączenia nazwy i pola własne z bazy są puste, a kreator zostaje przy etykietach katalogu.
        var pola = new PolaWlasneNexo(sfera);
        // NazwyZBazy.Brak is a shared instance, so the check is by reference.
        Assert.Same(NazwyZBazy.Brak, await pola.WczytajNazwyAsync());
        Assert.Empty(await pola.ZaladujDlaTowaruAsync());
    }

    [Fact]
    public void Import_towaru_i_kontrahenta_bez_polaczenia_oznacza_rekord_bledem()
    {
        var (sfera, _) = Niepolaczona();
        var slowniki = new SlownikiNexo();
        var pola = new PolaWlasneNexo(sfera);
        var towar = new ProcessedRecord { tw_Symbol = "A1" };
        var kontrahent = new ProcessedRecord { adr_Symbol = "K1" };

        // Importuj does not throw without a connection; it marks the record as failed with a
        // prefixed BrakPolaczenia note. The kontrahent call passes null for the cleanup options,
        // so that path must reach the connection error without touching them.
        new TowaryNexo(sfera, slowniki, pola).Importuj(towar, KluczImportu.Symbol, IstniejacyRekordZachowanie.Aktualizuj, new CleanupOptions(), true);
        new KontrahenciNexo(sfera, slowniki, pola).Importuj(kontrahent, KluczImportu.Ean, IstniejacyRekordZachowanie.Aktualizuj, null!, true);

        Assert.Equal((false, "Nie udało się zapisać towaru: " + BrakPolaczenia), (towar.WynikSukces, towar.WynikUwagi));
        Assert.Equal((false, "Nie udało się zapisać kontrahenta: " + BrakPolaczenia), (kontrahent.WynikSukces, kontrahent.WynikUwagi));
    }

    [Fact]
    public void Pozycje_dokumentu_bez_polaczenia_dostaja_przyczyne_a_wyjatek_idzie_dalej()
    {
        var (sfera, _) = Niepolaczona();
        var opisana = new ProcessedRecord { WynikUwagi = "Nie znaleziono towaru" };
        var pozycje = new List<ProcessedRecord> { new() { tw_Symbol = "A1" }, opisana };

        // DodajPozycje throws the connection error after it annotates the lines. A line with no
        // note gets the "document not saved" text, and a line that already has a note keeps it.
        var ex = Assert.Throws<InvalidOperationException>(() => new DokumentyNexo(sfera).DodajPozycje(7, pozycje, KluczImportu.Symbol));

        Assert.Equal(BrakPolaczenia, ex.Message);
        Assert.Equal("Dokument nie został zapisany: " + BrakPolaczenia, pozycje[0].WynikUwagi);
        Assert.Equal("Nie znaleziono towaru", opisana.WynikUwagi);
    }

    [Fact]
    public void Skladnik_kompletu_bez_symbolu_albo_z_ujemna_iloscia_odrzucony_przed_zapytaniem()
    {
        var (sfera, _) = Niepolaczona();
        var skladniki = new SkladnikiNexo(sfera);
        // Adds one component record, asserts that it failed and returns it so its note can be
        // checked.
        ProcessedRecord Dodaj(string? komplet, string? skladnik, decimal ilosc)
        {
            var r = new ProcessedRecord { sk_SymbolKomplet = komplet!, sk_SymbolSkladnik = skladnik!, sk_Ilosc = ilosc };
            skladniki.Dodaj(r);
            Assert.False(r.WynikSukces);
            return r;
        }

        // The order of checks is: blank kit symbol (whitespace counts as blank), missing component
        // symbol, then negative quantity. These fail before any query, while a quantity of zero
        // passes validation and fails only on the missing connection.
        Assert.Equal("Brak symbolu kompletu", Dodaj(" ", "S1", 1).WynikUwagi);
        Assert.Equal("Brak symbolu składnika", Dodaj("K1", null, 1).WynikUwagi);
        Assert.StartsWith("Błąd dodawania składnika 'S1': ilość musi być większa od zera", Dodaj("K1", "S1", -2).WynikUwagi);
        Assert.Equal("Błąd dodawania składnika 'S1': " + BrakPolaczenia, Dodaj("K1", "S1", 0).WynikUwagi);
    }
}
