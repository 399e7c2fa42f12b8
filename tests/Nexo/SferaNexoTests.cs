/*
 * Runs the saving logic for towary, kontrahenci and kit components against a SesjaNexo opened with
 * fixed settings. Each test opens and disposes its own session through Sesja. It then reads the
 * saved objects back through sesja.Uchwyt to check what TowaryZapisNexo, KontrahenciZapisNexo and
 * SkladnikiNexoSfera wrote and which notes went to Uwagi. The VAT test needs no session; it passes
 * a fixed array of rates to DokumentyNexoSfera.ZnajdzStawkeVat.
 */
using InsERT.Moria.ModelDanych;
using NexoTools.Import;
using NexoTools.Nexo;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Tests.Nexo;

/// <summary>Logika programu po stronie Sfery, uruchamiana na zastępniku SDK ze stubs/.</summary>
public class SferaNexoTests
{
    /// <summary>
    /// Only server, database and operator are set; no installation folder is given.
    /// </summary>
    private static SesjaNexo Sesja() => SesjaNexo.Polacz(new UstawieniaNexo { Serwer = "serwer", Baza = "Nexo_Firma", Operator = "Szef" });

    [Fact]
    public void Zapis_nowego_towaru_z_planu()
    {
        using var sesja = Sesja();
        // The basic barcode is repeated among the additional ones to check that it is stored once
        // and placed first.
        var plan = new PlanTowaru
        {
            Symbol = "T1", Nazwa = "Młotek", Grupa = "Narzędzia", Cechy = ["nowość", "promocja"],
            KodPodstawowy = "5901234123457", KodyDodatkowe = ["111", "5901234123457", "222"],
        };
        var uwagi = new Uwagi();

        // tw_Rodzaj 2 must produce a unit with symbol usl, and the cleanup word usuń must leave an
        // empty description.
        var wynik = TowaryZapisNexo.Zapisz(sesja, plan, new ProcessedRecord { tw_Rodzaj = 2, tw_Opis = "usuń", tw_Zablokowany = false }, new CleanupOptions(), uwagi);

        Assert.True(wynik.Ok, wynik.Blad);
        Assert.True(uwagi.Puste, uwagi.ToString());
        var t = sesja.Uchwyt.Asortymenty().Znajdz(a => a.Id == wynik.Id)!.Dane;
        Assert.Equal(("T1", "Młotek", "", "usl"), (t.Symbol, t.Nazwa, t.Opis, t.PodstawowaJednostkaMiaryAsortymentu.JednostkaMiary.Symbol));
        Assert.Equal("Narzędzia", t.Grupa?.Nazwa);
        Assert.Equal(["nowość", "promocja"], t.Cechy.Select(c => c.Nazwa));
        var jm = t.PodstawowaJednostkaMiaryAsortymentu;
        Assert.Equal("5901234123457", jm.PodstawowyKodKreskowy?.Kod);
        // The additional codes keep their input order after the basic one, and the duplicate is
        // dropped.
        Assert.Equal(["5901234123457", "111", "222"], jm.KodyKreskowe.Select(k => k.Kod));
        // Aktywny = 0 przenosi towar do kosza po zapisie.
        Assert.Contains(t, sesja.Uchwyt.Asortymenty().Dane.Nieaktywne());
    }

    [Fact]
    public void Zapis_nowego_kontrahenta_z_planu()
    {
        using var sesja = Sesja();
        // The plan carries both the raw and the formatted NIP, and the saved object must expose
        // the formatted one.
        var plan = new PlanKontrahenta { Symbol = "K1", NazwaSkrocona = "ABC", NazwaPelna = "ABC sp. z o.o.", Nip = "5260250274", NipSformatowany = "526-025-02-74", Grupa = "Hurt" };
        // Person fields on a company are skipped with a single note, while the phone, street and
        // email consent are saved.
        var rekord = new ProcessedRecord { adr_Telefon = "123 456", adr_Ulica = "Polna", adr_Imie = "Jan", knt_CrmZgodaEmail = true };
        var uwagi = new Uwagi();

        var wynik = KontrahenciZapisNexo.Zapisz(sesja, plan, rekord, new CleanupOptions(), uwagi);

        Assert.True(wynik.Ok, wynik.Blad);
        Assert.Equal("imię, nazwisko i PESEL pominięte: kontrahent jest firmą", uwagi.ToString());
        var k = sesja.Uchwyt.Podmioty().Znajdz(p => p.Id == wynik.Id)!.Dane;
        Assert.Equal(("K1", "ABC", "ABC sp. z o.o.", "526-025-02-74"), (k.Sygnatura.PelnaSygnatura, k.NazwaSkrocona, k.Firma?.Nazwa, k.NIPSformatowany));
        Assert.Equal("Polna", k.AdresPodstawowy?.Szczegoly.Ulica);
        Assert.Equal(("123 456", true), (k.Kontakty.Single().Wartosc, k.Kontakty.Single().Podstawowy));
        Assert.Equal(["Hurt"], k.Grupy.Select(g => g.Nazwa));
        Assert.Equal((byte)2, k.Zgody.Single().Status);

        // Nieznana forma płatności daje uwagę, a domyślna forma zostaje.
        var domyslna = new FormaPlatnosciPodmiotu { Procent = 100m };
        k.DomyslneFormyPlatnosci.Add(domyslna);
        (plan.IdIstniejacy, plan.FormaPlatnosciId, uwagi) = (wynik.Id, 99, new Uwagi());
        Assert.True(KontrahenciZapisNexo.Zapisz(sesja, plan, new ProcessedRecord(), new CleanupOptions(), uwagi).Ok);
        Assert.Contains("forma płatności", uwagi.ToString());
        Assert.Same(domyslna, k.DomyslneFormyPlatnosci.Single());
    }

