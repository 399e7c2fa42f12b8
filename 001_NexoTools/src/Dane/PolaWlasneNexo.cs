using Dapper;
using Microsoft.Data.SqlClient;
using NexoTools.Nexo;
using Serilog;
using SubiektGTTools.Application.Services;

namespace NexoTools.Dane;

/// <summary>
/// Pola własne (zaawansowane) towaru i kontrahenta z bazy Nexo. Definicje pochodzą z
/// <c>ModelDanychContainer.ExtensionProperties</c>. Kreator dostaje je przez
/// <c>SubiektGTTools.Application.Services.IExtendedFieldsService</c>.
/// </summary>
public sealed class PolaWlasneNexo : IExtendedFieldsService
{
    /// <summary>
    /// Identyfikator obiektu (encji) <c>Towar</c> w <c>ModelDanychContainer</c>. Na ten wiersz wskazuje
    /// <c>ExtensionProperties.EntityId</c> pól własnych towaru.
    /// </summary>
    internal const int EncjaAsortyment = -1;

    /// <summary>
    /// Identyfikator obiektu (encji) <c>Kontrahent</c> w <c>ModelDanychContainer</c>. Pod nim
    /// leżą pola własne kontrahenta w <c>ExtensionProperties</c>.
    /// </summary>
    internal const int EncjaPodmiot = -2;

    /// <summary>Źródło connection stringu: w produkcji SferaNexoService, w testach fake z passthrough.</summary>
    private readonly Func<string?> _connectionString;

    /// <summary>Connection string bierze z połączenia SFERA; gdy połączenia nie ma, daje <c>null</c>.</summary>
    public PolaWlasneNexo(SferaNexoService sfera) : this(() => sfera.IsConnected ? sfera.ConnectionString : null) { }

    /// <summary>
    /// One lock guards both lists; readers and loaders below all take it.
    /// </summary>
    private readonly object _lock = new();
    private List<ExtendedFieldDef> _pola = [];
    private List<ExtendedFieldDef> _polaKontrahenci = [];

    internal PolaWlasneNexo(Func<string?> connectionString) => _connectionString = connectionString;

    /// <inheritdoc />
    public IReadOnlyList<ExtendedFieldDef> Pola
    {
        // Returns a copy made under the lock, so callers never hold the cached list itself.
        get { lock (_lock) return _pola.ToList(); }
    }

