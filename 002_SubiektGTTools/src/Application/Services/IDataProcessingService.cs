using SubiektGTTools.Domain.Models;

namespace SubiektGTTools.Application.Services;

/// <summary>
/// Przetwarza surowe komórki na przetworzone rekordy odpowiadające polom Subiekt GT.
/// </summary>
public interface IDataProcessingService
{
    /// <summary>
    /// Expects zero-based row and column indexes, as produced by IFileImportService.
    /// </summary>
    List<ProcessedRecord> PrzetworzDane(
        List<RawCell> surowe,
        List<ColumnMapping> mapowanie);
}
