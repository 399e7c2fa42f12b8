/*
 * Reads CSV and XLSX files through FileImportService and maps them with DataProcessingService. The
 * fixed mapping sends column 0 to field 3 and column 2 to field 4, which the assertions read as
 * tw_Symbol and tw_Nazwa. WczytajIPrzetworz also checks that the header row becomes the column
 * names rather than data, so the middle Cena column is read but not mapped.
 */
using ClosedXML.Excel;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Tests.Platforma;

public class ImportPlikuTests
{
    private static readonly List<ColumnMapping> SymbolINazwa =
    [
        new ColumnMapping { IndexKolumny = 0, IdPoleSubiekt = 3 },
        new ColumnMapping { IndexKolumny = 2, IdPoleSubiekt = 4 },
    ];

    private static async Task<List<ProcessedRecord>> WczytajIPrzetworz(string sciezka)
    {
        var (naglowki, dane) = await new FileImportService().WczytajPlikAsync(sciezka);
        Assert.Equal(["Symbol", "Cena", "Nazwa"], naglowki.Select(n => n.Pole));
        return new DataProcessingService().PrzetworzDane(dane, SymbolINazwa);
    }

    [Fact]
    public async Task Csv_ze_srednikiem_daje_rekordy_ze_zmapowanych_kolumn()
    {
        var sciezka = Path.Combine(TestProfil.NowyKatalog(), "towary.csv");
        // Semicolons separate the fields, but the quoted field must stay whole together with its
        // own semicolon.
        File.WriteAllText(sciezka, "Symbol;Cena;Nazwa\nA1;10;\"Młotek; stalowy\"\nB2;20;Klucz\n");

        var rekordy = await WczytajIPrzetworz(sciezka);

        Assert.Equal(["A1", "B2"], rekordy.Select(r => r.tw_Symbol));
        Assert.Equal(["Młotek; stalowy", "Klucz"], rekordy.Select(r => r.tw_Nazwa));

        // Pusty plik daje puste kolumny i dane.
        File.WriteAllText(sciezka, "");
        var (naglowki, dane) = await new FileImportService().WczytajPlikAsync(sciezka);
        Assert.Equal((0, 0), (naglowki.Count, dane.Count));
    }

    [Fact]
    public async Task Xlsx_pomija_puste_wiersze_na_koncu()
    {
        var sciezka = Path.Combine(TestProfil.NowyKatalog(), "towary.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Arkusz");
            ws.Cell(1, 1).Value = "Symbol"; ws.Cell(1, 2).Value = "Cena"; ws.Cell(1, 3).Value = "Nazwa";
            ws.Cell(2, 1).Value = "A1"; ws.Cell(2, 3).Value = "Młotek";
            ws.Cell(3, 1).Value = "B2"; ws.Cell(3, 3).Value = "Klucz";
            // Row 4 is blank and row 5 holds only a formula that returns an empty string; neither
            // trailing row may produce a record.
            ws.Cell(5, 2).FormulaA1 = "\"\"";
            wb.SaveAs(sciezka);
        }

        var rekordy = await WczytajIPrzetworz(sciezka);

        Assert.Equal(["A1", "B2"], rekordy.Select(r => r.tw_Symbol));
        Assert.Equal(["Młotek", "Klucz"], rekordy.Select(r => r.tw_Nazwa));
    }
}
