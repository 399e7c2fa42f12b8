/*
 * Exports goods (Asortymenty) or contractors (Podmioty) from the nexo SQL Server database into an
 * XLSX or CSV file, and also supplies group lists and a short preview list for the export screen.
 * EksportujAsync gets the connection string and keeps the known fields for the chosen type. For
 * goods with price-level fields it first reads one price list per level. It then builds a single
 * SELECT with SqlTowarow or SqlKontrahentow, reads the rows through Dapper and hands them to
 * EksportNexoPliki. The query builders and PobierzRekordyAsync share the filter helpers, which
 * pass user text as Dapper parameters but write selected Ids and price-list Ids into the SQL as
 * integers.
 */
using System.Data;
using System.Text;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.SqlClient;
using NexoTools.Nexo;
using Serilog;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;
using SubiektGTTools.Features.Export;

namespace NexoTools.Dane;

/// <summary>
/// Eksport towarów i kontrahentów bezpośrednio z bazy Subiekta nexo (SQL Server) do pliku XLSX lub CSV.
///
/// <para>Każda kolumna to wyrażenie SQL z mapy pól; joiny do tabel pomocniczych dokładane są tylko
/// dla wybranych pól, więc całość to jedno zapytanie SELECT.</para>
/// </summary>
public sealed class EksportNexo : IExportDanychService
{
    /// <summary>
    /// Schema name used only when building the price-position OUTER APPLY; every other statement
    /// spells the schema out.
    /// </summary>
    private const string Mdc = "ModelDanychContainer";

    /// <summary>
    /// Refers to aliases p, f and o, so any query that uses it must join Firmy as f and Osoby as o;
    /// both callers do. It keeps subtypes 3 and 7, drops one-off entries, rows whose firm
    /// discriminator is MojaFirma, persons linked to a user, and rows with an empty full signature.
    /// </summary>
    internal const string WarunekBazowyKontrahentow =
        "p.Podtyp IN (3, 7) AND p.Jednorazowy = 0 AND "
        + "ISNULL(f.__MdmDiscriminator__, '') <> 'MojaFirma' AND "
        + "NOT EXISTS (SELECT 1 FROM ModelDanychContainer.Uzytkownicy u WHERE u.Osoba_Id = o.Id) AND "
        + "ISNULL(p.Sygnatura_PelnaSygnatura, '') <> ''";

    /// <summary>
    /// Called on every operation rather than once, so a session that connects or disconnects later
    /// is picked up; a null result means there is no connection.
    /// </summary>
    private readonly Func<string?> _connectionString;

    /// <summary>Domyślne połączenie: z aktywnej sesji nexo.</summary>
    public EksportNexo(SferaNexoService sfera)
        : this(() => sfera.IsConnected ? sfera.ConnectionString : null)
    {
    }

    /// <summary>
    /// Konstruktor z własnym źródłem connection stringa.
    /// </summary>
    internal EksportNexo(Func<string?> connectionString)
        => _connectionString = connectionString;

    /// <summary>
    /// A field is supported when it is a price-level field or a mapped field with a SQL expression;
    /// mapped fields without one are still exported by EksportujAsync, but only as NULL columns.
    /// </summary>
    public bool ObslugujePole(string pole)
        => EksportNexoPola.CzyCenaPoziomu(pole, out _, out _)
           || EksportNexoPola.Mapa.TryGetValue(pole, out var def) && def.SqlExpr != null;

    /// <summary>
    /// The values 2 and 1 are compared with p.Typ in DodajFiltryKontrahentow, which filters only on
    /// 1 or 2, so the null entry means no type filter.
    /// </summary>
    public IReadOnlyList<FilterOption> RodzajeKontrahentow =>
    [
        new("(wszyscy)", null),
        new("Firma", 2),
        new("Osoba",   1),
    ];