    [Fact]
    public void Skladnik_kompletu_dodany_bez_zmian_zmieniony_i_odrzucony()
    {
        using var sesja = Sesja();
        var u = sesja.Uchwyt;
        // Creates an item from the given template, saves it and returns its new Id.
        int Nowy(SzablonAsortymentu szablon, string symbol)
        {
            using var a = u.Asortymenty().Utworz();
            a.WypelnijNaPodstawieSzablonu(szablon);
            a.Dane.Symbol = symbol;
            a.Zapisz();
            return a.Dane.Id;
        }
        var szablony = u.SzablonyAsortymentu().DaneDomyslne;
        var komplet = Nowy(szablony.Komplet, "KPL");
        var towar = Nowy(szablony.Towar, "T1");

        // UstawSkladnik reports Dodany at first and BezZmian for the same quantity. For a
        // different quantity it reports ZmienionaIlosc, and the second value is the previous
        // quantity, 2; the kit then holds 3.5.
        Assert.Equal(new WynikSkladnika(StanSkladnika.Dodany), SkladnikiNexoSfera.UstawSkladnik(sesja, komplet, towar, 2));
        Assert.Equal(new WynikSkladnika(StanSkladnika.BezZmian, 2), SkladnikiNexoSfera.UstawSkladnik(sesja, komplet, towar, 2));
        Assert.Equal(new WynikSkladnika(StanSkladnika.ZmienionaIlosc, 2), SkladnikiNexoSfera.UstawSkladnik(sesja, komplet, towar, 3.5m));
        Assert.Equal(3.5m, u.Asortymenty().Znajdz(a => a.Id == komplet)!.Dane.SkladnikiKompletu.Single().Ilosc);
        // Swapping the roles makes the target an ordinary item, which gives NieKomplet; an Id with
        // no item gives Odrzucony with a description.
        Assert.Equal(StanSkladnika.NieKomplet, SkladnikiNexoSfera.UstawSkladnik(sesja, towar, komplet, 1).Stan);
        Assert.Equal(new WynikSkladnika(StanSkladnika.Odrzucony, Opis: "nexo nie wczytało kompletu"), SkladnikiNexoSfera.UstawSkladnik(sesja, 9999, towar, 1));
    }

    /// <summary>
    /// The two 23% rates differ in Systemowa and NumerPorzadkowy, and the two 0% rates differ in
    /// Zwolniona.
    /// </summary>
    private static readonly StawkaVat Vat23 = new() { Id = 1, Symbol = "23", Nazwa = "23%", Stawka = 0.23m, Systemowa = true, NumerPorzadkowy = 2 };
    private static readonly StawkaVat Vat23Wlasna = new() { Id = 2, Symbol = "23W", Stawka = 0.23m, NumerPorzadkowy = 1 };
    private static readonly StawkaVat Vat8 = new() { Id = 3, Symbol = "8", Stawka = 0.08m, Systemowa = true };
    private static readonly StawkaVat Zw = new() { Id = 4, Symbol = "zw.", Nazwa = "zwolniona", Stawka = 0m, Zwolniona = true, Systemowa = true };
    private static readonly StawkaVat Vat0 = new() { Id = 5, Symbol = "0", Stawka = 0m, Systemowa = true, NumerPorzadkowy = 9 };
    private static readonly StawkaVat[] Stawki = [Vat23Wlasna, Vat23, Vat8, Zw, Vat0];

    [Fact]
    public void Stawka_vat_po_symbolu_nazwie_i_wartosci()
    {
        // Symbol and name match ignoring case and surrounding spaces. 0,23 resolves to the 23%
        // system rate rather than the own rate listed first, "8 %" replaces the current 23%, and
        // 0% picks the non-exempt rate over zw.
        Assert.Same(Zw, DokumentyNexoSfera.ZnajdzStawkeVat(Stawki, "ZW", null));
        Assert.Same(Zw, DokumentyNexoSfera.ZnajdzStawkeVat(Stawki, " zwolniona ", null));
        Assert.Same(Vat23, DokumentyNexoSfera.ZnajdzStawkeVat(Stawki, "0,23", null));
        Assert.Same(Vat8, DokumentyNexoSfera.ZnajdzStawkeVat(Stawki, "8 %", Vat23));
        Assert.Same(Vat0, DokumentyNexoSfera.ZnajdzStawkeVat(Stawki, "0%", null));
        // Bieżąca stawka o tej samej wartości zostaje.
        Assert.Same(Vat23Wlasna, DokumentyNexoSfera.ZnajdzStawkeVat(Stawki, "23", Vat23Wlasna));

        // A value that matches no rate throws InvalidOperationException with the input quoted.
        var ex = Assert.Throws<InvalidOperationException>(() => DokumentyNexoSfera.ZnajdzStawkeVat(Stawki, "7", null));
        Assert.StartsWith("nieznana stawka VAT „7”", ex.Message);
    }
}
