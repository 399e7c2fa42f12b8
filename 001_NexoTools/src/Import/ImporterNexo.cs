/*
 * Implements IImporterSystemu for nexo by forwarding each call unchanged to one of five injected
 * services: goods and contractor imports, kit components, and document lookup and line adding. The
 * adapter keeps no state beyond those references, so callers share whatever state the services
 * keep.
 */
using NexoTools.Dane;
using NexoTools.Nexo;
using SubiektGTTools.Domain.Models;
using SubiektGTTools.Platforma;

namespace NexoTools.Import;

/// Adapter pod SubiektGTTools.Core pod Subiekt nexo: woła istniejące serwisy nexo (zapis towarów/kontrahentów,
/// dodawanie pozycji dokumentu, wyszukiwanie dokumentów) i wystawia je przez wspólny interfejs.
public sealed class ImporterNexo : IImporterSystemu
{
    private readonly TowaryNexo _towary;
    private readonly KontrahenciNexo _kontrahenci;
    private readonly DokumentyNexo _dokumenty;
    private readonly SkladnikiNexo _skladniki;
    private readonly SlownikiNexo _slowniki;

    public ImporterNexo(TowaryNexo towary, KontrahenciNexo kontrahenci, DokumentyNexo dokumenty,
        SkladnikiNexo skladniki, SlownikiNexo slowniki)
    {
        _towary = towary;
        _kontrahenci = kontrahenci;
        _dokumenty = dokumenty;
        _skladniki = skladniki;
        _slowniki = slowniki;
    }

    public void ImportujTowar(ProcessedRecord rekord, KluczImportu klucz, IstniejacyRekordZachowanie zachowanie,
        CleanupOptions opcje, bool zakladajNowe)
        => _towary.Importuj(rekord, klucz, zachowanie, opcje, zakladajNowe);

    public void ImportujKontrahenta(ProcessedRecord rekord, KluczImportu klucz, IstniejacyRekordZachowanie zachowanie,
        CleanupOptions opcje, bool zakladajNowe)
        => _kontrahenci.Importuj(rekord, klucz, zachowanie, opcje, zakladajNowe);

    public void DodajSkladnikKompletu(ProcessedRecord rekord) => _skladniki.Dodaj(rekord);

    /// <summary>
    /// Without an argument the document service is asked for 50 documents.
    /// </summary>
    public List<DokumentInfo> OstatnieDokumenty(int ile = 50) => _dokumenty.Ostatnie(ile);

    public List<DokumentInfo> SzukajDokumentow(string fraza) => _dokumenty.Szukaj(fraza);

    public List<string> ZnajdzNieistniejaceTowary(IEnumerable<string> identyfikatory, KluczImportu klucz)
        => _dokumenty.ZnajdzNieistniejaceTowary(identyfikatory, klucz);

    public void DodajPozycjeDokumentu(int dokumentId, List<ProcessedRecord> pozycje, KluczImportu klucz)
        => _dokumenty.DodajPozycje(dokumentId, pozycje, klucz);

    /// <summary>
    /// Clears the shared dictionary cache first, then the goods and contractor caches. The
    /// contractor service has nothing of its own to clear, so dictionaries cached through
    /// SlownikiNexo are dropped only here.
    /// </summary>
    public void WyczyscPamiec()
    {
        _slowniki.Wyczysc();
        _towary.WyczyscPamiec();
        _kontrahenci.WyczyscPamiec();
    }
}