    public async Task<IList<GrupaItem>> PobierzGrupyAsync(TypImportu typ, CancellationToken ct = default)
    {
        var conn    = _connectionString();
        // Without a connection the group list is simply empty, not an error.
        if (conn == null) return new List<GrupaItem>();

        // Goods groups skip items in the recycle bin; contractor groups turn a null name into an
        // empty string so sorting and display get a value.
        var tabela = typ == TypImportu.Towary
            ? "SELECT Id, Nazwa FROM ModelDanychContainer.GrupyAsortymentu WHERE IsInRecycleBin = 0 ORDER BY Nazwa"
            : "SELECT Id, ISNULL(Nazwa, '') AS Nazwa FROM ModelDanychContainer.Grupy ORDER BY Nazwa";

        await using var connection = new SqlConnection(conn);
        // The connection is not opened explicitly; Dapper opens and closes it around the query.
        return (await connection.QueryAsync<GrupaItem>(new CommandDefinition(tabela, cancellationToken: ct))).AsList();
    }

    /// <summary>Lista nazw do dolnej tabeli podglądu eksportu — bez ładowania każdego rekordu przez API.</summary>
    public async Task<IList<EksportRekordVM>> PobierzRekordyAsync(TypImportu typ, ExportDbFilters filtry, CancellationToken ct = default)
    {
        var conn = _connectionString();
        // As with groups, a missing connection gives an empty preview instead of an exception.
        if (conn == null) return new List<EksportRekordVM>();

        var parametry = new DynamicParameters();
        var sql = new StringBuilder();

        if (typ == TypImportu.Towary)
        {
            // TOP 2000 caps the preview size no matter how many items match the filters.
            sql.AppendLine("SELECT TOP 2000 a.Id AS Id, a.Symbol AS Symbol, a.Nazwa AS Nazwa FROM ModelDanychContainer.Asortymenty a");
            sql.AppendLine("WHERE 1 = 1");
            // Passes null for the selected Ids, so the preview is limited only by the filters and
            // never by the current selection.
            DodajFiltryTowarow(sql, parametry, filtry, null);
            sql.AppendLine("ORDER BY a.Symbol");
        }
        else
        {
            // Tylko kontrahenci (podtypy 3 i 7), bez jednorazowych — patrz WarunekBazowyKontrahentow.
            sql.AppendLine("SELECT TOP 2000 p.Id AS Id, ISNULL(p.Sygnatura_PelnaSygnatura, '') AS Symbol,");
            // When the short name is null the signature is shown as the name, and an empty string
            // when both are null.
            sql.AppendLine("       ISNULL(p.NazwaSkrocona, ISNULL(p.Sygnatura_PelnaSygnatura, '')) AS Nazwa");
            sql.AppendLine("FROM ModelDanychContainer.Podmioty p");
            sql.AppendLine("LEFT JOIN ModelDanychContainer.Firmy f ON f.Firma_Podmiot_Id = p.Id");
            sql.AppendLine("LEFT JOIN ModelDanychContainer.Osoby o ON o.Podmiot_Id = p.Id");
            sql.AppendLine("WHERE " + WarunekBazowyKontrahentow);
            DodajFiltryKontrahentow(sql, parametry, filtry, null);
            sql.AppendLine("ORDER BY p.Sygnatura_PelnaSygnatura");
        }

        await using var connection = new SqlConnection(conn);
        return (await connection.QueryAsync<EksportRekordVM>(new CommandDefinition(sql.ToString(), parametry, cancellationToken: ct))).AsList();
    }

