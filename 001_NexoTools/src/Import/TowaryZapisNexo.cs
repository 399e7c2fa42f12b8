/*
 * Writes one planned product into nexo through the Sfera API, either creating it from the default
 * template for its kind or opening an existing one to overwrite. Zapisz sets the order: an
 * optional restore from the bin, then, on the open object, collection cleanup for existing
 * products, field writing through Pisz and its helpers, the main save and the photo. Only after
 * that object is disposed do the price-list rows, the flag and the move to the bin run, each
 * opening its own object by the saved Id. Many steps are wrapped in Probuj or their own try/catch,
 * so a failure becomes a note in Uwagi and a Serilog warning instead of stopping the product. Only
 * a failed restore, a failed open or a failed main save returns a failure result.
 */
using System.Globalization;
using InsERT.Moria.API;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.CennikiICeny;
using InsERT.Moria.Klienci;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Narzedzia.PolaWlasne2;
using InsERT.Moria.Sfera;
using InsERT.Moria.Zdjecia;
using InsERT.Mox.DataAccess.EntityFramework;
using InsERT.Mox.Formatting;
using Serilog;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Import;

/// <summary>
/// Zapis towaru do nexo przez Sferę: nowy towar z szablonu dla rodzaju albo istniejący do nadpisania.
/// Kolejność: dane towaru, zdjęcie, ceny poziomów, flaga, Aktywny=0 → kosz. Zmiany z danych planu.
/// </summary>
public static class TowaryZapisNexo
{
    /// <param name="uw">na potrzeby uwag do zapisu.</param>
    /// <returns>wynik: Id towaru albo komunikat błędu.</returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static WynikZapisuNexo Zapisz(NexoTools.Nexo.SesjaNexo sesja, PlanTowaru p, SubiektGTTools.Domain.Models.ProcessedRecord r,
        SubiektGTTools.Domain.Models.CleanupOptions o, Uwagi uw)
    {
        var u = sesja.Uchwyt;
        var aso = u.Asortymenty();
        // The flag decides template versus overwrite here, and it is passed on so that cleanup and
        // photo removal happen only for existing products.
        var nowy = p.IdIstniejacy == null;

        // przywrócenie z kosza
        if (p.IdIstniejacy is int ist && p.WKoszu)
        {
            var nieakt = aso.Dane.Nieaktywne().FirstOrDefault(a => a.Id == ist);
            if (nieakt != null)
            {
                using var a = aso.Znajdz(nieakt);
                a.Aktywuj();
                // A save happens only when Aktywuj changed something. A failed save ends the whole
                // record before any field is written.
                if (a.Zmodyfikowany && !a.Zapisz()) return WynikZapisuNexo.Porazka("Nie udało się przywrócić towaru z kosza: " + BledyNexo.Opis(a));
                uw.Dodaj("towar przywrócono z kosza");
            }
        }

        // The predicate form of Znajdz is used for existing products. A null result ends the
        // record with a failure that shows the Id.
        IAsortyment? t = nowy ? aso.Utworz() : aso.Znajdz(a => a.Id == p.IdIstniejacy!.Value);
        if (t == null) return WynikZapisuNexo.Porazka($"Nie udało się otworzyć towaru (Id {p.IdIstniejacy}) w nexo.");
        int id;
        try
        {
            // The template is applied before Pisz, so every value from the plan overrides the
            // template's defaults.
            if (nowy) t.WypelnijNaPodstawieSzablonu(Szablon(u, r.tw_Rodzaj, uw));
            else WyczyscKolekcje(t, o, uw);
            Pisz(u, t, p, r, o, nowy, uw);
            // On a failed save the return still passes through finally, so the object is disposed.
            if (!t.Zapisz()) return WynikZapisuNexo.Porazka(BledyNexo.Opis(t));
            // The Id is read only after a successful save. All later steps use it to reopen the
            // product.
            id = t.Dane.Id;
            // The photo runs while t is still open because Zdjecie saves t a second time when the
            // gallery changed.
            Zdjecie(t, p, o, nowy, uw);
        }
        finally { t.Dispose(); }
        // These steps work by Id on separate objects, so they need the product already saved. A
        // failure in any of them only adds a note.
        Ceny(u, id, p, uw);
        Flaga(u, id, p, uw);
        // Moving to the bin comes last, after prices and flag have been written. It happens only
        // when tw_Zablokowany compares equal to false.
        if (r.tw_Zablokowany == false) Deaktywuj(aso, id, uw);
        return WynikZapisuNexo.Sukces(id);
    }

    /// <summary>szablon asortymentu nexo dla rodzaju planu (1,2,4,8,16 jak RodzajTowaru).</summary>
    private static SzablonAsortymentu Szablon(Uchwyt u, int rodzaj, Uwagi uw)
    {
        var sz = u.SzablonyAsortymentu().DaneDomyslne;
        switch (rodzaj)
        {
            // Both 0 and 1 map to the goods template. Any other value, e.g. 3, adds a note and
            // falls back to goods.
            case 0:
            case 1:
                return sz.Towar;
            case 2:
                return sz.Usluga;
            case 4:
                return sz.Opakowanie;
            case 8:
                return sz.Komplet;
            case 16:
                return sz.Oplata;
            default:
                uw.Dodaj($"nieznany rodzaj {rodzaj} (1 towar, 2 usługa, 4 opakowanie, 8 komplet, 16 opłata) — założono towar");
                return sz.Towar;
        }
    }

    /// <summary>usuwa cechy, kody dodatkowe, składniki kompletu i jednostki miary. Jednostka podst. i kod podst. są potrzebne.</summary>
    private static void WyczyscKolekcje(IAsortyment t, SubiektGTTools.Domain.Models.CleanupOptions o, Uwagi uw)
    {
        var d = t.Dane;
        // Each collection is copied with ToList before removing, because removing while
        // enumerating the live collection would throw.
        if (o.UsunCechyTowarow) Probuj(uw, "usuwanie cech", () => { foreach (var c in d.Cechy.ToList()) d.Cechy.Remove(c); });
        if (o.UsunKodyKreskowe) Probuj(uw, "usuwanie kodów dodatkowych", () =>
        {
            // Only extra codes of the base unit are removed; its primary barcode stays.
            var podst = d.PodstawowaJednostkaMiaryAsortymentu;
            foreach (var k in podst.KodyKreskowe.Where(k => k != podst.PodstawowyKodKreskowy).ToList()) podst.KodyKreskowe.Remove(k);
        });
        if (o.UsunSkladnikiKompletu) Probuj(uw, "usuwanie składników kompletu", () =>
        {
            foreach (var s in t.Skladniki.Wszystkie.ToList()) t.Skladniki.Usun(s.Skladnik);
        });
        if (o.UsunJednostkiMiar) Probuj(uw, "usuwanie jednostek miar", () =>
        {
            var podst = d.PodstawowaJednostkaMiaryAsortymentu;
            // The sales, purchase, storage and comparison units are pointed at the base unit
            // first, so none of them refers to a unit removed on the next line.
            d.JednostkaSprzedazy = podst; d.JednostkaZakupu = podst; d.JednostkaMagazynowa = podst; d.JednostkaPorownawcza = podst;
            foreach (var j in d.JednostkiMiar.Where(j => j != podst).ToList()) t.JednostkiMiary.UsunJednostkeMiary(j.JednostkaMiary);
        });
    }

    /// <summary>wszystko na towarze z planu: pola prostego typu, grupa, cechy, jednostki, kody, dostawca, producent, pola, wagi.</summary>
    private static void Pisz(Uchwyt u, IAsortyment t, PlanTowaru p, SubiektGTTools.Domain.Models.ProcessedRecord r,
        SubiektGTTools.Domain.Models.CleanupOptions o, bool nowy, Uwagi uw)
    {
        var d = t.Dane;

        // A symbol from the plan wins. A new product without one gets an automatic symbol, and an
        // existing one keeps its symbol.
        if (p.Symbol != null) d.Symbol = p.Symbol;
        else if (nowy) t.AutoSymbol();
        if (p.Nazwa != null) d.Nazwa = p.Nazwa;
        else if (nowy && string.IsNullOrEmpty(d.Nazwa)) d.Nazwa = d.Symbol ?? "";

        // The limits are 4000 for the description, 255 for notes, 512 for the web page and 50 for
        // PKWiU and CN; the full characteristic has no practical limit.
        Tekst(r.tw_Opis, 4000, "Opis", uw, v => d.Opis = v);
        Tekst(r.tw_Uwagi, 255, "Uwagi", uw, v => d.Uwagi = v);
        Tekst(r.tw_WWW, 512, "Stronę WWW", uw, v => d.StronaWWW = v);
        Tekst(r.tw_Charakterystyka, int.MaxValue, "Charakterystykę", uw, v => d.PelnaCharakterystyka = v);
        Tekst(r.tw_PKWiU, 50, "PKWiU", uw, v => d.PKWiU = v);
        Tekst(r.tw_KodTowaru, 50, "Kod CN", uw, v => d.KodCN = v);
        // A zero is read as "not given", so this path cannot set a record price of 0.
        if (r.tc_CenaNetto0 != 0) d.CenaEwidencyjna = r.tc_CenaNetto0;

        // If the VAT lookup yields null, reading .Dane throws, and Probuj turns that into a note
        // while the rest of the product is still written.
        if (p.StawkaSprzedazSymbol != null) Probuj(uw, "stawka VAT sprzedaży", () => d.StawkaVatSprzedaz = u.StawkiVat().Znajdz(p.StawkaSprzedazSymbol)!.Dane);
        if (p.StawkaZakupSymbol != null) Probuj(uw, "stawka VAT zakupu", () => d.StawkaVatKupno = u.StawkiVat().Znajdz(p.StawkaZakupSymbol)!.Dane);

        // These switches are only ever turned on. A false value in the file leaves the current
        // nexo setting. The two payment settings are integer fields set to 1.
        if (r.tw_CenaOtwarta) d.OtwartaCena = true;
        if (r.tw_SerwisAukcyjny) d.SerwisAukcyjny = true;
        if (r.tw_SklepInternet) d.SklepInternetowy = true;
        if (r.tw_SprzedazMobilna) d.SprzedazMobilna = true;
        if (r.tw_KontrolaTW) d.TerminWaznosciKontrola = true;
        if (r.tw_MechanizmPodzielonejPlatnosci) d.PodlegaPodzielonejPlatnosci = 1;
        if (r.tw_OdwrotneObciazenie) d.PodlegaOdwrotnemuObciazeniu = 1;
        if (r.tw_ObrotMarza) d.PodlegaObrotowiVATMarza = true;
        if (r.tw_WagaEtykiet) d.PrzeznaczonyDoWazenia = true;
        // As with the price, zero means the value was not given, so neither count can be reset to
        // 0 here.
        if (r.tw_CzasDostawy != 0) d.LiczbaDniDoRealizacjiDostawcy = r.tw_CzasDostawy;
        if (r.tw_DniWaznosc != 0) d.TerminWaznosciLiczbaDni = r.tw_DniWaznosc;

        Grupa(u, d, p, uw);
        Cechy(u, d, p, uw);

        // Clearing takes priority over a country Id. An unknown Id makes First throw, and that
        // becomes a note.
        if (p.KrajCzysc) d.DomyslnePanstwoPochodzenia = null;
        else if (p.KrajId is int kraj) Probuj(uw, "kraj pochodzenia", () =>
            d.DomyslnePanstwoPochodzenia = u.Panstwa().Dane.Wszystkie().First(x => x.Id == kraj));

        // Units are set before codes and before the fiscal and mass fields, so those writes land
        // on the base unit chosen by the plan.
        Jednostki(u, t, p, r, uw);
        Kody(d, p, o.ZastapKodyDodatkowe);

        var jm = d.PodstawowaJednostkaMiaryAsortymentu;
        Tekst(r.tw_UrzNazwa, 255, "Nazwę dla urządzeń fiskalnych", uw, v => jm.NazwaAsortymentuDlaUrzadzeniaFiskalnego = v);
        if (r.tw_PLU != 0) jm.KodPLU = r.tw_PLU;
        if (r.tw_Masa != 0) jm.Masa = r.tw_Masa;
        // The "net same as gross" switch is turned off before the net mass is set, so the separate
        // value is kept.
        if (r.tw_MasaNetto != 0) { jm.MasaNettoTakaSamaJakBrutto = false; jm.MasaNetto = r.tw_MasaNetto; }
        if (r.tw_Objetosc != 0) jm.Objetosc = r.tw_Objetosc;

        DostawcaIProducent(u, t, p, uw);

        // The minimum stock is set only when both a warehouse Id and a non-zero minimum are given.
        if (p.MagazynId is int mag && r.tw_StanMin != 0) Probuj(uw, "stan minimalny", () =>
            t.UstawStanMinimalny(u.Magazyny().Dane.Wszystkie().First(m => m.Id == mag), r.tw_StanMin));

        // pola własne proste — tylko gdy coś faktycznie było w pliku (inaczej wyczyściłby pola założone w nexo)
        var proste = new[] { r.tw_Pole1, r.tw_Pole2, r.tw_Pole3, r.tw_Pole4, r.tw_Pole5, r.tw_Pole6, r.tw_Pole7, r.tw_Pole8 };
        if (proste.Any(v => !WalidacjaNexo.Puste(v)))
            PolaWlasneProste(u.UtworzPolaWlasneStdAccessor(d), proste, uw);
        if (p.PolaRozszerzone.Count > 0) Probuj(uw, "pola własne zaawansowane", () =>
        {
            IPolaWlasneAdv2Accessor adv;
            // Creating the accessor throws when nexo defines no advanced fields for products. That
            // is caught here to give a specific note, and the return leaves only the lambda.
            try { adv = u.UtworzPolaWlasneAdv2Accessor(d, true); }
            catch (Exception ex) { Log.Warning(ex, "Brak pól własnych zaawansowanych dla towarów"); uw.Dodaj("pól własnych zaawansowanych nie zapisano: nexo nie ma takich pól dla towarów"); return; }
            PolaRozszerzone(adv, p.PolaRozszerzone, uw);
        });
    }

    private static void Grupa(Uchwyt u, Asortyment d, PlanTowaru p, Uwagi uw)
    {
        // Clearing wins over a group name. A name that is not found creates a new group, and if
        // that save fails the product's group is left unchanged.
        if (p.GrupaCzysc) { d.Grupa = null; return; }
        if (p.Grupa == null) return;
        Probuj(uw, $"grupa „{p.Grupa}”", () =>
        {
            var g = u.GrupyAsortymentu().Znajdz(p.Grupa);
            if (g == null)
            {
                g = u.GrupyAsortymentu().Utworz();
                g.Dane.Nazwa = p.Grupa;
                if (!g.Zapisz()) { uw.Dodaj($"nie udało się założyć grupy „{p.Grupa}”: " + BledyNexo.Opis(g)); return; }
                Log.Information("Założono grupę asortymentu {Grupa}", p.Grupa);
            }
            d.Grupa = g.Dane;
        });
    }

    private static void Cechy(Uchwyt u, Asortyment d, PlanTowaru p, Uwagi uw)
    {
        // Clearing removes every feature and ignores any list in the plan.
        if (p.CechyCzysc) { foreach (var c in d.Cechy.ToList()) d.Cechy.Remove(c); return; }
        if (p.Cechy == null) return;
        // Each feature name has its own Probuj, so one failed lookup or creation does not stop the
        // others.
        foreach (var nazwa in p.Cechy)
            Probuj(uw, $"cecha „{nazwa}”", () =>
            {
                var c = u.CechyAsortymentu().Znajdz(nazwa);
                if (c == null)
                {
                    c = u.CechyAsortymentu().Utworz();
                    c.Dane.Nazwa = nazwa;
                    if (!c.Zapisz()) { uw.Dodaj($"nie udało się założyć cechy „{nazwa}”: " + BledyNexo.Opis(c)); return; }
                    Log.Information("Założono cechę asortymentu {Cecha}", nazwa);
                }
                // A feature already on the product, matched by Id, is not added twice.
                if (!d.Cechy.Any(x => x.Id == c.Dane.Id)) d.Cechy.Add(c.Dane);
            });
    }

    private static void Jednostki(Uchwyt u, IAsortyment t, PlanTowaru p, SubiektGTTools.Domain.Models.ProcessedRecord r, Uwagi uw)
    {
        var d = t.Dane;
        if (p.JmPodstawowa != null) Probuj(uw, "jednostka podstawowa", () =>
        {
            var jm = u.JednostkiMiar().Znajdz(p.JmPodstawowa)!.Dane;
            // The base unit is changed only when it differs, so an existing product with the same
            // unit is not rebuilt.
            if (d.PodstawowaJednostkaMiaryAsortymentu?.JednostkaMiary?.Id != jm.Id)
                t.JednostkiMiary.UstawPodstawowaJednostkeMiary(jm);
        });
        if (p.JmSprzedazy != null) Probuj(uw, "jednostka sprzedaży", () =>
            d.JednostkaSprzedazy = Dodatkowa(u, t, p.JmSprzedazy, r.tw_SprzedazJmPrzelicznik, uw));
        if (p.JmZakupu != null) Probuj(uw, "jednostka zakupu", () =>
            d.JednostkaZakupu = Dodatkowa(u, t, p.JmZakupu, r.tw_ZakupJmPrzelicznik, uw));
    }

    /// <summary>jednostka dodatkowa: dodaje do towaru (przelicznik do podstawowej) i ustawia na nią.</summary>
    private static JednostkaMiaryAsortymentu Dodatkowa(Uchwyt u, IAsortyment t, string symbol, decimal przelicznik, Uwagi uw)
    {
        var jm = u.JednostkiMiar().Znajdz(symbol)!.Dane;
        var podst = t.Dane.PodstawowaJednostkaMiaryAsortymentu;
        // When the sales or purchase unit equals the base unit, no extra unit is created and the
        // base entry is returned.
        if (podst.JednostkaMiary.Id == jm.Id) return podst; // taka sama jak podstawowa
        // A missing or non-positive ratio becomes 1 for a new unit. An existing unit keeps its
        // ratio unless the plan gives one above 0.
        var przel = przelicznik > 0 ? przelicznik : 1;
        var ja = t.JednostkiMiary.ZnajdzJednostkeMiary(jm);
        // A new unit is added against the base unit with counts 1 and przel, e.g. a box of 12
        // gives 1 box to 12 base units.
        if (ja == null) return t.JednostkiMiary.DodajJednostkeMiary(jm, podst, 1, przel);
        // już jest w towarze — przelicznik jak w planie
        if (przelicznik > 0)
        {
            // A direct converter between this unit and the base may be stored in either direction.
            // One that goes through a third unit is not found and only earns a note.
            var p = ja.PrzelicznikJednostkiNadrzednej.Concat(ja.PrzelicznikJednostkiPodrzednej)
                .FirstOrDefault(x => (x.JednostkaNadrzedna == ja && x.JednostkaPodrzedna == podst) || (x.JednostkaNadrzedna == podst && x.JednostkaPodrzedna == ja));
            if (p == null) uw.Dodaj($"przelicznika jednostki {symbol} nie zmieniono (jednostka liczona przez inną jednostkę)");
            else if (p.JednostkaNadrzedna == ja) { p.LiczbaJednostkiNadrzednej = 1; p.LiczbaJednostkiPodrzednej = przel; }
            else { p.LiczbaJednostkiNadrzednej = przel; p.LiczbaJednostkiPodrzednej = 1; }
        }
        return ja;
    }

    private static void Kody(Asortyment d, PlanTowaru p, bool zastap)
    {
        var jm = d.PodstawowaJednostkaMiaryAsortymentu;

        // An empty string means remove the primary code, while null leaves it untouched.
        if (p.KodPodstawowy == "")
        { // pusty w pliku = usuń
            // The primary reference is cleared before the code is removed from the collection, so
            // it never points at a removed code.
            if (jm.PodstawowyKodKreskowy is { } kodUsun) { jm.PodstawowyKodKreskowy = null; jm.KodyKreskowe.Remove(kodUsun); }
        }
        else if (p.KodPodstawowy != null)
        {
            var obecny = jm.PodstawowyKodKreskowy;
            // The comparison is ordinal, so a change only in letter case still counts as a new
            // primary code.
            if (!string.Equals(obecny?.Kod, p.KodPodstawowy, StringComparison.Ordinal))
            {
                // kod mógł już być na liście dodatkowych
                var wKolekcji = jm.KodyKreskowe.FirstOrDefault(k => k != obecny && k.Kod == p.KodPodstawowy);
                // When the new code already exists as an extra code, that entry is promoted and
                // the old primary is dropped, so there is no duplicate.
                if (wKolekcji != null)
                {
                    if (obecny != null) { jm.PodstawowyKodKreskowy = null; jm.KodyKreskowe.Remove(obecny); }
                    jm.PodstawowyKodKreskowy = wKolekcji;
                }
                else if (obecny != null) obecny.Kod = p.KodPodstawowy;
                else { var nowy = new KodKreskowy(); jm.KodyKreskowe.Add(nowy); jm.PodstawowyKodKreskowy = nowy; nowy.Kod = p.KodPodstawowy; }
            }
        }

        // Clearing removes every extra code, keeps the primary and ignores the plan's list.
        if (p.KodyDodatkoweCzysc) { foreach (var k in jm.KodyKreskowe.Where(k => k != jm.PodstawowyKodKreskowy).ToList()) jm.KodyKreskowe.Remove(k); return; }
        if (p.KodyDodatkowe == null) return;
        // In replace mode, extra codes missing from the list are removed, compared without case.
        // The primary code is never removed.
        if (zastap) foreach (var k in jm.KodyKreskowe.Where(k => k != jm.PodstawowyKodKreskowy && !p.KodyDodatkowe.Contains(k.Kod ?? "", StringComparer.OrdinalIgnoreCase)).ToList())
            jm.KodyKreskowe.Remove(k);
        // The set holds every current code, primary included, compared without case. Add returns
        // false for a duplicate, so a list with "ABC" and "abc", or one repeating the primary,
        // adds at most one new code.
        var jest = new HashSet<string>(jm.KodyKreskowe.Select(k => k.Kod ?? ""), StringComparer.OrdinalIgnoreCase);
        foreach (var k in p.KodyDodatkowe)
            if (jest.Add(k)) { var nowy = new KodKreskowy(); jm.KodyKreskowe.Add(nowy); nowy.Kod = k; }
    }

    private static void DostawcaIProducent(Uchwyt u, IAsortyment t, PlanTowaru p, Uwagi uw)
    {
        var d = t.Dane;
        if (p.DostawcaId is int did) Probuj(uw, "dostawca", () =>
        {
            // An existing supplier link for this party is reused. Otherwise the party is added as
            // a supplier, and an unknown Id makes First throw into a note.
            var pol = d.DaneAsortymentuDlaPodmiotow.FirstOrDefault(x => x.Rola == (int)RoleDlaPodmiotu.Dostawca && x.Podmiot?.Id == did)
                ?? t.Dostawcy.Dodaj(u.Podmioty().Dane.Wszystkie().First(x => x.Id == did));
            // The link becomes the primary supplier only when it is not already.
            if (!ReferenceEquals(d.DaneAsortymentuDostawcyPodstawowego, pol)) t.Dostawcy.Podstawowy = pol;
            if (p.SymbolUDostawcy != null) pol.Symbol = p.SymbolUDostawcy;
        });
        else if (p.DostawcaCzysc) Probuj(uw, "usuwanie dostawcy", () =>
        {
            // Clearing removes only the primary supplier's party; other supplier links stay.
            if (d.DaneAsortymentuDostawcyPodstawowego is { Podmiot: { } dost }) t.Dostawcy.Usun(dost);
        });
        else if (p.SymbolUDostawcy != null)
        {
            // Without a supplier Id, a supplier symbol goes onto the current primary supplier.
            // With none, it is skipped with a note.
            if (d.DaneAsortymentuDostawcyPodstawowego is { } pol) pol.Symbol = p.SymbolUDostawcy;
            else uw.Dodaj("symbol u dostawcy pominięty: towar nie ma dostawcy (wypełnij kolumnę Dostawca)");
        }

        if (p.ProducentId is int pid) Probuj(uw, "producent", () =>
        {
            var pr = d.DaneAsortymentuDlaPodmiotow.FirstOrDefault(x => x.Rola == (int)RoleDlaPodmiotu.Producent);
            // The producer is set only when the current producer entry points to a different party
            // or there is none.
            if (pr?.Podmiot?.Id != pid) t.Producent.Ustaw(u.Podmioty().Dane.Wszystkie().First(x => x.Id == pid));
        });
        else if (p.ProducentCzysc) Probuj(uw, "usuwanie producenta", () =>
        {
            if (d.DaneAsortymentuDlaPodmiotow.Any(x => x.Rola == (int)RoleDlaPodmiotu.Producent)) t.Producent.Usun();
        });
    }

    internal static void PolaWlasneProste(IPolaWlasneStdAccessor std, string[] wartosci, Uwagi uw)
    {
        for (var i = 0; i < wartosci.Length; i++)
        {
            // A null from WalidacjaNexo.Tekst skips the field. An empty value clears it with null,
            // and any other value is cut to 64 characters.
            if (WalidacjaNexo.Tekst(wartosci[i]) is not { } v) continue;
            var nr = i + 1;
            // Cell index i maps to field PoleWlasne(i+1), so the eight cells fill PoleWlasne1 to
            // PoleWlasne8.
            Probuj(uw, $"pole własne {nr}", () => std.UstawWartoscPoId($"PoleWlasne{nr}", v == "" ? null : WalidacjaNexo.Przytnij(v, 64, $"Pole własne {nr}", uw)));
        }
    }

    internal static void PolaRozszerzone(IPolaWlasneAdv2Accessor adv, List<(ExtendedFieldDef Def, string Wart)> pola, Uwagi uw)
    {
        foreach (var (def, surowa) in pola)
        {
            // The clear decision is made on the raw cell, while all parsing uses the trimmed text.
            var czyscic = WalidacjaNexo.Czysc(surowa);
            var w = surowa.Trim();
            try
            {
                switch (def.Typ)
                {
                    case (int)TypyPolaEksportu.Data:
                        if (czyscic) adv.UstawWartoscTypuData(def.Nazwa, null);
                        else if (Data(w) is { } d) adv.UstawWartoscTypuData(def.Nazwa, d);
                        else uw.Dodaj($"pole „{def.Nazwa}”: „{w}” to nie data — pominięte");
                        break;
                    case (int)TypyPolaEksportu.Calkowita:
                        if (czyscic) adv.UstawWartoscTypuLiczbaCalkowita(def.Nazwa, null);
                        else if (WalidacjaNexo.SprobujLiczbe(w, out var li) && li == decimal.Truncate(li) && li >= int.MinValue && li <= int.MaxValue) adv.UstawWartoscTypuLiczbaCalkowita(def.Nazwa, (int)li);
                        else uw.Dodaj($"pole „{def.Nazwa}”: „{w}” to nie liczba całkowita — pominięte");
                        break;
                    case (int)TypyPolaEksportu.Tekst:
                        // Text fields are never rejected. A value that is too long is cut to 256
                        // characters through Przytnij.
                        adv.UstawWartoscTypuTekst(def.Nazwa, czyscic ? null : WalidacjaNexo.Przytnij(w, 256, $"Pole „{def.Nazwa}”", uw));
                        break;
                    case (int)TypyPolaEksportu.Zmiennoprzecinkowa:
                        if (czyscic) adv.UstawWartoscTypuLiczbaRzeczywista(def.Nazwa, null);
                        else if (WalidacjaNexo.SprobujLiczbe(w, out var ld)) adv.UstawWartoscTypuLiczbaRzeczywista(def.Nazwa, ld);
                        else uw.Dodaj($"pole „{def.Nazwa}”: „{w}” to nie liczba — pominięte");
                        break;
                    case (int)TypyPolaEksportu.TakNie:
                        if (czyscic) adv.UstawWartoscTypuLogicznego(def.Nazwa, null);
                        else if (WalidacjaNexo.TakNie(w) is { } b) adv.UstawWartoscTypuLogicznego(def.Nazwa, b);
                        else uw.Dodaj($"pole „{def.Nazwa}”: „{w}” to nie tak/nie — pominięte");
                        break;
                    // Any type not handled above is treated as a dictionary field and skipped with
                    // a note.
                    default:
                        uw.Dodaj($"pole „{def.Nazwa}” (słownik) jest nieobsługiwane — pominięte");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Each field has its own try, so an exception from nexo on one field leaves the
                // remaining fields to be written.
                Log.Warning(ex, "Pole własne {Pole}", def.Nazwa);
                uw.Dodaj($"pole „{def.Nazwa}” nie zapisane: " + ex.Message);
            }
        }
    }

    /// <summary>data w kilku formatach z pliku (także liczba seryjna Excela).</summary>
    private static DateTime? Data(string v)
    {
        string[] formaty = { "yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd HH:mm:ss", "dd.MM.yyyy HH:mm", "dd-MM-yyyy", "yyyy.MM.dd" };
        // The exact formats are tried first with invariant culture, so ISO and dotted day-first
        // input do not depend on the machine's culture.
        if (DateTime.TryParseExact(v, formaty, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        // Next comes a general parse with Polish culture for any other layout.
        if (DateTime.TryParse(v, CultureInfo.GetCultureInfo("pl-PL"), DateTimeStyles.None, out d)) return d;
        // 'seria' Excela (dni od 1899-12-30) jako tekst
        if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var seria) && seria > 1 && seria < 2958465) return DateTime.FromOADate(seria).Date;
        return null;
    }

    private static void Zdjecie(IAsortyment t, PlanTowaru p, SubiektGTTools.Domain.Models.CleanupOptions o, bool nowy, Uwagi uw)
    {
        // Old photos are removed only for an existing product, and only when the cleanup option
        // asks for it.
        var usun = !nowy && o.UsunZdjeciaTowarow;
        if (p.ZdjecieSciezka == null && !usun) return;
        try
        {
            IGaleriaZdjecObiektu gal = t.PobierzGalerieZdjec();
            if (usun) foreach (var z in gal.PobierzZdjecia().ToList()) gal.OdlaczZdjecie(z);
            if (p.ZdjecieSciezka != null)
            {
                var nazwa = Path.GetFileNameWithoutExtension(p.ZdjecieSciezka);
                var format = Path.GetExtension(p.ZdjecieSciezka).TrimStart('.').ToLowerInvariant();
                // A photo whose name matches the file name without extension, ignoring case, is
                // reused instead of uploaded again.
                var istniejace = gal.PobierzZdjecia().FirstOrDefault(z => string.Equals(z.Nazwa, nazwa, StringComparison.OrdinalIgnoreCase));
                // The gallery is read again after adding so the new photo's entry can be made the
                // main one.
                if (istniejace == null) { gal.DodajZdjecie(nazwa, format, File.ReadAllBytes(p.ZdjecieSciezka)); istniejace = gal.PobierzZdjecia().FirstOrDefault(z => string.Equals(z.Nazwa, nazwa, StringComparison.OrdinalIgnoreCase)); }
                // The main flag is set only when that photo is not already main.
                if (istniejace != null && !istniejace.CzyGlowneZdjecie) gal.UstawJakoPodstawowe(istniejace);
            }
            // The product is saved a second time only if the gallery work changed it. A failure is
            // a note, because the main save has already succeeded.
            if (t.Zmodyfikowany && !t.Zapisz()) uw.Dodaj("zdjęcie nie zapisane: " + BledyNexo.Opis(t));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Zdjęcie towaru {Plik}", p.ZdjecieSciezka);
            uw.Dodaj("zdjęcie nie zapisane: " + ex.Message);
        }
    }

    /// <summary>ceny poziomów: tylko dla towarów, które już są w cenniku.</summary>
    private static void Ceny(Uchwyt u, int id, PlanTowaru p, Uwagi uw)
    {
        foreach (var c in p.Ceny)
        {
            try
            {
                // The row is found by both price list and product Id. A product not yet in that
                // price list is skipped with a note, since rows are not created here.
                using var poz = u.PozycjeCennika().Znajdz(x => x.Cennik.Id == c.CennikId && x.Asortyment.Id == id);
                if (poz == null) { uw.Dodaj($"cena poziomu {c.Poziom} nie zapisana: towaru nie ma w cenniku"); continue; }
                // A gross price wins. Otherwise the net price is used, and the row is recalculated
                // from whichever side was set.
                if (c.Brutto is { } brutto) { poz.Dane.CenaBrutto = brutto; poz.PrzeliczPozycjeWgBrutto(); }
                else { poz.Dane.CenaNetto = c.Netto!.Value; poz.PrzeliczPozycjeWgNetto(); }
                if (!poz.Zapisz()) uw.Dodaj($"cena poziomu {c.Poziom} nie zapisana: {BledyNexo.Opis(poz)}");
            }
            catch (Exception ex) { Log.Warning(ex, "Cena poziomu {Poziom} towaru {Id}", c.Poziom, id); uw.Dodaj($"cena poziomu {c.Poziom} nie zapisana: {ex.Message}"); }
        }
    }

    /// <summary>nadaje albo usuwa flagę własną towaru.</summary>
    private static void Flaga(Uchwyt u, int id, PlanTowaru p, Uwagi uw)
    {
        if (p.FlagaId == null && !p.FlagaCzysc) return;
        try
        {
            // Clearing wins over setting. A missing comment is sent as an empty string.
            var wynik = p.FlagaCzysc ? u.FlagiWlasne().UsunFlage(typeof(Asortyment), id) : u.FlagiWlasne().NadajFlage(p.FlagaId.Value, p.FlagaKomentarz ?? "", typeof(Asortyment), id);
            // The result is tested as a boolean, and its Description is appended only when it has
            // text.
            if (!wynik) uw.Dodaj("flaga nie zapisana" + (string.IsNullOrWhiteSpace(wynik.Description) ? "" : ": " + wynik.Description));
        }
        catch (Exception ex) { Log.Warning(ex, "Flaga towaru {Id}", id); uw.Dodaj("flaga nie zapisana: " + ex.Message); }
    }

    private static void Deaktywuj(IAsortymenty aso, int id, Uwagi uw)
    {
        try
        {
            using var a = aso.Znajdz(x => x.Id == id);
            if (a == null) return;
            // When the move fails, the error text decides the note: a message about stock in the
            // warehouse gets a plain explanation, and anything else is quoted.
            if (!a.Deaktywuj())
            {
                var opis = BledyNexo.Opis(a);
                // nexo nie pozwala przeniesc do kosza towaru z magazynu — wtedy zostaje aktywny
                uw.Dodaj(opis.Contains("dostępny w magazynie", StringComparison.OrdinalIgnoreCase)
                    ? "Aktywny: towar jest na stanie, nexo nie pozwala przenieść go do kosza"
                    : $"Aktywny: nexo nie przeniosło towaru do kosza ({opis})");
            }
        }
        catch (Exception ex) { Log.Warning(ex, "Przeniesienie towaru {Id} do kosza", id); uw.Dodaj("Aktywny: nie udało się przenieść towaru do kosza (" + ex.Message + ")"); }
    }

    /// <summary>tekst do nexo: brak komórki = nie ruszaj; pusty = wyczyść; za długi = przytnij + uwaga.</summary>
    private static void Tekst(string? komorka, int max, string pole, Uwagi uw, Action<string> ustaw)
    {
        // A null from WalidacjaNexo.Tekst leaves the field untouched.
        if (WalidacjaNexo.Tekst(komorka) is not { } v) return;
        // An empty value is written as "" directly; only non-empty text goes through Przytnij.
        ustaw(v.Length == 0 ? "" : WalidacjaNexo.Przytnij(v, max, pole, uw));
    }

    /// <summary>szczegóły wyjątku idą do Serilog, komunikat do uwag.</summary>
    internal static void Probuj(Uwagi uw, string co, Action akcja)
    {
        // Any exception is swallowed, so the caller goes on with its next step and the failure
        // appears only in the log and the notes.
        try { akcja(); }
        catch (Exception ex) { Log.Warning(ex, "Import do nexo: {Co}", co); uw.Dodaj($"{co}: {ex.Message}"); }
    }

}
