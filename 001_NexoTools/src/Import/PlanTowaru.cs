using SubiektGTTools.Application.Services;

namespace NexoTools.Import;

/// <summary>
/// Plan zapisu towaru wyliczony przez <see cref="TowaryNexo"/> z rekordu i bazy:
/// <c>null</c> oznacza „nie zmieniać”, czyszczenie ma osobne flagi.
/// </summary>
public sealed class PlanTowaru
{
    /// <summary>Id istniejącego towaru; <c>null</c> dla nowego.</summary>
    public int? IdIstniejacy { get; set; }

    /// <summary>Towar leży w koszu nexo (IsInRecycleBin).</summary>
    public bool WKoszu { get; set; }

    /// <summary>
    /// The symbol is trimmed and at most 64 characters long. Null leaves it unchanged, and it can
    /// never be cleared.
    /// </summary>
    public string? Symbol { get; set; }

    /// <summary>
    /// The name is a single line, cut to 255 characters. Null leaves it unchanged, and it can never
    /// be cleared.
    /// </summary>
    public string? Nazwa { get; set; }

    /// <summary>
    /// An explicit sales VAT symbol in the record wins over the rate looked up from the percentage.
    /// </summary>
    public string? StawkaSprzedazSymbol { get; set; }

    public string? StawkaZakupSymbol { get; set; }

    /// <summary>
    /// This holds the unit value from the database unit dictionary. Null leaves it unchanged, and
    /// units cannot be cleared.
    /// </summary>
    public string? JmPodstawowa { get; set; }

    public string? JmSprzedazy { get; set; }

    public string? JmZakupu { get; set; }

    /// <summary>Kod kreskowy podstawowy; <c>null</c> nie zmienia, pusty tekst czyści.</summary>
    public string? KodPodstawowy { get; set; }

    /// <summary>Kody dodatkowe do dopisania; <c>null</c> nie zmienia.</summary>
    public List<string>? KodyDodatkowe { get; set; }

    /// <summary>Czyszczenie wszystkich kodów dodatkowych.</summary>
    public bool KodyDodatkoweCzysc { get; set; }

    /// <summary>Dostawca (Id podmiotu); <c>null</c> nie zmienia.</summary>
    public int? DostawcaId { get; set; }

    /// <summary>Czyszczenie dostawcy.</summary>
    public bool DostawcaCzysc { get; set; }

    /// <summary>Symbol towaru u dostawcy (tw_DostSymbol) — <c>null</c> nie zmienia.</summary>
    public string? SymbolUDostawcy { get; set; }

    /// <summary>Producent (Id podmiotu); <c>null</c> nie zmienia.</summary>
    public int? ProducentId { get; set; }

    /// <summary>Czyszczenie producenta.</summary>
    public bool ProducentCzysc { get; set; }

    /// <summary>Magazyn główny, w którym ustawiany jest stan minimalny.</summary>
    public int? MagazynId { get; set; }

    /// <summary>Kraj pochodzenia (Id państwa).</summary>
    public int? KrajId { get; set; }

    /// <summary>Czyszczenie kraju pochodzenia.</summary>
    public bool KrajCzysc { get; set; }

    /// <summary>Nazwa grupy (ostatni segment ścieżki rozdzielonej „>").</summary>
    public string? Grupa { get; set; }

    /// <summary>Czyszczenie grupy.</summary>
    public bool GrupaCzysc { get; set; }

    /// <summary>Nazwy cech; <c>null</c> nie zmienia.</summary>
    public List<string>? Cechy { get; set; }

    /// <summary>Czyszczenie wszystkich cech.</summary>
    public bool CechyCzysc { get; set; }

    /// <summary>Flaga (Id); <c>null</c> nie zmienia.</summary>
    public int? FlagaId { get; set; }

    /// <summary>Czyszczenie flagi.</summary>
    public bool FlagaCzysc { get; set; }

    /// <summary>
    /// The comment is set only together with FlagaId and is cut to 512 characters. Null means no
    /// comment.
    /// </summary>
    public string? FlagaKomentarz { get; set; }

    /// <summary>Plik zdjęcia głównego do podania API; <c>null</c> nie zmienia.</summary>
    public string? ZdjecieSciezka { get; set; }

    /// <summary>Ceny do wpisania — poziom, Id obowiązującego cennika oraz netto i brutto.</summary>
    public List<CenaPoziomu> Ceny { get; } = new List<CenaPoziomu>();

    /// <summary>Pola własne — definicja i wartość (puste pominięte wcześniej).</summary>
    public List<(ExtendedFieldDef Def, string Wartosc)> PolaRozszerzone { get; } = new List<(ExtendedFieldDef, string)>();
}