    public async Task EksportujAsync(
        TypImportu typ,
        IList<SubiektField> wybranePola,
        string sciezka,
        ExportFormat format,
        ExportDbFilters? filtry = null,
        IList<int>? selectedIds = null,
        CancellationToken ct = default)
    {
        // Unlike the read methods, an export with no connection throws, because it cannot produce
        // a file.
        var conn = _connectionString()
            ?? throw new InvalidOperationException("Brak połączenia z bazą Subiekta nexo.");
        if (typ != TypImportu.Towary && typ != TypImportu.Kontrahenci)
            throw new InvalidOperationException($"Eksport typu {typ} nie jest obsługiwany.");

        // Keeps fields of the requested type that the field map knows, deduplicated
        // case-insensitively by name with the first occurrence winning; for example Nazwa and
        // nazwa give one column. The name becomes the column alias, so aliases stay unique in each
        // result row.
        var pola = wybranePola.Where(f => f.Typ == typ && EksportNexoPola.CzyZnane(f.Pole))
            .GroupBy(f => f.Pole, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        // An export with no columns would produce invalid SQL, so it stops here.
        if (pola.Count == 0) throw new InvalidOperationException("Żadne z wybranych pól nie jest eksportowalne.");

        await using var connection = new SqlConnection(conn);
        await connection.OpenAsync(ct);

        // Price lists are read only for goods with at least one price-level field; otherwise the
        // empty dictionary makes SqlTowarow emit no price APPLY.
        var cenniki = typ == TypImportu.Towary && pola.Any(f => EksportNexoPola.CzyCenaPoziomu(f.Pole, out _, out _))
            ? await CennikiPoziomowAsync(connection, ct)
            : [];

        var (sql, param) = typ == TypImportu.Towary
            ? SqlTowarow(pola, cenniki, filtry, selectedIds)
            : SqlKontrahentow(pola, filtry, selectedIds);

        // Logowanie SQL pozwala sprawdzić, które joiny trafiły do zapytania.
        Log.Information("Eksport nexo SQL ({Typ}): {Sql}", typ, sql);

        // Allows 300 seconds for large exports. Each Dapper dynamic row is read as a dictionary
        // keyed by column alias, that is by field name, which is how the file writers find each
        // value.
        var dane = (await connection.QueryAsync(
                new CommandDefinition(sql, param, commandTimeout: 300, cancellationToken: ct)))
            .Cast<IDictionary<string, object?>>()
            .ToList();

        Log.Information("Eksport nexo {Typ}: {N} wierszy, {K} kolumn → {Plik}", typ, dane.Count, pola.Count, sciezka);

        // Any format other than Csv is written as XLSX.
        if (format == ExportFormat.Csv) EksportNexoPliki.ZapiszCsv(sciezka, pola, dane);
        else EksportNexoPliki.ZapiszXlsx(sciezka, pola, dane);
    }

    /// <summary>Cennik per poziom cen — ostatnio zatwierdzony spośród aktywnych i obowiązujących dziś;
    /// poziomy numerowane według kolejności Id.</summary>
    internal static async Task<Dictionary<int, int>> CennikiPoziomowAsync(
        SqlConnection conn, CancellationToken ct)
    {
        // Levels are numbered 1, 2, … by PoziomyCen Id order. CROSS APPLY drops a level that has
        // no list with Status 1 valid today, and among valid lists the newest approval wins, with
        // the higher Id breaking ties. Example: level Ids 5 and 9 become 1 and 2; if level 9 has
        // no valid list, only key 1 is returned.
        const string sql = """
            SELECT CAST(poz.Nr AS int) AS Poziom, c.Id AS CennikId
            FROM (SELECT Id, ROW_NUMBER() OVER (ORDER BY Id) AS Nr FROM ModelDanychContainer.PoziomyCen) poz
            CROSS APPLY (SELECT TOP 1 c.Id FROM ModelDanychContainer.Cenniki c
                         WHERE c.PoziomCen_Id = poz.Id AND c.Status = 1
                           AND (c.HarmonogramWaznosci_DataPoczatkowa IS NULL OR c.HarmonogramWaznosci_DataPoczatkowa <= CAST(GETDATE() AS date))
                           AND (c.HarmonogramWaznosci_DataKoncowa IS NULL OR c.HarmonogramWaznosci_DataKoncowa >= CAST(GETDATE() AS date))
                         ORDER BY c.DataZatwierdzenia DESC, c.Id DESC) c
            """;
        // Keys cannot collide because ROW_NUMBER gives each level a distinct number.
        return (await conn.QueryAsync<(int Poziom, int CennikId)>(
                new CommandDefinition(sql, cancellationToken: ct)))
            .ToDictionary(r => r.Poziom, r => r.CennikId);
    }

    // -------------------------------------------------------------- SQL ------------------------------

    internal static (string Sql, DynamicParameters Param) SqlTowarow(
        IReadOnlyList<SubiektField> pola,
        IReadOnlyDictionary<int, int> cenniki,
        ExportDbFilters? filtry,
        IList<int>? selectedIds)
    {
        var param = new DynamicParameters();
        var joiny = TowaryJoinyNexo.None;
        // J is true when any of the given flags has been collected from the chosen fields.
        bool J(TowaryJoinyNexo j) => (joiny & j) != 0;

        // A sorted set gives each level a single OUTER APPLY, in ascending order, even when both
        // net and gross prices for that level are chosen.
        var poziomy = new SortedSet<int>();
        var kolumny = new List<string>(pola.Count);
        foreach (var f in pola)
        {
            string expr;
            if (EksportNexoPola.CzyCenaPoziomu(f.Pole, out var nr, out var nazwaKolumny))
            {
                // A level missing from cenniki gives a NULL column instead of referring to a pc
                // alias that is never joined; for example level 3 with no valid list exports NULL.
                // Otherwise level 2 gives pc2.CenaNetto or pc2.CenaBrutto.
                if (cenniki.ContainsKey(nr)) { poziomy.Add(nr); expr = $"pc{nr}.{nazwaKolumny}"; }
                else expr = "NULL";
            }
            else
            {
                var def = EksportNexoPola.Mapa[f.Pole];
                // Only fields with an expression add their join flags; the rest become NULL and
                // cause no join.
                if (def.SqlExpr != null) { expr = def.SqlExpr; joiny |= def.TJoiny; }
                else expr = "NULL";
            }
            // The bracketed field name is the column alias and later the dictionary key for the
            // row.
            kolumny.Add($"  {expr} AS [{f.Pole}]");
        }

        var sql = new StringBuilder();
        sql.AppendLine("SELECT");
        sql.AppendLine(string.Join("," + Environment.NewLine, kolumny));
        sql.AppendLine("FROM ModelDanychContainer.Asortymenty a");

        // Joiny tylko, gdy potrzebne wybranym polom.
        if (J(TowaryJoinyNexo.JmPodst | TowaryJoinyNexo.JmPodstSymbol | TowaryJoinyNexo.KodPodst))
            sql.AppendLine("LEFT JOIN ModelDanychContainer.JednostkiMiarAsortymentow jmap ON jmap.AsortymentPodstawowej_Id = a.Id");
        // Both this join and the barcode APPLY use jmap, which is why the condition above also
        // checks JmPodstSymbol and KodPodst.
        if (J(TowaryJoinyNexo.JmPodstSymbol)) sql.AppendLine("LEFT JOIN ModelDanychContainer.JednostkiMiar jmp ON jmp.Id = jmap.JednostkaMiary_Id");
        // TOP 1 by Id takes the lowest-Id barcode, so an item with several codes still yields one
        // row.
        if (J(TowaryJoinyNexo.KodPodst))      sql.AppendLine("OUTER APPLY (SELECT TOP 1 k.Kod FROM ModelDanychContainer.KodyKreskowe k WHERE k.JednostkaMiaryAsortymentuZKodemPodstawowym_Id = jmap.Id ORDER BY k.Id) kkp");

        // Sales and purchase units use separate aliases of the same tables so both can appear in
        // one query.
        if (J(TowaryJoinyNexo.JmSprz))      { sql.AppendLine("LEFT JOIN ModelDanychContainer.JednostkiMiarAsortymentow jmas ON jmas.AsortymentSprzedazy_Id = a.Id");
                                              sql.AppendLine("LEFT JOIN ModelDanychContainer.JednostkiMiar jms ON jms.Id = jmas.JednostkaMiary_Id"); }
        if (J(TowaryJoinyNexo.JmZak))       { sql.AppendLine("LEFT JOIN ModelDanychContainer.JednostkiMiarAsortymentow jmaz ON jmaz.AsortymentZakupu_Id = a.Id");
                                              sql.AppendLine("LEFT JOIN ModelDanychContainer.JednostkiMiar jmz ON jmz.Id = jmaz.JednostkaMiary_Id"); }
        if (J(TowaryJoinyNexo.Grupa))       sql.AppendLine("LEFT JOIN ModelDanychContainer.GrupyAsortymentu ga ON ga.Id = a.Grupa_Id");
        if (J(TowaryJoinyNexo.PolaWlasne))  sql.AppendLine("LEFT JOIN ModelDanychContainer.Asortymenty_PolaWlasneAsortyment pw ON pw.Id = a.Id");
        if (J(TowaryJoinyNexo.VatSp))       sql.AppendLine("LEFT JOIN ModelDanychContainer.StawkiVat vsp ON vsp.Id = a.StawkaVatSprzedaz_Id");
        if (J(TowaryJoinyNexo.VatZak))      sql.AppendLine("LEFT JOIN ModelDanychContainer.StawkiVat vzak ON vzak.Id = a.StawkaVatKupno_Id");

        // The price-list Id is written into the SQL from the dictionary, and the pc{nr} alias
        // matches the expression built for the column.
        foreach (var nr in poziomy)
            sql.AppendLine($"OUTER APPLY (SELECT TOP 1 x.CenaNetto, x.CenaBrutto FROM {Mdc}.PozycjeCennika x " +
                           $"WHERE x.Asortyment_Id = a.Id AND x.Cennik_Id = {cenniki[nr]} AND x.Glowna = 1 ORDER BY x.Id) pc{nr}");

        // DostawcaSymbol + DostawcaNazwa z jednego wiersza DaneAsortymentuDlaPodmiotow/Podmioty.
        if (J(TowaryJoinyNexo.Dostawca))
        {
            // TOP 1 by Id keeps one supplier row per item; kdost joins through ddp, so both lines
            // must stay together.
            sql.AppendLine("OUTER APPLY (SELECT TOP 1 d.Symbol, d.Podmiot_Id FROM ModelDanychContainer.DaneAsortymentuDlaPodmiotow d WHERE d.AsortymentDlaKtoregoDostawcaPodstawowy_Id = a.Id ORDER BY d.Id) ddp");
            sql.AppendLine("LEFT JOIN ModelDanychContainer.Podmioty kdost ON kdost.Id = ddp.Podmiot_Id");
        }
        if (J(TowaryJoinyNexo.Producent))
        {
            // The producer is the first linked entity by Id whose role value is 1.
            sql.AppendLine("OUTER APPLY (SELECT TOP 1 d.Podmiot_Id FROM ModelDanychContainer.DaneAsortymentuDlaPodmiotow d WHERE d.Asortyment_Id = a.Id AND d.Rola = 1 ORDER BY d.Id) dpr");
            sql.AppendLine("LEFT JOIN ModelDanychContainer.Podmioty kprod ON kprod.Id = dpr.Podmiot_Id");
        }
        if (J(TowaryJoinyNexo.Panstwo)) sql.AppendLine("LEFT JOIN ModelDanychContainer.Panstwa pan ON pan.Id = a.DomyslnePanstwoPochodzeniaId");
        if (J(TowaryJoinyNexo.Model))   sql.AppendLine("LEFT JOIN ModelDanychContainer.Modele mdl ON mdl.Id = a.Model_Id");
        if (J(TowaryJoinyNexo.Flaga))   sql.AppendLine("LEFT JOIN ModelDanychContainer.FlagiWlasne fw ON fw.Id = a.FlagaWlasna_Id");
        if (J(TowaryJoinyNexo.FlagaKomentarz)) sql.AppendLine("LEFT JOIN ModelDanychContainer.FlagHeaders fh ON fh.Id = a.FlagHeader_Id");

        // WHERE 1 = 1 lets every filter condition start with AND, whether or not earlier ones were
        // added.
        sql.AppendLine("WHERE 1 = 1");
        DodajFiltryTowarow(sql, param, filtry, selectedIds);
        sql.AppendLine("ORDER BY a.Symbol");
        return (sql.ToString(), param);
    }

    internal static (string Sql, DynamicParameters Param) SqlKontrahentow(
        IReadOnlyList<SubiektField> pola,
        ExportDbFilters? filtry,
        IList<int>? selectedIds)
    {
        var param = new DynamicParameters();
        var joiny = KontrahenciJoinyNexo.None;
        bool J(KontrahenciJoinyNexo k) => (joiny & k) != 0;

        var kolumny = new List<string>(pola.Count);
        foreach (var f in pola)
        {
            // The indexer throws for an unknown name, so callers must pass only fields the map
            // knows, as EksportujAsync does.
            var def = EksportNexoPola.Mapa[f.Pole];
            if (def.SqlExpr != null) joiny |= def.KJoiny;
            kolumny.Add($"  {def.SqlExpr ?? "NULL"} AS [{f.Pole}]");
        }

        var sql = new StringBuilder();
        sql.AppendLine("SELECT");
        sql.AppendLine(string.Join("," + Environment.NewLine, kolumny));
        sql.AppendLine("FROM ModelDanychContainer.Podmioty p");
        // Firmy and Osoby are always joined because WarunekBazowyKontrahentow refers to f and o.
        sql.AppendLine("LEFT JOIN ModelDanychContainer.Firmy f ON f.Firma_Podmiot_Id = p.Id");
        sql.AppendLine("LEFT JOIN ModelDanychContainer.Osoby o ON o.Podmiot_Id = p.Id");

        // Voivodeship also needs the main address, because woj joins through s1.
        if (J(KontrahenciJoinyNexo.AdrPodst | KontrahenciJoinyNexo.Wojewodztwo))
        {
            sql.AppendLine("LEFT JOIN ModelDanychContainer.Adresy_AdresPodmiotu ap1 ON ap1.PodmiotAdresuPodstawowego_Id = p.Id");
            sql.AppendLine("LEFT JOIN ModelDanychContainer.AdresySzczegoly s1 ON s1.Adres_Id = ap1.Id");
        }
        if (J(KontrahenciJoinyNexo.Wojewodztwo)) sql.AppendLine("LEFT JOIN ModelDanychContainer.Wojewodztwa woj ON woj.Id = s1.Wojewodztwo_Id");

        if (J(KontrahenciJoinyNexo.AdrDost))
        {
            // Delivery address uses its own aliases, apd, ad and sd, so it can appear next to the
            // main address.
            sql.AppendLine("LEFT JOIN ModelDanychContainer.Adresy_AdresPodmiotu apd ON apd.PodmiotAdresuDostaw_Id = p.Id");
            sql.AppendLine("LEFT JOIN ModelDanychContainer.Adresy ad ON ad.Id = apd.Id");
            sql.AppendLine("LEFT JOIN ModelDanychContainer.AdresySzczegoly sd ON sd.Adres_Id = apd.Id");
        }

        if (J(KontrahenciJoinyNexo.PolaWlasne))        sql.AppendLine("LEFT JOIN ModelDanychContainer.Podmioty_PolaWlasnePodmiot pw ON pw.Id = p.Id");
        // TOP 1 by Id takes one bank account per contractor so the row count does not grow.
        if (J(KontrahenciJoinyNexo.Rachunek))
            sql.AppendLine("OUTER APPLY (SELECT TOP 1 r.Opis, r.Numer FROM ModelDanychContainer.CentraGromadzeniaFinansow_RachunekBankowy r WHERE r.WlascicielPodstawowego_Id = p.Id ORDER BY r.Id) rb");
        if (J(KontrahenciJoinyNexo.Flaga))             sql.AppendLine("LEFT JOIN ModelDanychContainer.FlagiWlasne fw ON fw.Id = p.Podmiot_FlagaWlasna_Id");
        if (J(KontrahenciJoinyNexo.FlagaKomentarz))    sql.AppendLine("LEFT JOIN ModelDanychContainer.FlagHeaders fh ON fh.Id = p.Podmiot_FlagHeader_Id");

        sql.AppendLine("WHERE " + WarunekBazowyKontrahentow);
        DodajFiltryKontrahentow(sql, param, filtry, selectedIds);
        sql.AppendLine("ORDER BY p.Sygnatura_PelnaSygnatura");
        return (sql.ToString(), param);
    }

    private static void DodajFiltryTowarow(
        StringBuilder sb,
        DynamicParameters param,
        ExportDbFilters? filtry,
        IList<int>? selectedIds)
    {
        // Each filter is optional and adds its condition only when set; a null filter object adds
        // none of them.
        if (filtry != null)
        {
            if (filtry.Status is int st)
            {
                // Any nonzero status selects items in the recycle bin; for example Status 2 gives
                // 1 and Status 0 gives 0.
                sb.AppendLine("  AND a.IsInRecycleBin = @status");
                param.Add("status", st != 0 ? 1 : 0);
            }

            if (filtry.Rodzaj is int r)
            {
                sb.AppendLine("  AND a.Rodzaj_Id = @rodzaj");
                // The filter value is converted to the nexo kind Id; an unknown value gives -1.
                param.Add("rodzaj", RodzajNexo(r));
            }

            if (filtry.GrupaId is int gId)
            {
                sb.AppendLine("  AND a.Grupa_Id = @grupaId");
                param.Add("grupaId", gId);
            }

            // Text filters are trimmed and wrapped in % on both sides, so they match anywhere in
            // the field.
            if (!string.IsNullOrWhiteSpace(filtry.Sku)) { sb.AppendLine("  AND a.Symbol LIKE @sku"); param.Add("sku", "%" + filtry.Sku.Trim() + "%"); }
            // Matches when any barcode of any unit of the item contains the text.
            if (!string.IsNullOrWhiteSpace(filtry.EanNip)) { sb.AppendLine("  AND EXISTS (SELECT 1 FROM ModelDanychContainer.KodyKreskowe kf JOIN ModelDanychContainer.JednostkiMiarAsortymentow jf ON jf.Id = kf.JednostkaMiaryAsortymentu_Id WHERE jf.Asortyment_Id = a.Id AND kf.Kod LIKE @ean)"); param.Add("ean", "%" + filtry.EanNip.Trim() + "%"); }
            if (!string.IsNullOrWhiteSpace(filtry.Nazwa)) { sb.AppendLine("  AND a.Nazwa LIKE @nazwa"); param.Add("nazwa", "%" + filtry.Nazwa.Trim() + "%"); }
        }

        // Selected Ids are written into the SQL as integers with duplicates removed; a null or
        // empty list adds no restriction.
        if (selectedIds is { Count: > 0 })
            sb.AppendLine($"  AND a.Id IN ({string.Join(",", selectedIds.Distinct())})");
    }

    private static void DodajFiltryKontrahentow(
        StringBuilder sb,
        DynamicParameters param,
        ExportDbFilters? filtry,
        IList<int>? selectedIds)
    {
        if (filtry != null)
        {
            if (filtry.Status is int st)
            {
                sb.AppendLine("  AND p.Aktywny = @aktywny");
                // Contractors use the opposite sense from goods: Status 0 means Aktywny = 1, and
                // any other value means 0.
                param.Add("aktywny", st == 0 ? 1 : 0);
            }

            // Only 1 and 2 filter by type; null or any other value keeps all types.
            if (filtry.Rodzaj is 1 or 2)
            {
                sb.AppendLine("  AND p.Typ = @typPodmiotu");
                param.Add("typPodmiotu", filtry.Rodzaj);
            }

            if (filtry.GrupaId is int gId)
            {
                // Group membership is checked through the link table, so a contractor in several
                // groups still gives one row.
                sb.AppendLine("  AND EXISTS (SELECT 1 FROM ModelDanychContainer.PodmiotGrupa pgf WHERE pgf.Podmioty_Id = p.Id AND pgf.Grupy_Id = @grupaId)");
                param.Add("grupaId", gId);
            }

            if (!string.IsNullOrWhiteSpace(filtry.Sku)) { sb.AppendLine("  AND p.Sygnatura_PelnaSygnatura LIKE @sku"); param.Add("sku", "%" + filtry.Sku.Trim() + "%"); }
            // Keeps only letters and digits, so "PL 123-456" becomes "PL123456"; if nothing
            // remains, the trimmed raw text is used instead.
            if (!string.IsNullOrWhiteSpace(filtry.EanNip)) { var cyfry = new string(filtry.EanNip.Where(char.IsLetterOrDigit).ToArray()); sb.AppendLine("  AND p.NIP LIKE @nip"); param.Add("nip", "%" + (cyfry.Length > 0 ? cyfry : filtry.EanNip.Trim()) + "%"); }
            if (!string.IsNullOrWhiteSpace(filtry.Nazwa)) { sb.AppendLine("  AND p.NazwaSkrocona LIKE @nazwa"); param.Add("nazwa", "%" + filtry.Nazwa.Trim() + "%"); }
        }

        // Same Id restriction as for goods, applied to p.Id.
        if (selectedIds is { Count: > 0 })
            sb.AppendLine($"  AND p.Id IN ({string.Join(",", selectedIds.Distinct())})");
    }

    // --------------------------------------------------------------- Mapowanie rodzajów -------------

    /// <summary>Mapuje rodzaj z filtra (flaga GT) na identyfikator rodzaju asortymentu w nexo;
    /// nieznany rodzaj daje -1.</summary>
    internal static int RodzajNexo(int rodzajGt) => rodzajGt switch
    {
        1  => 2,
        2  => 1,
        4  => 3,
        8  => 4,
        16 => 8,
        _ => -1,
    };
}
