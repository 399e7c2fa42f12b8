using SubiektGTTools.Domain.Models;

namespace SubiektGTTools.Infrastructure.Persistence;

/// <summary>
/// Zapamiętywanie szablonu mapowania importu per typ.
/// </summary>
public interface IMappingStore
{
    /// <summary>
    /// Mappings are kept per TypImportu, so each import type has its own template.
    /// </summary>
    SavedMapping Wczytaj(TypImportu typ);
    void Zapisz(TypImportu typ, SavedMapping mapping);
}
