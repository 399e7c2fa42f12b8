/*
 * Appends the selected rows of an imported file to an existing nexo document through a Sfera
 * session. SQL on one shared connection reads the document header, which decides the collection
 * the document is loaded from, and finds each row's assortment Id. Each row is validated, added as
 * a position, and has its quantity precision, VAT rate, prices, percent discount and description
 * set in that order. Any failure removes that row's position and writes the step and reason into
 * the record's WynikSukces and WynikUwagi. If something was added, the document is recalculated,
 * shortage positions are dropped, it is recalculated again, payments are matched to the amount
 * due, and it is saved.
 */
using System.Globalization;
using System.Linq.Expressions;
using Dapper;
using InsERT.Moria.API;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Moria.Slowniki;
using InsERT.Mox.ObiektyBiznesowe;
using Microsoft.Data.SqlClient;
using NexoTools.Nexo;
using Serilog;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Import;

/// <summary>
/// Dopisywanie pozycji z pliku do istniejącego dokumentu w nexo przez Sferę. Nagłówek dokumentu i towary wyszukiwane są przez SQL,
/// pozycje dodawane są na sesji Sfery, po czym dokument jest przeliczany, pozycje z brakami usuwane, płatność uzgadniana, a dokument zapisywany.
/// </summary>
internal static class DokumentyNexoSfera
{
    /// <summary>Dopisuje pozycje z pliku do dokumentu nexo.</summary>
    /// <param name="dokumentId">Id dokumentu (Dokumenty.Id).</param>
    /// <param name="connStr">Connection string do bazy nexo, używany do odczytu nagłówka dokumentu i wyszukiwania towarów.</param>
    /// <param name="pozycje">Wczytany plik, pozycje wybrane do importu.</param>
    /// <param name="klucz">Cecha identyfikacji towaru z formularza.</param>
    /// <exception cref="InvalidOperationException">Dokument zniknął, jest korektą albo nieobsługiwanego rodzaju, nie został wczytany lub jego zapis nie powiódł się.</exception>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void DodajPozycje(SesjaNexo sesja, string connStr, int dokumentId,
        List<ProcessedRecord> pozycje, KluczImportu klucz)
    {
        var uchwyt = sesja.Uchwyt;
        // One connection serves the header query and every assortment lookup in the loop; it is
        // disposed when the method returns.
        using var conn = new SqlConnection(connStr);
        conn.Open();

        // If the header row is missing, the method throws before any Sfera object is loaded.
        var nag = conn.QueryFirstOrDefault<Naglowek>(
            "SELECT __MdmDiscriminator__ AS Disc, Symbol, NumerWewnetrzny_PelnaSygnatura AS Numer " +
            "FROM ModelDanychContainer.Dokumenty WHERE Id = @dokumentId", new { dokumentId })
            ?? throw new InvalidOperationException(
                "Nie ma już tego dokumentu w nexo (mógł zostać usunięty). Wyszukaj dokument ponownie.");

        // Wczytaj also throws for corrections, unsupported document kinds and documents Sfera does
        // not return; the business object is disposed at the end of the method.
        using var document = Wczytaj(uchwyt, dokumentId, nag);
        var pozycjeDokumentu = KolekcjaPozycji(document);
        var dane = document.Dokument;
        var kwotyBrutto = dane.WyliczenieVAT == WyliczenieVAT.Brutto;
        // The VAT rate list is loaded only when at least one row carries a rate text, because
        // ZnajdzStawkeVat is called only for such rows.
        var stawki = pozycje.Any(p => !string.IsNullOrWhiteSpace(p.ob_StawkaVat))
            ? uchwyt.StawkiVat().Dane.Wszystkie().ToList()
            : [];
        // Id of the packaging assortment kind; positions of that kind keep the VAT rate nexo gives
        // them.
        var jednostkaOpakowania = uchwyt.RodzajeAsortymentu().DaneDomyslne.Opakowanie.Id;
        // Keyed by reference so each added position maps back to its own file row; UsunBraki uses
        // this map to flag rows removed for shortages.
        var dodane = new Dictionary<PozycjaDokumentu, ProcessedRecord>(ReferenceEqualityComparer.Instance);

        foreach (var r in pozycje)
        {
            // Stays null until the position exists, so the catch block knows whether there is a
            // position to remove.
            PozycjaDokumentu? poz = null;
            // Names the step in progress; it goes into the log and prefixes the row's result note.
            var krok = "Dodanie towaru";
            try
            {
                var idAsortymentu = ZnajdzAsortymentId(conn, r, klucz);
                // An Id of 0 means no active assortment matched the key; the row is skipped before
                // any data check.
                if (idAsortymentu == 0)
                {
                    r.WynikSukces = false;
                    r.WynikUwagi = "Nie znaleziono towaru";
                    continue;
                }

                // Data checks run only after the assortment was found, so "Nie znaleziono towaru"
                // takes precedence.
                var blad = BladDanych(r);
                if (blad is not null)
                {
                    r.WynikSukces = false;
                    r.WynikUwagi = blad;
                    continue;
                }

                var a = uchwyt.Asortymenty().Dane.Pierwszy(x => x.Id == idAsortymentu);
                // ilość 0 z pliku dodawana jest jako 1
                var iloscWDokumencie = r.ob_Ilosc != 0 ? r.ob_Ilosc : 1;
                // The position is added in the assortment's sales unit; from here on a failure
                // must remove it again.
                poz = pozycjeDokumentu.Dodaj(a, iloscWDokumencie, a.JednostkaSprzedazy);
                krok = "Ilość";
                var jmPoz = poz.JednostkaMiaryAs?.JednostkaMiary;
                if (jmPoz is not null)
                {
                    // Example: quantity 2.5 has one decimal place; with unit precision 0 this
                    // throws the "must be a whole number" message.
                    var miejsca = DokumentyNexoOpisy.MiejscaPoPrzecinku(iloscWDokumencie);
                    if (jmPoz.Precyzja is { } precyzja && miejsca > precyzja)
                        throw new InvalidOperationException(precyzja == 0
                            ? $"ilość {iloscWDokumencie.ToString(CultureInfo.CurrentCulture)} w jednostce „{jmPoz.Symbol}” musi być liczbą całkowitą"
                            : $"ilość {iloscWDokumencie.ToString(CultureInfo.CurrentCulture)} w jednostce „{jmPoz.Symbol}” może mieć najwyżej {jmPoz.Precyzja} miejsc po przecinku");
                }

                krok = "Stawka VAT";
                // The rate is applied only when the file gives one and the assortment is not of
                // the packaging kind.
                if (!string.IsNullOrWhiteSpace(r.ob_StawkaVat) && a.Rodzaj?.Id != jednostkaOpakowania)
                {
                    var nowa = ZnajdzStawkeVat(stawki, r.ob_StawkaVat, poz.StawkaVat);
                    // The rate is assigned only when it differs, so an unchanged rate leaves the
                    // position as nexo set it.
                    if (nowa.Id != poz.StawkaVat?.Id)
                        poz.StawkaVat = nowa;
                }

                krok = "Cena przed rabatem";
                // Remembers whether a price before discount came from the file, which tells
                // UstawKwotePoRabacie not to overwrite it.
                var przed = UstawKwotePrzedRabatem(poz, r);

                krok = "Rabat %";
                if (r.ob_Rabat is not null)
                {
                    // The file gives percent; 15 becomes 0.15 in RabatProcent.
                    if (poz.Cena.RodzajRabatu != RodzajRabatu.Procent)
                        poz.Cena.RodzajRabatu = RodzajRabatu.Procent;
                    poz.Cena.RabatProcent = r.ob_Rabat.Value / 100m;
                }

                krok = "Cena po rabacie";
                // With a price before discount or a percent discount present, the price after
                // discount is set on top of them instead of replacing the before-discount price.
                UstawKwotePoRabacie(poz, r, przed || r.ob_Rabat is not null, kwotyBrutto);

                krok = "Opis pozycji";
                if (!string.IsNullOrWhiteSpace(r.ob_Opis))
                    poz.Opis = r.ob_Opis;

                // Reached only after every step passed; the position is then kept and mapped to
                // its row.
                r.WynikSukces = true;
                dodane[poz] = r;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above lands here; the row is marked failed and the
                // step name is kept in the note.
                Log.Warning(ex, "Pozycja dokumentu nexo {DokId} ({Klucz}) odrzucona na kroku {Krok}", dokumentId, Klucz(r, klucz), krok);
                r.WynikSukces = false;
                r.WynikUwagi = krok + ": " + DokumentyNexoOpisy.OpisWyjatku(ex);
                // odrzucona pozycja zostałaby w dokumencie — usuwamy ją
                if (poz is not null)
                {
                    dodane.Remove(poz);
                    // A failed removal is only logged; the row stays marked as failed either way.
                    try { dane.Pozycje.Remove(poz); }
                    catch (Exception reEx) { Log.Warning(reEx, "Nie udało się usunąć pozycji {Klucz} po błędzie", Klucz(r, klucz)); }
                }
            }
        }

        // With nothing added, the method returns before recalculating or saving, so the document
        // is left as it was.
        if (dodane.Count == 0)
        {
            Log.Information("Dokument nexo {DokId}: żadna pozycja nie przeszła — dokument bez zmian", dokumentId);
            return;
        }

        var przelicz = (IPrzelicz)document;
        // UsunBraki reads shortages after this recalculation.
        przelicz.Przelicz();
        UsunBraki(document, dane, dodane);
        if (dodane.Count == 0)
        {
            Log.Information("Dokument nexo {DokId}: wszystkie pozycje odrzucone (brak na magazynie) — dokument bez zmian", dokumentId);
            return;
        }

        // Recalculated again after shortage positions were removed, so the amount due used for
        // payments reflects only the remaining positions.
        przelicz.Przelicz();
        UzgodnijPlatnosci(document, dokumentId);

        // A false result from Zapisz becomes an exception carrying nexo's error description.
        if (!document.Zapisz())
            throw new InvalidOperationException(BledyNexo.Opis(document));
    }

    /// <summary>
    /// The discriminator from the header selects the Sfera collection the document is loaded from;
    /// the label in messages is the full number, else the symbol, else the Id.
    /// </summary>
    private static IDokument Wczytaj(Uchwyt s, int id, Naglowek nag)
    {
        var sym = (nag.Numer ?? nag.Symbol ?? id.ToString(CultureInfo.InvariantCulture)).Trim();
        // Every discriminator starting with "DokumentK" is rejected before the switch, so
        // corrections never reach the loading step.
        if (nag.Disc.StartsWith("DokumentK", StringComparison.Ordinal))
            throw new InvalidOperationException(sym + " to korekta. Do korekty w nexo nie można dopisać pozycji z pliku — pozycje korekty powstają z pozycji dokumentu korygowanego. Wybierz dokument, który nie jest korektą.");
        // The cast on the first arm gives the switch the common type IDokument?, so a null from
        // Znajdz falls to the final throw.
        return nag.Disc switch
        {
            "DokumentDS" => (IDokument?)s.DokumentySprzedazy().Znajdz(d => d.Id == id),
            "DokumentDZ" => s.DokumentyZakupu().Znajdz(d => d.Id == id),
            "DokumentZK" => s.ZamowieniaOdKlientow().Znajdz(d => d.Id == id),
            "DokumentZD" => s.ZamowieniaDoDostawcow().Znajdz(d => d.Id == id),
            "DokumentPZ" => s.PrzyjeciaZewnetrzne().Znajdz(d => d.Id == id),
            "DokumentWZ" => s.WydaniaZewnetrzne().Znajdz(d => d.Id == id),
            "DokumentPW" => s.PrzychodyWewnetrzne().Znajdz(d => d.Id == id),
            "DokumentRW" => s.RozchodyWewnetrzne().Znajdz(d => d.Id == id),
            "DokumentMMW" => s.WydaniaMiedzymagazynowe().Znajdz(d => d.Id == id),
            "DokumentMMP" => s.PrzyjeciaMiedzymagazynowe().Znajdz(d => d.Id == id),
            _ => throw new InvalidOperationException("Do dokumentu " + sym + " nie można dopisać pozycji z pliku — NexoTools obsługuje faktury i paragony sprzedaży, faktury zakupu, zamówienia od klientów i do dostawców oraz dokumenty magazynowe PZ, WZ, PW, RW i MM."),
        } ?? throw new InvalidOperationException("nexo nie wczytało dokumentu " + sym + ". Wyszukaj dokument ponownie.");
    }

    /// <summary>
    /// Arms are checked top to bottom; the first interface the object implements supplies the
    /// position collection.
    /// </summary>
    private static IPozycjeDokumentu KolekcjaPozycji(IDokument bo) => bo switch
    {
        IDokumentZPozycjami z => z.Pozycje,
        IDokumentZakupu z => z.Pozycje,
        IPrzyjecieZewnetrzne z => z.Pozycje,
        IZamowienieDoDostawcy z => z.Pozycje,
        IPrzychodWewnetrzny z => z.Pozycje,
        IPrzyjecieMiedzymagazynowe z => z.Pozycje,
        _ => throw new InvalidOperationException("Do tego rodzaju dokumentu nie można dopisać pozycji z pliku."),
    };

    /// <summary>
    /// Returns the first problem found as a ready result note, or null when the row's numbers are
    /// acceptable.
    /// </summary>
    private static string? BladDanych(ProcessedRecord r)
    {
        if (r.ob_Ilosc < 0)
            return "Ilość: ilość nie może być ujemna (" + r.ob_Ilosc.ToString(CultureInfo.CurrentCulture) + ")";
        // A null discount makes the comparison false, so rows without a discount pass; 100 or more
        // is rejected.
        if (r.ob_Rabat >= 100m)
            return "Rabat %: rabat " + r.ob_Rabat.Value.ToString(CultureInfo.CurrentCulture) + "% jest za duży — nexo przyjmuje najwyżej 99,99%";
        var ujemna = new[] { r.ob_CenaNetto, r.ob_CenaBrutto, r.ob_WartoscNetto, r.ob_WartoscBrutto,
            r.ob_CenaNettoPoRabacie, r.ob_CenaBruttoPoRabacie, r.ob_WartoscNettoPoRabacie, r.ob_WartoscBruttoPoRabacie }.FirstOrDefault(v => v < 0);
        // FirstOrDefault returns 0 when nothing is negative, so this check is true only for a real
        // negative price or value.
        if (ujemna < 0)
            return "Cena: cena ani wartość nie może być ujemna (" + ujemna.ToString(CultureInfo.CurrentCulture) + ")";
        return null;
    }

    /// <summary>
    /// nexo przy braku towaru na magazynie nie odmawia pozycji dokumentu sprzedaży — trafia ona do braków. Dodane z pliku pozycje z brakiem
    /// są oznaczane jako odrzucone i usuwane z dokumentu.
    /// </summary>
    private static void UsunBraki(IDokument bo, InsERT.Moria.ModelDanych.Dokument dane, Dictionary<PozycjaDokumentu, ProcessedRecord> dodane)
    {
        // Only sales documents report shortages; for any other kind the method does nothing.
        if (bo is not IDokumentSprzedazy sp || !sp.Braki.PosiadaBraki)
            return;
        // Iterates a copy of the list because positions are removed inside the loop; positions not
        // added by this import are left alone.
        foreach (var b in sp.Braki.Lista.ToList())
        {
            if (b.Pozycja is not { } poz || !dodane.TryGetValue(poz, out var r))
                continue;
            var jm = poz.JednostkaMiaryAs?.JednostkaMiary?.Symbol ?? "";
            r.WynikSukces = false;
            // The missing quantity is shown with up to four decimals; TrimEnd drops the trailing
            // space when the unit has no symbol.
            r.WynikUwagi = ("Brak towaru na magazynie: brakuje " + b.IloscBrakujaca.ToString("0.####", CultureInfo.CurrentCulture) + " " + jm).TrimEnd();
            dodane.Remove(poz);
            dane.Pozycje.Remove(poz);
        }
    }

    /// <summary>
    /// Uzgadnia płatności dokumentu sprzedaży lub zakupu z kwotą do zapłaty: bez płatności dodawana jest płatność natychmiastowa na kwotę dokumentu,
    /// jedyna płatność dostaje kwotę do zapłaty, a przy kilku płatnościach ich kwoty zostają bez zmian.
    /// </summary>
    private static void UzgodnijPlatnosci(IDokument bo, int dokumentId)
    {
        // Only sales and purchase documents have payments here; any other kind yields nulls and
        // the method returns.
        var (platnosci, kolekcja, doZaplaty) = bo switch
        {
            IDokumentSprzedazy s => (s.Platnosci, s.Dane.PlatnosciDokumentow, s.Dane.KwotaDoZaplaty),
            IDokumentZakupu z => (z.Platnosci, z.Dane.PlatnosciDokumentow, z.Dane.KwotaDoZaplaty),
            _ => (null, null, 0m),
        };
        if (platnosci is null || kolekcja is null)
            return;
        var lista = kolekcja.ToList();
        if (lista.Count == 0)
            platnosci.DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu();
        else if (lista.Count == 1 && lista[0].KwotaPlatnosci != doZaplaty)
            lista[0].KwotaDokumentu = lista[0].KwotaPlatnosci = doZaplaty;
        else if (lista.Count > 1)
            Log.Warning("Dokument nexo {DokId} ma {Liczba} płatności — kwot płatności nie zmieniam", dokumentId, lista.Count);
    }

    /// <summary>
    /// Yields the row's value for the chosen key as text, or an empty string when it is missing; an
    /// Id counts only when positive.
    /// </summary>
    private static string Klucz(ProcessedRecord r, KluczImportu klucz) => klucz switch
    {
        KluczImportu.Ean => r.tw_PodstKodKresk ?? "",
        KluczImportu.Symbol => r.tw_Symbol ?? "",
        KluczImportu.Id => r.tw_Id > 0 ? r.tw_Id.ToString(CultureInfo.InvariantCulture) : "",
        _ => "",
    };

    /// <summary>Towar szukany przez SQL po Id albo po kodzie kreskowym i symbolu (najpierw wybrana cecha); towary w koszu są pomijane.</summary>
    /// <returns>Id w Asortymenty albo 0.</returns>
    private static int ZnajdzAsortymentId(SqlConnection c, ProcessedRecord r, KluczImportu klucz)
    {
        // An empty key returns 0 without querying.
        var k = Klucz(r, klucz).Trim();
        if (k.Length == 0)
            return 0;
        if (klucz == KluczImportu.Id)
        {
            // A non-numeric Id, or an Id that is missing or in the recycle bin, gives 0, the
            // default of QueryFirstOrDefault<int>.
            return int.TryParse(k, out var id)
                ? c.QueryFirstOrDefault<int>("SELECT Id FROM ModelDanychContainer.Asortymenty WHERE Id = @id AND IsInRecycleBin = 0", new { id })
                : 0;
        }
        // Both branches of the query search the same value; the chosen key gets priority 1.
        // Example: "123" is the barcode of item 7 and the symbol of item 5, so Ean gives 7 and
        // Symbol gives 5; ties go to the lowest Id.
        var (pr1, pr2) = klucz == KluczImportu.Ean ? (1, 2) : (2, 1);
        return c.QueryFirstOrDefault<int>("""
            SELECT TOP 1 AsId FROM (
                SELECT j.Asortyment_Id AS AsId, @prKod AS Pr
                FROM ModelDanychContainer.KodyKreskowe k
                JOIN ModelDanychContainer.JednostkiMiarAsortymentow j ON j.Id = k.JednostkaMiaryAsortymentu_Id
                JOIN ModelDanychContainer.Asortymenty a ON a.Id = j.Asortyment_Id AND a.IsInRecycleBin = 0
                WHERE k.Kod = @v
                UNION ALL
                SELECT Id, @prSymbol FROM ModelDanychContainer.Asortymenty WHERE Symbol = @v AND IsInRecycleBin = 0
            ) x ORDER BY Pr, AsId
            """, new { v = k, prKod = pr1, prSymbol = pr2 });
    }

    /// <summary>Ustawia pierwszą niezerową kwotę przed rabatem z pliku (cena netto, cena brutto, wartość netto, wartość brutto).</summary>
    /// <returns>Czy którąś kwotę przed rabatem ustawiono.</returns>
    private static bool UstawKwotePrzedRabatem(PozycjaDokumentu poz, ProcessedRecord p)
    {
        // Only the first non-zero amount in this order is set, so a net price in the file hides
        // any gross price or value.
        if (p.ob_CenaNetto != 0)
        {
            poz.Cena.NettoPrzedRabatem = p.ob_CenaNetto;
            return true;
        }
        if (p.ob_CenaBrutto != 0)
        {
            poz.Cena.BruttoPrzedRabatem = p.ob_CenaBrutto;
            return true;
        }
        if (p.ob_WartoscNetto != 0)
        {
            poz.Wartosc.NettoPrzedRabatem = p.ob_WartoscNetto;
            return true;
        }
        if (p.ob_WartoscBrutto != 0)
        {
            poz.Wartosc.BruttoPrzedRabatem = p.ob_WartoscBrutto;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Ustawia pierwszą niezerową kwotę po rabacie z pliku. Bez kwoty przed rabatem i rabatu kwota po rabacie staje się też kwotą przed rabatem.
    /// Gdy po ustawieniu ceny po rabacie nexo ma inną cenę niż z pliku, różnica zapisywana jest jako rabat kwotowy
    /// (dla ceny netto w dokumencie liczonym od netto, dla ceny brutto w dokumencie liczonym od brutto).
    /// </summary>
    private static void UstawKwotePoRabacie(PozycjaDokumentu poz, ProcessedRecord p, bool przed, bool dokumentOdBrutto)
    {
        // Without a before-discount amount, the same amount is written before and after discount,
        // so the position ends up without a discount.
        if (p.ob_CenaNettoPoRabacie != 0)
        {
            if (!przed)
                poz.Cena.NettoPrzedRabatem = p.ob_CenaNettoPoRabacie;
            poz.Cena.NettoPoRabacie = p.ob_CenaNettoPoRabacie;
            // If the price read back differs from the file, the difference from the
            // before-discount price is stored as an amount discount. Example: before 100, file
            // 81.30 gives an amount discount of 18.70. This happens only when the document's
            // calculation basis matches.
            if (przed && !dokumentOdBrutto && poz.Cena.NettoPoRabacie != p.ob_CenaNettoPoRabacie)
                RabatKwotowy(poz, poz.Cena.NettoPrzedRabatem - p.ob_CenaNettoPoRabacie);
        }
        else if (p.ob_CenaBruttoPoRabacie != 0)
        {
            if (!przed)
                poz.Cena.BruttoPrzedRabatem = p.ob_CenaBruttoPoRabacie;
            poz.Cena.BruttoPoRabacie = p.ob_CenaBruttoPoRabacie;
            if (przed && dokumentOdBrutto && poz.Cena.BruttoPoRabacie != p.ob_CenaBruttoPoRabacie)
                RabatKwotowy(poz, poz.Cena.BruttoPrzedRabatem - p.ob_CenaBruttoPoRabacie);
        }
        else if (p.ob_WartoscNettoPoRabacie != 0)
        {
            // Value branches set the amount without checking the value read back.
            if (!przed)
                poz.Wartosc.NettoPrzedRabatem = p.ob_WartoscNettoPoRabacie;
            poz.Wartosc.NettoPoRabacie = p.ob_WartoscNettoPoRabacie;
        }
        else if (p.ob_WartoscBruttoPoRabacie != 0)
        {
            if (!przed)
                poz.Wartosc.BruttoPrzedRabatem = p.ob_WartoscBruttoPoRabacie;
            poz.Wartosc.BruttoPoRabacie = p.ob_WartoscBruttoPoRabacie;
        }
    }

    /// <summary>Ustawia na pozycji rabat kwotowy o podanej wartości.</summary>
    private static void RabatKwotowy(PozycjaDokumentu poz, decimal kwota)
    {
        // The discount type is switched to amount before the value is written.
        poz.Cena.RodzajRabatu = RodzajRabatu.Kwotowy;
        poz.Cena.RabatWartosc = kwota;
    }

    /// <returns>Istniejący obiekt stawki: bieżąca stawka pozycji, gdy ma podaną wartość; stawka o zgodnym symbolu lub nazwie; albo stawka o podanej wartości (najpierw systemowa, potem wg numeru porządkowego), z pominięciem zwolnionych i niepodlegających opodatkowaniu.</returns>
    /// <exception cref="InvalidOperationException"><paramref name="tekst"/> to nieznana stawka.</exception>
    internal static StawkaVat ZnajdzStawkeVat(IReadOnlyList<StawkaVat> stawki, string tekst, StawkaVat? biezaca)
    {
        // Example: " 23 % " becomes "23"; for the numeric parse, spaces are removed and a comma
        // becomes a dot, then it is read in the invariant culture.
        var tx = tekst.Trim().TrimEnd('%').Trim();
        var liczbowa = decimal.TryParse(tx.Replace(" ", "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var ulamek);
        // A value strictly between 0 and 1 is read as a fraction, so 0.23 becomes 23 and
        // liczbowaUlamek becomes 0.23.
        if (liczbowa && ulamek is > 0 and < 1) // ułamek dziesiętny 0.23 = 23%
            ulamek *= 100;
        // -1 marks non-numeric text; it can never equal a rate's value.
        var liczbowaUlamek = liczbowa ? ulamek / 100 : -1m;
        // The position's current rate is kept when its value matches and it is neither exempt nor
        // outside taxation.
        if (liczbowa && biezaca is not null && biezaca.Stawka == liczbowaUlamek && !biezaca.NiePodlegaOpodatkowaniu && !biezaca.Zwolniona)
            return biezaca;
        // Symbols match case-insensitively, also with a trailing dot removed; the name is compared
        // with the untrimmed-percent text, so "23%" can match a name.
        var znaleziona = stawki.FirstOrDefault(x => string.Equals(x.Symbol?.Trim(), tx, StringComparison.OrdinalIgnoreCase) ||
                                                    string.Equals(x.Symbol?.Trim().TrimEnd('.'), tx.TrimEnd('.'), StringComparison.OrdinalIgnoreCase) ||
                                                    string.Equals(x.Nazwa?.Trim(), tekst.Trim(), StringComparison.OrdinalIgnoreCase));
        if (znaleziona is not null)
            return znaleziona;
        if (liczbowa)
        {
            // Numeric fallback: system rates sort first because true orders above false in
            // descending order, then the lowest ordinal number wins.
            var wLiczbie = stawki.Where(x => x.Stawka == liczbowaUlamek && !x.Zwolniona && !x.NiePodlegaOpodatkowaniu)
                .OrderByDescending(x => x.Systemowa)
                .ThenBy(x => x.NumerPorzadkowy)
                .FirstOrDefault();
            if (wLiczbie is not null)
                return wLiczbie;
        }
        throw new InvalidOperationException("nieznana stawka VAT „" + tekst.Trim() + "”. Wpisz symbol stawki z nexo, np. 23, 8, 5, 0, zw, nieop.");
    }

    /// <summary>
    /// Dapper fills this record from the aliased columns Disc, Symbol and Numer of the header
    /// query.
    /// </summary>
    private sealed record Naglowek(string Disc, string? Symbol, string? Numer);
}
