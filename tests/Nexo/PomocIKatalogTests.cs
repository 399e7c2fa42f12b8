/*
 * Checks that the help lists built by PolaPomocyNexo agree with the KatalogPolNexo field
 * catalogue. Together, the four help lists must cover the catalogue's label keys exactly once, and
 * the kit-component list holds only sk_ keys. One test briefly adds a label to the shared Etykiety
 * dictionary to show that an undocumented key lands in the "Pozostałe pola" group of the list
 * chosen by its prefix. The other tests check which fields Widoczne shows for each import type and
 * how names read from the database replace catalogue labels.
 */
using NexoTools.Pomoc;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Tests.Nexo;

public class PomocIKatalogTests
{
    [Fact]
    public void Pomoc_pokazuje_opisane_pola_w_grupach_a_reszte_katalogu_w_pozostalych()
    {
        var towary = PolaPomocyNexo.Towary();

        // A documented field takes its group and description from the help and its display name
        // from the catalogue label.
        var symbol = towary.Single(p => p.Kolumna == "tw_Symbol");
        Assert.Equal("Identyfikacja i opis", symbol.Grupa);
        Assert.Equal(KatalogPolNexo.Etykiety["tw_Symbol"], symbol.Nazwa);
        Assert.NotEmpty(symbol.Opis);

        var listy = new[] { towary, PolaPomocyNexo.Kontrahenci(), PolaPomocyNexo.Dokumenty(), PolaPomocyNexo.Skladniki() };
        // Każdy klucz katalogu trafia do pomocy dokładnie raz.
        Assert.Equal(KatalogPolNexo.Etykiety.Keys.Order(), listy.SelectMany(l => l).Select(p => p.Kolumna).Order());
        Assert.All(listy[3], p => Assert.StartsWith("sk_", p.Kolumna));
        Assert.Empty(PolaPomocyNexo.KluczeBezOpisu());

        // Klucz katalogu bez opisu nie ginie: trafia do „Pozostałe pola” listy wynikającej z przedrostka.
        var etykiety = (Dictionary<string, string>)KatalogPolNexo.Etykiety;
        etykiety["knt_Testowe"] = "Pole testowe";
        try
        {
            Assert.Equal(["knt_Testowe"], PolaPomocyNexo.KluczeBezOpisu());
            var pole = PolaPomocyNexo.Kontrahenci().Last();
            Assert.Equal(("Pozostałe pola", "Pole testowe", "knt_Testowe", ""), (pole.Grupa, pole.Nazwa, pole.Kolumna, pole.Opis));
            Assert.DoesNotContain(PolaPomocyNexo.Towary(), p => p.Kolumna == "knt_Testowe");
        }
        finally
        {
            etykiety.Remove("knt_Testowe");
        }
    }

    [Fact]
    public void Katalog_pokazuje_tylko_pola_z_etykieta_dla_typu()
    {
        var katalog = new KatalogPolNexo();

        // tw_OplCukrowaPodlega is hidden from towary even though it has the tw_ prefix, and adr_
        // fields appear only for kontrahenci.
        var towary = katalog.Widoczne(TypImportu.Towary);
        Assert.Contains("tw_Symbol", towary);
        Assert.DoesNotContain("tw_OplCukrowaPodlega", towary);
        Assert.DoesNotContain("adr_Nip", towary);
        Assert.Contains("adr_Nip", katalog.Widoczne(TypImportu.Kontrahenci));
        Assert.Contains("ob_Ilosc", katalog.Widoczne(TypImportu.Dokumenty));
        Assert.Equal(["sk_Ilosc", "sk_SymbolKomplet", "sk_SymbolSkladnik"], katalog.Widoczne(TypImportu.SkladnikiKompletow).Order());
        Assert.Equal("Rodzaj (towar, usługa, komplet, opakowanie)", katalog.WszystkiePola().Single(f => f.Pole == "tw_Rodzaj").Nazwa);
    }

    [Fact]
    public void Katalog_bierze_etykiety_z_bazy_i_ukrywa_brakujace_poziomy_cen()
    {
        var katalog = new KatalogPolNexo();
        // Price level 1 is named Detaliczna, custom field 3 is named Kolor, there are no
        // kontrahent fields, and only level 1 is listed as available.
        katalog.UstawNazwy(new NazwyZBazy(
            new Dictionary<int, string> { [1] = "Detaliczna" },
            new Dictionary<int, string> { [3] = "Kolor" },
            new Dictionary<int, string>(),
            new HashSet<int> { 1 }));

        var pola = katalog.WszystkiePola();
        Assert.Equal("Cena netto – Detaliczna", pola.Single(f => f.Pole == "tc_CenaNetto1").Nazwa);
        Assert.Equal("Pole własne – Kolor", pola.Single(f => f.Pole == "tw_Pole3").Nazwa);
        Assert.Equal("Pole własne 4", pola.Single(f => f.Pole == "tw_Pole4").Nazwa);

        // Level 1 from the set stays visible and level 0 stays visible although it is not listed,
        // while level 2 is hidden for both towary and dokumenty.
        var widoczne = katalog.Widoczne(TypImportu.Towary);
        Assert.Contains("tc_CenaBrutto1", widoczne);
        Assert.Contains("tc_CenaNetto0", widoczne);
        Assert.DoesNotContain("tc_CenaNetto2", widoczne);
        Assert.DoesNotContain("tc_CenaBrutto2", katalog.Widoczne(TypImportu.Dokumenty));
    }
}
