/*
 * Checks the conversion rules DataProcessingService applies when one mapped column becomes a typed
 * field, along with the label rules for database names and two wizard helpers. Przetworz feeds
 * each value as a row of column 0 mapped to the given field Id, so one call yields one record per
 * value. Nazwy names price levels 1 and 3, custom towar field 2 and kontrahent field 1, and lists
 * levels 1 and 3 as available.
 */
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;
using SubiektGTTools.Features.Wizard;
using SubiektGTTools.Platforma;

namespace NexoTools.Tests.Platforma;

public class RegulyPlatformyTests
{
    /// <summary>Jedna kolumna zmapowana na pole o podanym Id; zwraca rekord z każdej wartości.</summary>
    private static List<ProcessedRecord> Przetworz(int idPola, params string[] wartosci) =>
        new DataProcessingService().PrzetworzDane(
            wartosci.Select((w, i) => new RawCell(0, i, w)).ToList(),
            [new ColumnMapping { IndexKolumny = 0, IdPoleSubiekt = idPola }]);

    [Fact]
    public void Liczby_z_separatorami_tysiecy_i_przecinkiem()
    {
        // For a decimal field, a space, dot or comma as thousands separator gives 1234.56, and
        // empty or non-numeric text gives 0. The nullable ob_Rabat field instead gives null for
        // blank input.
        var stany = Przetworz(10, "1 234,56", "1.234,56", "1,234.56", "12,5", "", "abc").Select(r => r.tw_StanMin);
        Assert.Equal([1234.56m, 1234.56m, 1234.56m, 12.5m, 0m, 0m], stany);

        var rabaty = Przetworz(208, "15%", " ").Select(r => r.ob_Rabat);
        Assert.Equal([15m, null], rabaty);
    }

    [Fact]
    public void Tak_nie_dwustanowe_i_trojstanowe()
    {
        // Two-state fields turn anything unrecognised into false, while the three-state
        // knt_Aktywny leaves empty and unknown answers as null.
        Assert.Equal([true, true, false, false], Przetworz(132, "Tak", "1", "nie", "x").Select(r => r.tw_CenaOtwarta));
        Assert.Equal([true, false, null, null], Przetworz(181, "yes", "N", "", "może").Select(r => r.knt_Aktywny));
        // Opłata cukrowa przyjmuje wyłącznie true/false.
        Assert.Equal([true, false], Przetworz(22, "TRUE", "tak").Select(r => r.tw_OplCukrowaPodlega));
    }

    [Fact]
    public void Typ_kontrahenta_i_rodzaj_towaru_slownie_i_liczba()
    {
        // The kontrahent type accepts words or a number: leading zeros are allowed, so 02 gives 2,
        // while 4 and empty input give null.
        var typy = Przetworz(186, "Odbiorca", "dostawca", "odbiorca i dostawca", "02", "4", "").Select(r => r.knt_Typ);
        Assert.Equal([1, 2, 3, 2, null, null], typy);

        // The words map to 8, 2, 4, 16 and 1, and the number 8 passes through. Unknown or empty
        // text gives 0 rather than null.
        var rodzaje = Przetworz(2, "Komplet", "usługa", "opakowanie", "opłata", "towar", "8", "inny", "").Select(r => r.tw_Rodzaj);
        Assert.Equal([8, 2, 4, 16, 1, 8, 0, 0], rodzaje);
    }

    private static readonly NazwyZBazy Nazwy = new(
        new Dictionary<int, string> { [1] = "Detal", [3] = "Hurt" },
        new Dictionary<int, string> { [2] = "Marka" },
        new Dictionary<int, string> { [1] = "Region" },
        new HashSet<int> { 1, 3 });

    [Fact]
    public void Etykiety_z_bazy_dla_cen_i_pol_wlasnych()
    {
        // The key is matched ignoring case, as TC_MARZA1 shows. An unnamed level such as 2, level
        // 0 and non-price fields give null, and PoziomCen reads the trailing level number,
        // including two-digit ones.
        Assert.Equal("Cena netto – Hurt", EtykietyZBazy.Opis("tc_CenaNetto3", Nazwy));
        Assert.Equal("Marża – Detal", EtykietyZBazy.Opis("TC_MARZA1", Nazwy));
        Assert.Equal("Pole własne – Marka", EtykietyZBazy.Opis("tw_Pole2", Nazwy));
        Assert.Equal("Pole własne – Region", EtykietyZBazy.Opis("knt_Pole1", Nazwy));
        Assert.Null(EtykietyZBazy.Opis("tc_CenaNetto2", Nazwy));
        Assert.Null(EtykietyZBazy.Opis("tc_CenaNetto0", Nazwy));
        Assert.Null(EtykietyZBazy.Opis("tw_Nazwa", Nazwy));
        Assert.Equal(10, EtykietyZBazy.PoziomCen("tc_Zysk10"));
        Assert.Null(EtykietyZBazy.PoziomCen("tw_Pole1"));
    }

    [Fact]
    public void Katalog_gt_opisuje_pola_i_ukrywa_niedostepne_poziomy_cen()
    {
        var katalog = new KatalogPolGt();
        // Before UstawNazwy is called, every price level is visible.
        Assert.Contains("tc_CenaNetto2", katalog.Widoczne(TypImportu.Towary));

        katalog.UstawNazwy(Nazwy);
        var pola = katalog.WszystkiePola();
        var widoczne = katalog.Widoczne(TypImportu.Towary);

        // Gt labels append the technical key in parentheses and put a kontrahent prefix on
        // kontrahent fields.
        Assert.Equal("Cena netto – Hurt (tc_CenaNetto3)", pola.Single(f => f.Pole == "tc_CenaNetto3").Nazwa);
        Assert.Equal("Kontrahent pole własne – Region (knt_Pole1)", pola.Single(f => f.Pole == "knt_Pole1").Nazwa);
        Assert.Contains("tc_CenaNetto3", widoczne);
        Assert.Contains("tc_CenaNetto0", widoczne);
        Assert.Contains("tw_Nazwa", widoczne);
        // Once names are set, the unlisted levels 2 and 10 are hidden, while level 0 and ordinary
        // fields stay visible.
        Assert.DoesNotContain("tc_CenaNetto2", widoczne);
        Assert.DoesNotContain("tc_CenaBrutto10", widoczne);
    }

    [Fact]
    public void Raport_csv_cytuje_pola_a_klucz_nip_porownuje_same_cyfry()
    {
        // Csv always quotes and doubles inner quotes, and null becomes an empty quoted field.
        // NormalizujIdent keeps only digits for a NIP and otherwise just trims.
        Assert.Equal("\"ab\"\"c\"", WizardViewModel.Csv("ab\"c"));
        Assert.Equal("\"\"", WizardViewModel.Csv(null));
        Assert.Equal("5260250274", WizardViewModel.NormalizujIdent(" PL 526-025-02-74", isNip: true));
        Assert.Equal("PL 526", WizardViewModel.NormalizujIdent(" PL 526 ", isNip: false));
    }
}
