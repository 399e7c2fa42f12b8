namespace SubiektGTTools.Application.Services;

/// <summary>
/// Definicja dodatkowego pola.
/// </summary>
/// <param name="Nazwa">Wyswietlana nazwa pola.</param>
public sealed record ExtendedFieldDef(
    int PwpId,
    string Pole,
    string Nazwa,
    int Typ);

/// <summary>
/// Ładowanie dodatkowych pól dla towarów i kontrahentów.
/// </summary>
public interface IExtendedFieldsService
{
    /// <summary>Dodatkowe pola towarów.</summary>
    IReadOnlyList<ExtendedFieldDef> Pola { get; }

    /// <summary>Dodatkowe pola kontrahentów.</summary>
    IReadOnlyList<ExtendedFieldDef> PolaKontrahenci { get; }

    /// <summary>Ładuje dodatkowe pola towarów.</summary>
    Task<IReadOnlyList<ExtendedFieldDef>> ZaladujDlaTowaruAsync(CancellationToken ct = default);

    /// <summary>Ładuje dodatkowe pola kontrahentów.</summary>
    Task<IReadOnlyList<ExtendedFieldDef>> ZaladujDlaKontrahentaAsync(CancellationToken ct = default);

    /// <summary>
    /// Together with Pola and PolaKontrahenci, this serves the towary and kontrahenci lists.
    /// </summary>
    void Wyczysc();

    /// <summary>
    /// Nullable result, so callers must handle a PwpId with no loaded definition.
    /// </summary>
    ExtendedFieldDef? ZnajdzPoPwpId(int pwpId);

    /// <summary>
    /// Same lookup as ZnajdzPoPwpId, but over the contractor fields.
    /// </summary>
    ExtendedFieldDef? ZnajdzPoPwpIdKontrahenta(int pwpId);

    /// <summary>Wczytuje nazwy z bazy. Domyślnie zwraca <seealso cref="NazwyZBazy.Brak"/>.</summary>
    Task<NazwyZBazy> WczytajNazwyAsync(CancellationToken ct = default) =>
        Task.FromResult(NazwyZBazy.Brak);
}

/// <summary>Nazwy poziomów cen i pól własnych towaru/kontrahenta z aktualnej bazy — do katalogu pól importu.</summary>
public sealed record NazwyZBazy(
    IReadOnlyDictionary<int, string> PoziomyCen,
    IReadOnlyDictionary<int, string> PolaWlasneTowaru,
    IReadOnlyDictionary<int, string> PolaWlasneKontrahenta,
    IReadOnlySet<int>? PoziomyCenDostepne = null)
{
    /// <summary>
    /// This is the shared empty instance returned by the default WczytajNazwyAsync. Its
    /// PoziomyCenDostepne is null, so no set of available price levels is given.
    /// </summary>
    public static readonly NazwyZBazy Brak = new(
        new Dictionary<int, string>(),
        new Dictionary<int, string>(),
        new Dictionary<int, string>(),
        null);
}
