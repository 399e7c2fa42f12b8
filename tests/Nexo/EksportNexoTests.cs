/*
 * Checks the nexo export in two parts. The first part is the SQL that EksportNexo builds for goods
 * and contractors: which joins appear, and that filter values travel as Dapper parameters rather
 * than inside the SQL text. The second part is the CSV and XLSX files that EksportNexoPliki writes
 * from the same two rows. Pola picks field definitions by technical name, and Parametr reads a
 * parameter value back through Dapper's IParameterLookup.
 */
using ClosedXML.Excel;
using Dapper;
using NexoTools.Dane;
using SubiektGTTools.Domain.Definitions;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Tests.Nexo;

public class EksportNexoTests
{
    private static List<SubiektField> Pola(params string[] nazwy) =>
        nazwy.Select(n => SubiektFieldDefinitions.GetFields().First(f => f.Pole == n)).ToList();

    private static object? Parametr(DynamicParameters p, string nazwa) => ((SqlMapper.IParameterLookup)p)[nazwa];

    [Fact]
    public void Sql_towarow_ma_tylko_potrzebne_zlaczenia_a_filtry_jako_parametry()
    {
        // The SKU has surrounding spaces and an apostrophe. It must reach the query trimmed,
        // wrapped in % and only as a parameter.
        var filtry = new ExportDbFilters { Sku = " AB'1 ", Status = 0, Rodzaj = 8, GrupaId = 4 };

        // Price level 2 maps to price list 15, so only it gets a pc2 subquery. Level 3 has no
        // entry, so tc_CenaBrutto3 becomes NULL and no pc3 join appears. The id list [5, 3, 5]
        // becomes IN (5,3), which drops the duplicate and keeps first-seen order.
        var (sql, param) = EksportNexo.SqlTowarow(Pola("tw_Symbol", "tw_Grupa", "tc_CenaNetto2", "tc_CenaBrutto3"),
            new Dictionary<int, int> { [2] = 15 }, filtry, [5, 3, 5]);

        Assert.Contains("ga.Nazwa AS [tw_Grupa]", sql);
        Assert.Contains("LEFT JOIN ModelDanychContainer.GrupyAsortymentu ga", sql);
        Assert.Contains("x.Cennik_Id = 15 AND x.Glowna = 1 ORDER BY x.Id) pc2", sql);
        Assert.Contains("pc2.CenaNetto AS [tc_CenaNetto2]", sql);
        Assert.Contains("NULL AS [tc_CenaBrutto3]", sql);
        Assert.DoesNotContain("jmap", sql);
        Assert.DoesNotContain("pc3", sql);
        Assert.DoesNotContain("AB'1", sql);
        Assert.Contains("a.Symbol LIKE @sku", sql);
        Assert.Equal("%AB'1%", Parametr(param, "sku"));
        Assert.Equal(0, Parametr(param, "status"));
        // A Rodzaj filter of 8 reaches the query as 4, so the value is translated, not passed
        // through.
        Assert.Equal(4, Parametr(param, "rodzaj"));
        Assert.Equal(4, Parametr(param, "grupaId"));
        Assert.Contains("AND a.Id IN (5,3)", sql);
    }

    [Fact]
    public void Sql_kontrahentow_laczy_adres_dla_wojewodztwa_i_filtruje_nip_cyframi()
    {
        // The voivodeship field needs the address join and the Wojewodztwa join. No other address
        // join or custom-field table is added, and a null id list adds no IN clause.
        var (sql, param) = EksportNexo.SqlKontrahentow(Pola("adr_Symbol", "adr_Wojewodztwo"),
            new ExportDbFilters { EanNip = "526-025", Status = 1, Rodzaj = 3 }, null);

        Assert.Contains("LEFT JOIN ModelDanychContainer.Adresy_AdresPodmiotu ap1", sql);
        Assert.Contains("LEFT JOIN ModelDanychContainer.Wojewodztwa woj", sql);
        Assert.DoesNotContain("apd", sql);
        Assert.DoesNotContain("Podmioty_PolaWlasnePodmiot", sql);
        Assert.Contains("WHERE " + EksportNexo.WarunekBazowyKontrahentow, sql);
        // The NIP filter "526-025" keeps only its digits, giving "%526025%". A Status of 1 becomes
        // the aktywny parameter 0, and Rodzaj 3 adds no condition on p.Typ.
        Assert.Equal("%526025%", Parametr(param, "nip"));
        Assert.Equal(0, Parametr(param, "aktywny"));
        Assert.DoesNotContain("p.Typ = @typPodmiotu", sql);
        Assert.DoesNotContain("p.Id IN", sql);
    }

    /// <summary>
    /// One row has a comma in the symbol and a decimal price. The other has a double quote in the
    /// symbol and DBNull as its price.
    /// </summary>
    private static readonly List<IDictionary<string, object?>> Wiersze =
    [
        new Dictionary<string, object?> { ["tw_Symbol"] = "A,1", ["tc_CenaNetto0"] = 12.5m },
        new Dictionary<string, object?> { ["tw_Symbol"] = "B\"2", ["tc_CenaNetto0"] = DBNull.Value },
    ];

    [Fact]
    public void Plik_csv_cytuje_wartosci_i_pisze_liczby_z_kropka()
    {
        var sciezka = Path.Combine(TestProfil.NowyKatalog(), "eksport.csv");

        EksportNexoPliki.ZapiszCsv(sciezka, Pola("tw_Symbol", "tc_CenaNetto0"), Wiersze);

        // The header uses technical field names. The value with a comma is quoted, the inner
        // double quote is doubled, DBNull becomes an empty field and 12.5 is written with a dot.
        Assert.Equal(["tw_Symbol,tc_CenaNetto0", "\"A,1\",12.5", "\"B\"\"2\","], File.ReadAllLines(sciezka));
    }

    [Fact]
    public void Plik_xlsx_ma_naglowki_pol_i_liczby_jako_liczby()
    {
        var sciezka = Path.Combine(TestProfil.NowyKatalog(), "eksport.xlsx");

        EksportNexoPliki.ZapiszXlsx(sciezka, Pola("tw_Symbol", "tc_CenaNetto0"), Wiersze);

        using var wb = new XLWorkbook(sciezka);
        var ws = wb.Worksheet(1);
        Assert.Equal("tw_Symbol", ws.Cell(1, 1).GetString());
        Assert.Equal(12.5, ws.Cell(2, 2).GetDouble());
        // The header row holds the technical names, 12.5 is stored as a number, and the DBNull
        // price leaves its cell empty.
        Assert.True(ws.Cell(3, 2).IsEmpty());
    }
}
