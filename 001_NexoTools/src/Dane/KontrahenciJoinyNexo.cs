namespace NexoTools.Dane;

/// <summary>Opcjonalne złączenia w zapytaniu o kontrahentów.</summary>
[Flags]
internal enum KontrahenciJoinyNexo
{
    /// <summary>
    /// Each member is a separate bit so joins can be combined; a new one needs the next free power
    /// of two.
    /// </summary>
    None = 0,
    AdrPodst = 1,
    Wojewodztwo = 2,
    AdrDost = 4,
    PolaWlasne = 8,
    Rachunek = 16,
    Flaga = 32,
    FlagaKomentarz = 64,
}