    /// <inheritdoc />
    public IReadOnlyList<ExtendedFieldDef> PolaKontrahenci
    {
        get { lock (_lock) return _polaKontrahenci.ToList(); }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ExtendedFieldDef>> ZaladujDlaTowaruAsync(CancellationToken ct = default)
    {
        var pola = await WczytajAsync(EncjaAsortyment, "Towar", ct);
        // The list is built outside the lock and swapped in whole; when two loads overlap, the one
        // that finishes last stays cached.
        lock (_lock) _pola = pola;
        return pola;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ExtendedFieldDef>> ZaladujDlaKontrahentaAsync(CancellationToken ct = default)
    {
        var pola = await WczytajAsync(EncjaPodmiot, "Kontrahent", ct);
        lock (_lock) _polaKontrahenci = pola;
        return pola;
    }

    /// <inheritdoc />
    public void Wyczysc()
    {
        lock (_lock)
        {
            _pola = [];
            _polaKontrahenci = [];
        }
    }

    /// <inheritdoc />
    public async Task<NazwyZBazy> WczytajNazwyAsync(CancellationToken ct = default)
    {
        var cs = _connectionString();
        // Without a connection the database is not touched and the wizard gets the empty set of
        // names.
        if (cs is null) return NazwyZBazy.Brak;
        try
        {
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync(ct);

            // Poziomy cen są brane w kolejności Id i numerowane od 1, najwyżej 10.
            var poziomy = (await conn.QueryAsync<string?>(new CommandDefinition(
                "SELECT Nazwa FROM ModelDanychContainer.PoziomyCen ORDER BY Id", cancellationToken: ct))).ToList();
            var ceny = new Dictionary<int, string>();
            // Levels are numbered by their position in Id order, not by Id, and only the first 10
            // count. A blank name is skipped but still uses up its number: names "A", "", "C" give
            // {1: "A", 3: "C"}.
            for (var i = 0; i < poziomy.Count && i < 10; i++)
                if (!string.IsNullOrWhiteSpace(poziomy[i])) ceny[i + 1] = poziomy[i]!.Trim();

            // Nazwy pól zwykłych (Property1Name..Property8Name) pochodzą z StandardEntities.
            // Nazwa „PoleWlasneN” to wartość fabryczna.
            var poleCols = string.Join(", ", Enumerable.Range(1, 8).Select(n => $"Property{n}Name"));
            // Rows are keyed by Id. If an entity's row is missing, GetValueOrDefault gives null
            // and that entity gets no names.
            var stdRows = (await conn.QueryAsync(new CommandDefinition(
                $"SELECT Id, {poleCols} FROM ModelDanychContainer.StandardEntities WHERE Id IN (@a, @p)",
                new { a = EncjaAsortyment, p = EncjaPodmiot }, cancellationToken: ct)))
                .Cast<IDictionary<string, object?>>()
                .ToDictionary(r => Convert.ToInt32(r["Id"]), r => r);

            // The level number set includes levels with a blank name. For example, 12 levels in
            // the database give {1..10}.
            var nazwy = new NazwyZBazy(
                ceny,
                NazwyProstych(stdRows.GetValueOrDefault(EncjaAsortyment)),
                NazwyProstych(stdRows.GetValueOrDefault(EncjaPodmiot)),
                Enumerable.Range(1, Math.Min(poziomy.Count, 10)).ToHashSet());
            Log.Information("Nazwy z bazy: {Ceny} poziomów cen, {Tw} pól własnych towaru, {Kh} pól własnych kontrahenta",
                nazwy.PoziomyCen.Count, nazwy.PolaWlasneTowaru.Count, nazwy.PolaWlasneKontrahenta.Count);
            return nazwy;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "Nie udało się wczytać nazw poziomów cen i pól własnych — kreator pokaże numery");
            return NazwyZBazy.Brak;
        }
    }

    /// <summary>Zwraca niepuste nazwy pól zwykłych (1-8), które zmieniono względem fabrycznego <c>PoleWlasneN</c>.</summary>
    private static Dictionary<int, string> NazwyProstych(IDictionary<string, object?>? wiersz)
    {
        var wynik = new Dictionary<int, string>();
        if (wiersz is null) return wynik;
        for (var n = 1; n <= 8; n++)
        {
            // A missing column or a non-string value such as null leaves that field without a
            // name.
            if (!wiersz.TryGetValue($"Property{n}Name", out var v) || v is not string s) continue;
            if (string.IsNullOrWhiteSpace(s)) continue;
            // Case and surrounding spaces are ignored. The default name only matches its own slot,
            // so "PoleWlasne3" in slot 4 is kept.
            if (s.Trim().Equals($"PoleWlasne{n}", StringComparison.OrdinalIgnoreCase)) continue; // fabryczny szablon
            wynik[n] = s.Trim();
        }
        return wynik;
    }

    /// <inheritdoc />
    public ExtendedFieldDef? ZnajdzPoPwpId(int pwpId)
    {
        // Returns the first match in Name order. PwpIdZ can give two Ids the same value, for
        // example 5 and 100004.
        lock (_lock) return _pola.FirstOrDefault(p => p.PwpId == pwpId);
    }

    /// <inheritdoc />
    public ExtendedFieldDef? ZnajdzPoPwpIdKontrahenta(int pwpId)
    {
        lock (_lock) return _polaKontrahenci.FirstOrDefault(p => p.PwpId == pwpId);
    }

    // ----------------------------------------------------------------------
    // SQL
    // ----------------------------------------------------------------------

    private async Task<List<ExtendedFieldDef>> WczytajAsync(int encja, string opis, CancellationToken ct)
    {
        var cs = _connectionString();
        // Without a connection the result is empty, and the caller stores that as the cached list.
        if (cs is null) return [];

        try
        {
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync(ct);

            // Zapytanie bierze tylko widoczne pola danego obiektu (IsVisible = 1), razem z nazwą
            // tabeli rozszerzeń, w której leżą ich wartości.
            const string sqlDef = """
                SELECT ep.Id, ep.Name, CAST(ep.TypeId AS int) AS TypeId, CAST(ep.PlaceholderIndex AS int) AS PlaceholderIndex,
                       CAST(ISNULL(ep.DataSourceKind, 0) AS int) AS DataSourceKind, ce.TableName
                FROM ModelDanychContainer.ExtensionProperties ep
                LEFT JOIN DataExtensions.CurrentExtensionEntities ce ON ce.Id = ep.EntityId
                WHERE ep.EntityId = @encja AND ep.IsVisible = 1
                ORDER BY ep.Name
                """;
            var defs = (await conn.QueryAsync<DefinicjaAdv2>(new CommandDefinition(sqlDef, new { encja }, cancellationToken: ct))).ToList();

            // Kolumny tabeli rozszerzeń. Pole, dla którego nie ma kolumny, jest pomijane.
            string? tabela = defs.Select(d => d.TableName).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
            // With no table the set is empty, so every field is logged and skipped.
            var kolumny = tabela is null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : (await conn.QueryAsync<string>(new CommandDefinition(
                    "SELECT c.name FROM sys.columns c WHERE c.object_id = OBJECT_ID(@tabela)",
                    new { tabela }, cancellationToken: ct))).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var wynik = new List<ExtendedFieldDef>();
            foreach (var d in defs)
            {
                // Nazwa kolumny = prefiks typu + PlaceholderIndex.
                var kolumna = PrefiksKolumny(d.TypeId) is { } p ? $"{p}{d.PlaceholderIndex}" : null;
                if (kolumna is null || !kolumny.Contains(kolumna))
                {
                    Log.Warning(
                        "Pole własne {Opis} „{Nazwa}” (TypeId {Typ}, PlaceholderIndex {Idx}): brak kolumny {Kolumna} w {Tabela} — pomijam",
                        opis, d.Name, d.TypeId, d.PlaceholderIndex, kolumna, tabela);
                    continue;
                }
                // Fields are added in ep.Name order, which is the order of the query.
                wynik.Add(new ExtendedFieldDef(PwpIdZ(d.Id), kolumna, d.Name, TypGt(d.TypeId, d.DataSourceKind)));
            }
            Log.Information("Wczytano {N} zaawansowanych pól własnych dla obiektu {Opis}", wynik.Count, opis);
            return wynik;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An empty list returned here replaces whatever the caller had cached.
            Log.Warning(ex, "Nie udało się wczytać zaawansowanych pól własnych ({Opis}) — kontynuuję bez nich", opis);
            return [];
        }
    }

    /// <summary>Identyfikator pola dla kreatora. Jest to <c>Id</c> z <c>ExtensionProperties</c>; od 100000 wzwyż przesuwa się go do numeracji od 1.</summary>
    internal static int PwpIdZ(int extensionPropertyId) =>
        extensionPropertyId < 100000 ? extensionPropertyId : extensionPropertyId - 99999;

    /// <summary>Zamienia typ Nexo (<c>TypeId</c>) na prefiks nazwy kolumny w tabeli rozszerzeń. Dla nieznanego typu daje <c>null</c>.</summary>
    internal static string? PrefiksKolumny(int typeId) => typeId switch
    {
        1 => "I", 2 => "G", 3 => "S", 4 => "D", 5 => "T", 6 => "B", 7 => "L", _ => null,
    };

    /// <summary>Zamienia typ Nexo i źródło danych na kod typu pola w GT. Pole ze źródłem danych to lista (5).</summary>
    internal static int TypGt(int typeId, int dataSourceKind) =>
        dataSourceKind != 0 ? 5 /* opcja z listy */ : typeId switch { 1 => 2, 4 => 4, 5 => 1, 6 => 7, _ => 3 };

    // Record do Dapper.
    private sealed record DefinicjaAdv2(int Id, string Name, int TypeId, int PlaceholderIndex, int DataSourceKind, string? TableName);
}
