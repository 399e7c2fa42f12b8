using SubiektGTTools.Application.Services;

namespace NexoTools.Import;

/// Znormalizowane wartości kontrahenta do zapisu. Tu tekst już bez ucieczek i przycięty do limitów;
/// województwo, flaga i forma płatności mają już Id, grupa zostaje nazwą.
public sealed class PlanKontrahenta
{
    /// <summary>
    /// Null means a new contractor. The lookup sets this before Przygotuj runs, and Przygotuj reads
    /// it.
    /// </summary>
    public int? IdIstniejacy { get; set; }
    public bool Osoba { get; set; }
    public string? Symbol { get; set; }
    public string? NazwaSkrocona { get; set; }
    public string? NazwaPelna { get; set; }
    public string? Nip { get; set; }
    public string? NipSformatowany { get; set; }
    /// <summary>
    /// When an Id and its Czysc flag are both unset, the field stays unchanged. For Nip and the
    /// bank texts, null leaves the field and "" clears it.
    /// </summary>
    public int?    WojewodztwoId { get; set; }
    public bool    WojewodztwoCzysc { get; set; }
    public int?    FormaPlatnosciId { get; set; }
    public bool    FormaPlatnosciCzysc { get; set; }
    public int?    TerminPlatnosci { get; set; }
    public bool    TerminPlatnosciCzysc { get; set; }
    public string? RachunekNumer { get; set; }
    public string? RachunekOpis { get; set; }
    public string? Grupa { get; set; }
    public bool    GrupaCzysc { get; set; }
    public int?    FlagaId { get; set; }
    public bool    FlagaCzysc { get; set; }
    public string? FlagaKomentarz { get; set; }
    /// Pola własne z atrybutu kontrahenta, z definicją (id, typ, nazwa) i wartością tekstową.
    public List<(ExtendedFieldDef Def, string Wartosc)> PolaRozszerzone { get; } = new();
}
