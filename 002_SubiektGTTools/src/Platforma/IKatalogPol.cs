using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;

namespace SubiektGTTools.Platforma;

/// <summary>
/// Katalog dostępnych pól importu/eksportu.
/// </summary>
public interface IKatalogPol
{
    /// <summary>Wszystkie znane pola.</summary>
    List<SubiektField> WszystkiePola();

    /// <summary>Pola widoczne dla wskazanego typu.</summary>
    IReadOnlySet<string> Widoczne(TypImportu typ);

    /// <summary>Aktualizuje nazwy znane dopiero po połączeniu z bazą
    /// (<seealso cref="NazwyZBazy"/>).</summary>
    void UstawNazwy(NazwyZBazy nazwy);
}
