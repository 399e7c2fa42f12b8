/*
 * Bit flags name the optional joins in a query for goods; each member is a distinct power of two,
 * so several can be combined with bitwise OR.
 */
namespace NexoTools.Dane;

/// <summary>Opcjonalne złączenia w zapytaniu o towary.</summary>
[Flags]
internal enum TowaryJoinyNexo
{
    /// <summary>
    /// None is zero, so it means no optional joins, and OR-ing it into a set changes nothing.
    /// </summary>
    None = 0,
    JmPodst = 1,
    JmPodstSymbol = 2,
    KodPodst = 4,
    JmSprz = 8,
    JmZak = 16,
    Grupa = 32,
    PolaWlasne = 64,
    VatSp = 128,
    VatZak = 256,
    Dostawca = 512,
    Producent = 1024,
    Panstwo = 2048,
    Model = 4096,
    Flaga = 8192,
    FlagaKomentarz = 16384,
}
