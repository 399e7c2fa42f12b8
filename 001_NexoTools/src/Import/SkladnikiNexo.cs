/*
 * Imports one record that puts a component into a bundle item in InsERT nexo. Dodaj checks both
 * symbols and the quantity, finds both items' Ids by symbol with a Dapper query, then runs
 * UstawSkladnik inside a Sfera session through _sfera.Wykonaj. That method loads the bundle as a
 * business object, updates or adds the component, and saves. The returned state is written back to
 * the record's WynikSukces and WynikUwagi. Validation and lookup failures go through Blad, and
 * exceptions are logged and turned into a failed record instead of being rethrown.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using Dapper;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using Microsoft.Data.SqlClient;
using NexoTools.Nexo;
using Serilog;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Import;

/// <summary>
/// Dodawanie składników do kompletu (import SkladnikiNexo).
///
/// Kompletem jest asortyment rodzaju „Komplet”. Edycja robiona jak w nexo: wczytaj komplet
/// jako obiekt biznesowy, modyfikuj kolekcję SkladnikiKompletu i Zapisz(). Jeśli składnik
/// już jest w komplecie, zmieniana jest jego ilość, w przeciwnym razie jest dodawany.
/// </summary>
public sealed class SkladnikiNexo
{
    private readonly SferaNexoService _sfera;

    public SkladnikiNexo(SferaNexoService sfera)
    {
        _sfera = sfera;
    }

    public void Dodaj(ProcessedRecord rekord)
    {
        string kpl = rekord.sk_SymbolKomplet?.Trim() ?? "";
        string skl = rekord.sk_SymbolSkladnik?.Trim() ?? "";
        try {
            if (kpl.Length == 0) { Blad(rekord, "Brak symbolu kompletu"); return; }
            if (skl.Length == 0) { Blad(rekord, "Brak symbolu składnika"); return; }
            // A zero quantity means 1, so sk_Ilosc 0 gives 1. A negative value such as -2 is
            // rejected on the next line.
            decimal ilosc = rekord.sk_Ilosc == 0 ? 1m : rekord.sk_Ilosc;
            if (ilosc < 0) {
                Blad(rekord, $"Błąd dodawania składnika '{skl}': ilość musi być większa od zera ({ilosc.ToString(CultureInfo.CurrentCulture)})");
                return;
            }

            // Among items with this symbol that are not in the recycle bin, the one with the
            // lowest Id wins. The LEFT JOIN keeps items that have no kind; their Rodzaj is null
            // and shows as "?" later.
            const string sqlAsortyment = "SELECT TOP 1 a.Id, a.Rodzaj_Id AS RodzajId, r.Nazwa AS Rodzaj\r\nFROM ModelDanychContainer.Asortymenty a\r\nLEFT JOIN ModelDanychContainer.RodzajeAsortymentu r ON r.Id = a.Rodzaj_Id\r\nWHERE a.Symbol = @symbol AND a.IsInRecycleBin = 0\r\nORDER BY a.Id";

            Asortyment? komplet;
            Asortyment? skladnik;
            // The SQL connection is only used to resolve Ids. It is disposed before the Sfera
            // session begins.
            using (var c = new SqlConnection(_sfera.ConnectionString)) {
                komplet = c.QueryFirstOrDefault<Asortyment>(sqlAsortyment, new { symbol = kpl });
                skladnik = c.QueryFirstOrDefault<Asortyment>(sqlAsortyment, new { symbol = skl });
            }
            if (komplet == null) { Blad(rekord, "Nie znaleziono kompletu '" + kpl + "'"); return; }
            if (skladnik == null) { Blad(rekord, "Nie znaleziono składnika '" + skl + "'"); return; }

            // Whether the item really is a bundle is checked only inside the session, against
            // nexo's default Komplet kind.
            WynikSkladnika wynik = _sfera.Wykonaj(s => SkladnikiNexoSfera.UstawSkladnik(s, komplet.Id, skladnik.Id, ilosc));
            switch (wynik.Stan) {
                case StanSkladnika.NieKomplet:
                    Blad(rekord, $"'{kpl}' nie jest kompletem (rodzaj: {komplet.Rodzaj ?? "?"})");
                    break;
                case StanSkladnika.Odrzucony:
                    Blad(rekord, "Błąd dodawania składnika '" + skl + "': " + wynik.Opis);
                    break;
                default:
                    rekord.WynikSukces = true;
                    // The "0.####" format trims trailing zeros, so 2.5000 prints as "2.5".
                    rekord.WynikUwagi = wynik.Stan switch {
                        StanSkladnika.ZmienionaIlosc => "Składnik był już w komplecie — ilość zmieniona z "
                            + wynik.PoprzedniaIlosc?.ToString("0.####", CultureInfo.CurrentCulture)
                            + " na " + ilosc.ToString("0.####", CultureInfo.CurrentCulture),
                        StanSkladnika.BezZmian => "Składnik był już w komplecie z tą ilością",
                        _ => null
                    };
                    Log.Information("Składnik {Skladnik} w komplecie {Komplet}: {Stan}, ilość {Ilosc}",
                        skl, kpl, wynik.Stan, ilosc);
                    break;
            }
        } catch (Exception ex) {
            Log.Error(ex, "Składnik kompletu nexo komplet={Komplet} skladnik={Skladnik}", kpl, skl);
            // This also catches exceptions raised inside _sfera.Wykonaj.
            Blad(rekord, "Błąd dodawania składnika '" + skl + "': " + DokumentyNexoOpisy.OpisWyjatku(ex));
        }
    }

    /// <summary>
    /// Marks the record as failed and stores the message. Every early return in Dodaj uses this.
    /// </summary>
    private static void Blad(ProcessedRecord r, string opis) {
        r.WynikSukces = false;
        r.WynikUwagi = opis;
    }

    private sealed record Asortyment(int Id, int RodzajId, string? Rodzaj);
}

/// <summary>Wynik operacji na składniku kompletu.</summary>
internal sealed record WynikSkladnika(StanSkladnika Stan, decimal? PoprzedniaIlosc = null, string? Opis = null);

/// <summary>Edycja kompletu na żywym uchwycie Sfery.</summary>
internal static class SkladnikiNexoSfera
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static WynikSkladnika UstawSkladnik(SesjaNexo sesja, int kompletId, int skladnikId, decimal ilosc)
    {
        var h = sesja.Uchwyt;
        // The loaded bundle object is disposed when the method returns, on every path.
        using var k = h.Asortymenty().Znajdz(a => a.Id == kompletId);
        if (k == null) return new(StanSkladnika.Odrzucony, Opis: "nexo nie wczytało kompletu");

        // „Komplet” to rodzaj asortymentu
        int idKomplet = h.RodzajeAsortymentu().DaneDomyslne.Komplet.Id;
        // A bundle with no kind gives null here, which never equals idKomplet, so the result is
        // NieKomplet.
        if (k.Dane.Rodzaj?.Id != idKomplet) return new(StanSkladnika.NieKomplet);

        // If the component appears more than once, only the entry with the lowest LiczbaPorzadkowa
        // is updated.
        var istniejacy = k.Dane.SkladnikiKompletu
            .Where(x => x.Skladnik?.Id == skladnikId)
            .OrderBy(x => x.LiczbaPorzadkowa)
            .FirstOrDefault();

        WynikSkladnika wynik;
        if (istniejacy != null) {
            // Equal quantity returns before Zapisz, so nothing is saved.
            if (istniejacy.Ilosc == ilosc) return new(StanSkladnika.BezZmian, istniejacy.Ilosc);
            // The result records the old quantity before it is overwritten.
            wynik = new(StanSkladnika.ZmienionaIlosc, istniejacy.Ilosc);
            istniejacy.Ilosc = ilosc;
        } else {
            k.Skladniki.Dodaj(skladnikId, ilosc);
            wynik = new(StanSkladnika.Dodany);
        }

        if (k.Zapisz()) return wynik;

        // The error description is read before WycofajZmiany. Any failure during the rollback is
        // swallowed, so the save error is what gets reported.
        string opis = BledyNexo.Opis(k);
        try {
            k.WycofajZmiany();
        } catch { }
        return new(StanSkladnika.Odrzucony, Opis: opis);
    }
}
