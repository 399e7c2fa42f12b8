/*
 * Reads Nexo dictionary tables from SQL Server with Dapper and answers import lookups against
 * them. Each loader passes a key and a factory to pamiec.Pobierz; the factory opens its own
 * connection from cs, runs one query and builds a list or a case-insensitive dictionary.
 * StawkaPoSymbolu, StawkaPoProcencie and Wojewodztwo search these loaded results instead of
 * querying directly. PodmiotPoSymbolu is the exception: it queries through the caller's connection
 * and passes nothing to pamiec.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace NexoTools.Import;

/// <summary>Stawka VAT ze słownika StawkiVat.</summary>
public sealed record StawkaVatNexo(Guid Id, string Symbol, decimal Stawka, bool Zwolniona, bool NiePodlegaOpodatkowaniu);

/// <summary>
/// Słowniki Nexo potrzebne importowi: stawki VAT, jednostki miary, cenniki, magazyn,
/// państwa, flagi, formy płatności, województwa i podmioty. Wyniki są zapamiętywane
/// w <see cref="Dane.SlownikiNexo"/>.
/// </summary>
public static class SlownikiSqlNexo
{
    /// <summary>
    /// Interpolated into every query as the table prefix, so all dictionary tables are read from
    /// this one schema.
    /// </summary>
    const string Schemat = "ModelDanychContainer"; // schemat słowników nexo

    public static IReadOnlyList<StawkaVatNexo> StawkiVat(Dane.SlownikiNexo pamiec, string cs) =>
        pamiec.Pobierz<IReadOnlyList<StawkaVatNexo>>("imp.stawkiVat", () =>
        {
            using var con = new SqlConnection(cs);
            return con.Query<StawkaVatNexo>(
                $"SELECT Id, Symbol, Stawka, Zwolniona, NiePodlegaOpodatkowaniu FROM {Schemat}.StawkiVat").ToList();
        });

    /// <summary>Stawka po symbolu arkusza: dokładny symbol, potem bez końcowego "%",
    /// potem bez końcowej kropki ("zw." = "zw"). null, gdy brak.</summary>
    public static StawkaVatNexo? StawkaPoSymbolu(Dane.SlownikiNexo pamiec, string cs, string symbol)
    {
        var s = symbol.Trim();
        var lista = StawkiVat(pamiec, cs);
        // Three passes, each tried only when the previous one finds nothing. For "23 %", the exact
        // pass fails, and the second pass strips the trailing '%' and space to match "23". For
        // "zw.", the third pass drops trailing dots on both sides, so it matches a dictionary
        // symbol "zw".
        return lista.FirstOrDefault(x => string.Equals(x.Symbol, s, StringComparison.OrdinalIgnoreCase))
            ?? lista.FirstOrDefault(x => string.Equals(x.Symbol, s.TrimEnd('%', ' '), StringComparison.OrdinalIgnoreCase))
            ?? lista.FirstOrDefault(x => string.Equals(x.Symbol.TrimEnd('.'), s.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Stawka po procencie (np. 23) — z pominięciem stawek zwolnionych
    /// i niepodlegających opodatkowaniu.</summary>
    public static StawkaVatNexo? StawkaPoProcencie(Dane.SlownikiNexo pamiec, string cs, decimal procent) =>
        StawkiVat(pamiec, cs).FirstOrDefault(x => !x.Zwolniona && !x.NiePodlegaOpodatkowaniu && x.Stawka == procent / 100m);

    /// <summary>Jednostki miary: symbol (bez względu na wielkość liter) → symbol w słowniku.</summary>
    public static IReadOnlyDictionary<string, string> JednostkiMiar(Dane.SlownikiNexo pamiec, string cs) =>
        pamiec.Pobierz<IReadOnlyDictionary<string, string>>("imp.jednostki", () =>
        {
            using var con = new SqlConnection(cs);
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys are trimmed but values keep the symbol as stored. When two symbols are equal
            // after trimming and ignoring case, TryAdd keeps the first row returned.
            foreach (var s in con.Query<string>($"SELECT Symbol FROM {Schemat}.JednostkiMiar"))
                dict.TryAdd(s.Trim(), s);
            return dict;
        });

    /// <summary>Cenniki: poziom (nazwa) → aktywny cennik tego poziomu (Id), jeśli istnieje.</summary>
    public static IReadOnlyList<(int Poziom, string Nazwa, int? Cennik)> CennikiPoziomow(Dane.SlownikiNexo pamiec, string cs) =>
        pamiec.Pobierz<IReadOnlyList<(int Poziom, string Nazwa, int? Cennik)>>("imp.cenniki", () =>
        {
            using var con = new SqlConnection(cs);
            // The tuple maps by position: pc.Id becomes Poziom and the subquery becomes Cennik.
            // Cennik is null when the level has no price list with Status = 1 whose validity range
            // covers today. Open-ended dates count as valid. Among several matches, the most
            // recently approved wins, then the highest Id.
            return con.Query<(int Poziom, string Nazwa, int? Cennik)>($@"
SELECT pc.Id, pc.Nazwa,
       (SELECT TOP 1 cn.Id FROM {Schemat}.Cenniki cn
        WHERE cn.PoziomCen_Id = pc.Id AND cn.Status = 1
          AND (cn.HarmonogramWaznosci_DataPoczatkowa IS NULL OR cn.HarmonogramWaznosci_DataPoczatkowa <= CAST(GETDATE() AS date))
          AND (cn.HarmonogramWaznosci_DataKoncowa IS NULL OR cn.HarmonogramWaznosci_DataKoncowa >= CAST(GETDATE() AS date))
        ORDER BY cn.DataZatwierdzenia DESC, cn.Id DESC)
FROM {Schemat}.PoziomyCen pc
ORDER BY pc.Id").ToList();
        });

    /// <summary>Magazyn główny, a gdy go nie ma — pierwszy magazyn.
    /// null — brak magazynów.</summary>
    public static int? MagazynGlowny(Dane.SlownikiNexo pamiec, string cs) =>
        pamiec.Pobierz<Box<int?>>("imp.magazyn", () =>
        {
            using var con = new SqlConnection(cs);
            // The CASE sorts main warehouses first, then by lowest Id. With no rows,
            // QueryFirstOrDefault<int?> yields null, and the Box carries that null as an ordinary
            // value.
            return new Box<int?>(con.QueryFirstOrDefault<int?>(
                $"SELECT TOP 1 Id FROM {Schemat}.Magazyny ORDER BY CASE WHEN MagazynGlowny = 1 THEN 0 ELSE 1 END, Id"));
        }).Wartosc;

    /// <summary>Państwa po kodzie (KodPanstwaUE w słowniku Panstwa) → Id.</summary>
    public static IReadOnlyDictionary<string, int> Panstwa(Dane.SlownikiNexo pamiec, string cs) =>
        pamiec.Pobierz<IReadOnlyDictionary<string, int>>("imp.panstwa", () =>
        {
            using var con = new SqlConnection(cs);
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Rows whose code is empty or only spaces are skipped. For duplicate codes after
            // trimming, the first row returned keeps its Id.
            foreach (var (id, kod) in con.Query<(int Id, string KodPanstwaUE)>(
                $"SELECT Id, KodPanstwaUE FROM {Schemat}.Panstwa WHERE KodPanstwaUE IS NOT NULL"))
                if (!string.IsNullOrWhiteSpace(kod)) dict.TryAdd(kod.Trim(), id);
            return dict;
        });

    /// <summary>Flagi własne po nazwie → Id.</summary>
    public static IReadOnlyDictionary<string, int> Flagi(Dane.SlownikiNexo pamiec, string cs) =>
        pamiec.Pobierz<IReadOnlyDictionary<string, int>>("imp.flagi", () =>
        {
            using var con = new SqlConnection(cs);
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // ORDER BY Id makes TryAdd keep the lowest Id when names collide after trimming and
            // ignoring case.
            foreach (var (id, nazwa) in con.Query<(int Id, string Nazwa)>(
                $"SELECT Id, Nazwa FROM {Schemat}.FlagiWlasne ORDER BY Id"))
                dict.TryAdd(nazwa.Trim(), id);
            return dict;
        });

    public static IReadOnlyDictionary<string, int> FormyPlatnosci(Dane.SlownikiNexo pamiec, string cs) =>
        pamiec.Pobierz<IReadOnlyDictionary<string, int>>("imp.formyPlatnosci", () =>
        {
            using var con = new SqlConnection(cs);
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only active payment forms are loaded, so inactive ones never resolve. Duplicate
            // names keep the lowest Id.
            foreach (var (id, nazwa) in con.Query<(int Id, string Nazwa)>(
                $"SELECT Id, Nazwa FROM {Schemat}.FormyPlatnosci WHERE Aktywna = 1 ORDER BY Id"))
                dict.TryAdd(nazwa.Trim(), id);
            return dict;
        });

    /// <summary>Województwa po nazwie → Id.</summary>
    public static IReadOnlyDictionary<string, int> Wojewodztwa(Dane.SlownikiNexo pamiec, string cs) =>
        pamiec.Pobierz<IReadOnlyDictionary<string, int>>("imp.wojewodztwa", () =>
        {
            using var con = new SqlConnection(cs);
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // With no ORDER BY, which Id survives for duplicate names depends on the row order the
            // server returns.
            foreach (var (id, nazwa) in con.Query<(int Id, string Nazwa)>(
                $"SELECT Id, Nazwa FROM {Schemat}.Wojewodztwa"))
                dict.TryAdd(nazwa.Trim(), id);
            return dict;
        });

    public static int? Wojewodztwo(Dane.SlownikiNexo pamiec, string cs, string nazwa)
    {
        var szukana = nazwa.Trim();
        // The prefix is stripped before the lookup: "woj. mazowieckie" becomes "mazowieckie". 12
        // is the length of "województwo " including its space. An unknown name returns null.
        if (szukana.StartsWith("woj.", StringComparison.OrdinalIgnoreCase))
            szukana = szukana[4..].Trim();
        else if (szukana.StartsWith("województwo ", StringComparison.OrdinalIgnoreCase))
            szukana = szukana[12..].Trim();
        return Wojewodztwa(pamiec, cs).TryGetValue(szukana, out var id) ? id : null;
    }

    /// <summary>Podmiot po pełnej sygnaturze — wynik null
    /// = brak podmiotu o tym symbolu, liczba = id, -1 = niejednoznaczne dopasowanie.</summary>
    public static int? PodmiotPoSymbolu(SqlConnection c, string symbol)
    {
        // TOP 2 is enough to tell a unique match from an ambiguous one without reading every row.
        // The trimmed symbol is passed as parameter @s.
        var ids = c.Query<int>(
            $"SELECT TOP 2 Id FROM {Schemat}.Podmioty WHERE Sygnatura_PelnaSygnatura = @s",
            new { s = symbol.Trim() }).ToList();
        // Callers must check for -1 before treating the result as an Id: two or more rows with the
        // same signature give -1, not an Id.
        return ids.Count switch { 0 => null, 1 => ids[0], _ => -1 };
    }

    /// <summary>
    /// Wraps a nullable value in a record, so the stored entry is a Box even when the warehouse Id
    /// is null.
    /// </summary>
    sealed record Box<T>(T Wartosc);
}
