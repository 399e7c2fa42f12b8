using SubiektGTTools.Domain.Models;
using SubiektGTTools.Features.Wizard;

namespace SubiektGTTools.Platforma;

/// <summary>
/// Zapis zmapowanych rekordów do wybranego programu.
/// </summary>
public interface IImporterSystemu
{
    /// <summary>
    /// klucz selects the field used to match an existing record. zachowanie chooses Aktualizuj or
    /// Pomin for a match.
    /// </summary>
    void ImportujTowar(
        ProcessedRecord rekord,
        KluczImportu klucz,
        IstniejacyRekordZachowanie zachowanie,
        CleanupOptions opcje,
        bool zakladajNowe);

    /// <summary>
    /// The parameters mirror ImportujTowar, applied to contractors.
    /// </summary>
    void ImportujKontrahenta(
        ProcessedRecord rekord,
        KluczImportu klucz,
        IstniejacyRekordZachowanie zachowanie,
        CleanupOptions opcje,
        bool zakladajNowe);

    void DodajSkladnikKompletu(ProcessedRecord rekord);

    /// <summary>Zwraca ostatnie dokumenty.</summary>
    List<DokumentInfo> OstatnieDokumenty(int ile = 50);

    /// <summary>Wyszukuje dokumenty po frazie.</summary>
    List<DokumentInfo> SzukajDokumentow(string fraza);

    /// <summary>Zwraca identyfikatory towarów, których nie ma w bazie.</summary>
    List<string> ZnajdzNieistniejaceTowary(IEnumerable<string> identyfikatory, KluczImportu klucz);

    /// <summary>Dodaje pozycje do dokumentu o wskazanym identyfikatorze.</summary>
    void DodajPozycjeDokumentu(int dokumentId, List<ProcessedRecord> pozycje, KluczImportu klucz);

    void WyczyscPamiec();
}
