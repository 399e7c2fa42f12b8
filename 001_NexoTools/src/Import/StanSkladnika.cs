namespace NexoTools.Import;

/// <summary>Stan składnika po porównaniu z danymi w bazie.</summary>
internal enum StanSkladnika
{
    /// <summary>
    /// The numbers are set explicitly, so reordering the members does not change their values.
    /// </summary>
    Dodany = 0,
    ZmienionaIlosc = 1,
    BezZmian = 2,
    NieKomplet = 3,
    Odrzucony = 4,
}
