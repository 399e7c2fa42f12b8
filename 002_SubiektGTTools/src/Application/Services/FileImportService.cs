/*
 * Reads a spreadsheet or CSV file into header columns from the first row and a flat list of cells
 * for the later rows. Each cell carries zero-based column and row indices. The public async method
 * runs the parsing on a background task and picks the reader by file extension. The XLSX reader
 * uses only the first worksheet and drops trailing empty rows; the CSV reader emits one cell per
 * header column for each record.
 */
using System.Text;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using SubiektGTTools.Domain.Models;

namespace SubiektGTTools.Application.Services;

public class FileImportService : IFileImportService
{
    /// <summary>
    /// Wczytuje plik (.xlsx lub .csv) i zwraca naglowki (wiersz 1) + dane (od wiersza 2).
    /// Wiersz nagłówków zawsze w wierszu 1.
    /// </summary>
    public async Task<(List<ExcelColumn> Naglowki, List<RawCell> Dane)> WczytajPlikAsync(
        string sciezka,
        char separatorCsv = ';',
        char ogranicznikCsv = '"',
        CancellationToken ct = default)
    {
        // Cancellation is checked once before parsing starts; a load already under way runs to
        // completion.
        return await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            if (sciezka.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                return WczytajCsv(sciezka, separatorCsv, ogranicznikCsv);
            // Any path not ending in .csv, in any letter case, is opened as a workbook.
            return WczytajXlsx(sciezka);
        }, ct);
    }

    // ------------------------------------------------------------------
    // XLSX (ClosedXML)
    // ------------------------------------------------------------------
    private static (List<ExcelColumn>, List<RawCell>) WczytajXlsx(string sciezka)
    {
        var naglowki = new List<ExcelColumn>();
        var dane = new List<RawCell>();

        using var workbook = new XLWorkbook(sciezka);
        var worksheet = workbook.Worksheet(1);
        var uzytyZakres = worksheet.RangeUsed();
        if (uzytyZakres is null) return (naglowki, dane); // pusty arkusz

        var rozmiarX = uzytyZakres.LastRow().RowNumber();
        var rozmiarY = uzytyZakres.LastColumn().ColumnNumber();

        // Nagłówki z wiersza 1
        for (var x = 1; x <= rozmiarY; x++)
        {
            var naglowek = worksheet.Cell(1, x).GetString();
            // Columns with an empty header are skipped, but the others keep their sheet position,
            // so column C gives index 2 even if B is blank.
            if (!string.IsNullOrEmpty(naglowek))
                naglowki.Add(new ExcelColumn(x - 1, naglowek));
        }

        // Dane od wiersza 2
        var maxNiepustyWiersz = 0;
        var daneBiegnace = new List<RawCell>();
        // Sheet row 2 becomes row index 0. If indices 0–4 are read and the last text is at index
        // 2, indices 3 and 4 are dropped. When no data cell has text, index 0 is still kept.
        for (var y = 2; y <= rozmiarX; y++)
        {
            var indexWiersza = y - 2;
            for (var x = 1; x <= rozmiarY; x++)
            {
                var indexKolumny = x - 1;
                var wartosc = worksheet.Cell(y, x).GetString();
                var komorka = new RawCell(indexKolumny, indexWiersza, wartosc);
                daneBiegnace.Add(komorka);

                // Only non-empty values raise the cut-off; blank cells are still stored so every
                // kept row stays complete.
                if (!string.IsNullOrEmpty(wartosc))
                    maxNiepustyWiersz = Math.Max(maxNiepustyWiersz, indexWiersza);
            }
        }

        // Wycinamy puste wiersze na końcu (zachowujemy do maxNiepustyWiersz)
        dane.AddRange(daneBiegnace.Where(c => c.IndexWiersza <= maxNiepustyWiersz));

        return (naglowki, dane);
    }

    // ------------------------------------------------------------------
    // CSV (CsvHelper)
    // ------------------------------------------------------------------
    private static (List<ExcelColumn>, List<RawCell>) WczytajCsv(
        string sciezka,
        char separator,
        char ogranicznik)
    {
        var naglowki = new List<ExcelColumn>();
        var dane = new List<RawCell>();

        // Fields are parsed with invariant culture, and malformed quoting or short rows are
        // tolerated instead of throwing.
        var config = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
            Delimiter = separator.ToString(),
            Quote = ogranicznik,
            HasHeaderRecord = true,
            BadDataFound = null,           // Toleruj nietypowe wiersze
            MissingFieldFound = null,      // Toleruj brakujące pola
        };

        using var reader = new StreamReader(sciezka);
        using var csv = new CsvReader(reader, config);

        // Czytaj nagłówki
        // An empty file has no header record: no columns are produced and the row loop adds no
        // cells.
        if (csv.Read()) csv.ReadHeader();
        var naglowkiPliku = csv.HeaderRecord ?? Array.Empty<string>();

        for (var i = 0; i < naglowkiPliku.Length; i++)
            naglowki.Add(new ExcelColumn(i, naglowkiPliku[i]));

        // Czytaj dane
        var indexWiersza = 0;
        while (csv.Read())
        {
            for (var i = 0; i < naglowkiPliku.Length; i++)
            {
                // Fields past the header count are ignored, and a null field is stored as an empty
                // string.
                var wartosc = csv.GetField(i) ?? string.Empty;
                dane.Add(new RawCell(i, indexWiersza, wartosc));
            }
            indexWiersza++;
        }

        return (naglowki, dane);
    }
}
