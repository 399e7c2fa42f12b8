/*
 * Drives the import wizard (WizardViewModel) step by step through its commands and checks its
 * state after each one. The Kreator helper builds the wizard over a given profile, and the Wczytaj
 * helper writes CSV text to a file and runs the load command on it. The profile is the state the
 * tests share: MappingStore keeps mappings under it, so a second wizard built on the same profile
 * starts from what the first one remembered. The first test covers automatic column mapping, the
 * choice of import key, the preview and that memory. The second test loads an exported xlsx
 * template that contains an extended field.
 */
using NexoTools.Dane;
using NexoTools.Import;
using NexoTools.Nexo;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;
using SubiektGTTools.Features.Wizard;
using SubiektGTTools.Infrastructure.License;
using SubiektGTTools.Infrastructure.Persistence;
using SubiektGTTools.Infrastructure.Services;
using SubiektGTTools.Platforma;

namespace NexoTools.Tests;

/// <summary>
/// Kreator złożony z usług platformy i klas nexo tak, jak rejestruje je App; bez połączenia ze Sferą.
/// Okna pomocy i ustawień połączenia (PomocNexo, UstawieniaPolaczeniaNexo) to typy WPF, których tu nie ma.
/// </summary>
public class KreatorTests
{
    /// <summary>
    /// When polaKreatora is given, the wizard uses it for extended fields; otherwise it uses the
    /// PolaWlasneNexo built over the unconnected Sfera service.
    /// </summary>
    private static WizardViewModel Kreator(ProfilAplikacji profil, IExtendedFieldsService? polaKreatora = null)
    {
        var magazyn = new MagazynUstawienNexo(profil);
        var sfera = new SferaNexoService(magazyn);
        var slowniki = new SlownikiNexo();
        var pola = new PolaWlasneNexo(sfera);
        var importer = new ImporterNexo(new TowaryNexo(sfera, slowniki, pola), new KontrahenciNexo(sfera, slowniki, pola),
            new DokumentyNexo(sfera), new SkladnikiNexo(sfera), slowniki);
        return new WizardViewModel(new FileImportService(), new DataProcessingService(), sfera, importer, new KatalogPolNexo(),
            null!, profil, new MappingStore(profil), new LicenseStore(profil), new ExportTemplateService(), polaKreatora ?? pola,
            new EksportNexo(sfera));
    }

    /// <summary>
    /// The path is set before the command runs, because WczytajPlikCommand loads whatever
    /// vm.SciezkaPlik names.
    /// </summary>
    private static async Task Wczytaj(WizardViewModel vm, string tresc)
    {
        vm.SciezkaPlik = Path.Combine(TestProfil.NowyKatalog(), "towary.csv");
        File.WriteAllText(vm.SciezkaPlik, tresc);
        await vm.WczytajPlikCommand.ExecuteAsync(null);
    }

    /// <summary>Pola rozszerzone towaru, jakie PolaWlasneNexo wczytałoby z bazy.</summary>
    private sealed class PolaZBazy(params ExtendedFieldDef[] pola) : IExtendedFieldsService
    {
        public IReadOnlyList<ExtendedFieldDef> Pola => pola;
        public IReadOnlyList<ExtendedFieldDef> PolaKontrahenci => [];
        public Task<IReadOnlyList<ExtendedFieldDef>> ZaladujDlaTowaruAsync(CancellationToken ct = default) => Task.FromResult(Pola);
        public Task<IReadOnlyList<ExtendedFieldDef>> ZaladujDlaKontrahentaAsync(CancellationToken ct = default) => Task.FromResult(PolaKontrahenci);
        public void Wyczysc() { }
        public ExtendedFieldDef? ZnajdzPoPwpId(int pwpId) => null;
        public ExtendedFieldDef? ZnajdzPoPwpIdKontrahenta(int pwpId) => null;
    }

