/*
 * Contract for loading an import file into headers and raw cells; the CSV separator defaults to a
 * semicolon.
 */
using SubiektGTTools.Domain.Models;

namespace SubiektGTTools.Application.Services;

public interface IFileImportService
{
    Task<(List<ExcelColumn> Naglowki, List<RawCell> Dane)> WczytajPlikAsync(
        string sciezka,
        char separatorCsv = ';',
        char ogranicznikCsv = '"',
        CancellationToken ct = default);
}
