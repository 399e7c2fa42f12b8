/*
 * Writes a list of rows to a CSV or XLSX file, with one column per field in the given order. Each
 * cell value is looked up in the row's dictionary by the field's `Pole` name, and a missing key
 * counts as null. CSV output converts values to culture-invariant text. XLSX output keeps numbers,
 * booleans and dates as typed cells.
 */
using System.Data;
using System.Globalization;
using ClosedXML.Excel;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Dane;

internal static class EksportNexoPliki
{
    public static void ZapiszCsv(string sciezka,
        IReadOnlyList<SubiektField> pola,
        IReadOnlyList<IDictionary<string, object?>> rows)
    {
        // The encoding is UTF-8 with a byte-order mark (`UTF8Encoding(true)`), and `append: false`
        // overwrites any existing file.
        using var writer = new StreamWriter(sciezka, append: false, encoding: new System.Text.UTF8Encoding(true));
        writer.WriteLine(string.Join(",", pola.Select(f => CsvEscape(f.Pole))));
        foreach (var row in rows)
        {
            // Each value goes through FormatValue and then CsvEscape, so null or DBNull becomes an
            // empty field.
            writer.WriteLine(string.Join(",", pola.Select(f => CsvEscape(FormatValue(Wartosc(row, f.Pole))))));
        }
    }

    public static void ZapiszXlsx(string sciezka,
        IReadOnlyList<SubiektField> pola,
        IReadOnlyList<IDictionary<string, object?>> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Eksport");
        for (var c = 0; c < pola.Count; c++)
        {
            // ClosedXML cells are 1-based, so row 1 is the bold header and data starts at row 2.
            // Row index r=0 therefore lands on sheet row 2.
            var cell = ws.Cell(1, c + 1);
            cell.Value = pola[c].Pole;
            cell.Style.Font.Bold = true;
        }
        for (var r = 0; r < rows.Count; r++)
        {
            for (var c = 0; c < pola.Count; c++)
            {
                SetCellValue(ws.Cell(r + 2, c + 1), Wartosc(rows[r], pola[c].Pole));
            }
        }
        ws.Columns().AdjustToContents();
        wb.SaveAs(sciezka);
    }

    private static object? Wartosc(IDictionary<string, object?> row, string pole)
        => row.TryGetValue(pole, out var v) ? v : null;

    private static void SetCellValue(IXLCell cell, object? val)
    {
        // Null and DBNull both become truly empty cells rather than empty strings.
        if (val is null or DBNull) { cell.Value = Blank.Value; return; }
        switch (val)
        {
            case decimal d: cell.Value = d; break;
            case double d: cell.Value = d; break;
            case float f: cell.Value = f; break;
            case int i: cell.Value = i; break;
            case long l: cell.Value = l; break;
            case short sh: cell.Value = sh; break;
            case byte b: cell.Value = b; break;
            case bool b: cell.Value = b; break;
            case DateTime dt: cell.Value = dt; break;
            // Any other type, such as strings or Guids, is stored as text from ToString().
            default: cell.Value = val.ToString(); break;
        }
    }

    private static string FormatValue(object? val)
    {
        // Decimals like 1234.5 become "1234.5" whatever the thread culture. Dates use a fixed
        // pattern, for example "2024-01-31 13:05:00". Other types use their own ToString().
        if (val is null or DBNull) return "";
        return val switch
        {
            decimal d => d.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            float f => f.ToString(CultureInfo.InvariantCulture),
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            _ => val.ToString() ?? ""
        };
    }

    private static string CsvEscape(string value)
    {
        // A field is quoted only if it holds a comma, quote, CR or LF, and inner quotes are
        // doubled. For example, a"b,c becomes "a""b,c".
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        return value;
    }
}
