using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Definitions;
using SubiektGTTools.Domain.Models;

namespace SubiektGTTools.Platforma;

/// <summary>
/// Dokleja etykiety z BIEZACEJ bazy do nazw pol i odsiewa pola cenowe
/// poziomow, ktorych baza nie udostepnia (PoziomyCenDostepne).
/// </summary>
public class KatalogPolGt : IKatalogPol
{
    // volatile: zapisywane i czytane z roznych watkow.
    private volatile NazwyZBazy _nazwy = NazwyZBazy.Brak;

    public void UstawNazwy(NazwyZBazy? nazwy) => _nazwy = nazwy ?? NazwyZBazy.Brak;

    public List<SubiektField> WszystkiePola()
    {
        // Read the volatile field once so every field uses the same names even if UstawNazwy runs
        // meanwhile.
        var nazwy = _nazwy;
        return SubiektFieldDefinitions.GetFields().Select(f =>
        {
            var opis = EtykietyZBazy.Opis(f.Pole, nazwy);
            // Substring(1) drops the "P" of "Pole własne", which every knt_ label starts with;
            // unlabelled fields keep their Nazwa.
            return opis == null ? f : f with
            {
                // Pola kontrahenta dostaja przedrostek "Kontrahent", np.
                // "Kontrahent pole własne – Marka (knt_Pole1)".
                Nazwa = (f.Pole.StartsWith("knt_", StringComparison.OrdinalIgnoreCase)
                    ? "Kontrahent p" + opis.Substring(1)
                    : opis) + $" ({f.Pole})",
            };
        }).ToList();
    }

    /// <summary>
    /// Pola widoczne dla typu importu. Gdy baza podaje dostepne poziomy cen,
    /// pola cenowe innych poziomow sa ukrywane; pozostale pola zostaja.
    /// </summary>
    public IReadOnlySet<string> Widoczne(TypImportu typ)
    {
        var bazowa = WidoczneBazowe(typ);
        var dostepne = _nazwy.PoziomyCenDostepne;
        // Null means the database gave no level list, so nothing is hidden.
        if (dostepne == null) return bazowa;
        // Non-price fields and level 0 stay; with levels {1,2}, tc_CenaNetto3 is hidden.
        return bazowa.Where(p =>
            EtykietyZBazy.PoziomCen(p) is not { } poziom || poziom == 0 || dostepne.Contains(poziom)
        ).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static readonly HashSet<string> Puste = [];

    private static IReadOnlySet<string> WidoczneBazowe(TypImportu typ) => typ switch
    {
        TypImportu.Towary => VisibleFields.Towary,
        TypImportu.Kontrahenci => VisibleFields.Kontrahenci,
        TypImportu.Dokumenty => VisibleFields.Dokumenty,
        TypImportu.SkladnikiKompletow => VisibleFields.Skladniki,
        _ => Puste,
    };
}
