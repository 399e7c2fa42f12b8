using SubiektGTTools.Domain.Models;
using SubiektGTTools.Features.Export;

namespace SubiektGTTools.Application.Services;

/// <summary>
/// Eksport danych z bazy do CSV/XLSX.
/// </summary>
public interface IExportDanychService
{
    /// <summary>
    /// Czy eksport obsługuje wskazane pole. Domyślnie wszystkie pola są uznawane za obsługiwane.
    /// </summary>
    bool ObslugujePole(string pole) => true;

    /// <summary>
    /// Grupy do filtrowania eksportu wskazanego typu.
    /// </summary>
    Task<IList<GrupaItem>> PobierzGrupyAsync(TypImportu typ, CancellationToken ct = default);

    /// <summary>Filtry listy kontrahentów według rodzaju. <c>null</c> = wszyscy.</summary>
    IReadOnlyList<FilterOption> RodzajeKontrahentow =>
    [
        new FilterOption("(wszyscy)", null),
        new FilterOption("Dostawca i odbiorca", 0),
        new FilterOption("Dostawca",  1),
        new FilterOption("Odbiorca",  2),
    ];

    /// <summary>Wykonuje eksport do pliku.</summary>
    Task EksportujAsync(
        TypImportu typ,
        IList<SubiektField> wybranePola,
        string sciezka,
        ExportFormat format,
        ExportDbFilters filtry = null,
        IList<int> selectedIds = null,
        CancellationToken ct = default);

    /// <summary>Pobiera wiersze z bazy, nie zapisuje do pliku.</summary>
    Task<IList<EksportRekordVM>> PobierzRekordyAsync(
        TypImportu typ,
        ExportDbFilters filtry,
        CancellationToken ct = default);
}