    [Fact]
    public async Task Plik_towarow_mapuje_sie_automatycznie_a_mapowanie_zostaje_zapamietane()
    {
        var profil = TestProfil.Nowy();
        var vm = Kreator(profil);
        // A fresh wizard opens on step 1 (PolaczSfere), cannot move on and shows "Brak licencji".
        Assert.Equal((WizardKrok.PolaczSfere, 1, false, "Brak licencji"), (vm.AktualnyKrok, vm.NumerKroku, vm.MoznaDalej, vm.LicencjaText));

        vm.WybierzTypCommand.Execute(TypImportu.Towary);
        await vm.DalejCommand.ExecuteAsync(null);
        Assert.Equal((WizardKrok.WybierzTyp, true), (vm.AktualnyKrok, vm.MoznaDalej));
        await vm.DalejCommand.ExecuteAsync(null);
        // On WczytajPlik, Dalej stays disabled until a file has been read.
        Assert.Equal((WizardKrok.WczytajPlik, false), (vm.AktualnyKrok, vm.MoznaDalej));

        // The file uses semicolons as separators and a decimal comma. Two headers carry a
        // technical name in brackets, and "Uwagi magazynu" matches no field.
        await Wczytaj(vm, "Symbol [tw_Symbol];Nazwa;Kod kreskowy (EAN);Cena [tc_CenaNetto1];Uwagi magazynu\n" +
                          "A1;Młotek;5901234123457;10,50;x\nB2;Klucz;;7;y\n");

        Assert.Equal(("Wczytano 5 kolumn, 2 wierszy", true, true), (vm.StatusImportu, vm.MoznaDalej, vm.PokazSeparatorCsv));
        // Headers map to field ids: "Symbol [tw_Symbol]" gives 3, "Nazwa" gives 4, "Kod kreskowy
        // (EAN)" gives 9, "Cena [tc_CenaNetto1]" gives 32, and the unmatched column gives 0.
        // Because the EAN column is mapped, the key defaults to Ean.
        Assert.Equal([3, 4, 9, 32, 0], vm.Mapowania.Select(m => m.IdPoleSubiekt));
        Assert.Equal((KluczImportu.Ean, true), (vm.KluczImportu, vm.KluczZmapowany));

        await vm.DalejCommand.ExecuteAsync(null);
        Assert.Equal((WizardKrok.MapujKolumny, true), (vm.AktualnyKrok, vm.MoznaDalej));
        // The unmatched fifth column is mapped by hand to field 20, which the preview headers as
        // "Uwagi". The key is switched to Symbol; the next wizard on this profile starts with that
        // key.
        vm.Mapowania[4].IdPoleSubiekt = 20;
        vm.IsKluczSymbol = true;
        Assert.True(vm.MoznaDalej);

        await vm.DalejCommand.ExecuteAsync(null);
        Assert.Equal(WizardKrok.Podglad, vm.AktualnyKrok);
        // Bez połączenia ze Sferą importu nie da się zacząć.
        Assert.False(vm.MoznaDalej);
        var podglad = vm.PreviewData!.Table!;
        // Preview columns take the field names, not the file headers, so "Cena [tc_CenaNetto1]"
        // becomes "Cena netto – poziom cen 1". Cell values stay as text, as in "10,50".
        Assert.Equal(["Symbol", "Nazwa", "Kod kreskowy (EAN)", "Cena netto – poziom cen 1", "Uwagi"], podglad.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(["A1", "Młotek", "5901234123457", "10,50", "x"], podglad.Rows[0].ItemArray);
        Assert.Equal(2, podglad.Rows.Count);

        // Inny typ importu: plik trzeba wczytać i zmapować od nowa.
        vm.WrocDoCommand.Execute(WizardKrok.WybierzTyp);
        vm.WybierzTypCommand.Execute(TypImportu.Kontrahenci);
        await vm.DalejCommand.ExecuteAsync(null);
        Assert.Equal((WizardKrok.WczytajPlik, false), (vm.AktualnyKrok, vm.MoznaDalej));

        // Następny plik tego typu: zapamiętany klucz i kolumna bez nazwy technicznej; dwie kolumny
        // o tej samej nazwie dostają to samo pole, a do pamięci trafia pierwsza.
        var nastepny = Kreator(profil);
        Assert.Equal(KluczImportu.Symbol, nastepny.KluczImportu);
        await nastepny.DalejCommand.ExecuteAsync(null);
        await nastepny.DalejCommand.ExecuteAsync(null);
        await Wczytaj(nastepny, "Uwagi magazynu;Symbol;Uwagi magazynu\nz;C3;w\n");
        Assert.Equal([20, 3, 20], nastepny.Mapowania.Select(m => m.IdPoleSubiekt));
        Assert.True(nastepny.KluczZmapowany);
        await nastepny.DalejCommand.ExecuteAsync(null);
        await nastepny.DalejCommand.ExecuteAsync(null);
        Assert.Equal(WizardKrok.Podglad, nastepny.AktualnyKrok);
        // The count is 2 rather than 5: the second wizard's save replaced the earlier Towary
        // mapping, and the duplicate "Uwagi magazynu" collapsed into one entry.
        Assert.Equal(2, new MappingStore(profil).Wczytaj(TypImportu.Towary)!.KolumnaDoPolaId.Count);
    }

    [Fact]
    public async Task Szablon_z_polem_rozszerzonym_wczytuje_sie_z_mapowaniem()
    {
        var profil = TestProfil.Nowy();
        var vm = Kreator(profil, new PolaZBazy(new ExtendedFieldDef(5, "Marka", "Marka", 1)));
        vm.WybierzTypCommand.Execute(TypImportu.Towary);
        var sciezka = Path.Combine(TestProfil.NowyKatalog(), "szablon.xlsx");
        // The template holds the symbol field and the extended field "Marka" with id 10005, which
        // matches the definition that PolaZBazy supplies.
        new ExportTemplateService().EksportujXlsx(sciezka, [vm.WszystkiePola.Single(f => f.Pole == "tw_Symbol"),
            new SubiektField(10005, "PoleRozszerzone:Marka", "📋 Marka (pole rozszerzone)", TypImportu.Towary)]);

        vm.SciezkaPlik = sciezka;
        await vm.WczytajPlikCommand.ExecuteAsync(null);

        // Loading the template maps its two columns back to 3 and 10005.
        Assert.Equal([3, 10005], vm.Mapowania.Select(m => m.IdPoleSubiekt));
    }
}
